using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Management;
using System.Security.Cryptography;

namespace Bravato.Client {
    internal static class BackupPool {
        private static string HostPort(string address) { int i = address.IndexOf("://", StringComparison.Ordinal); return i < 0 ? address : address.Substring(i + 3); }
        internal static bool SameEndpoint(string first, string second) { return String.Equals(HostPort(first), HostPort(second), StringComparison.OrdinalIgnoreCase); }
        internal static string Host(string address) { Uri uri; return Uri.TryCreate("tcp://" + HostPort(address), UriKind.Absolute, out uri) ? uri.Host.Trim('[', ']') : ""; }
        private static string RgProtocol(string address) {
            string host = Host(address).ToLowerInvariant();
            string[] pools = { "kryptex.network", "herominers.com", "f2pool.com", "suprnova.cc", "pearlfortune.com" };
            // Matches the pool or a subdomain, so "eu.f2pool.com" gives "f2pool" but "xf2pool.com"
            // gives "".
            foreach (var pool in pools) if (host == pool || host.EndsWith("." + pool, StringComparison.Ordinal)) return pool.Substring(0, pool.IndexOf('.'));
            return "";
        }
        public static string Validate(string value, string primary) {
            if (String.IsNullOrEmpty(value)) return "";
            var slots = value.Split(',');
            var parts = Array.ConvertAll(slots, s => s.Trim());
            var names = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var address in parts) {
                // An empty entry such as the middle of "a:1,,b:2" is rejected instead of skipped.
                if (address == "") throw new ArgumentException("备用矿池列表包含空地址");
                ValidateEndpoint(address, primary);
                // Duplicates are judged by host and port, ignoring scheme and case.
                if (!names.Add(HostPort(address))) throw new ArgumentException("备用矿池地址重复：" + address);
            }
            return String.Join(",", parts);
        }

        internal static string[] Endpoints(System.Collections.Generic.Dictionary<string,object> task) {
            string backup = Validate(J.S(task, "backup_pool_server", ""), J.S(task, "pool_server", ""));
            return new[] { J.S(task, "pool_server", "") }.Concat(backup.Split(new[]{','}, StringSplitOptions.RemoveEmptyEntries)).ToArray();
        }

