/*
 * Picks the LAN controller addresses a client tries for packages and feeds before it falls back to
 * the cloud URL. Remember keeps a working route in memory and in controller-download-route.json
 * under the settings root. Controllers merges the command's address, a recent in-memory route, the
 * stored file route and the configured server into one ordered list. Discover probes the network
 * behind a per-root gate, so callers that arrive together share one round. DownloadControllers
 * yields the quick list first and probes only if the caller keeps enumerating, and Acquire, Feed
 * and FreshFeed consume that sequence.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Bravato.Downloads;

namespace Bravato.Client
{
    public static class ClientDownloads
    {
        /// <summary>
        /// Last controller URL learned for one settings root, with the scope it was learned under
        /// and the UTC time it was recorded.
        /// </summary>
        sealed class Route
        {
            public string Scope; public string Url; public DateTime At;
        }

        /// <summary>
        /// Per-root probe record: Gate lets one Discover round run at a time, and Scope and At hold
        /// the scope and finish time of the last completed round.
        /// </summary>
        sealed class Probe
        {
            public string Scope = ""; public DateTime At;
            public readonly SemaphoreSlim Gate = new SemaphoreSlim(1);
        }

        /// <summary>
        /// Keyed by settings root, compared case-insensitively, like the other two maps.
        /// </summary>
        static readonly ConcurrentDictionary<string, Route> routes = new ConcurrentDictionary<string, Route>(StringComparer.OrdinalIgnoreCase);
        static readonly ConcurrentDictionary<string, Probe> probes = new ConcurrentDictionary<string, Probe>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Latest progress line per root; Progress writes it and Transfer reads it.
        /// </summary>
        static readonly ConcurrentDictionary<string, string> transfers = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Routes are reused only while the values for these six keys stay the same; a change to
        /// any of them gives a different string and makes both the cached route and the stored
        /// route stale.
        /// </summary>
        static string Scope(Settings s)
        {
            var c = s.Snapshot();
            return string.Join("|", new[] { "DefaultSvrIp", "qk_user", "controller_port", "controller_http", "auto_detect_server", "cloud_url" }.Select(k => J.S(c, k, "")));
        }
        public static void Remember(Settings s, IPAddress address, int port)
        {
            // Only IPv4 addresses with a port from 1 to 65535 are remembered; any other input
            // returns without a change.
            if (address == null || address.AddressFamily != AddressFamily.InterNetwork || port < 1 || port > 65535) return;
            var route = new Route { Scope = Scope(s), Url = "http://" + address + ":" + port, At = DateTime.UtcNow };
            // changed is true when the root had no route or its scope or URL differs; a newer
            // timestamp alone does not count.
            Route old; bool changed = !routes.TryGetValue(s.Root, out old) || old.Scope != route.Scope || old.Url != route.Url;
            routes[s.Root] = route;
            var f = System.IO.Path.Combine(s.Root, "controller-download-route.json");
            // The file is rewritten on a change, when it is missing, or when it is over an hour
            // old, so a steady route refreshes its stamp hourly instead of on every call.
            // IOException and UnauthorizedAccessException are swallowed, which leaves only the
            // in-memory route.
            try { if (changed || !System.IO.File.Exists(f) || DateTime.UtcNow - System.IO.File.GetLastWriteTimeUtc(f) > TimeSpan.FromHours(1)) J.Atomic(f, J.Write(new Dictionary<string, object> { { "scope", route.Scope }, { "url", route.Url }, { "at", route.At.ToString("o") } }), true); }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        static string StoredRoute(Settings s)
        {
            try
            {
                var f = System.IO.Path.Combine(s.Root, "controller-download-route.json");
                // Files larger than 8192 bytes are rejected before they are read.
                if (!System.IO.File.Exists(f) || new System.IO.FileInfo(f).Length > 8192) return "";
                var v = J.Map(J.Read(System.IO.File.ReadAllText(f)));
                DateTime at;
                // The stored route counts only under the current scope, when it is under 7 days
                // old and at most 5 minutes in the future; an entry written 8 days ago yields an
                // empty string.
                if (J.S(v, "scope", "") != Scope(s) || !DateTime.TryParse(J.S(v, "at", ""), out at) || DateTime.UtcNow - at.ToUniversalTime() >= TimeSpan.FromDays(7) || at.ToUniversalTime() > DateTime.UtcNow.AddMinutes(5)) return "";
                Uri u;
                IPAddress a;
                return Uri.TryCreate(J.S(v, "url", ""), UriKind.Absolute, out u) && u.Scheme == "http" && u.UserInfo.Length == 0 && u.AbsolutePath == "/" && u.Query.Length == 0 && u.Fragment.Length == 0 && IPAddress.TryParse(u.Host, out a) && LanPackages.Local(a) ? u.GetLeftPart(UriPartial.Authority) : "";
            }
            catch { return ""; }
        }
        public static List<string> Controllers(Settings s, Dictionary<string, object> command = null)
        {
            var c = s.Snapshot();
            var result = new List<string>();
            var address = command == null ? "" : J.S(command, "_controller_address", "");
            var port = command == null ? 0 : J.I(command, "httpport", J.I(c, "controller_http", 9167));
            if (address != "" && port > 0 && port <= 65535) result.Add("http://" + address + ":" + port);
            Route route;
            // An in-memory route is used only for 5 minutes and only under the current scope;
            // after that the stored file is the next source.
            if (routes.TryGetValue(s.Root, out route) && route.Scope == Scope(s) && (DateTime.UtcNow - route.At).TotalMinutes < 5) result.Add(route.Url);
            var stored = StoredRoute(s);
            if (stored != "") result.Add(stored);
            address = J.S(c, "DefaultSvrIp", ""); port = J.I(c, "controller_http", 9167);
            if (address != "" && port > 0 && port <= 65535) result.Add("http://" + address + ":" + port);
            // Distinct keeps first occurrences, so the priority order holds: command address,
            // fresh memory route, stored route, configured server.
            return result.Distinct().ToList();
        }
        static List<string> Discover(Settings s, CancellationToken token, Action<string> log)
        {
            // requested is taken before waiting on the gate, so a round that finished while this
            // caller waited counts as fresh and is not repeated.
            var probe = probes.GetOrAdd(s.Root, delegate { return new Probe(); });
            var requested = DateTime.UtcNow;
            probe.Gate.Wait(token);
            try
            {
                var c = s.Snapshot();
                var scope = Scope(s);
                // concurrent install or update waiters share one round,
                // instead of serially waiting one after another
                if (probe.Scope == scope && probe.At >= requested) return Controllers(s);
                var candidates = new List<IPAddress>(); IPAddress address;
                var server = J.S(c, "DefaultSvrIp", "");
                if (server != "")
                {
                    // A literal IP is used as it is; a host name gets at most 1.5 seconds of DNS
                    // lookup, and lookup failures other than cancellation are ignored.
                    if (IPAddress.TryParse(server, out address)) candidates.Add(address);
                    else try { var resolve = Dns.GetHostAddressesAsync(server); if (resolve.Wait(1500, token)) candidates.AddRange(resolve.Result); } catch (OperationCanceledException) { throw; } catch { }
                }
                Uri address_url;
                // Hosts from the current controller list are probed too, but only URLs whose host
                // is a literal IP.
                foreach (var value in Controllers(s)) if (Uri.TryCreate(value, UriKind.Absolute, out address_url) && IPAddress.TryParse(address_url.Host, out address)) candidates.Add(address);
                // Broadcast addresses are added only when auto-detection is on and no server is
                // configured.
                if (J.B(c, "auto_detect_server", false) && server == "") candidates.AddRange(LanPackages.Broadcasts());
                if (candidates.Count > 0 && log != null) log("正在重新查找群控下载服务");
                var found = LanPackages.FindControllers(J.I(c, "controller_port", 9169), token, candidates, 1800);
                // Each controller that is found is remembered, so the Controllers call below and
                // later calls list it.
                foreach (var value in found) { var u = new Uri(value); Remember(s, IPAddress.Parse(u.Host), u.Port); }
                // Marking the round done lets callers queued on the gate return early through the
                // check above.
                probe.At = DateTime.UtcNow; probe.Scope = scope;
                return found.Concat(Controllers(s)).Distinct().ToList();
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { probe.At = DateTime.UtcNow; probe.Scope = Scope(s); if (log != null) log("群控下载服务暂不可达，继续尝试其他下载来源"); return Controllers(s); }
            finally { probe.Gate.Release(); }
        }
        /// <summary>
        /// Lazy sequence: Discover runs only when the caller enumerates past the first list, so a
        /// hit on a known controller skips probing. Entries can repeat across the two parts.
        /// </summary>
        static IEnumerable<string> DownloadControllers(Settings s, Dictionary<string, object> command, CancellationToken token, Action<string> log = null)
        {
            foreach (var v in Controllers(s, command)) yield return v;
            foreach (var v in Discover(s, token, log)) yield return v;
        }
        public static string Acquire(Settings s, string type, string hash, string sha, IEnumerable<string> urls, Dictionary<string, object> command, CancellationToken token, Action<string> log = null, Action<string, long, long> progress = null)
        {
            var c = s.Snapshot();
            var origin = new Uri(J.S(c, "cloud_url", "").TrimEnd('/') + "/");
            var immutable = urls.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => {
                var value = new Uri(origin, x);
                if (origin.Scheme == "https" && value.Scheme == "http" && value.Host == origin.Host) value = new UriBuilder(value) { Scheme = "https", Port = origin.Port }.Uri;
                return value.AbsoluteUri; }).ToArray();
            return LanPackages.Acquire(s.Root, type, hash, sha, DownloadControllers(s, command, token, log), immutable, J.I(c, "listen_port", 9168), 0, token, log, progress, null);
        }
        public static byte[] Feed(Settings s, string name, string path, int max, CancellationToken token)
        {
            // Controllers are tried in order, and any error other than cancellation moves on to
            // the next one, including a rejected cores list. The cloud path is the last resort.
            foreach (var controller in DownloadControllers(s, null, token).Distinct())
                try
                {
                    var data = LanPackages.Fetch(controller + "/shared-feed?name=" + Uri.EscapeDataString(name), max, token, true);
                    // A cores feed with no entry that has a non-empty corename is treated as a
                    // failure.
                    if (name == "cores" && !Wire.Catalog(data).Select(J.Map).Any(value => J.S(value, "corename") != "")) throw new System.IO.InvalidDataException("内核清单为空");
                    return data;
                }
                catch (OperationCanceledException) { throw; }
                catch { }
            return Client.Catalog.Fetch(J.S(s.Snapshot(), "cloud_url", "").TrimEnd('/') + "/" + path, max, token, false);
        }

        public static byte[] FreshFeed(Settings s, string path, int max, CancellationToken token)
        {
            // Keeps the URL valid when the cache-busting parameter is appended to a path that
            // already has a query.
            var separator = path.Contains("?") ? "&" : "?";
            // Only cores.php? and pools.php? paths map to a shared feed; any other path goes
            // straight to the cloud.
            var feed = path.StartsWith("cores.php?", StringComparison.OrdinalIgnoreCase) ? "cores"
                : path.StartsWith("pools.php?", StringComparison.OrdinalIgnoreCase) ? "pools" : "";
            if (feed != "")
                foreach (var controller in DownloadControllers(s, null, token).Distinct())
                    try
                    {
                        var data = LanPackages.Fetch(controller + "/shared-feed?name=" + feed + "&fresh=1", max, token, true);
                        // One valid entry is enough: a cores entry needs a corename, and a pools
                        // entry needs bill, name and server all non-empty.
                        if (!Wire.Catalog(data).Select(J.Map).Any(value => feed == "cores"
                            ? J.S(value, "corename") != ""
                            : J.S(value, "bill") != "" && J.S(value, "name") != "" && J.S(value, "server") != ""))
                            throw new System.IO.InvalidDataException("清单为空或无效");
                        return data;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { }
            // A new GUID in _refresh makes every cloud request URL unique.
            return Client.Catalog.Fetch(J.S(s.Snapshot(), "cloud_url", "").TrimEnd('/') + "/" + path + separator + "_refresh=" + Guid.NewGuid().ToString("N"), max, token, true);
        }

        public static void Progress(Settings s, string id, string phase, long bytes = 0, long total = 0)
        {
            // Ids that fail LanPackages.Hash(id, 32) are dropped and leave the stored line as it
            // was.
            if (!LanPackages.Hash(id, 32)) return;
            // Stored as id|phase|bytes|total|unix-seconds, with negative counts clamped to 0; each
            // call replaces the previous line for the root.
            transfers[s.Root] = id + "|" + phase + "|" + Math.Max(0, bytes) + "|" + Math.Max(0, total) + "|" + DateTimeOffset.UtcNow.ToUnixSeconds();
        }
        /// <summary>
        /// Returns an empty string when no progress has been recorded for this root.
        /// </summary>
        public static string Transfer(Settings s) { string v; return transfers.TryGetValue(s.Root, out v) ? v : ""; }
    }

    static class DownloadTime
    {
        public static long ToUnixSeconds(this DateTimeOffset value)
        {
            // Whole seconds since the Unix epoch; the cast truncates the fraction toward zero.
            return (long)(value - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero)).TotalSeconds;
        }
    }
}
