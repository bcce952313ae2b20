/*
 * Builds the device information part of a status report. Host facts such as architecture, OS
 * version and name, and CPU model are read once into a static map. Apply copies them into a status
 * dictionary and adds the report day, device id, mining state and active core details. Report then
 * copies out only the whitelisted keys as strings of at most 512 characters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Bravato.Client
{
    public static class ClientInformation
    {
        /// <summary>
        /// Whitelist for Report; status keys outside this list are never sent.
        /// </summary>
        static readonly string[] keys = ("info_schema info_day device_id product app_ver worker os_name os_ver kernel_ver architecture cpu_model gpu_names gpu_count driver_version management mining_state state_source active_core active_core_ver active_core_revision active_coin").Split(' ');
        /// <summary>
        /// Filled once when the type is initialised, so registry reads happen a single time per
        /// process.
        /// </summary>
        static readonly Dictionary<string, object> host = Host();
        static Dictionary<string, object> Host()
        {
            var result = new Dictionary<string, object>
            {
                {"architecture", Environment.Is64BitOperatingSystem ? "amd64" : "386"},
                {"os_ver", Environment.OSVersion.Version.ToString()},
                {"kernel_ver", Environment.OSVersion.Version.ToString()}
            };
            try
            {
                // Registry values override the Environment defaults when present. A missing key,
                // SecurityException or UnauthorizedAccessException keeps the defaults.
                using (var current = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (current != null)
                    {
                        var build = Convert.ToString(current.GetValue("CurrentBuildNumber"));
                        var ubr = Convert.ToString(current.GetValue("UBR"));
                        // os_ver becomes build.UBR, e.g. 22631 and 3880 give 22631.3880; with no
                        // UBR it is the build alone, and kernel_ver always copies os_ver.
                        if (build != "") result["os_ver"] = build + (ubr != "" ? "." + ubr : "");
                        result["kernel_ver"] = result["os_ver"];
                        var name = Convert.ToString(current.GetValue("ProductName"));
                        int buildNumber;
                        // Builds of 22000 and above whose product name still starts with Windows
                        // 10 are reported as Windows 11.
                        if (int.TryParse(build, out buildNumber) && buildNumber >= 22000 && name.StartsWith("Windows 10")) name = name.Replace("Windows 10", "Windows 11");
                        if (name != "") result["os_name"] = name;
                    }
                }
                using (var processor = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    if (processor != null) result["cpu_model"] = Convert.ToString(processor.GetValue("ProcessorNameString")).Trim();
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            return result;
        }
        public static void Apply(Dictionary<string, object> v, Dictionary<string, object> config, Dictionary<string, object> launch, Dictionary<string, object> runtime, DateTime utc)
        {
            foreach (var item in host) v[item.Key] = item.Value;
            v["info_schema"] = 1;
            // The day is taken at UTC+8, so 17:00 UTC already counts as the next calendar day.
            v["info_day"] = utc.ToUniversalTime().AddHours(8).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            v["device_id"] = J.S(config, "client_id");
            v["product"] = "windows"; v["management"] = "bravato";
            // Only a native helper that is running and ready is reported as mining.
            bool mining = J.B(runtime, "running", false) && J.B(runtime, "ready", false);
            // Checked in order: running and ready gives mining, otherwise error text gives error,
            // running alone gives starting, and anything else gives stopped.
            v["mining_state"] = mining ? "mining" : J.S(runtime, "error", "") != "" ? "error" : J.B(runtime, "running", false) ? "starting" : "stopped";
            v["state_source"] = "native_runtime";
            var task = J.Map(J.Get(launch, "task"));
            // Core, version, revision and coin are filled only while mining and are empty
            // otherwise.
            var activeCore = mining ? J.S(task, "corename", "") : "";
            v["active_core"] = activeCore;
            v["active_core_ver"] = AuthorVersion(activeCore);
            v["active_core_revision"] = mining ? J.S(task, "corever", "") : "";
            v["active_coin"] = mining ? J.S(task, "bill", "") : "";
        }

        // Strict author release version only: "x_v4.2", "core-4.2.1",
        // or "RIG_0.7-gpu". Full SHA/build hashes and built-in dev versions
        // must not be interpreted as an author version.
        public static string AuthorVersion(string core)
        {
            // The version must follow _, -, or whitespace and run to the end of the string: "miner
            // 1.0" gives 1.0, and "abc4.2" gives an empty string.
            var match = Regex.Match(core ?? "", @"(?:_|-|\s)v?(\d+\.\d+(?:\.[0-9A-Za-z]+)*(?:[-+][0-9A-Za-z.]+)?)$", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : "";
        }
        public static Dictionary<string, string> Report(Dictionary<string, object> status)
        {
            var result = new Dictionary<string, string>();
            foreach (var key in keys)
            {
                object value;
                if (status.TryGetValue(key, out value) && value != null)
                {
                    var text = Convert.ToString(value, CultureInfo.InvariantCulture);
                    // Values use invariant-culture text and are cut to 512 characters; absent or
                    // null keys are skipped.
                    result[key] = text.Length > 512 ? text.Substring(0, 512) : text;
                }
            }
            // gpu_count is dropped when gpu_names is empty and the count is zero.
            if (J.S(status, "gpu_names") == "" && J.I(status, "gpu_count", 0) == 0) result.Remove("gpu_count");
            return result;
        }
    }
}
