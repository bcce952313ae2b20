using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Bravato.Tests {
    /// <summary>
    /// Runs the built programs as users run them (mono, their own output folder), with the stand-ins
    /// of stubs/ first on PATH, a copy of the stand-in GPU file and a registry of the test's own.
    /// </summary>
    public sealed class Programs : IDisposable {
        public static readonly string Root = Up(AppDomain.CurrentDomain.BaseDirectory);
        // The Controllers, windows and stand-ins that the tests run in this one process share its thread pool,
        // whose slow growth would hold their work for seconds behind each other's waits.
        static Programs() { ThreadPool.SetMinThreads(64, 64); }
        public static string Client => Path.Combine(Root, "Bravato.Client/bin/Debug/bravato.exe");
        public static string NvTool => Path.Combine(Root, "Bravato.Client/bin/Debug/tools/nvtool.exe");
        public static string Controller => Path.Combine(Root, "Bravato.Controller/bin/Debug/bravato-controller.exe");
        public static string Rigs => Path.Combine(Root, "stubs/Rigs/bin/Debug/rigs.exe");
        public static string Services => Path.Combine(Root, "stubs/Services/bin/Debug/Services.exe");
        /// <summary>Variables of the test's own for the programs it starts.</summary>
        public readonly System.Collections.Generic.Dictionary<string, string> Variables = new System.Collections.Generic.Dictionary<string, string>();
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "bravato-test-" + Guid.NewGuid().ToString("N"));
        public string Gpus => Path.Combine(Dir, "gpus.json");
        public string Calls => Path.Combine(Dir, "calls.log");
        public Programs() {
            Directory.CreateDirectory(Dir);
            File.Copy(Path.Combine(Root, "stubs/nvapi-gpus.json"), Gpus);
        }
        static string Up(string dir) { while (!File.Exists(Path.Combine(dir, "Bravato.slnx"))) dir = Path.GetDirectoryName(dir.TrimEnd('/')); return dir; }
        public string Path_(string name) => Path.Combine(Dir, name);
        public Process Start(string exe, params string[] args) => Launch("mono", "--debug \"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")), Path.GetDirectoryName(exe));
        /// <summary>Starts any command with the same environment, in the given folder.</summary>
        public Process Launch(string file, string arguments, string folder) {
            var info = new ProcessStartInfo(file, arguments) {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
            info.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs/bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            info.EnvironmentVariables["BRAVATO_NVAPI_GPUS"] = Gpus;
            info.EnvironmentVariables["BRAVATO_STUB_LOG"] = Calls;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
            info.EnvironmentVariables["FONTCONFIG_FILE"] = Path.Combine(Root, "Bravato.Shared/fonts.conf");
            foreach (var v in Variables) info.EnvironmentVariables[v.Key] = v.Value;
            return Process.Start(info);
        }
        /// <summary>Runs to the end and returns the exit code and what it printed.</summary>
        public (int Code, string Output) Run(string exe, params string[] args) {
            using (var p = Start(exe, args)) {
                var output = new StringBuilder();
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                if (!p.WaitForExit(240000)) { p.Kill(); throw new TimeoutException(exe + " " + string.Join(" ", args)); }
                p.WaitForExit();
                return (p.ExitCode, output.ToString());
            }
        }
        /// <summary>
        /// Writes a rig's bravato.config: the Controller at 127.0.0.1, no discovery, the rig's own
        /// ports, and whatever the test adds (a JSON object's members, without the braces).
        /// </summary>
        public string Rig(string name, int listenPort = 9168, int httpPort = 9166, string extra = "") {
            string root = Path_(name); Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "bravato.config"), "{\"worker\":\"" + name + "\",\"DefaultSvrIp\":\"127.0.0.1\",\"auto_detect_server\":false," +
                "\"listen_port\":" + listenPort + ",\"http_port\":" + httpPort + ",\"cores_directory\":\"" + Path.Combine(root, "exts") + "\",\"desktop_directory\":\"" + Path.Combine(root, "desk") + "\"" + (extra == "" ? "" : "," + extra) + "}");
            return root;
        }
        /// <summary>Starts a headless Client on a rig folder; a file named exit there stops it.</summary>
        public Process Headless(string root, int seconds = 120) => Start(Client, "--headless", "--data", root, "--seconds", seconds.ToString());
        public static void Stop(string root, Process process) {
            File.WriteAllText(Path.Combine(root, "exit"), "");
            if (!process.WaitForExit(30000)) process.Kill();
        }
        /// <summary>Polls until the condition holds, or fails the test with the message.</summary>
        public static void WaitFor(Func<bool> condition, string message, int seconds = 60) {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition()) { if (DateTime.UtcNow > end) throw new TimeoutException(message); Thread.Sleep(250); }
        }
        public static int FreePort() { var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); l.Start(); int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
        /// <summary>
        /// Starts a stand-in of stubs/Services (cloud, relay, pool, mail) on a free loopback port,
        /// or the port given with --port; what it prints is kept in Output. Disposing stops it.
        /// </summary>
        public StandIn Service(string service, params string[] args) {
            var s = new StandIn { Process = Start(Services, new[] { service }.Concat(args.Contains("--port") ? args : args.Concat(new[] { "--port", "0" })).ToArray()) };
            s.Process.OutputDataReceived += (o, e) => { if (e.Data != null) lock (s.Output) s.Output.AppendLine(e.Data); };
            s.Process.BeginOutputReadLine();
            WaitFor(() => s.Text.Contains(" listening on "), service + " stand-in did not start", 30);
            s.Port = int.Parse(s.Text.Split('\n')[0].Split(':').Last().Trim());
            return s;
        }
        public sealed class StandIn : IDisposable {
            public Process Process; public int Port; public readonly StringBuilder Output = new StringBuilder();
            public string Url => "http://127.0.0.1:" + Port;
            public string Text { get { lock (Output) return Output.ToString(); } }
            public void Dispose() { try { Process.Kill(); Process.WaitForExit(5000); } catch { } Process.Dispose(); }
        }
        /// <summary>
        /// Runs the body on the one Windows Forms thread (STA) that every test shares, one body at a time, as a
        /// program has one UI thread (Mono posts every await's continuation to the first thread that made a
        /// window); rethrows its failure.
        /// </summary>
        public static void OnUiThread(Action body) {
            Exception error = null; var started = DateTime.MaxValue; var done = new ManualResetEventSlim();
            ui.Add(() => { started = DateTime.UtcNow; try { body(); } catch (Exception x) { error = x; } finally { done.Set(); } });
            while (!done.Wait(1000)) if (DateTime.UtcNow - started > TimeSpan.FromSeconds(120)) throw new TimeoutException("the UI thread did not end");
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }
        static readonly System.Collections.Concurrent.BlockingCollection<Action> ui = UiThread();
        static System.Collections.Concurrent.BlockingCollection<Action> UiThread() {
            var queue = new System.Collections.Concurrent.BlockingCollection<Action>();
            var thread = new Thread(() => { foreach (var body in queue.GetConsumingEnumerable()) body(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA); thread.Start(); return queue;
        }
        /// <summary>
        /// Calls open, which shows modal windows, and hands each window that opens to the next step, from the
        /// message loop, waiting for windows that open later. A window that opens when the steps have run out,
        /// or one still open after 30 s, is cancelled and fails the call, as does a step that throws.
        /// </summary>
        public static void Modal(Action open, params Action<Form>[] steps) {
            var seen = new HashSet<Form>(Application.OpenForms.Cast<Form>()); int next = 0; string fault = null; var end = DateTime.UtcNow.AddSeconds(30);
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 }) {
                timer.Tick += (s, e) => {
                    var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal && !seen.Contains(f));
                    if (form != null) {
                        seen.Add(form);
                        if (next == steps.Length) { fault = fault ?? "unexpected window " + form.Name + " " + form.Text; form.DialogResult = DialogResult.Cancel; return; }
                        var step = steps[next++];
                        form.BeginInvoke((Action)(() => { try { step(form); } catch (Exception x) { fault = fault ?? x.ToString(); form.DialogResult = DialogResult.Cancel; } }));
                    } else if (DateTime.UtcNow > end) foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray()) { fault = fault ?? "still open: " + f.Name + " " + f.Text; f.DialogResult = DialogResult.Cancel; }
                };
                timer.Start(); open();
                while (next < steps.Length && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(20); }
                timer.Stop();
            }
            if (fault != null) throw new Exception(fault);
            if (next < steps.Length) throw new Exception(next + " of " + steps.Length + " windows opened");
        }
        /// <summary>The ids of the processes whose command line holds the text, such as a rig folder.</summary>
        public static int[] Running(string text) => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit)).Where(n => {
            try { return File.ReadAllText("/proc/" + n + "/cmdline").Contains(text); } catch (IOException) { return false; } }).Select(int.Parse).ToArray();
        /// <summary>Ends what still runs from the test's folder (Clients relaunched by their helpers, adapter hosts), then deletes it.</summary>
        public void Dispose() {
            foreach (int id in Running(Dir)) try { using (var p = Process.GetProcessById(id)) p.Kill(); } catch (Exception) { }
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
