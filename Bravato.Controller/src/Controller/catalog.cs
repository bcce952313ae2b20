/*
 * Keeps the mining core and pool catalogs: it loads them from disk, refreshes them from the
 * configured cloud origin, and merges user-defined pools held in settings. The query methods
 * reload when file write times change and return cloned dictionaries under a per-instance lock.
 * TaskFor builds a start_batch task from a chosen core and pool, Options attaches backup-pool and
 * dual-mining choices under task_options, and ExpandTask later turns those options into params and
 * backup_pool_server for one worker, so Options must run before ExpandTask. Refresh and
 * RefreshCores hold a lock shared by every instance while they download, validate, save and
 * reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
namespace Bravato.Controller {
public sealed class Catalog {
    /// <summary>
    /// Sentinel choices; TaskFor honours them only when Linux is true, turning them into keep_core,
    /// keep_wallet or keep_pool flags.
    /// </summary>
    public const string CurrentWallet = "使用当前钱包";
    public const string CurrentPool = "使用当前矿池";
    public const string CurrentCore = "使用当前内核";
    internal static string PoolEndpoint(Dictionary<string, object> p)
    {
        string server = J.S(p, "server", "");
        return server.Contains("://") ? server : J.S(p, "scheme", "") + server;
    }
    static string HostPort(string endpoint)
    {
        int i = endpoint.IndexOf("://", StringComparison.Ordinal);
        return i < 0 ? endpoint : endpoint.Substring(i + 3);
    }
    /// <summary>
    /// With keep_core the task gets no task_options and any backup or dual input is rejected.
    /// Otherwise First throws when the task's core name is not among the cores for its bill.
    /// </summary>
    public void Options(Dictionary<string, object> task, string[] backup, string dual, string wallet, string pool, int intensity)
    {
        if (J.B(task, "keep_core"))
        {
            if (backup.Length > 0 || dual != "")
                throw new ArgumentException("使用当前内核时不能统一设置备用矿池或双挖选项");
            return;
        }
        Dictionary<string, object> c = Cores(J.S(task, "bill", "")).First(x => J.S(x, "corename", "") == J.S(task, "corename", ""));
        Dictionary<string, object> options = new Dictionary<string, object>();
        List<object> backups = new List<object>();
        // Backup i uses template i from the core's bakpool list; backups beyond that list get an
        // empty template, which ExpandTask rejects on workers without native backup support.
        object[] templates = J.List(J.Get(c, "bakpool"));
        List<Dictionary<string, object>> allPools = Pools(J.S(task, "bill", ""));
        for (int i = 0; i < backup.Length; i++)
        {
            // A backup is first matched by pool name; anything unmatched is treated as a raw
            // address and must pass the checks below.
            Dictionary<string, object> p = allPools.FirstOrDefault(x => J.S(x, "name", "") == backup[i]);
            if (p == null)
            {
                string item = backup[i];
                // The pattern allows an optional listed scheme, a host name or bracketed IPv6
                // address, and a port of up to five digits; the Uri check then enforces 1 to
                // 65535, so "h:70000" passes the pattern but is rejected.
                if (!System.Text.RegularExpressions.Regex.IsMatch(item, @"^(?:(?:stratum(?:\+tcp|\+ssl|\+ssl-insecure|\+tls)?|ssl|tls|tcp|https?)://)?(?:[A-Za-z0-9][A-Za-z0-9.-]*|\[[0-9a-fA-F:]+\]):[0-9]{1,5}\z", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
                    !Uri.TryCreate("tcp://" + HostPort(item), UriKind.Absolute, out Uri url) || url.Port < 1 || url.Port > 65535)
                    throw new ArgumentException("备用矿池地址无效：" + item);
                // The raw entry has no scheme, so PoolEndpoint later uses the address exactly as
                // typed.
                p = new Dictionary<string, object> { { "name", item }, { "server", item } };
            }
            backups.Add(new Dictionary<string, object> { { "template", i < templates.Length ? Convert.ToString(templates[i]) : "" }, { "server", J.S(p, "server", "") }, { "scheme", J.S(p, "scheme", "") }, { "name", J.S(p, "name", "") } });
        }
        options["backups"] = backups.ToArray();
        // Cleared before the dual check so a task reused without dual mining keeps no earlier dual
        // coin or unit.
        task["dualcoin"] = "";
        task["dualunit"] = "";
        if (dual != "")
        {
            // The dual coin entry must match the coin and either name no main coin or name this
            // task's bill.
            Dictionary<string, object> d = J.List(J.Get(c, "dualcoin")).Select(J.Map).FirstOrDefault(x => J.S(x, "coin", "") == dual && (J.S(x, "mcoin", "") == "" || J.S(x, "mcoin", "") == J.S(task, "bill", "")));
            // The dual pool is looked up among pools of the dual coin, not of the main bill.
            Dictionary<string, object> dp = Pools(dual).FirstOrDefault(x => J.S(x, "name", "") == pool);
            if (d == null || dp == null || string.IsNullOrWhiteSpace(wallet) || wallet.Any(char.IsControl)) throw new ArgumentException("请填写有效的双挖币种、钱包和矿池");
            options["dual_template"] = J.S(d, "cmd", "");
            options["dual_server"] = J.S(dp, "server", "");
            options["dual_wallet"] = wallet;
            task["dualcoin"] = dual;
            task["dualunit"] = J.S(d, "unit", "");
            options["dual_pool"] = pool;
            object[] intensities = J.List(J.Get(c, "dual_intensity"));
            // Only a first entry that is a string becomes the intensity template; the intensity
            // value reaches params only through that template.
            if (intensities.Length > 0 && intensities[0] is string)
                options["intensity_template"] = Convert.ToString(intensities[0]);
            options["intensity"] = intensity;
        }
        options["backup_pool"] = backup;
        task["task_options"] = options;
    }
    /// <summary>
    /// Runs per worker, so its capability checks use that worker's Data; these first two checks see
    /// only a backup_pool_server already present on entry, before the one set below.
    /// </summary>
    public static void ExpandTask(Dictionary<string, object> task, Worker worker)
    {
        bool nativeBackups = J.B(worker.Data, "multi_backup_pool_supported");
        if (J.S(task, "backup_pool_server", "").Contains(",") && !nativeBackups)
            throw new ArgumentException("请先更新矿机客户端，以使用多个备用矿池");
        if (J.S(task, "backup_pool_server", "") != "" && !J.B(worker.Data, "backup_pool_supported"))
            throw new ArgumentException("请先更新矿机客户端，以启用备用矿池");
        Dictionary<string, object> options = J.Map(J.Get(task, "task_options"));
        string p = J.S(task, "params", "");
        object[] backupObjects = J.List(J.Get(options, "backups"));
        if (backupObjects.Length > 0)
        {
            Dictionary<string, object>[] backups = backupObjects.Select(J.Map).ToArray();
            string[] endpoints = backups.Select(PoolEndpoint).ToArray();
            var distinct = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A task that keeps the pool has no pool_server, so the worker's current pool1_server
            // stands in as the primary.
            string primary = J.S(task, "pool_server", J.S(worker.Data, "pool1_server", ""));
            distinct.Add(HostPort(primary));
            foreach (string endpoint in endpoints)
                if (!distinct.Add(HostPort(endpoint)))
                    throw new ArgumentException("主矿池与各备用矿池地址须互不相同");
            // Workers with native multi-backup support, or a single backup on a worker supporting
            // one, receive a comma-joined list; all other cases fall back to appending each
            // backup's command template to params.
            if (nativeBackups || (endpoints.Length == 1 && J.B(worker.Data, "backup_pool_supported")))
                task["backup_pool_server"] = string.Join(",", endpoints);
            else
            {
                if (backups.Any(b => J.S(b, "template", "") == ""))
                    throw new ArgumentException("请先更新矿机客户端，以启用所选备用矿池");
                foreach (Dictionary<string, object> b in backups)
                {
                    // Wallet falls back to the worker's own wallet when the task keeps its wallet.
                    string expanded = J.S(b, "template", "").Replace("{server}", J.S(b, "server", "")).Replace("{wallet}", J.S(task, "wallet", J.S(worker.Data, "wallet", ""))).Replace("{worker}", worker.Name);
                    p = (p + " " + expanded).Trim();
                }
            }
        }
        // Dual options are appended before intensity, each after any backup templates, and empty
        // templates add nothing.
        foreach (string name in new[] { "dual_template", "intensity_template" })
        {
            string s = J.S(options, name, "");
            if (s == "") continue;
            s = s.Replace("{server}", J.S(task, "pool_server", J.S(worker.Data, "pool1_server", "")))
                .Replace("{wallet}", J.S(task, "wallet", J.S(worker.Data, "wallet", "")))
                .Replace("{worker}", worker.Name)
                .Replace("{dserver}", J.S(options, "dual_server", ""))
                .Replace("{dwallet}", J.S(options, "dual_wallet", ""))
                .Replace("{intensity}", J.S(options, "intensity", ""));
            p = (p + " " + s).Trim();
        }
        task["params"] = p;
        // task_options is consumed here; what it held now lives in params and backup_pool_server.
        task.Remove("task_options");
    }
    public readonly bool Linux;
    /// <summary>
    /// Static, so downloads and saves are serialized across every Catalog instance, while gate
    /// guards only this instance's arrays and stamps.
    /// </summary>
    static readonly object refreshGate = new object();
    string CoreFile { get { return Linux ? "bravato.cores-linux.db" : "bravato.cores.db"; } }
    string RefreshKey { get { return Linux ? "catalog_updated_linux" : "catalog_updated_windows"; } }
    readonly Settings settings;
    readonly object gate = new object();
    /// <summary>
    /// Write times of the Root files as read by the last Load; Reload compares them to detect files
    /// replaced on disk.
    /// </summary>
    DateTime coreStamp;
    DateTime poolStamp;
    object[] cores = new object[0];
    object[] pools = new object[0];
    /// <summary>
    /// Loads at once, so a new instance already serves whatever catalog files exist.
    /// </summary>
    public Catalog(Settings s, bool linux = false)
    {
        settings = s;
        Linux = linux;
        Load();
    }
    public byte[] Container(string name)
    {
        // Only these three names are served. Any other name returns null, so the argument never
        // becomes a path. The lookup falls back from Root to data, then to defaults with a .bin
        // extension, e.g. "defaults/bravato.pools.bin".
        if (name != "bravato.cores.db" && name != "bravato.cores-linux.db" && name != "bravato.pools.db") return null;
        string f = Path.Combine(settings.Root, name);
        if (!File.Exists(f)) f = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        if (!File.Exists(f)) f = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "defaults", Path.ChangeExtension(name, ".bin"));
        return File.Exists(f) ? File.ReadAllBytes(f) : null;
    }
    public void Load()
    {
        // Missing files yield empty catalogs rather than an error, and the stamps are always read
        // from Root even when the bytes came from data or defaults.
        lock (gate) { byte[] coreBytes = Container(CoreFile), poolBytes = Container("bravato.pools.db");
            cores = coreBytes == null ? new object[0] : Wire.Catalog(coreBytes); pools = poolBytes == null ? new object[0] : Wire.Catalog(poolBytes);
            coreStamp = File.GetLastWriteTimeUtc(Path.Combine(settings.Root, CoreFile));
            poolStamp = File.GetLastWriteTimeUtc(Path.Combine(settings.Root, "bravato.pools.db")); }
    }
    /// <summary>
    /// Called only while gate is held; Load takes the same lock again, which a Monitor allows on
    /// the same thread.
    /// </summary>
    void Reload()
    {
        if (coreStamp != File.GetLastWriteTimeUtc(Path.Combine(settings.Root, CoreFile)) ||
            poolStamp != File.GetLastWriteTimeUtc(Path.Combine(settings.Root, "bravato.pools.db"))) Load();
    }
    /// <summary>
    /// Highest jsonver across cores, or 0 when the catalog is empty.
    /// </summary>
    public int Version { get { lock (gate) return cores.Select(J.Map).Select(x => J.I(x, "jsonver", 0)).DefaultIfEmpty(0).Max(); } }
    public List<Dictionary<string, object>> Cores(string bill = "")
    {
        // Keeps named cores not marked platform "a" that list the bill, then keeps the highest
        // corever per name ignoring case (entries at 3 and 5 leave 5). Reverse flips group order,
        // and the stable OrderBy then moves cores flagged old after the rest.
        lock (gate) { Reload(); return cores.Select(J.Map)
            .Where(c => J.S(c, "corename", "") != "" && J.S(c, "platform", "") != "a" &&
                (bill == "" || J.List(J.Get(c, "coins")).Select(J.Map).Any(x => J.S(x, "name", "").Equals(bill, StringComparison.OrdinalIgnoreCase))))
            .GroupBy(c => J.S(c, "corename", ""), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(c => J.I(c, "corever", 0)).First()).Reverse()
            .OrderBy(c => J.B(c, "old", false)).Select(J.Clone).ToList(); }
    }
    public string[] Bills()
    {
        // Coin names from every usable core, deduplicated ignoring case and sorted.
        return Cores().SelectMany(c => J.List(J.Get(c, "coins")).Select(J.Map).Select(x => J.S(x, "name", ""))).Where(x => x != "").Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToArray();
    }
    public List<Dictionary<string, object>> Pools(string bill = "")
    {
        lock (gate)
        {
            Reload();
            // Catalog pools are keyed by bill plus name, ignoring case, and the last duplicate
            // wins.
            List<Dictionary<string, object>> result = pools.Select(J.Map)
                .Where(p => J.S(p, "name", "") != "" && (bill == "" || J.S(p, "bill", "").Equals(bill, StringComparison.OrdinalIgnoreCase)))
                .GroupBy(p => J.S(p, "bill", "") + "\n" + J.S(p, "name", ""), StringComparer.OrdinalIgnoreCase).Select(g => J.Clone(g.Last())).ToList();
            // Each custom pool replaces a catalog pool with the same bill and name, ignoring case,
            // is flagged custom, and is appended after the catalog entries.
            foreach (Dictionary<string, object> p in J.List(J.Get(settings.Snapshot(), "custom_pools")).Select(J.Map).Where(p => bill == "" || J.S(p, "bill", "").Equals(bill, StringComparison.OrdinalIgnoreCase)))
            {
                result.RemoveAll(x => J.S(x, "name", "").Equals(J.S(p, "name", ""), StringComparison.OrdinalIgnoreCase) && J.S(x, "bill", "").Equals(J.S(p, "bill", ""), StringComparison.OrdinalIgnoreCase));
                Dictionary<string, object> custom = J.Clone(p);
                custom["custom"] = true;
                result.Add(custom);
            }
            return result;
        }
    }
    /// <summary>
    /// Every field is checked for blanks and control characters, though the message names all three
    /// together.
    /// </summary>
    public void SavePool(Dictionary<string, object> p)
    {
        foreach (string key in new[] { "bill", "name", "server" })
        {
            if (string.IsNullOrWhiteSpace(J.S(p, key, "")) || J.S(p, key, "").Any(char.IsControl)) throw new ArgumentException("币种、名称和矿池地址不能为空");
        }
        settings.Update(d =>
        {
            // Replacement here matches bill and name exactly, case included; Pools later merges
            // case variants, keeping the one stored last.
            List<Dictionary<string, object>> all = J.List(J.Get(d, "custom_pools")).Select(J.Map).Where(x => J.S(x, "name", "") != J.S(p, "name", "") || J.S(x, "bill", "") != J.S(p, "bill", "")).ToList();
            all.Add(J.Clone(p));
            d["custom_pools"] = all.ToArray();
        });
    }
    public void DeletePool(Dictionary<string, object> p)
    {
        // Only pools carrying the custom flag that Pools sets can be removed; catalog pools
        // cannot.
        if (!J.B(p, "custom")) throw new InvalidOperationException("只能删除自定义矿池");
        settings.Update(d => d["custom_pools"] = J.List(J.Get(d, "custom_pools")).Select(J.Map).Where(x => J.S(x, "name", "") != J.S(p, "name", "") || J.S(x, "bill", "") != J.S(p, "bill", "")).ToArray());
    }
    public void RefreshIfStale(TimeSpan age)
    {
        lock (refreshGate)
        {
            Dictionary<string, object> d = settings.Snapshot();
            DateTime t;
            // Skips downloading only when the stored time parses, was recorded for the current
            // cloud_url, is younger than age, and both files exist in Root; e.g. with age six
            // hours and a refresh two hours ago it just reloads.
            if (DateTime.TryParse(J.S(d, RefreshKey, ""), out t) && J.S(d, RefreshKey + "_host", "") == J.S(d, "cloud_url", "") && DateTime.UtcNow - t.ToUniversalTime() < age &&
                File.Exists(Path.Combine(settings.Root, CoreFile)) && File.Exists(Path.Combine(settings.Root, "bravato.pools.db"))) { Load(); return; }
            Refresh();
        }
    }
    string Origin()
    {
        return J.S(settings.Snapshot(), "cloud_url", "").TrimEnd('/');
    }
    string CoreUrl(string host) { return host + "/cores.php?os=" + (Linux ? "1" : "0") + "&ver=0&app_ver=461&n=1&a=0"; }
    /// <summary>
    /// Guards against cloud_url changing during a download, so data from a previous origin is never
    /// saved.
    /// </summary>
    void CheckOrigin(string host) { if (Origin() != host) throw new IOException("云端地址已改变，请重新打开一键切换"); }
    /// <summary>
    /// At least one core must have a name, a hash accepted by Packages.Hash and at least one coin,
    /// or nothing is saved.
    /// </summary>
    static void ValidateCores(byte[] bytes) { if (!Wire.Catalog(bytes).Select(J.Map).Any(x => J.S(x, "corename", "") != "" && Packages.Hash(J.S(x, "hash", "")) && J.List(J.Get(x, "coins")).Length > 0)) throw new InvalidDataException("云端内核清单无效"); }
    static void ValidatePools(byte[] bytes)
    {
        if (!Wire.Catalog(bytes).Select(J.Map).Any(x => J.S(x, "name", "") != "" && J.S(x, "server", "") != "")) throw new InvalidDataException("云端矿池清单无效");
    }
    /// <summary>
    /// Does not record a refresh time, so RefreshIfStale still judges staleness from the last full
    /// Refresh.
    /// </summary>
    public void RefreshCores(System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
    {
        lock (refreshGate)
        {
            token.ThrowIfCancellationRequested();
            string host = Origin();
            byte[] cores = Fetch(CoreUrl(host), token); ValidateCores(cores); CheckOrigin(host);
            token.ThrowIfCancellationRequested();
            lock (gate) { Save(CoreFile, cores); Load(); }
        }
    }
    public void Refresh()
    {
        lock (refreshGate)
        {
            string host = Origin();
            // Independent update: core-catalog availability must not decide whether
            // the newer pools catalog is fetched, validated or persisted.
            var cores = System.Threading.Tasks.Task.Run(() => { byte[] b = Fetch(CoreUrl(host)); ValidateCores(b); return b; });
            var pools = System.Threading.Tasks.Task.Run(() => { byte[] b = Fetch(host + "/pools.php?ver=0&n=1&a=0"); ValidatePools(b); return b; });
            try { System.Threading.Tasks.Task.WaitAll(cores, pools); } catch (AggregateException) { }
            CheckOrigin(host);
            // Each catalog that downloaded and validated is saved on its own, and Load runs even
            // if both failed.
            lock (gate) { if (cores.Status == System.Threading.Tasks.TaskStatus.RanToCompletion) Save(CoreFile, cores.Result);
                 if (pools.Status == System.Threading.Tasks.TaskStatus.RanToCompletion) Save("bravato.pools.db", pools.Result); Load(); }
            List<string> problems = new List<string>();
            if (cores.IsFaulted) problems.Add("内核清单更新失败，保留上次内核：" + UserText.Error(cores.Exception.GetBaseException()));
            if (pools.IsFaulted) problems.Add("矿池清单更新失败，保留上次矿池：" + UserText.Error(pools.Exception.GetBaseException()));
            // Thrown after saving, so a partial success persists, but no refresh time is recorded
            // and the next RefreshIfStale downloads again.
            if (problems.Count > 0) throw new IOException(string.Join("\n", problems));
            settings.Update(d => { d[RefreshKey] = DateTime.UtcNow.ToString("o"); d[RefreshKey + "_host"] = host; });
        }
    }
    void Save(string name, byte[] bytes)
    {
        string f = Path.Combine(settings.Root, name), t = f + ".tmp";
        // Identical content is left untouched, keeping its write time so Reload sees no change.
        if (File.Exists(f) && File.ReadAllBytes(f).SequenceEqual(bytes)) return;
        // Writes a temporary file first, then swaps it in with File.Replace keeping a .bak copy,
        // or moves it when no file exists yet.
        File.WriteAllBytes(t, bytes);
        if (File.Exists(f)) File.Replace(t, f, f + ".bak", true); else File.Move(t, f);
    }
    static byte[] Fetch(string url, System.Threading.CancellationToken token = default(System.Threading.CancellationToken))
    {
        // A random query value plus the no-cache headers and policy keep intermediate caches from
        // serving an old catalog.
        url += (url.Contains("?") ? "&" : "?") + "_fresh=" + Guid.NewGuid().ToString("N");
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url); r.Headers[HttpRequestHeader.CacheControl] = "no-cache, no-store"; r.Headers[HttpRequestHeader.Pragma] = "no-cache"; r.UserAgent = "bravato-controller/5.0.50"; r.Timeout = r.ReadWriteTimeout = 10000; r.Proxy = null; r.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
        token.ThrowIfCancellationRequested();
        // Cancellation aborts the request, which surfaces as a WebException that the catch turns
        // into a cancellation.
        using (System.Threading.CancellationTokenRegistration registration = token.Register(r.Abort))
        try { using (WebResponse w = r.GetResponse()) using (Stream s = w.GetResponseStream()) using (MemoryStream m = new MemoryStream())
        { byte[] b = new byte[8192]; int n; while ((n = s.Read(b, 0, b.Length)) > 0) { token.ThrowIfCancellationRequested(); if (m.Length + n > 16777216) throw new IOException("清单过大"); m.Write(b, 0, n); } if (w.ContentLength >= 0 && m.Length != w.ContentLength) throw new InvalidDataException("清单未下载完整"); return m.ToArray(); } }
        catch (WebException) { token.ThrowIfCancellationRequested(); throw; }
    }
    public static void ValidateTask(Dictionary<string, object> d)
    {
        // bill is always required; wallet, pool_server and the core fields are required unless the
        // matching keep flag is set.
        List<string> required = new List<string>{"bill"};
        if (!J.B(d, "keep_wallet")) required.Add("wallet");
        if (!J.B(d, "keep_pool")) required.Add("pool_server");
        if (!J.B(d, "keep_core")) required.AddRange(new[] { "corename", "corehash" });
        foreach (string k in required) if (string.IsNullOrWhiteSpace(J.S(d, k, "")) || J.S(d, k, "").Any(char.IsControl)) throw new ArgumentException("请填写有效的 " + k);
        if (!J.B(d, "keep_core"))
        {
            // The core hash must be exactly 32 hex digits, the length of an MD5 digest.
            if (J.S(d, "corehash", "").Length != 32 || J.S(d, "corehash", "").Any(c => !Uri.IsHexDigit(c))) throw new ArgumentException("内核 MD5 不合法");
            if (J.I(d, "corever", 0) < 1) throw new ArgumentException("内核版本无效");
        }
    }
    public Dictionary<string, object> TaskFor(string bill, string core, string wallet, string pool, string parameters)
    {
        // Keep flags apply only on Linux; elsewhere the sentinel strings are looked up as ordinary
        // names and fail.
        bool keepCore = Linux && core == CurrentCore, keepWallet = Linux && wallet == CurrentWallet, keepPool = Linux && pool == CurrentPool;
        // Core names match ignoring case, while pool names below must match exactly.
        Dictionary<string, object> c = Cores(bill).FirstOrDefault(x => J.S(x, "corename", "").Equals(core, StringComparison.OrdinalIgnoreCase));
        if (c == null && !keepCore) throw new ArgumentException("请选择支持该币种的 NVIDIA 内核");
        Dictionary<string, object> p = Pools(bill).FirstOrDefault(x => J.S(x, "name", "") == pool);
        if (p == null && !keepPool) throw new ArgumentException("请选择矿池或在矿池管理中新增");
        Dictionary<string, object> d = new Dictionary<string, object> {
            { "cmd", "start_batch" }, { "bill", bill }, { "params", parameters }, { "dbver", Version },
            { "httpport", J.I(settings.Snapshot(), "http_port", 9167) },
            { "catalog_os", Linux ? 1 : 0 }
        };
        if (keepCore) d["keep_core"] = true;
        else
        {
            // Cannot miss, since Cores(bill) kept only cores listing this coin; bill is rewritten
            // in the catalog's spelling.
            Dictionary<string, object> coin = J.List(J.Get(c, "coins")).Select(J.Map).First(x => J.S(x, "name", "").Equals(bill, StringComparison.OrdinalIgnoreCase));
            d["bill"] = J.S(coin, "name", ""); d["corename"] = J.S(c, "corename", ""); d["corever"] = J.I(c, "corever", 0);
            d["corehash"] = J.S(c, "hash", ""); d["unit"] = J.S(coin, "unit", "");
        }
        if (keepWallet) d["keep_wallet"] = true;
        else d["wallet"] = wallet;
        if (keepPool) d["keep_pool"] = true;
        else
        {
            d["pool_name"] = J.S(p, "name", ""); d["pool_server"] = J.S(p, "server", "");
            // Each pool field falls back to a short alternate key when the long one is absent.
            d["pool_viewurl"] = J.S(p, "viewurl", J.S(p, "url", "")); d["pool_add_params"] = J.S(p, "add_params", J.S(p, "ap", ""));
            d["pool_add_params_aw"] = J.S(p, "add_params_aw", J.S(p, "aw", "")); d["pool_scheme"] = J.S(p, "scheme", "");
        }
        ValidateTask(d); return d;
    }
    public Dictionary<string, object> CoreForTask(Dictionary<string, object> task)
    {
        // Recheck before use: the current catalog must still hold this core with the same corever
        // and hash, otherwise the user must pick the core again.
        Dictionary<string, object> c = Cores(J.S(task,"bill","")).FirstOrDefault(x => J.S(x,"corename","").Equals(J.S(task,"corename",""), StringComparison.OrdinalIgnoreCase));
        if (c == null || J.I(c,"corever",0) != J.I(task,"corever",0) || !J.S(c,"hash","").Equals(J.S(task,"corehash",""), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("内核清单已更新，请重新选择内核后切换");
        return c;
    }
}
}