        private static string ValidateEndpoint(string address, string primary) {
            if (String.IsNullOrEmpty(address)) return "";
            var m = System.Text.RegularExpressions.Regex.Match(
                address,
                @"^(?:(?:stratum(?:\+tcp|\+ssl|\+ssl-insecure|\+tls)?|ssl|tls|tcp|https?)://)?(?<host>[A-Za-z0-9][A-Za-z0-9.-]*|\[[0-9a-fA-F:]+\]):(?<port>[0-9]{1,5})\z",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            int port;
            // The scheme is optional, but host and port are required, with the port in 1..65535
            // and the address at most 500 chars.
            if (!m.Success || address.Length > 500 || !Int32.TryParse(m.Groups["port"].Value, out port) ||
                port < 1 || port > 65535 || Uri.CheckHostName(m.Groups["host"].Value) == UriHostNameType.Unknown) throw new ArgumentException("备用矿池须填写主机名和端口，可包含矿池协议");
            if (SameEndpoint(primary, address)) throw new ArgumentException("主矿池和备用矿池不能相同");
            return address;
        }

        public static string Template(System.Collections.Generic.Dictionary<string, object> launch, string template, out bool native) {
            var task = J.Map(J.Get(launch, "task"));
            string backups = Validate(J.S(task, "backup_pool_server", ""), J.S(task, "pool_server", ""));
            // native ends true only when the backups were written into the returned template.
            native = backups.Length > 0;
            if (!native) return template;
            if (!template.Contains("{server}")) throw new ArgumentException("核心启动模板缺少主矿池地址参数");
            var slots = backups.Split(',');

            string core = J.S(task, "corename", "").ToLowerInvariant();
            if (core.StartsWith("odbminer_") || core.StartsWith("odbsminer_")) {
                string chain = core.Substring(core.IndexOf('_') + 1);
                if (chain.StartsWith("linux_")) chain = chain.Substring("linux_".Length);
                // At most 7 backups and a core version of 0.2.31 or later; each version part is
                // capped at 6 digits before it is parsed.
                native = slots.Length <= 7 && Regex.IsMatch(chain,
                    @"\A(0|[1-9][0-9]{0,5})(\.(0|[1-9][0-9]{0,5})){2}\z") &&
                    ClientUpdate.VersionOf(chain) >= new Version(0, 2, 31);
                if (!native) return template;
                return template.Replace("{server}", "{server}," + backups);
            }

            string backupTemplate = J.S(launch, "backup_template", "");
            if (backupTemplate != "") {
                string[] slotTemplates = Array.ConvertAll(J.List(J.Get(launch, "backup_templates")).ToArray(), v => Convert.ToString(v));
                // With no per-slot list the single template is used, which covers one backup only.
                if (slotTemplates.Length == 0) slotTemplates = new[] { backupTemplate };
                if (slotTemplates.Length >= slots.Length && slotTemplates.Take(slots.Length).All(t => !String.IsNullOrWhiteSpace(t))) {
                    return template + " " + String.Join(" ", slots.Select((a, i) => slotTemplates[i].Replace("{server}", a)));
                }
            }

            if (core.StartsWith("rgminer_")) {
                if (J.S(task, "bill", "").Equals("prl", StringComparison.OrdinalIgnoreCase)) {
                    string primary = RgProtocol(J.S(task, "pool_server", ""));
                    // Every backup must map to the primary's protocol, or the backups are left
                    // out.
                    if (Array.Exists(slots, a => primary != RgProtocol(a))) { native = false; return template; }
                    // --proto is added only when the template and parameters do not already carry
                    // it.
                    if (primary != "" && !(template + " " + J.S(task, "pool_add_params", "") + " " + J.S(task, "params", "")).Contains("--proto")) template += " --proto " + primary;
                }
                backups = String.Join(",", Array.ConvertAll(slots, a => a.StartsWith("ssl://") || a.StartsWith("stratum+ssl://") || a.StartsWith("tls://") ? "stratum+tls://" + HostPort(a) : a));
                return template.Replace("{server}", "{server}," + backups);
            }
            if (core.StartsWith("onezerominer_") || core.StartsWith("forgeminer_") || core.StartsWith("srbminer_multi_"))
                return template.Replace("{server}", "{server}," + backups);
            // Only one backup fits here; with more, native is false.
            if (core.StartsWith("fl4shminer_") && slots.Length == 1) return template + " --pool2 " + backups;
            if (core.StartsWith("invminer_") || core.StartsWith("peakminer_")) return template + String.Concat(Array.ConvertAll(slots, a => " -o " + a));
            if (core.StartsWith("wildrig_ng_")) return template + String.Concat(Array.ConvertAll(slots, a => " --url " + a));
            native = false;
            return template;
        }
    }

    internal sealed class PoolLogHealth {
        private readonly string path, host;
        private long offset;
        private DateTime next, last;
        internal int Failures { get; set; }
        internal PoolLogHealth(string path, string address) { this.path = path; host = BackupPool.Host(address); }
        internal void Poll(DateTime now) {
            // Polls at most every 10 seconds; an empty host disables checking.
            if (host == "" || now < next) return;
            next = now.AddSeconds(10);
            // The count resets after 3 minutes with no new failure, and the first poll always
            // resets it.
            if (now - last > TimeSpan.FromMinutes(3)) Failures = 0;
            try {
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                    long length = f.Length;
                    // A shorter file means truncation, so reading starts again from the beginning.
                    if (length < offset) offset = 0;
                    // At most the last 8192 bytes are read, so a large burst of new log is partly
                    // skipped.
                    offset = Math.Max(offset, length - 8192);
                    if (length == offset) return;
                    f.Position = offset; var bytes = new byte[(int)(length - offset)];
                    int n = f.Read(bytes, 0, bytes.Length); offset += n;
                    var text = Encoding.ASCII.GetString(bytes, 0, n).Replace("\0", "");
                    foreach (var raw in text.ToLowerInvariant().Split('\n')) {
                        if (raw.IndexOf(host, StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // At most one failure is counted per poll, because the first match
                        // returns.
                        foreach (string marker in new[] { "connection refused", "failed to connect", "connection failed",
                            "connection timed out", "connection reset", "disconnected", "authorization failed", "login failed", "handshake failed" })
                            if (raw.Contains(marker)) { Failures++; last = now; return; }
                    }
                }
            } catch (IOException) {
            } catch (UnauthorizedAccessException) { }
        }
    }
}
