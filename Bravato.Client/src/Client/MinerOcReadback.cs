/*
 * Reads overclock settings out of an SRBMiner command line and folds them into a probe result that
 * describes each GPU. Capture splits the command using the Windows shell's own argument rules,
 * keeps the recognised flag values under profile keys, and records any --gpu-id list.
 * DiscoverDevices adds a miner-id-to-PCI map, but only when per-card values need an ordering.
 * Merge then uses that context to find each probed GPU's position in comma-separated values and
 * writes "_saved" targets. WithPlan overlays planned values on a copy of a probe. The context
 * dictionary is the shared state: Capture creates it, DiscoverDevices adds to it, and Merge reads
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Diagnostics;
using Bravato.Overclock;

namespace Bravato.Client {
    public static class MinerOcReadback {
        /// <summary>
        /// Maps SRBMiner flags to profile keys. Merge also uses the mapped values as the whitelist
        /// of keys it will parse.
        /// </summary>
        private static readonly Dictionary<string, string> flags = new Dictionary<string, string>
        {
            {"--gpu-cclock","core_lock"},{"--gpu-mclock","memory_lock"},{"--gpu-coffset","core_offset"},
            {"--gpu-moffset","memory_offset"},{"--gpu-plimit","power_w"},{"--gpu-fan","fan"}
        };
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CommandLineToArgvW(string value, out int count);
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr value);
        /// <summary>
        /// A dummy program name is prepended because CommandLineToArgvW parses the first token by
        /// program-path rules; index 0 is then skipped. For example, "--gpu-fan 60" gives
        /// ["--gpu-fan", "60"]. The returned block is released with LocalFree even if marshalling
        /// fails.
        /// </summary>
        private static string[] Arguments(string command) {
            int count;
            var pointer = CommandLineToArgvW("miner.exe " + command, out count);
            if (pointer == IntPtr.Zero) return new string[0];
            try { return Enumerable.Range(1, count - 1).Select(i => Marshal.PtrToStringUni(Marshal.ReadIntPtr(pointer, i * IntPtr.Size))).ToArray(); }
            finally { LocalFree(pointer); }
        }
        /// <summary>
        /// Returns an empty dictionary in several cases: the executable's file name does not start
        /// with SRBMiner, the command is blank or longer than 32768 characters, OC or GPUs are
        /// disabled, or any --algorithm value holds ';'. Otherwise it returns miner, values and,
        /// when present, gpu_ids.
        /// </summary>
        public static Dictionary<string, object> Capture(string executable, string command) {
            var read = new Dictionary<string, object>();
            if (!Path.GetFileName(executable.Trim('"')).StartsWith("SRBMiner", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(command) || command.Length > 32768) return read;
            var args = Arguments(command);
            var pairs = new Dictionary<string, string>();
            // Accepts both "--flag=value" and "--flag value". A following token that starts with
            // "--" is not consumed, so "--a --b" leaves --a with an empty value. Later duplicates
            // overwrite earlier ones, and loose tokens that are not flags are dropped.
            for (int i = 0; i < args.Length; i++) {
                var key = args[i]; var value = "";
                int split = key.IndexOf('=');
                // split > 0 means a token that begins with '=' is not split.
                if (split > 0) { value = key.Substring(split + 1); key = key.Substring(0, split); }
                else if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) value = args[++i];
                if (key.StartsWith("--")) pairs[key] = value;
            }
            if (pairs.ContainsKey("--gpu-disable-oc") || pairs.ContainsKey("--disable-gpu") || pairs.ContainsKey("--disable-gpu-nvidia")) return read;
            bool ambiguous = pairs.Any(p => p.Key.StartsWith("--algorithm") && p.Value.Contains(";"));
            var values = new Dictionary<string, object>();
            if (ambiguous) return read;
            // The "0"-suffixed flag (for example "--gpu-cclock0") wins over the plain flag. Values
            // stay raw strings and may be comma lists.
            foreach (var f in flags) { string v; if (pairs.TryGetValue(f.Key + "0", out v) || pairs.TryGetValue(f.Key, out v)) values[f.Value] = v; }
            read["miner"] = "SRBMiner"; read["values"] = values;
            string ids;
            if (pairs.TryGetValue("--gpu-id", out ids)) read["gpu_ids"] = ids;
            return read;
        }
        /// <summary>
        /// Maps miner GPU id to the OcData.Pci form of its address. A line must read "GPU&lt;n&gt;
        /// [..][digits] [pci]", optionally after one bracketed prefix. Any repeated id or repeated
        /// location discards the whole map, so a conflicting list yields an empty result.
        /// </summary>
        public static Dictionary<string, object> ParseDeviceList(string text) {
            var mapped = new Dictionary<string, object>(); var seen = new HashSet<string>();
            foreach (Match match in Regex.Matches(text, @"(?im)^\s*(?:\[[^\r\n]+?\]\s*)?GPU\s*(?<id>\d+)\s+\[[^\]\r\n]+\]\[\d+\]\s+\[(?<pci>[0-9a-f]{4,8}:[0-9a-f]{2}:[0-9a-f]{2}\.[0-7])\]")) {
                string id = match.Groups["id"].Value, location = OcData.Pci(match.Groups["pci"].Value);
                if (mapped.ContainsKey(id) || !seen.Add(location)) return new Dictionary<string, object>();
                mapped[id] = location;
            }
            return mapped;
        }
        /// <summary>
        /// Runs only for SRBMiner when gpu_ids were given or some value is a comma list, because a
        /// single value applies to every card without any id mapping. Failures never throw; they
        /// set mapping_error, which Merge copies into the probe.
        /// </summary>
        public static void DiscoverDevices(string executable, Dictionary<string, object> context) {
            if (J.S(context, "miner") != "SRBMiner" ||
                (J.S(context, "gpu_ids") == "" && !J.Map(J.Get(context, "values")).Values.Any(v => Convert.ToString(v).Contains(",")))) return;
            try {
                using (var process = new Process { StartInfo = new ProcessStartInfo(executable, "--list-devices") {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    WorkingDirectory = Path.GetDirectoryName(executable)
                }}) {
                    process.Start();
                    // Both streams are drained asynchronously before waiting, so a full pipe
                    // cannot stop the child from exiting.
                    var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
                    if (!process.WaitForExit(10000)) { try { process.Kill(); } catch { } context["mapping_error"] = "读取内核显卡编号超时，未猜测单卡对应关系"; return; }
                    // Streams get up to 2 more seconds after exit. A nonzero exit code counts as
                    // failure too.
                    if (!Task.WaitAll(new[] { output, error }, 2000) || process.ExitCode != 0) { context["mapping_error"] = "内核没有返回显卡编号清单"; return; }
                    context["gpu_pci"] = ParseDeviceList(output.Result);
                    // gpu_pci stays set even when the map is empty, whether from no matches or
                    // from duplicates; the error marks it as unusable.
                    if (J.Map(J.Get(context, "gpu_pci")).Count == 0) context["mapping_error"] = "内核清单没有提供可识别的显卡地址";
                }
            } catch { context["mapping_error"] = "读取内核显卡编号失败，未猜测单卡对应关系"; }
        }
        /// <summary>
        /// Picks one card's number from raw text. A single value applies to every card whatever the
        /// position. A list needs position &gt;= 0 and exactly count entries: "1500,1600" with
        /// count 2 and position 1 gives 1600, but with count 3 it fails. The number must also
        /// survive the field's Parse without throwing. Zero is rejected except for *_offset keys.
        /// </summary>
        private static bool Value(string text, string key, int position, int count, out int value) {
            value = 0;
            var parts = text.Split(','); if (parts.Length != 1 && (position < 0 || parts.Length != count)) return false;
            var raw = parts[parts.Length == 1 ? 0 : position]; int number;
            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return false;
            var field = OcProfile.Fields.Single(f => f.Key == key);
            try { field.Parse(number); } catch { return false; }
            if (number == 0 && !key.EndsWith("_offset")) return false;
            value = number; return true;
        }
        /// <summary>
        /// Works on a clone, so probe is left untouched, except that an empty command returns probe
        /// itself. Card-specific values override the plan defaults. Keys whose target source is
        /// already the miner-parameter marker get no _plan.
        /// </summary>
        public static Dictionary<string, object> WithPlan(Dictionary<string, object> probe, Dictionary<string, object> command) {
            if (command.Count == 0) return probe;
            var read = J.Clone(probe); var plan = OcProfile.Parse(command);
            foreach (var g in J.List(J.Get(read, "gpu")).Select(J.Map)) {
                string pci = OcData.Pci(J.S(g, "pci")); if (!plan.All && !plan.Cards.ContainsKey(pci)) continue;
                var profile = new Dictionary<string, int>(plan.Defaults); Dictionary<string, int> @explicit;
                if (plan.Cards.TryGetValue(pci, out @explicit)) foreach (var p in @explicit) profile[p.Key] = p.Value;
                foreach (var value in profile) {
                    if (J.S(g, value.Key + "_target_source") != "内核参数") g[value.Key + "_plan"] = value.Value;
                }
                NvidiaOffsetReadback.SuppressAmbiguousMemory(g);
            }
            return read;
        }
        /// <summary>
        /// Does nothing unless the miner is running and the context is SRBMiner. Mutates and
        /// returns the same probe object.
        /// </summary>
        public static Dictionary<string, object> Merge(Dictionary<string, object> probe, Dictionary<string, object> context, bool running, IEnumerable<Dictionary<string, object>> minerCards = null) {
            if (!running || J.S(context, "miner") != "SRBMiner") return probe;
            var values = J.Map(J.Get(context, "values"));
            string[] assigned = J.S(context, "gpu_ids").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var devices = assigned.Select(id => id.Trim()).ToArray();
            var mapped = J.Map(J.Get(context, "gpu_pci"));
            // With no --gpu-id but with comma lists present, the miner's listed ids are used in
            // numeric order: "10", "2", "0" becomes 0, 2, 10.
            if (devices.Length == 0 && values.Values.Any(v => Convert.ToString(v).Contains(",")) && mapped.Count > 0) devices = mapped.Keys.OrderBy(id => int.Parse(id, CultureInfo.InvariantCulture)).ToArray();
            // Repeated ids would make list positions ambiguous, so the probe is returned
            // unchanged.
            if (devices.Distinct().Count() != devices.Length) return probe;
            var locations = new Dictionary<string, string>();
            // Builds a PCI-to-miner-id lookup from minerCards' "i" first. Device-list entries then
            // overwrite it. Entries whose PCI makes OcData.Pci throw ArgumentException are
            // skipped.
            foreach (var card in minerCards ?? new Dictionary<string, object>[0])
                try { if (J.S(card, "pci") != "") locations[OcData.Pci(J.S(card, "pci"))] = J.S(card, "i"); } catch (ArgumentException) { }
            foreach (var m in mapped)
                try { locations[OcData.Pci(Convert.ToString(m.Value))] = m.Key; } catch (ArgumentException) { }
            if (J.S(context, "mapping_error") != "") probe["miner_mapping_error"] = J.S(context, "mapping_error");
            foreach (var g in J.List(J.Get(probe, "gpu")).Select(J.Map)) {
                int position = 0;
                // Without a device list, position is unused and Value receives -1, so only single
                // values apply. With a list, a GPU is skipped if its PCI cannot be normalised, is
                // unknown, or maps to an id outside devices.
                if (devices.Length > 0) {
                    string id, pci; try { pci = OcData.Pci(J.S(g, "pci")); } catch (ArgumentException) { continue; }
                    if (!locations.TryGetValue(pci, out id)) continue;
                    if ((position = Array.IndexOf(devices, id)) < 0) continue;
                }
                var parsed = new Dictionary<string, int>();
                foreach (var p in values) {
                    if (!flags.ContainsValue(p.Key)) continue;
                    int value; if (Value(Convert.ToString(p.Value, CultureInfo.InvariantCulture), p.Key, devices.Length > 0 ? position : -1, devices.Length, out value)) parsed[p.Key] = value;
                }
                foreach (var p in parsed) {
                    DateTime observedAt, startedAt;
                    // Skips the miner value when the client set this target after the miner
                    // started, comparing both times in UTC. If either timestamp fails to parse,
                    // the miner value is applied.
                    if (J.S(g, p.Key + "_target_source") == "客户端" && DateTime.TryParse(J.S(g, p.Key + "_target_at"), null, DateTimeStyles.RoundtripKind, out observedAt) && DateTime.TryParse(J.S(context, "started_at"), null, DateTimeStyles.RoundtripKind, out startedAt) && observedAt.ToUniversalTime() > startedAt.ToUniversalTime()) continue;
                    // memory_offset is stored doubled, for example 500 becomes 1000. checked makes
                    // an overflow throw instead of wrapping.
                    int exact = p.Value; if (p.Key == "memory_offset") exact = checked(exact * 2);
                    g[p.Key + "_saved"] = exact; g[p.Key + "_target_source"] = "内核参数";
                }
                int memoryLock;
                // Applies when the command set a memory lock but no memory offset, and the
                // reported offset halved equals the lock while memory_current is within 1 of it.
                // For example, lock 7000, offset 14000 and current 7000.4 qualify. The reading is
                // then moved to memory_offset_driver_raw and flagged ambiguous.
                if (!J.B(g, "memory_offset_independent") && parsed.TryGetValue("memory_lock", out memoryLock) && memoryLock > 0 &&
                    !parsed.ContainsKey("memory_offset") && J.Get(g, "memory_offset") != null &&
                    Math.Abs(J.D(g, "memory_offset") / 2 - memoryLock) < 0.01 &&
                    Math.Abs(J.D(g, "memory_current", -1) - memoryLock) < 1) {
                    g["memory_offset_driver_raw"] = g["memory_offset"]; g.Remove("memory_offset"); g["memory_offset_readback"] = false; g["memory_offset_ambiguous"] = true;
                }
            }
            return probe;
        }
    }
}
