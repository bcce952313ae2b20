/*
 * Routes a command-line launch to one of three paths: a one-shot tool mode that returns an exit
 * code, a headless polling loop, or a single-instance WinForms window. RecoveryPolicy is called
 * repeatedly with settings and runtime dictionaries and decides whether to restart the core,
 * pause, or ask for a machine reboot. RuntimeState builds those runtime dictionaries from the
 * core's status file and falls back to the last good read. RuntimeMessages turns raw error text
 * into user-facing wording. Every failure in Main is logged to fatal.log under the data root
 * before exit code 1 is returned.
 */
namespace Bravato.Client {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    public static class Program {
        public const string Version = "5.0.34";
        public static string Executable { get { return Assembly.GetExecutingAssembly().Location; } }
        /// <summary>
        /// Returns the value after the first occurrence of key, or fallback when the key is absent
        /// or is the last argument; e.g. {"--out","a.json"} gives "a.json", while {"--out"} alone
        /// gives fallback.
        /// </summary>
        public static string Arg(string[] args, string key, string fallback = "") {
            int i=Array.IndexOf(args, key); if (i < 0 || i + 1 >= args.Length) return fallback; return args[i + 1];
        }
        [STAThread] public static int Main(string[] args) {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // With ThrowException mode, UI-thread exceptions leave Application.Run and reach the
            // catch block below, so they get logged and answered with exit code 1.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The resolved root is used for the mutex name, all log and result files, and
            // Settings, so relative --data values are fixed here once.
            string root = Path.GetFullPath(Arg(args, "--data", AppDomain.CurrentDomain.BaseDirectory));
            try {
                // Tool flags are tested in this order and the first match wins; each one returns
                // before the mutex or any window is created.
                if (Array.IndexOf(args, "--apply-client-update") >= 0) return ClientUpdate.Apply(Arg(args, "--apply-client-update", ""));
                if (Array.IndexOf(args, "--restart-client") >= 0) return ClientRestart.WaitAndLaunch(Arg(args, "--restart-client", ""), root);
                if (Array.IndexOf(args, "--probe-gpu") >= 0) { J.Atomic(Arg(args, "--out", Path.Combine(root, "gpu-probe.json")), J.Write(NvidiaControl.Probe()), true); return 0; }
                if (Array.IndexOf(args, "--probe-vmem") >= 0) { J.Atomic(Arg(args, "--out", Path.Combine(root, "vmem-probe.json")), J.Write(VirtualMemory.Read()), true); return 0; }
                if (Array.IndexOf(args, "--validate-oc") >= 0) {
                    var apply = J.Map(J.Read(File.ReadAllText(Arg(args, "--validate-oc", ""), Encoding.UTF8)));
                    // The result file records read_only as true and the count that Apply returns.
                    int n = new NvidiaControl(root).Apply(apply, true); J.Atomic(Arg(args, "--out", ""), J.Write(new Dictionary<string,object>{{"read_only",true},{"validated_gpus",n}}), true); return 0;
                }
                if (Array.IndexOf(args, "--set-computer-name") >= 0) return ComputerIdentity.Apply(Arg(args, "--set-computer-name", ""), Arg(args, "--result", ""));
                if (Array.IndexOf(args, "--system-menu") >= 0) return OriginalSystemMenu.Apply(root, Arg(args, "--system-menu", ""), Arg(args, "--result", ""));
                if (Array.IndexOf(args, "--set-pagefile") >= 0) {
                    int size;
                    // A missing or non-integer --size-gb goes to the catch block, which logs it
                    // and returns 1 with no dialog, because --set-pagefile is a console flag.
                    if (!int.TryParse(Arg(args, "--size-gb", ""), out size)) throw new ArgumentException("虚拟内存大小无效");
                    return VirtualMemory.Apply(root, Arg(args, "--set-pagefile", ""), size, Arg(args, "--result", ""));
                }
                if (Array.IndexOf(args, "--adapter-host") >= 0) return new AdapterHost().Run(Arg(args, "--adapter-host", ""));
                if (Array.IndexOf(args, "--oc-test") >= 0) return Bravato.Overclock.HiveOcTests.Run(Arg(args, "--oc-test", ""), null);
                if (Array.IndexOf(args, "--self-test") >= 0) return SelfTest.Run(Arg(args, "--self-test", Path.Combine(root, "test-results.txt")));
                if (Array.IndexOf(args, "--wire") >= 0) {
                    var data = J.Map(J.Read(File.ReadAllText(Arg(args, "--wire", ""), Encoding.UTF8)));
                    File.WriteAllBytes(Arg(args, "--out", ""), Wire.Encode(data)); return 0;
                }
                if (Array.IndexOf(args, "--decode") >= 0) { J.Atomic(Arg(args, "--out", ""), J.Write(Wire.Decode(File.ReadAllBytes(Arg(args, "--decode", "")))), true); return 0; }
                // Checked before Settings is constructed, so only the absence of bravato.config at
                // launch counts as a first run.
                bool firstRun = !File.Exists(Path.Combine(root, "bravato.config"));
                // Consume is evaluated first and so always runs, even when --resume-update is also
                // given.
                bool resume = ClientRestart.Consume(Arg(args, "--resume-client", ""), root) || Array.IndexOf(args, "--resume-update") >= 0;
                // Headless mode skips the single-instance mutex and the splash screen, and returns
                // the loop's own exit code.
                if (Array.IndexOf(args, "--headless") >= 0) { var startup = new Settings(root); ClientConnectionDialog.Startup(startup, args, false, false); return Headless(root, args, resume || startup.ResumeMigration); }
                // The mutex name comes from a digest of the lower-cased root. Two clients in
                // different directories can run together, but a second launch on the same
                // directory, in any letter case, shows a notice and returns 2.
                bool created; using (var mutex = new Mutex(true, "Local\\BravatoReplica-" + J.Digest(root.ToLowerInvariant()), out created)) {
                    if (!created) { Bravato.Ui.LightMessageBox.Show("此目录的客户端已在运行。", "轻松矿工", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1); return 2; }
                    OriginalForm splash = null;
                    // The splash screen appears only on a normal interactive start, not for
                    // --offline, --render or --ui-page.
                    if (Array.IndexOf(args, "--offline") < 0 && Array.IndexOf(args, "--render") < 0 && Array.IndexOf(args, "--ui-page") < 0) {
                        splash = new OriginalForm("frmStartLoading");
                        splash.Show(); splash.Refresh(); Application.DoEvents();
                    }
                    var settings = new Settings(root);
                    bool offlineStartup = Array.IndexOf(args, "--offline") >= 0 || Array.IndexOf(args, "--render") >= 0 || Array.IndexOf(args, "--ui-page") >= 0;
                    if (!offlineStartup) ClientConnectionDialog.Startup(settings, args, true, firstRun);
                    // The last argument asks for the post-update or migration path only when the
                    // client is not resuming, so a resumed start never takes both paths.
                    using (var form = new MainForm(settings, offlineStartup, resume || settings.ResumeMigration, (settings.Migrated || Array.IndexOf(args, "--updated-client") >= 0) && !resume && !settings.ResumeMigration)) {
                        if (splash != null) form.Shown += delegate { splash.Close(); splash.Dispose(); };
                        string review = Arg(args, "--ui-page", "");
                        // BeginInvoke defers the review until the Shown handlers have returned, so
                        // the page is drawn on a fully shown form.
                        if (review != "") form.Shown += delegate { form.BeginInvoke((Action)delegate { form.ReviewPage(review); VisualPreview.Audit(form, Arg(args, "--ui-audit", "")); }); };
                        string render = Arg(args, "--render", "");
                        // Render mode closes the form when done, which ends Application.Run and
                        // lets Main return 0.
                        if (render != "") form.Shown += delegate { form.BeginInvoke((Action)delegate { form.RenderAll(render); form.Close(); }); };
                        Application.Run(form);
                    }
                    // The mutex is released only on this normal path; on an exception the using
                    // block just disposes it.
                    mutex.ReleaseMutex(); return 0;
                }
            } catch (Exception ex) {
                // The directory is created first because the failure may have happened before
                // anything under root existed.
                Directory.CreateDirectory(root);
                File.AppendAllText(Path.Combine(root, "fatal.log"), DateTime.Now.ToString("o")+" "+ex+Environment.NewLine, Encoding.UTF8);
                // Any of these flags means no user may be watching, so the dialog is suppressed.
                // --offline and --ui-page are not in the list and still show it.
                bool console=false;foreach (var s in new[]{"--headless","--oc-test","--self-test","--probe-gpu","--validate-oc","--wire","--decode","--adapter-host","--set-pagefile","--set-computer-name","--system-menu","--probe-vmem","--restart-client","--render","--apply-client-update"}) if (Array.IndexOf(args,s)>=0) console=true;
                if (!console) Bravato.Ui.LightMessageBox.Show(ex.Message, "轻松矿工", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1); return 1;
            }
        }
        /// <summary>
        /// Runs the engine without a window until a time limit, an exit file, or a restart or
        /// upgrade request. The engine, network and HTTP services are disposed in reverse order of
        /// creation.
        /// </summary>
        static int Headless(string root, string[] args, bool resume) {
            var s = new Settings(root); var catalog = new Catalog(s); var engine = new Engine(s, catalog, false);
            using (engine)
            using (var network = new Network(s, engine))
            using (var http = new LocalHttp(s, engine)) {
                // The engine, network and catalog can all log, so appends to headless.log are
                // serialized through this lock.
                object gate = new object();
                // 0 means keep running, 1 means a restart was requested and 2 means an upgrade was
                // requested; callbacks set it with Interlocked so the loop sees the change.
                int restarting = 0;
                string updateStage = null;
                Action<string,int> log = delegate(string m,int k) {
                    lock(gate){File.AppendAllText(Path.Combine(root,"headless.log"),DateTime.Now.ToString("o")+" "+m+Environment.NewLine,Encoding.UTF8);}
                };
                engine.Log = delegate(string m,int k){log(m,k);network.SendLog(m,k);};
                network.Log = log;
                catalog.Log = delegate(string m){log(m,1);};
                engine.RestartApplication = delegate { Interlocked.Exchange(ref restarting, 1); };
                engine.UpgradeApplication = delegate(string stage) { updateStage = stage; Interlocked.Exchange(ref restarting, 2); };
                // A failed legacy-core migration is logged and startup continues.
                try { catalog.MigrateLegacyCores(CancellationToken.None); } catch (Exception ex) { log("旧核心迁移未完成："+ex.Message,3); }
                network.Start(); http.Start();
                // A resumed session starts at once. Otherwise autostart needs a task with a core
                // name and waits for the snapshot's "wait" value, defaulting to 15.
                if (resume || s.ResumeMigration) engine.Submit(new Dictionary<string,object>{{"cmd","start"}});
                else if (J.B(s.Snapshot(),"autostart") && J.S(s.Task(),"corename") != "") engine.Submit(new Dictionary<string,object>{{"cmd","start"},{"wait",J.I(s.Snapshot(),"wait",15)}});
                // If --seconds fails to parse, limit is 0, until equals now, and the loop below
                // never runs.
                int limit; int.TryParse(Arg(args, "--seconds", "3600"), out limit);
                DateTime until = DateTime.UtcNow.AddSeconds(limit);
                // The loop stops when the deadline passes, when a file named "exit" appears in
                // root, or when restarting becomes non-zero, and it polls every 100 ms.
                while (DateTime.UtcNow < until && !File.Exists(Path.Combine(root, "exit")) && Interlocked.CompareExchange(ref restarting, 0, 0) == 0) {
                    engine.Poll(); Thread.Sleep(100);
                }
                // An upgrade takes precedence over a restart, and whether the engine is currently
                // running is passed along to the relaunch.
                if (restarting == 2) { ClientUpdate.Launch(updateStage, root, J.B(engine.Runtime(),"running"), true, limit); return 0; }
                if (restarting != 0) { ClientRestart.Schedule(root, J.B(engine.Runtime(),"running"), true, limit, false); engine.Log("正在重启客户端", 1); }
                return 0;
            }
        }
    }
    /// <summary>
    /// Keeps timers across Evaluate calls. Evaluate returns "" for no action, "restart", "pause",
    /// or a reboot message. DateTime.MinValue marks every timer as unset.
    /// </summary>
    public sealed class RecoveryPolicy {
        DateTime miningSince = DateTime.MinValue, lowSince = DateTime.MinValue, failedSince = DateTime.MinValue, lastAttempt = DateTime.MinValue;
        string session = ""; double threshold = -1; int attempts = 0; bool powerRequested;
        public int Attempts { get { return attempts; } }
        public void Reset() { miningSince = lowSince = failedSince = lastAttempt = DateTime.MinValue; session = ""; threshold = -1; attempts = 0; powerRequested = false; }
        public string Evaluate(Dictionary<string, object> settings, Dictionary<string, object> runtime, bool wanted, bool busy, DateTime now) {
            if (!wanted) { Reset(); return ""; }
            if (miningSince == DateTime.MinValue) miningSince = now;
            // powerRequested latches, so after one reboot message every later call returns ""
            // until Reset, which happens when mining is no longer wanted.
            if (busy || powerRequested) return "";
            // RebootInterval2 is measured in hours from the first wanted call; e.g. 24 asks for a
            // reboot on the first call at least 24 hours after mining began.
            double schedule = J.D(settings, "RebootInterval2"); if (schedule > 0 && (now - miningSince).TotalHours >= schedule) { powerRequested = true; return "定时重启电脑：已连续运行 "+schedule+" 小时"; }
            // A running core whose status cannot be read counts as neither failed nor slow, so
            // both timers are cleared.
            if (J.B(runtime,"running") && J.B(runtime,"status_unavailable")) {
                lowSince = failedSince = DateTime.MinValue; return "";
            }
            if (!J.B(runtime,"running") || !J.B(runtime,"ready")) {
                lowSince = DateTime.MinValue; if (failedSince == DateTime.MinValue) failedSince = now;
                // Back-off between restarts: 5 s after the first failure, then 15 s and 60 s after
                // each attempt. After three attempts, each call that comes 60 s or more after the
                // last attempt returns "pause", because lastAttempt stops advancing.
                int delay = attempts == 0 ? 5 : attempts == 1 ? 15 : 60;
                DateTime baseline = lastAttempt == DateTime.MinValue ? failedSince : lastAttempt;
                if ((now - baseline).TotalSeconds < delay) return "";
                if (attempts >= 3) return "pause";
                lastAttempt = now; attempts++; return "restart";
            }
            failedSince = DateTime.MinValue;
            string current = J.S(runtime,"started_at");
            if (session != current) { session = current; lowSince = DateTime.MinValue; }
            // Once a session has run for 10 minutes, the restart counter is cleared, so later
            // failures start again from the 5 s delay. The timestamp is converted to UTC, so now
            // is expected in UTC.
            DateTime sessionStart; if (DateTime.TryParse(session, out sessionStart) && (now - sessionStart.ToUniversalTime()).TotalMinutes >= 10) { attempts = 0; lastAttempt = DateTime.MinValue; }
            double current_threshold = J.D(settings, "RebootSpeed");
            // Changing RebootSpeed restarts the low-speed timer, so a new threshold never inherits
            // time spent under the old one.
            if (current_threshold != threshold) { threshold = current_threshold; lowSince = DateTime.MinValue; }
            // A speed sample counts only if it exists and sample_at lies between 1 s in the future
            // and 15 s in the past.
            DateTime sampledAt; bool fresh = J.Get(runtime, "speed") != null && DateTime.TryParse(J.S(runtime, "sample_at"), out sampledAt) && (now - sampledAt.ToUniversalTime()).TotalSeconds >= -1 && (now - sampledAt.ToUniversalTime()).TotalSeconds <= 15;
            if (current_threshold <= 0 || !fresh || J.D(runtime, "speed") >= current_threshold) { lowSince=DateTime.MinValue; return ""; }
            if (lowSince == DateTime.MinValue) lowSince = now;
            // Speed must stay below the threshold on fresh samples for a full 180 s. Any good,
            // stale or missing sample resets lowSince.
            if ((now - lowSince).TotalSeconds < 180) return "";
            powerRequested = true; return "低算力重启电脑：总算力低于 "+current_threshold+" 已持续 3 分钟";
        }
    }
    /// <summary>
    /// Unknown text is returned unchanged, and null or empty text maps to the core-exited message.
    /// </summary>
    public static class RuntimeMessages {
        public static string Explain(string text) {
            if (String.IsNullOrEmpty(text)) return "挖矿核心已退出";
            if (text.IndexOf("集合已修改", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Collection was modified", StringComparison.OrdinalIgnoreCase) >= 0) return "显卡状态读取发生冲突";
            if (text.IndexOf("另一个进程正在使用", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("used by another process", StringComparison.OrdinalIgnoreCase) >= 0) return "核心文件暂时被其他程序占用";
            if (text == "核心宿主已退出") return "挖矿辅助进程已退出";
            if (text == "核心进程已退出") return "挖矿核心已退出";
            return text;
        }
    }
    /// <summary>
    /// Caches the last complete status read per path under a lock, so concurrent callers share one
    /// fallback and one unavailability timer.
    /// </summary>
    public sealed class RuntimeState {
        readonly object gate = new object();
        string current = "";
        DateTime unavailableSince = DateTime.MinValue;
        Dictionary<string, object> last;

        public Dictionary<string, object> Read(string path, bool alive, int? exitCode, DateTime now) {
            lock (gate) {
                // Switching to another status file drops the cache, so data from the old file
                // never leaks into the new one.
                if (current != path) { current = path; last = null; unavailableSince = DateTime.MinValue; }
                bool readable = false;
                Dictionary<string, object> runtime = null;
                try {
                    runtime = J.Read(J.ReadShared(path)) as Dictionary<string, object>;
                    // A parse without a "running" key is treated like a read error, so partial
                    // writes fall back to the last good copy.
                    if (runtime == null || J.Get(runtime, "running") == null) throw new InvalidDataException("核心状态数据不完整");
                    last = J.Clone(runtime);
                    readable = true;
                } catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
                catch (InvalidOperationException) { }
                catch (InvalidDataException) { }
                // A clone is returned, so callers that change the result cannot corrupt the cached
                // copy.
                if (!readable) runtime = last == null ? new Dictionary<string, object>() : J.Clone(last);
                if (!alive) {
                    bool hadWork = J.B(runtime, "running") || J.B(runtime, "ready");
                    runtime["running"] = false;
                    // The exit error is added only when no error is already set and the core had
                    // been running or ready, or the exit code is non-zero. A null exitCode counts
                    // as 0 and adds no code suffix.
                    if (J.S(runtime, "error") == "" && (hadWork || exitCode.GetValueOrDefault() != 0)) runtime["error"] = "挖矿辅助进程已退出" + (exitCode.HasValue ? "（代码 " + exitCode.Value + "）" : "");
                    unavailableSince = DateTime.MinValue; return runtime;
                }
                DateTime updatedAt;
                // A readable file counts as stale when updated_at is more than 30 s old.
                bool stale = readable && DateTime.TryParse(J.S(runtime, "updated_at"), out updatedAt) && (now - updatedAt.ToUniversalTime()).TotalSeconds > 30;
                if (!readable || stale) {
                    if (unavailableSince == DateTime.MinValue) unavailableSince = now;
                    runtime["running"] = true; runtime["status_unavailable"] = true; runtime["sample_at"] = "";
                    // A stale file warns at once. An unreadable file warns only after 30 s of
                    // continuous failure, which hides brief file-lock collisions.
                    if (stale || (now - unavailableSince).TotalSeconds >= 30) runtime["status_warning"] = "暂时无法读取核心状态，挖矿辅助进程仍在运行，正在重试读取";
                } else unavailableSince = DateTime.MinValue;
                return runtime;
            }
        }
    }
}
