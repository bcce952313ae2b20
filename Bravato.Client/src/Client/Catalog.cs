/*
 * Keeps the client's core and pool catalogs in memory, refreshes them from the cloud feeds, and
 * turns a mining task into a launch description backed by an installed, verified core. Rows are
 * parsed by Wire.Catalog and held under `gate`, and readers such as Cores, Pools and Select take
 * that lock and return cloned rows. The refresh methods queue on refreshGate and write a cache
 * file only after the downloaded feed passes a non-empty check. Prepare chains Select, InstallCore
 * (download, 7za listing check, extraction, storage install) and ResolveExe, and Command later
 * fills the returned template. Custom pools live in a separate text file that overrides cloud
 * pools with the same bill and name, and Prefetch, ReadyCores and ReadyTask keep per-core records
 * that allow an offline fallback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Bravato.Client
{
    public sealed class Catalog
    {
        /// <summary>
        /// Source of Root, under which every cache, custom pool file, download folder and
        /// core-updates record is placed.
        /// </summary>
        private readonly Settings settings;
        /// <summary>
        /// Used by DecodeOutput as the code page for tool output that is not valid UTF-8 when the
        /// caller passes no code page.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern uint GetOEMCP();
        /// <summary>
        /// Guards the cores and pools arrays and every read-modify-write of the custom pool file,
        /// so readers never see a half-swapped catalog.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Single-permit semaphore that queues the refresh methods and MigrateLegacyCores against
        /// each other. It is separate from gate, so catalog reads go on while a slow download holds
        /// it.
        /// </summary>
        private readonly SemaphoreSlim refreshGate = new SemaphoreSlim(1);
        /// <summary>
        /// Parsed rows as loaded. The array is replaced as a whole and never changed in place, and
        /// readers map and clone each row before returning it.
        /// </summary>
        private object[] cores = new object[0];
        private object[] pools = new object[0];
        /// <summary>
        /// Both callbacks default to empty delegates, so they can be invoked without null checks.
        /// Progress takes a label and a percent, where -1 means the total is unknown.
        /// </summary>
        public Action<string> Log = delegate { };
        public Action<string, int> Progress = delegate { };

        /// <summary>
        /// Loads the caches at once, so Cores works right after construction. Missing or unreadable
        /// files give empty arrays instead of throwing.
        /// </summary>
        public Catalog(Settings s)
        {
            settings = s;
            Load();
        }

        /// <summary>
        /// Re-reads both cache files. Refresh calls it after writing new files, because those
        /// writes do not touch the arrays.
        /// </summary>
        public void Load()
        {
            lock (gate)
            {
                cores = ReadCache("bravato.cores.db");
                pools = ReadCache("bravato.pools.db");
            }
        }

        /// <summary>
        /// Looks in Root, then the bundled data folder, then defaults with the extension swapped,
        /// e.g. bravato.cores.db becomes defaults/bravato.cores.bin. A parse failure is logged and
        /// yields an empty array, so a damaged cache cannot break the constructor.
        /// </summary>
        private object[] ReadCache(string name)
        {
            var path = Path.Combine(settings.Root, name);
            // 自定义数据目录丢失时回落到安装包捆绑的默认数据目录。
            if (!File.Exists(path))
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
            if (!File.Exists(path))
                path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "defaults", name.Replace(".db", ".bin"));
            if (!File.Exists(path)) return new object[0];
            try { return Wire.Catalog(File.ReadAllBytes(path)); }
            catch (Exception ex) { Log(name + " 无法解析：" + ex.Message); return new object[0]; }
        }

        /// <summary>
        /// Drops rows with a blank corename, reverses feed order, then sorts by the old flag with
        /// false first. OrderBy is stable, so each group keeps the reversed order: feed A, B(old),
        /// C gives C, A, B. Select relies on this order when the task does not pin a version.
        /// </summary>
        public List<Dictionary<string, object>> Cores()
        {
            lock (gate)
            {
                return Enumerable.Select(Enumerable.OrderBy(Enumerable.Reverse(Enumerable.Where(Enumerable.Select(cores, J.Map),
                    (Func<Dictionary<string, object>, bool>)(x => J.S(x, "corename", "") != ""))),
                    (Func<Dictionary<string, object>, bool>)(x => J.B(x, "old", false))), (Func<Dictionary<string, object>, Dictionary<string, object>>)J.Clone).ToList();
            }
        }

        /// <summary>
        /// Starts from cloud rows whose bill matches ignoring case. Each custom row for that bill
        /// then replaces any cloud row with the same name and is marked _local, the marker that
        /// SavePool and DeletePool check.
        /// </summary>
        public List<Dictionary<string, object>> Pools(string bill)
        {
            lock (gate)
            {
                var result = Enumerable.Select(Enumerable.Where(Enumerable.Select(pools, J.Map),
                    (Func<Dictionary<string, object>, bool>)(x => J.S(x, "bill", "").Equals(bill, StringComparison.OrdinalIgnoreCase))), (Func<Dictionary<string, object>, Dictionary<string, object>>)J.Clone).ToList();
                // CustomPools re-reads the file on each call, so edits made by SavePool show up
                // without a reload.
                foreach (var row in Enumerable.Where(CustomPools(), (Func<Dictionary<string, object>, bool>)(x => J.S(x, "bill", "").Equals(bill, StringComparison.OrdinalIgnoreCase))))
                {
                    result.RemoveAll(x => J.S(x, "name", "").Equals(J.S(row, "name", ""), StringComparison.OrdinalIgnoreCase));
                    row["_local"] = true;
                    result.Add(row);
                }
                return result;
            }
        }

        /// <summary>
        /// Returns an empty list when the file is absent. A file that fails to parse throws to the
        /// caller instead of being skipped.
        /// </summary>
        private List<Dictionary<string, object>> CustomPools()
        {
            var path = Path.Combine(settings.Root, "bravato.pools");
            if (!File.Exists(path)) return new List<Dictionary<string, object>>();
            return Enumerable.Select(Enumerable.Select(J.List(J.Read(File.ReadAllText(path, System.Text.Encoding.UTF8))), J.Map), (Func<Dictionary<string, object>, Dictionary<string, object>>)J.Clone).ToList();
        }

        /// <summary>
        /// Requires bill, name and server to be non-blank and free of control characters before the
        /// file is touched. The edited local row is removed by its old bill and name, so a rename
        /// leaves no stale entry, and any row with the new bill and name is removed so duplicates
        /// never build up.
        /// </summary>
        public void SavePool(Dictionary<string, object> original, Dictionary<string, object> value)
        {
            lock (gate)
            {
                var rows = CustomPools();
                foreach (var k in new[] { "bill", "name", "server" })
                    if (string.IsNullOrWhiteSpace(J.S(value, k, "")) ||
                        J.S(value, k, "").Any(char.IsControl))
                        throw new ArgumentException("币种、矿池名称和地址不能为空或包含控制字符");
                // When the original came from the cloud feed, nothing is removed, and saving
                // creates a local override that Pools shows in its place.
                if (original != null && J.B(original, "_local", false))
                    rows.RemoveAll(x => J.S(x, "bill", "").Equals(J.S(original, "bill", ""), StringComparison.OrdinalIgnoreCase)
                        && J.S(x, "name", "").Equals(J.S(original, "name", ""), StringComparison.OrdinalIgnoreCase));
                rows.RemoveAll(x => J.S(x, "bill", "").Equals(J.S(value, "bill", ""), StringComparison.OrdinalIgnoreCase)
                    && J.S(x, "name", "").Equals(J.S(value, "name", ""), StringComparison.OrdinalIgnoreCase));
                // Works on a clone, so the caller's row keeps its _local marker while the written
                // copy drops it; the marker is set only at read time by Pools.
                var clean = J.Clone(value);
                clean.Remove("_local");
                rows.Add(clean);
                J.Atomic(Path.Combine(settings.Root, "bravato.pools"), J.Write(rows), true);
            }
        }

        /// <summary>
        /// Rejects rows without the _local marker, because cloud rows cannot be removed from the
        /// feed. A local row with no match in the file just rewrites the file unchanged.
        /// </summary>
        public void DeletePool(Dictionary<string, object> value)
        {
            if (!J.B(value, "_local", false))
                throw new InvalidOperationException("此条来自云端清单，只能删除本地自定义矿池");
            lock (gate)
            {
                var rows = CustomPools();
                rows.RemoveAll(x => J.S(x, "bill", "").Equals(J.S(value, "bill", ""), StringComparison.OrdinalIgnoreCase)
                    && J.S(x, "name", "").Equals(J.S(value, "name", ""), StringComparison.OrdinalIgnoreCase));
                J.Atomic(Path.Combine(settings.Root, "bravato.pools"), J.Write(rows), true);
            }
        }

        /// <summary>
        /// Collects coin names from every core, drops blanks, removes duplicates ignoring case and
        /// keeps the spelling met first in Cores order, then sorts with the default string
        /// comparer.
        /// </summary>
        public string[] Bills()
        {
            return Enumerable.Where(Enumerable.SelectMany(Cores(), (Func<Dictionary<string, object>, IEnumerable<string>>)(c => Enumerable.Select(Enumerable.Select(J.List(J.Get(c, "coins")), J.Map), (Func<Dictionary<string, object>, string>)(x => J.S(x, "name", ""))))),
                (Func<string, bool>)(x => x != "")).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy((Func<string, string>)(x => x)).ToArray();
        }

        /// <summary>
        /// Returns the cores whose coin list contains the bill ignoring case, in Cores order, so
        /// the first entry is the one Select would pick for an unpinned version.
        /// </summary>
        public List<Dictionary<string, object>> ForCoin(string bill)
        {
            return Cores().Where(c => Enumerable.Select(Enumerable.Select(J.List(J.Get(c, "coins")), J.Map), (Func<Dictionary<string, object>, Dictionary<string, object>>)(x => x)).Any(x => J.S(x, "name", "").Equals(bill, StringComparison.OrdinalIgnoreCase))).ToList();
        }

        /// <summary>
        /// The hash must be exactly 32 hex digits and is lowercased before lookup. A directory
        /// known to CoreStorage wins; otherwise the path is cache/&lt;hash&gt; under Root. A bad
        /// hash throws InvalidDataException, which Installed turns into false.
        /// </summary>
        private string CoreDirectory(Dictionary<string, object> core)
        {
            var hash = J.S(core, "hash", "").ToLowerInvariant();
            if (hash.Length != 32 || hash.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("核心包缺少有效 MD5");
            return new CoreStorage(settings).Find(hash) ?? J.ChildPath(Path.Combine(settings.Root, "cache"), hash);
        }
        /// <summary>
        /// Holds refreshGate so a migration never runs while a feed refresh is writing.
        /// </summary>
        public void MigrateLegacyCores(CancellationToken token)
        {
            refreshGate.Wait(token);
            try { new CoreStorage(settings).Migrate(token, Log); }
            finally { refreshGate.Release(); }
        }
        public Dictionary<string, object> RelocateLaunch(Dictionary<string, object> launch, CancellationToken token)
        {
            return new CoreStorage(settings).Relocate(launch, token);
        }

        /// <summary>
        /// Always returns a clone of the task. Devices and platform are added only when a corename
        /// is set, and exe only when the core is installed. Select can still throw for an unknown
        /// core or an unsupported coin.
        /// </summary>
        public Dictionary<string, object> DeviceProbe(Dictionary<string, object> task)
        {
            var result = new Dictionary<string, object> { { "task", J.Clone(task) } };
            if (J.S(task, "corename", "") == "") return result;
            var core = Select(task);
            result["devices"] = J.Get(core, "devices");
            result["platform"] = J.S(core, "platform", "");
            if (Installed(core))
            {
                var coin = Coin(core, J.S(task, "bill", ""));
                result["exe"] = ResolveExe(CoreDirectory(core), J.S(coin, "exe", ""));
            }
            return result;
        }

        /// <summary>
        /// True only when the directory exists, is not a reparse point, and holds a .verified
        /// marker whose text equals the hash ignoring case. Any exception, such as a malformed hash
        /// or an IO error, gives false.
        /// </summary>
        public bool Installed(Dictionary<string, object> core)
        {
            try
            {
                var directory = CoreDirectory(core);
                return Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0
                    && File.Exists(Path.Combine(directory, ".verified"))
                    && File.ReadAllText(Path.Combine(directory, ".verified")).Equals(J.S(core, "hash", ""), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Refuses the core whose hash equals activeHash, and does nothing when the core is not
        /// installed. The directory is moved into a trash folder instead of deleted. The trash
        /// folder sits inside storage when the source does, and under cache otherwise.
        /// </summary>
        public void Uninstall(Dictionary<string, object> core, string activeHash)
        {
            lock (gate)
            {
                if (J.S(core, "hash", "").Equals(activeHash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("请先停止正在使用此内核的挖矿任务");
                if (!Installed(core)) return;
                var storage = new CoreStorage(settings);
                var source = CoreDirectory(core);
                var trash = storage.Contains(source) ? Path.Combine(storage.Root, ".uninstalled") : Path.Combine(settings.Root, "cache", "uninstalled");
                CoreStorage.NoLinks(trash);
                Directory.CreateDirectory(trash);
                // The GUID suffix keeps repeated uninstalls of the same hash from colliding in the
                // trash folder.
                Directory.Move(source, Path.Combine(trash, Path.GetFileName(source) + "-" + Guid.NewGuid().ToString("N")));
                Log("已卸载内核：" + J.S(core, "corename", ""));
            }
        }

        /// <summary>
        /// Takes the first core in Cores order whose name matches, where a corever of 0 in the task
        /// means any version. When none matches, or the task pins another hash, it looks for a
        /// ready record with the same name, hash and version, else keeps the first pick. Example: a
        /// task pinned to H1 while the catalog lists H2 uses an installed H1 record, or fails the
        /// hash check if none exists.
        /// </summary>
        public Dictionary<string, object> Select(Dictionary<string, object> t)
        {
            var core = Cores().FirstOrDefault(x => J.S(x, "corename", "") == J.S(t, "corename", "") && (J.I(t, "corever", 0) == 0 || J.I(t, "corever", 0) == J.I(x, "corever", 0)));
            if (core == null || (J.S(t, "corehash", "") != "" && !J.S(t, "corehash", "").Equals(J.S(core, "hash", ""), StringComparison.OrdinalIgnoreCase)))
                core = ReadyCores().FirstOrDefault(x => J.S(x, "corename", "") == J.S(t, "corename", "") && J.S(x, "hash", "").Equals(J.S(t, "corehash", ""), StringComparison.OrdinalIgnoreCase) && (J.I(t, "corever", 0) == 0 || J.I(t, "corever", 0) == J.I(x, "corever", 0))) ?? core;
            // The message asks for a catalog refresh; Prepare catches this exception type and does
            // exactly one Refresh before retrying.
            if (core == null) throw new InvalidDataException("清单中没有该内核或版本，请刷新清单：" + J.S(t, "corename", ""));
            if (J.S(t, "corehash", "") != "" && !J.S(t, "corehash", "").Equals(J.S(core, "hash", ""), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("核心校验值已变化，请刷新群控清单");
            if (Coin(core, J.S(t, "bill", "")) == null) throw new InvalidDataException("核心不支持币种：" + J.S(t, "bill", ""));
            return core;
        }

        /// <summary>
        /// Returns the first coin entry whose name matches the bill ignoring case, or null. Select,
        /// Prepare and ReadyTask use null to reject unsupported coins.
        /// </summary>
        public static Dictionary<string, object> Coin(Dictionary<string, object> c, string bill)
        {
            return Enumerable.Select(J.List(J.Get(c, "coins")), J.Map).FirstOrDefault(x => J.S(x, "name", "").Equals(bill, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Fetches both feeds with a 16 MiB cap, and each must parse to at least one row before it
        /// is saved. Cores are written before pools are fetched. If the pools step fails, the new
        /// cores file stays on disk but Load is skipped, so memory keeps the old rows until the
        /// next Load.
        /// </summary>
        public void Refresh(CancellationToken token)
        {
            refreshGate.Wait(token);
            try
            {
                // Each entry holds the cache file name, the feed key passed to
                // ClientDownloads.Feed, and the relative feed query.
                foreach (var item in new[] { new[] { "bravato.cores.db", "cores", "cores.php?os=0&ver=0&app_ver=461" }, new[] { "bravato.pools.db", "pools", "pools.php?ver=0" } })
                {
                    var bytes = ClientDownloads.Feed(settings, item[1], item[2], 16 * 1024 * 1024, token);
                    if (Wire.Catalog(bytes).Length == 0) throw new InvalidDataException("清单为空");
                    SaveBinary(Path.Combine(settings.Root, item[0]), bytes);
                }
                Load(); Log("内核与矿池清单已刷新");
            }
            finally { refreshGate.Release(); }
        }
        /// <summary>
        /// forceFresh picks FreshFeed, and otherwise Feed with the cores key. The feed must contain
        /// at least one named core. After the cancellation check, nothing is written, so a
        /// cancelled refresh leaves the cache as it was.
        /// </summary>
        public void RefreshCores(CancellationToken token, bool forceFresh = true)
        {
            refreshGate.Wait(token);
            try
            {
                var bytes = forceFresh
                    ? ClientDownloads.FreshFeed(settings, "cores.php?os=0&ver=0&app_ver=461", 16 * 1024 * 1024, token)
                    : ClientDownloads.Feed(settings, "cores", "cores.php?os=0&ver=0&app_ver=461", 16 * 1024 * 1024, token);
                var rows = Wire.Catalog(bytes);
                if (!Enumerable.Any(Enumerable.Select(rows, J.Map), (Func<Dictionary<string, object>, bool>)(x => J.S(x, "corename", "") != "")))
                    throw new InvalidDataException("内核清单为空或无效");
                token.ThrowIfCancellationRequested();
                // Writes the file and swaps the array under one lock, so readers see disk and
                // memory change together.
                lock (gate)
                {
                    SaveBinary(Path.Combine(settings.Root, "bravato.cores.db"), bytes);
                    cores = rows;
                }
            }
            finally { refreshGate.Release(); }
        }

        /// <summary>
        /// When a bill is given and the fresh feed has no row for it, the feed is fetched once more
        /// directly, with a random query value and no-cache headers. The result is kept only if at
        /// least one row has a bill, name and server.
        /// </summary>
        public void RefreshPools(CancellationToken token, string bill = "")
        {
            refreshGate.Wait(token);
            try
            {
                var bytes = ClientDownloads.FreshFeed(settings, "pools.php?ver=0", 16 * 1024 * 1024, token);
                var rows = Wire.Catalog(bytes);
                if (bill != "" && !Enumerable.Any(Enumerable.Select(rows, J.Map), (Func<Dictionary<string, object>, bool>)(x => J.S(x, "bill", "").Equals(bill, StringComparison.OrdinalIgnoreCase))))
                {
                    // The trailing slash is trimmed so joining with the path gives a single slash;
                    // the GUID makes each retry URL unique.
                    var baseUrl = J.S(settings.Snapshot(), "cloud_url", "").TrimEnd('/');
                    var noCacheUrl = baseUrl + "/pools.php?ver=0&_refresh=" + Guid.NewGuid().ToString("N");
                    bytes = Fetch(noCacheUrl, 16 * 1024 * 1024, token, true);
                    rows = Wire.Catalog(bytes);
                }
                if (!Enumerable.Any(Enumerable.Select(rows, J.Map), (Func<Dictionary<string, object>, bool>)(x => J.S(x, "bill", "") != "" && J.S(x, "name", "") != "" && J.S(x, "server", "") != ""))) throw new InvalidDataException("矿池清单为空或无效");
                token.ThrowIfCancellationRequested();
                lock (gate) { SaveBinary(Path.Combine(settings.Root, "bravato.pools.db"), bytes); pools = rows; }
            }
            finally { refreshGate.Release(); }
        }

        /// <summary>
        /// Returns early when the file already holds the same bytes. Otherwise it writes a
        /// GUID-named temp file beside the target, then replaces the target (keeping a .bak copy)
        /// or moves the temp into place. The finally block removes the temp file if Replace or Move
        /// left it behind.
        /// </summary>
        public static void SaveBinary(string p, byte[] b)
        {
            if (File.Exists(p) && File.ReadAllBytes(p).SequenceEqual(b)) return;
            var temporary = p + "." + Guid.NewGuid().ToString("N") + ".tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllBytes(temporary, b);
            try { if (File.Exists(p)) File.Replace(temporary, p, p + ".bak", true); else File.Move(temporary, p); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// Buffers the whole response in memory, so max also caps memory use; Refresh and
        /// RefreshPools pass 16 MiB.
        /// </summary>
        public static byte[] Fetch(string url, int max, CancellationToken token, bool fresh = false)
        {
        using (var m = new MemoryStream()) { Download(url, m, max, token, null, fresh); return m.ToArray(); }
        }

        /// <summary>
        /// Accepts only absolute http or https URLs without user info. Redirects are followed by
        /// hand: the loop makes at most six requests, so up to five redirects can lead to a final
        /// response. The system proxy is bypassed, and the timeouts are 15 s for the response and
        /// 120 s for each read or write.
        /// </summary>
        public static void Download(string url, Stream dest, long max, CancellationToken token, Action<int> progress = null, bool fresh = false)
        {
            Uri current;
            if (!Uri.TryCreate(url, UriKind.Absolute, out current) || ((current.Scheme != "http" && current.Scheme != "https") || current.UserInfo != "")) throw new InvalidDataException("下载地址无效");
            for (var redirect = 0; redirect < 6; redirect++)
            {
                token.ThrowIfCancellationRequested();
                var req = (HttpWebRequest)WebRequest.Create(current); req.Timeout = 15000; req.ReadWriteTimeout = 120000; req.AllowAutoRedirect = false; req.UserAgent = "Bravato-Client/5.0.34"; req.Proxy = null;
                if (fresh) { req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore); req.Headers[HttpRequestHeader.CacheControl] = "no-cache, no-store"; req.Headers[HttpRequestHeader.Pragma] = "no-cache"; }
                // Registering Abort makes cancellation interrupt a blocking GetResponse or Read.
                // The catch then turns the WebException this causes into an
                // OperationCanceledException.
                using (token.Register(req.Abort)) try
                {
                using (var res = (HttpWebResponse)req.GetResponse())
                {
                    var code = (int)res.StatusCode;
                    if (code >= 300 && code < 400)
                    {
                        // A relative Location is resolved against the current URL. The check
                        // rejects any step from https down to http.
                        var next = new Uri(current, res.Headers["Location"]);
                        if ((next.Scheme != "http" && next.Scheme != "https") || next.UserInfo != "" || (current.Scheme == "https" && next.Scheme != "https")) throw new IOException("下载重定向不合法");
                        current = next;
                        continue;
                    }
                    if (code != 200) throw new IOException("下载 HTTP " + code);
                    // 未知长度的 HTTP/1.1 流仍受下面累计上限保护。
                    if (res.ContentLength > max) throw new IOException("下载文件过大");
                    using (var s = res.GetResponseStream())
                    {
                        var b = new byte[65536]; long total = 0; int n;
                        while ((n = s.Read(b, 0, b.Length)) > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            total += n; if (total > max) throw new IOException("下载文件过大"); dest.Write(b, 0, n);
                            // Example: 32768 of 65536 bytes reports 50. An unknown length
                            // (ContentLength -1) reports -1.
                            if (progress != null) progress(res.ContentLength > 0 ? (int)(total * 100 / res.ContentLength) : -1);
                        }
                        // A declared length must match the bytes received exactly, so a cut
                        // connection is not taken as a complete file.
                        if (res.ContentLength >= 0 && total != res.ContentLength) throw new IOException("下载文件不完整");
                    }
                    return;
                }
                }
                catch (WebException) { token.ThrowIfCancellationRequested(); throw; }
            }
            throw new IOException("下载重定向次数过多");
        }

        /// <summary>
        /// Requires a wallet and a pool server. A failing Select triggers one Refresh and a second
        /// Select, whose failure propagates. The backup pool is validated before the core is
        /// installed, then the exe is resolved and the coin must supply a cmd template.
        /// </summary>
        public Dictionary<string, object> Prepare(Dictionary<string, object> task, CancellationToken token)
        {
            if (J.S(task, "wallet", "") == "" || J.S(task, "pool_server", "") == "") throw new ArgumentException("请填写钱包和矿池");
            Dictionary<string, object> core;
            try { core = Select(task); } catch (InvalidDataException) { Refresh(token); core = Select(task); }
            var coin = Coin(core, J.S(task, "bill", ""));
            var coreHash = J.S(core, "hash", "").ToLowerInvariant();
            if (J.S(task, "bill", "").Equals("neb", StringComparison.OrdinalIgnoreCase) && J.S(core, "corename", "").StartsWith("invminer", StringComparison.OrdinalIgnoreCase))
                Log("NEB 首次启动会进行显卡和数据集自检，可能需要数分钟；请等待核心窗口显示连接矿池。平台已提供 InnovLab（INVminer）矿池选项。");
            var backupServer = BackupPool.Validate(J.S(task, "backup_pool_server", ""), J.S(task, "pool_server", ""));
            var root = InstallCore(core, coin, task, token, false);
            ClientDownloads.Progress(settings, J.S(task, "core_request", ""), "ready");
            var storage = new CoreStorage(settings);
            var exe = ResolveExe(root, J.S(coin, "exe", ""));
            var cmd = J.S(coin, "cmd", "");
            if (cmd == "") throw new InvalidDataException("内核缺少启动模板");
            var prepared = J.Clone(task);
            prepared["backup_pool_server"] = backupServer;
            // Pins the prepared task to the resolved hash and version, so a later Select picks
            // this same core even after the catalog changes.
            prepared["corehash"] = coreHash; prepared["corever"] = J.I(core, "corever", 0);
            // Takes the folder that holds the exe in the coin template, after turning slashes into
            // backslashes; e.g. {app}\m1\run.exe gives m1.
            var exeName = Path.GetFileName(Path.GetDirectoryName(J.S(coin, "exe", "").Replace('/', '\\')));
            // root is the parent of the storage root, and the dll is expected beside the exe. kind
            // is 1 only for platform a, and 2 otherwise.
            return new Dictionary<string, object> { { "task", prepared }, { "exe", exe }, { "root", Path.GetDirectoryName(storage.Root) }, { "dll", Path.Combine(Path.GetDirectoryName(exe), "bravato.dll") }, { "template", storage.Template(cmd, exeName, root) }, { "unit", J.S(coin, "unit", "H/s") }, { "backup_templates", J.List(J.Get(core, "bakpool")) }, { "backup_template", Convert.ToString(J.List(J.Get(core, "bakpool")).FirstOrDefault()) }, { "devices", J.Get(core, "devices") }, { "platform", J.S(core, "platform", "") }, { "kind", J.S(core, "platform", "") == "a" ? 1 : 2 } };
        }

        /// <summary>
        /// quiet swaps Log and Progress for empty delegates, but ClientDownloads.Progress is still
        /// called with an empty request id. The order is: storage lookup, then import of a legacy
        /// cache, then a fresh download into a unique temp folder. The temp folder is deleted in
        /// finally whether install succeeds or fails.
        /// </summary>
        private string InstallCore(Dictionary<string, object> core, Dictionary<string, object> coin, Dictionary<string, object> task, CancellationToken token, bool quiet)
        {
            var log = quiet ? new Action<string>(_ => { }) : Log;
            var progress = quiet ? new Action<string, int>((_, p) => { }) : Progress;
            var hash = J.S(core, "hash", "").ToLowerInvariant();
            if (hash.Length != 32 || hash.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("核心包缺少有效 MD5");
            var storage = new CoreStorage(settings);
            var final = storage.Find(hash); var cacheRoot = Path.Combine(settings.Root, "cache", hash);
            // 兼容 v3 旧有缓存
            var verified = Path.Combine(cacheRoot, ".verified");
            // A legacy cache counts only when its trimmed .verified text equals the hash;
            // ImportLegacy then takes the place of a download.
            if (final == null && File.Exists(verified) && File.ReadAllText(verified).Trim().Equals(hash, StringComparison.OrdinalIgnoreCase)) final = storage.ImportLegacy(cacheRoot, hash, token);
            if (final == null)
            {
                var temp = Path.Combine(settings.Root, "cache", "download-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
                var dl = Path.Combine(temp, "core.7z"); var archive = Path.Combine(temp, "app"); Directory.CreateDirectory(archive);
                try
                {
                    var nextProgress = DateTime.MinValue;
                    // All three url fields are passed in, even blank ones. The callback forwards
                    // every update to ClientDownloads but throttles the local progress to one
                    // every 500 ms, except when bytes equals total, so 100 percent is always
                    // shown.
                    var resolvedPackage = ClientDownloads.Acquire(settings, "core", hash, "", new[] { J.S(core, "url", ""), J.S(core, "url2", ""), J.S(core, "url3", "") }, task, token, log, (phase, bytes, total) => {
                        ClientDownloads.Progress(settings, quiet ? "" : J.S(task, "core_request", ""), phase, bytes, total);
                        if (DateTime.UtcNow < nextProgress && bytes != total) return;
                        nextProgress = DateTime.UtcNow.AddMilliseconds(500);
                        progress((phase == "controller" ? "群控正在下载 " : phase == "lan" ? "正在从群控接收 " : phase == "peer" ? "正在从局域网接收 " : "正在从网络下载 ") + J.S(core, "corename", ""), total > 0 ? (int)(bytes * 100 / total) : -1);
                    });
                    File.Copy(resolvedPackage, dl);
                    ClientDownloads.Progress(settings, quiet ? "" : J.S(task, "core_request", ""), "unpack", 0, 0);
                    var sevenZip = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "7za.exe");
                    if (!File.Exists(sevenZip)) throw new FileNotFoundException("缺少 tools/7za.exe");
                    progress("正在解压 " + J.S(core, "corename", ""), -1);
                    // The technical listing is checked before extraction, so entries that escape
                    // the folder, too many entries, too large a total size or link entries stop
                    // the install before any file is written.
                    var listing = Run(sevenZip, "l -slt -ba -sccUTF-8 " + J.Quote(dl), temp, token);
                    ValidateArchive(listing, archive);
                    Run(sevenZip, "x -y -sccUTF-8 -o" + J.Quote(archive) + " " + J.Quote(dl), temp, token);
                    // A second check after extraction rejects any reparse point that made it to
                    // disk.
                    foreach (var item in Directory.GetFileSystemEntries(archive, "*", SearchOption.AllDirectories)) if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0) throw new IOException("核心包含链接文件");
                    var exe = ResolveExe(archive, J.S(coin, "exe", "")); var root = Path.GetDirectoryName(exe);
                    // If the exe sits at the top of the archive, the folder is named after the
                    // corename with dots turned into underscores (abc.1 becomes abc_1). Otherwise
                    // it takes the name of the folder holding the exe.
                    final = storage.Install(root, hash, root == archive ? J.S(core, "corename", "").Replace('.', '_') : Path.GetFileName(root), token);
                    log("内核下载与 MD5 校验完成，目录：" + final);
                }
                finally { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
            }
            token.ThrowIfCancellationRequested(); return final;
        }

        /// <summary>
        /// Each Path line is passed to J.ChildPath with the root. The checks reject more than 20000
        /// paths, a total Size above 4 GiB (4294967296 bytes), link entries, and attribute text
        /// containing l. Size lines that do not parse add nothing, and a listing with no paths
        /// counts as empty.
        /// </summary>
        public static void ValidateArchive(string listing, string root)
        {
            int count = 0; long total = 0;
            foreach (var raw in listing.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                if (line.StartsWith("Path = ")) { J.ChildPath(root, line.Substring(7)); if (++count > 20000) throw new IOException("核心包文件过多"); }
                if (line.StartsWith("Size = ")) { long size; if (long.TryParse(line.Substring(7), out size)) total += size; if (total > (long)4 * 1024 * 1024 * 1024) throw new IOException("核心解压体积过大"); }
                if (line.StartsWith("Symbolic Link = ") || line.StartsWith("Hard Link = ") || (line.StartsWith("Attributes = ") && line.Substring(13).Contains("l"))) throw new IOException("核心包包含链接");
            }
            if (count == 0) throw new IOException("空的核心包");
        }

        public static string ResolveExe(string root, string template)
        {
            // Strips {app} and leading slashes, turns backticks into spaces and trims; e.g.
            // {app}\exts\m\run.exe becomes exts\m\run.exe.
            var rel = template.Replace("{app}", "").TrimStart('\\', '/').Replace('`', ' ').Trim(); var exact = J.ChildPath(root, rel);
            if (File.Exists(exact)) return exact;
            // Retries without the exts\ prefix, so exts\m\run.exe is also looked for as m\run.exe.
            if (rel.StartsWith("exts\\", StringComparison.OrdinalIgnoreCase)) { exact = J.ChildPath(root, rel.Substring(5)); if (File.Exists(exact)) return exact; }
            // As a last resort it searches the whole tree by file name and accepts only a single
            // match; zero or several matches throw.
            var found = Directory.GetFiles(root, Path.GetFileName(rel), SearchOption.AllDirectories);
            if (found.Length == 1) return found[0]; throw new FileNotFoundException("核心入口不存在或不唯一：" + rel);
        }

        /// <summary>
        /// Checks for UTF-16 byte order marks first, then tries strict UTF-8, which throws on
        /// invalid bytes. Only that failure leads to the given code page, or to the OEM code page
        /// when codePage is 0.
        /// </summary>
        public static string DecodeOutput(byte[] bytes, int codePage = 0)
        {
            if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE) return System.Text.Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
            if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF) return System.Text.Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
            try { return new System.Text.UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
            catch (System.Text.DecoderFallbackException) { return System.Text.Encoding.GetEncoding((int)(codePage > 0 ? (uint)codePage : GetOEMCP())).GetString(bytes); }
        }

        /// <summary>
        /// Both output streams are drained asynchronously while the process runs, so a full pipe
        /// cannot stall the child. The wait polls every 100 ms for cancellation and a three-minute
        /// deadline, and a non-zero exit throws with stderr followed by stdout.
        /// </summary>
        public static string Run(string exe, string args, string cwd, CancellationToken token)
        {
            using (var p = new Process()) using (var output = new MemoryStream()) using (var error = new MemoryStream())
            {
                p.StartInfo = new ProcessStartInfo(exe, args) { WorkingDirectory = cwd, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                p.Start();
                var outputTask = p.StandardOutput.BaseStream.CopyToAsync(output);
                var errorTask = p.StandardError.BaseStream.CopyToAsync(error);
                try
                {
                    var deadline = DateTime.UtcNow.AddMinutes(3);
                    while (!p.WaitForExit(100))
                    {
                        token.ThrowIfCancellationRequested();
                        if (DateTime.UtcNow > deadline) throw new TimeoutException("辅助工具执行超时");
                    }
                    Task.WaitAll(outputTask, errorTask);
                    var text = DecodeOutput(output.ToArray()); if (p.ExitCode != 0) throw new IOException(DecodeOutput(error.ToArray()) + text); return text;
                }
                finally { if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); } }
            }
        }

        /// <summary>
        /// BackupPool.Template runs first, then backticks become double quotes, then the
        /// placeholders are replaced in the order listed. Because quoting happens before
        /// substitution, a backtick inside a wallet or worker value stays a backtick. The port is
        /// fixed at 4068, and {worker} becomes the machine name when UseComputerName is set.
        /// </summary>
        public static string Command(Dictionary<string, object> launch, Dictionary<string, object> config)
        {
            var task = J.Map(J.Get(launch, "task"));
            var exe = J.S(launch, "exe", "");
            var template = J.S(launch, "template", "");
            var add = J.S(task, "pool_add_params", "") + " " + J.S(task, "params", "");
            var rep = new Dictionary<string, string> { { "{app}", J.S(launch, "root", "") }, { "{exe}", exe }, { "{server}", J.S(task, "pool_server", "") }, { "{wallet}", J.S(task, "wallet", "") }, { "{worker}", J.B(config, "UseComputerName", false) ? Environment.MachineName : J.S(config, "worker", "") }, { "{add}", add.Trim() }, { "{port}", "4068" }, { "{logfile}", Path.Combine(Path.GetDirectoryName(exe), "miner-output.log") }, { "{scheme}", J.S(task, "pool_scheme", "") }, { "[workerdot]", "." } };
            bool includeBackup;
            template = BackupPool.Template(launch, template, out includeBackup);
            var cmd = template.Replace('`', '"');
            foreach (var kv in rep) cmd = cmd.Replace(kv.Key, kv.Value);
            // CR, LF or NUL left after substitution throws, so a value cannot split the command
            // line.
            if (cmd.IndexOf('\n') >= 0 || cmd.IndexOf('\r') >= 0 || cmd.IndexOf('\0') >= 0) throw new ArgumentException("启动参数包含控制字符");
            return MinerDeviceSelection.Apply(cmd, launch, J.S(config, "devices", ""));
        }

        // ---- 启动容灾：把上次拉取并校验的内核保留为离线回退，断网也能启动 ----
        public List<Dictionary<string, object>> ReadyCores()
        {
            // Scans core-updates for json records under 1 MiB. It keeps only records stamped with
            // the current cloud_url, having a corename, and whose core is installed. A file that
            // fails with an IO, argument or invalid-operation exception is skipped.
            var results = new List<Dictionary<string, object>>();
            var updates = Path.Combine(settings.Root, "core-updates");
            if (!Directory.Exists(updates)) return results;
            foreach (var file in Directory.GetFiles(updates, "*.json"))
            {
                try
                {
                    if (new FileInfo(file).Length >= 1024 * 1024) continue;
                    var core = J.Map(J.Read(File.ReadAllText(file)));
                    // Because of the source match, changing the cloud URL hides every record
                    // written for the old one.
                    if (J.S(core, "_core_update_source", "") == J.S(settings.Snapshot(), "cloud_url", "") && J.S(core, "corename", "") != "" && Installed(core)) results.Add(core);
                }
                catch (IOException) { }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
            }
            return results;
        }

        // 在线时拉取并校验该内核的全部启动配置，留待日后离线回退使用。
        public void Prefetch(Dictionary<string, object> core, CancellationToken token)
        {
            // A core with no coins throws before anything is downloaded.
            var coins = J.List(J.Get(core, "coins")).Select(J.Map).ToArray();
            if (coins.Length == 0) throw new InvalidDataException("核心缺少启动配置");
            // The package is installed quietly with the first coin; every coin must then resolve
            // an exe with bravato.dll beside it before the record is written.
            var root = InstallCore(core, coins[0], new Dictionary<string, object>(), token, true);
            foreach (var coin in coins)
            {
                var exe = ResolveExe(root, J.S(coin, "exe", ""));
                if (J.S(coin, "cmd", "") == "" || !File.Exists(Path.Combine(Path.GetDirectoryName(exe), "bravato.dll"))) throw new InvalidDataException("核心启动文件不完整");
            }
            token.ThrowIfCancellationRequested();
            var updates = Path.Combine(settings.Root, "core-updates");
            Directory.CreateDirectory(updates);
            var copy = J.Clone(core);
            // This stamp is what ReadyCores compares with the current cloud_url.
            copy["_core_update_source"] = J.S(settings.Snapshot(), "cloud_url", "");
            // One record per corename, so prefetching a newer build of the same core overwrites
            // the older record.
            var file = Path.Combine(updates, J.Digest(J.S(core, "corename", "")) + ".json");
            var text = J.Write(copy);
            // The file is rewritten only when its text differs, which avoids needless writes on
            // repeated prefetches.
            if (!File.Exists(file) || File.ReadAllText(file) != text) J.Atomic(file, text, true);
        }

        public Dictionary<string, object> ReadyTask(Dictionary<string, object> task)
        {
            // Picks the first ready record with the same corename, a corever at least the task's,
            // and support for the bill.
            var fallback = ReadyCores().FirstOrDefault(c => J.S(c, "corename", "") == J.S(task, "corename", "")
                && J.I(c, "corever", 0) >= J.I(task, "corever", 0) && Coin(c, J.S(task, "bill", "")) != null);
            // Returns the task unchanged when no record fits or the record already has the task's
            // hash.
            if (fallback == null || J.S(fallback, "hash", "").Equals(J.S(task, "corehash", ""), StringComparison.OrdinalIgnoreCase)) return task;
            var official = Cores().FirstOrDefault(c => J.S(c, "corename", "") == J.S(task, "corename", ""));
            // When the task's hash matches the current catalog core, the catalog wins over a
            // different fallback. Example: a task pinned to H1 while the catalog lists H2 and a
            // ready record holds H3 at v4 moves to H3 v4. The same task pinned to H2 stays as it
            // is.
            if (official != null && J.S(task, "corehash", "").Equals(J.S(official, "hash", ""), StringComparison.OrdinalIgnoreCase) && !J.S(fallback, "hash", "").Equals(J.S(official, "hash", ""), StringComparison.OrdinalIgnoreCase)) return task;
            string exe;
            // The task is returned unchanged unless the fallback's exe and bravato.dll are both
            // present.
            try { exe = ResolveExe(CoreDirectory(fallback), J.S(Coin(fallback, J.S(task, "bill", "")), "exe", "")); if (!File.Exists(Path.Combine(Path.GetDirectoryName(exe), "bravato.dll"))) return task; }
            catch (IOException) { return task; }
            var copy = J.Clone(task);
            // Sets both hash and version, so the exact-version match in Select's ready lookup
            // finds this record.
            copy["corehash"] = J.S(fallback, "hash", ""); copy["corever"] = J.I(fallback, "corever", 0);
            return copy;
        }
    }
}
