/*
 * These tests build a Controller in process from Settings, Fleet, LogBook and Network, or start it
 * as a program when it reads its config from a file. They launch rig, relay, portal, cloud, pool
 * and mail programs through Programs and pool every line those programs print into one buffer that
 * Said searches. Rig only works after Controller, because it waits for the in-process fleet to
 * list the pcid. Window tests run on the UI thread and poll with Pump, while other tests use
 * Programs.WaitFor. Portal tests queue commands through the admin routes and poll each one until
 * it reaches a final state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Bravato.Controller;
using Bravato.Overclock;
using Xunit;

namespace Bravato.Tests {
    /// <summary>
    /// The jobs of the web portal, the Linux mining-OS rigs and the remote screen, each against the
    /// stand-ins of stubs/Rigs on loopback; the Controller runs in this process, as its Program joins
    /// it, or as a program when it must trust the portal's certificate.
    /// </summary>
    public sealed class PortalAndOsRigTests : IDisposable {
        /// <summary>
        /// Owns the paths, services and environment variables for one test, and is disposed last in
        /// Dispose, after the processes it started are killed.
        /// </summary>
        readonly Programs run = new Programs();
        /// <summary>
        /// Every process this test must end, including service processes added by hand; Dispose
        /// kills each one in turn.
        /// </summary>
        readonly List<Process> started = new List<Process>();
        /// <summary>
        /// Output and error lines from every process started through Start, shared by the
        /// asynchronous reader callbacks, so every read and write takes the lock.
        /// </summary>
        readonly StringBuilder said = new StringBuilder();
        /// <summary>
        /// Set only by Controller, so tests that start the Controller as a program leave them null,
        /// which is why Dispose checks network first.
        /// </summary>
        Settings settings; Fleet fleet; LogBook logs; Network network;

        Process Start(string exe, params string[] args) {
            var p = run.Start(exe, args); started.Add(p);
            // A null Data marks the end of a stream and is skipped; the lock is needed because
            // stdout and stderr events arrive on separate threads.
            DataReceivedEventHandler keep = (s, e) => { if (e.Data != null) lock (said) said.AppendLine(e.Data); };
            // The handlers are attached before the Begin calls, so no early line is lost before
            // the collector is in place.
            p.OutputDataReceived += keep; p.ErrorDataReceived += keep; p.BeginOutputReadLine(); p.BeginErrorReadLine();
            return p;
        }
        /// <summary>
        /// Searches all text gathered so far from every process, so a line matches whenever it was
        /// printed and whichever program printed it.
        /// </summary>
        bool Said(string text) { lock (said) return said.ToString().Contains(text); }
        static readonly Dictionary<string, object> Ports = new Dictionary<string, object> { { "listen_address", "127.0.0.1" }, { "listen_port", 19569 }, { "log_port", 19564 }, { "http_port", 19567 }, { "screen_port", 19565 }, { "auto_detect_server", false } };
        void Controller(Action<Dictionary<string, object>> more = null) {
            // Ports are copied in before more runs, so a test's extra keys are added last and
            // overwrite a port key if they share its name.
            settings = new Settings(run.Path_("ctl")); settings.Update(d => { foreach (var p in Ports) d[p.Key] = p.Value; more?.Invoke(d); });
            // Fleet and LogBook are built first because Network takes both; Start opens the
            // listeners that later Rig calls depend on.
            fleet = new Fleet(settings); logs = new LogBook(settings.Root); network = new Network(settings, fleet, logs, new Catalog(settings, false)); network.Start();
        }
        /// <summary>
        /// Each rig in one test needs its own udp, api and web ports; os-b passes web 19528 because
        /// 19529 is the default taken by os-a.
        /// </summary>
        Worker Rig(string pcid, int udp, int api, string version = "1.7.20", int web = 19529) {
            // The password given here, secret, is the one the web password test stores for an
            // older rig.
            Start(Programs.Rigs, "os-rig", "--pcid", pcid, "--controller", "127.0.0.1:19569", "--udp", udp.ToString(), "--api", api.ToString(), "--web", web.ToString(), "--password", "secret", "--version", version, "--interval", "1");
            // Blocks until the rig's report reaches the in-process fleet, then returns that
            // Worker; fleet must already exist, so Controller comes first.
            Programs.WaitFor(() => fleet.Find(pcid) != null, pcid + " never reported");
            return fleet.Find(pcid);
        }
        /// <summary>
        /// Used on the UI thread, where a plain sleep would also stop the dialogs from handling
        /// their messages and timers.
        /// </summary>
        static void Pump(Func<bool> done, string message) {
            var end = DateTime.UtcNow.AddSeconds(40);
            // done is checked before the deadline, so a condition that becomes true at the last
            // poll still passes; DoEvents lets the windows update between 50 ms sleeps.
            while (!done()) { if (DateTime.UtcNow > end) throw new TimeoutException(message); Application.DoEvents(); Thread.Sleep(50); }
        }
        /// <summary>
        /// Matches any LogBook record whose msg field contains the text.
        /// </summary>
        bool Logged(string text) => logs.Snapshot().Any(r => J.S(r, "msg").Contains(text));
        public void Dispose() {
            // The network is disposed before the processes are killed.
            if (network != null) network.Dispose();
            // Kill throws InvalidOperationException for a process that has already exited, which
            // is ignored so the remaining processes are still stopped.
            foreach (var p in started) try { p.Kill(); p.WaitForExit(5000); } catch (InvalidOperationException) { }
            run.Dispose();
        }

        [Fact]
        public void LinuxRigAppearsInTheFleet() {
            Controller();
            var rig = Rig("os-a", 19501, 19511);
            // The rig must be recognised as Linux, reached over the LAN, and report two GPUs.
            Assert.True(OsCompatibility.IsLinux(rig));
            Assert.Equal("lan", rig.Route);
            Assert.Equal(2, J.I(rig.Data, "gpu_count"));
        }

        [Fact]
        public void DetailsLogsAndSavedFlightSheetsOpen() {
            Controller(); var rig = Rig("os-a", 19501, 19511);
            Programs.OnUiThread(() => {
                // The condition looks the rig up again each time, because the dialog's result
                // shows up in the fleet's current data rather than in the Worker captured earlier.
                using (var details = new OsDetailsDialog(settings, fleet, rig)) { details.Show(); Pump(() => J.S(fleet.Find("os-a").Data, "os_details_at") != "", "details never read"); }
                using (var log = new OsLogsDialog(settings, rig)) {
                    // Searches all nested controls; Single fails the test unless exactly one
                    // control has this name.
                    log.Show(); var text = (RichTextBox)log.Controls.Find("osLiveLog", true).Single();
                    Pump(() => text.Text.Contains("等待挖矿任务"), "miner log never shown");
                }
                using (var library = new OsFlightLibraryDialog(settings, rig, fleet, logs)) {
                    // The count label only appears once the rig's saved library has been read.
                    library.Show(); Pump(() => library.Controls.OfType<Label>().Any(l => l.Text.StartsWith("共 ")), "library never read");
                }
            });
        }

        [Fact]
        public void FlightSheetAppliedAndRigReportsIt() {
            Controller(); var rig = Rig("os-a", 19501, 19511);
            var service = new FlightSheetService(new FlightTransport(settings, rig), 200, 60);
            string json = "{\"name\":\"ETC lolminer\",\"items\":[{\"coin\":\"ETC\",\"pool\":\"etc.pool:1010\",\"miner\":\"lolminer-flight\"}]}";
            // Inspect returns the profiles for the sheet, and the one at index 0 goes with item 0
            // in the selection.
            var profiles = service.Inspect(json, true, CancellationToken.None);
            // Progress messages are ignored; only the final message is checked.
            string message = service.Switch(new FlightSelection { Json = json, Index = 0, Wallet = "0xabc", Acknowledged = true, Profile = profiles[0] }, _ => { }, CancellationToken.None);
            Assert.StartsWith("切换成功", message);
            // Both the miner name and the running flag must match in the same report.
            Programs.WaitFor(() => J.S(fleet.Find("os-a").Data, "core_name") == "lolminer-flight" && J.I(fleet.Find("os-a").Data, "running") == 1, "rig never reported the flight sheet mining");
        }

        [Fact]
        public void OverclockAndAutoFanApply() {
            Controller(); var rig = Rig("os-a", 19501, 19511);
            // Overclock state is read before each apply, the second time from a freshly found
            // Worker.
            network.RefreshOverclock(rig, CancellationToken.None);
            var results = network.ApplyOverclocksAsync(new Dictionary<string, Dictionary<string, object>> {
                { "os-a", new OcProfile { All = true, Defaults = { { "memory_offset", 1200 } } }.ToCommand() } }, CancellationToken.None, null).Result;
            Assert.True(results[0].Success, results[0].Message);
            Assert.All(J.List(J.Get(fleet.Find("os-a").Data, "oc_gpus")).Select(J.Map), g => Assert.Equal(1200, J.I(g, "memory_offset")));
            network.RefreshOverclock(fleet.Find("os-a"), CancellationToken.None);
            results = network.ApplyOverclocksAsync(new Dictionary<string, Dictionary<string, object>> {
                { "os-a", new OcProfile { AutoFan = new Dictionary<string, object> { { "target", 65 }, { "min_fan", 40 } } }.ToCommand() } }, CancellationToken.None, null).Result;
            Assert.True(results[0].Success, results[0].Message);
            Programs.WaitFor(() => J.I(fleet.Find("os-a").Data, "oc_temp") == 65, "auto fan never reported");
        }

        [Fact]
        public void StartAndStopBatchesReachBothRigs() {
            Controller(); Rig("os-a", 19501, 19511); Rig("os-b", 19502, 19512, web: 19528);
            var ids = new[] { "os-a", "os-b" };
            foreach (var cmd in new[] { "start", "stop" }) {
                // For start and then stop, both rigs must be marked sent and then report running
                // as 1 and 0 in turn.
                var sent = network.DispatchAsync(ids, new Dictionary<string, object> { { "cmd", cmd } }, CancellationToken.None).Result;
                Assert.Equal(2, sent.Count(r => J.B(r, "sent")));
                Programs.WaitFor(() => ids.All(id => J.I(fleet.Find(id).Data, "running") == (cmd == "start" ? 1 : 0)), cmd + " never reported by both rigs");
            }
            // A Windows rig ticked beside a Linux one gets its command too.
            using (var windowsRig = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 19598))) {
                // Feeds the fleet a broadcast directly, so win-a exists without a rig program.
                fleet.Receive(new Dictionary<string, object> { { "cmd", "broadcast" }, { "pcid", "win-a" } }, new IPEndPoint(IPAddress.Loopback, 19598));
                var sent = network.DispatchAsync(new[] { "os-a", "win-a" }, new Dictionary<string, object> { { "cmd", "stop" } }, CancellationToken.None).Result;
                Assert.True(J.B(sent.Single(r => J.S(r, "id") == "win-a"), "sent"));
                // The five second timeout makes Receive throw instead of hanging if no datagram
                // arrives.
                windowsRig.Client.ReceiveTimeout = 5000; var from = new IPEndPoint(IPAddress.Any, 0);
                Assert.Equal("stop", J.S(Wire.Decode(windowsRig.Receive(ref from)), "cmd"));
            }
        }

        [Fact]
        public void LinuxDriverInstallStopsMiningRunsTheInstallerAndResumes() {
            // The cloud service process is added to started by hand so Dispose kills it.
            var cloud = run.Service("cloud"); started.Add(cloud.Process);
            Controller(d => d["cloud_url"] = cloud.Url); Rig("os-a", 19501, 19511);
            Assert.True(J.B(network.DispatchAsync(new[] { "os-a" }, new Dictionary<string, object> { { "cmd", "start" } }, CancellationToken.None).Result.Single(), "sent"));
            Programs.WaitFor(() => J.I(fleet.Find("os-a").Data, "running") == 1, "the rig never started");
            var session = new OsSession(settings, fleet.Find("os-a")); var progress = new List<string>();
            // The cloud catalog for nvidia must list exactly one version, 550.78.
            Assert.Equal(new object[] { "550.78" }, J.List(J.Get(LinuxDrivers.Catalog(session, "nvidia", CancellationToken.None, null), "versions")));
            // A version missing from the catalog must be refused with an IOException before
            // anything is installed.
            Assert.StartsWith("该矿机的兼容驱动列表中没有 999.1", Assert.Throws<IOException>(() => LinuxDrivers.Install(session, "999.1", "nvidia", CancellationToken.None, null)).Message);
            // progress.Add gathers each step message, and the last one must announce the install
            // and the resumed mining.
            LinuxDrivers.Install(session, "550.78", "nvidia", CancellationToken.None, progress.Add);
            Assert.Equal("驱动 550.78 已安装，已恢复挖矿", progress.Last());
            // run.Calls records the commands the rig ran, which must include the silent installer.
            Assert.Contains("nvidia-installer --silent", File.ReadAllText(run.Calls));
            // Success needs both the grid value to show the new version and the rig to be mining
            // again.
            Programs.WaitFor(() => FleetGrid.Value(fleet.Find("os-a"), 27) == "550.78" && J.I(fleet.Find("os-a").Data, "running") == 1, "the rig never reported the new driver, mining");
        }

        [Fact]
        public void ReturnToHiveOsThenTakeItBack() {
            Controller(); Rig("os-a", 19501, 19511);
            // Hands the rig back and then reclaims it: the stored state must read returned in
            // between, and the rig must no longer be suspended afterwards.
            var back = new HiveHandoffService(settings, fleet, logs, "tester", null, 300, 60000).RunAsync(new[] { "os-a" }, CancellationToken.None).Result.Single();
            Assert.Equal("succeeded", back.State);
            Assert.Equal("returned", J.S(HiveHandoffState.Read(settings.Snapshot(), "os-a"), "state"));
            Assert.True(Logged("交还 HiveOS 成功"));
            var taken = new HiveReclaimService(settings, fleet, logs, "tester", null, 300, 60000).RunAsync(new[] { "os-a" }, CancellationToken.None).Result.Single();
            Assert.Equal("succeeded", taken.State);
            Assert.False(HiveHandoffState.Suspended(settings.Snapshot(), "os-a"));
            Assert.True(Logged("接管hive成功"));
        }

        [Fact]
        public void UninstallAgentEndsUninstalled() {
            Controller(); Rig("os-a", 19501, 19511);
            // Uninstalling must leave the stored state as uninstalled and write the matching log
            // message.
            var result = new HiveUninstallService(settings, fleet, logs, "tester", null, null, 300, 60000).RunAsync(new[] { "os-a" }, CancellationToken.None).Result.Single();
            Assert.Equal("succeeded", result.State);
            Assert.Equal("uninstalled", J.S(HiveHandoffState.Read(settings.Snapshot(), "os-a"), "state"));
            Assert.True(Logged("卸载轻松OS成功"));
        }

        [Fact]
        public void TelemetryIsPolled() {
            Controller(); Rig("os-a", 19501, 19511);
            // Both the details timestamp and the web metadata must appear without any action from
            // the test.
            Programs.WaitFor(() => J.S(fleet.Find("os-a").Data, "os_details_at") != "" && J.Get(fleet.Find("os-a").Data, "os_web_meta") != null, "the rig's details were never polled");
        }

        [Fact]
        public void WebPasswordReachesAnOlderRigAndAWrongOneIsRefused() {
            // An older rig version on its own udp, api and web ports.
            Controller(); var rig = Rig("os-old", 19503, 19513, "1.7.4", 19527);
            // Each call replaces the whole os_web map with a single entry for os-old, holding the
            // protected password and the web port.
            Action<string> password = text => settings.Update(d => d["os_web"] = new Dictionary<string, object> { { "os-old", new Dictionary<string, object> { { "password_dpapi", Settings.ProtectPassword(text) }, { "port", 19527 } } } });
            password("secret");
            new OsSession(settings, rig).Status(CancellationToken.None);   // throws unless the rig answers as os-old
            password("wrong");
            // With the wrong password the session must fail with this exact OsApiException
            // message.
            Assert.Equal("矿机管理连接已失效，请更新客户端并刷新", Assert.Throws<OsApiException>(() => new OsSession(settings, rig).Status(CancellationToken.None)).Message);
        }

        [Fact]
        public void RemoteScreenShowsFramesTakesInputAndCloses() {
            Controller();
            // The screen peer only needs a UDP port and the Controller's address.
            Start(Programs.Rigs, "screen-peer", "--pcid", "screen-rig", "--controller", "127.0.0.1:19569", "--udp", "19504");
            Programs.WaitFor(() => fleet.Find("screen-rig") != null, "screen peer never reported");
            Screen(fleet.Find("screen-rig"), 640);
            // Closing the window must make the peer print that its session ended.
            Programs.WaitFor(() => Said("screen session ended"), "closing never ended the session");
        }

        [Fact]
        public void RemoteScreenOverTheRelay() {
            // Relay access needs enable_kwqk, the relay address and the account name that the peer
            // also passes as --account.
            Controller(d => { d["enable_kwqk"] = true; d["relay_host"] = "127.0.0.1"; d["relay_port"] = 19620; d["user_name"] = "234567"; d["password_dpapi"] = Settings.ProtectPassword("secret"); });
            Start(Programs.Services, "relay", "--port", "19620");
            Start(Programs.Rigs, "screen-peer", "--pcid", "relay-rig", "--relay", "127.0.0.1:19620", "--account", "234567", "--udp", "19505");
            // Waits for the relay route specifically, not just for the rig to appear.
            Programs.WaitFor(() => fleet.Find("relay-rig") != null && fleet.Find("relay-rig").Route == "relay", "the rig behind the relay never reported");
            // The relay peer's frames are expected to be 320 pixels wide, against 640 for the
            // direct peer.
            Screen(fleet.Find("relay-rig"), 320);
        }
        /// <summary>The remote-screen window shows the rig's frames, hands a click to it and closes.</summary>
        void Screen(Worker rig, int width) => Programs.OnUiThread(() => {
            // The send delegate reports success when any dispatch result is marked sent.
            using (var form = new RemoteScreenForm(rig, settings, command => network.Dispatch(new[] { rig.Id }, command).Any(r => J.B(r, "sent")), network, false)) {
                form.Show(); var screen = form.View.Controls.OfType<PictureBox>().First();
                Pump(() => screen.Image != null, "no frame shown");
                Assert.Equal(width, screen.Image.Width);
                // OnMouseDown is protected, so it is called through reflection to press the left
                // button at the centre of the picture box.
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(screen, new object[] { new MouseEventArgs(MouseButtons.Left, 1, screen.Width / 2, screen.Height / 2, 0) });
                // The peer prints a line naming its pcid when the click arrives.
                Pump(() => Said(rig.Id + ": input 12"), "the click never reached the rig");
                form.Close();
            }
        });

        // The portal's own stand-in certificate, trusted by the programs for this run only.
        string Portal() {
            // The script writes the certificate into the tls directory, and a non-zero exit fails
            // the test.
            string tls = run.Path_("tls");
            var make = Process.Start(new ProcessStartInfo("sh", "\"" + Path.Combine(Programs.Root, "stubs/tls.sh") + "\" \"" + tls + "\"") { UseShellExecute = false });
            make.WaitForExit(); Assert.Equal(0, make.ExitCode);
            // Set before the portal starts, so this and every later program started in the test
            // sees the config directory the script wrote.
            run.Variables["XDG_CONFIG_HOME"] = Path.Combine(tls, "config");
            Start(Programs.Rigs, "portal", "--pfx", Path.Combine(tls, "server.pfx"), "--port", "18443", "--account", "operator", "--password", "secret");
            Programs.WaitFor(() => Said("portal on"), "portal never started");
            // Must match the --port passed above.
            return "https://localhost:18443";
        }
        // What the portal's web pages would show and queue, through its admin routes.
        static object Admin(string path, string body = null) {
            var request = (HttpWebRequest)WebRequest.Create("https://localhost:18443/admin/" + path);
            request.ServerCertificateValidationCallback = delegate { return true; };
            // A body switches the request to POST and is sent as UTF-8.
            if (body != null) { request.Method = "POST"; var b = Encoding.UTF8.GetBytes(body); using (var s = request.GetRequestStream()) s.Write(b, 0, b.Length); }
            using (var response = request.GetResponse()) using (var r = new StreamReader(response.GetResponseStream())) return J.Read(r.ReadToEnd());
        }
        /// <summary>
        /// Matches a device by name or by id and returns null while it has not synced.
        /// </summary>
        static Dictionary<string, object> Device(string name) => J.List(Admin("devices")).Select(J.Map).FirstOrDefault(d => J.S(d, "name") == name || J.S(d, "id") == name);
        static Dictionary<string, object> Finished(string device, string method, string path, string body) {
            // Queues a command for the device; body is placed as raw JSON, so callers pass a JSON
            // object text.
            string id = J.S(J.Map(Admin("commands", "{\"device\":\"" + device + "\",\"method\":\"" + method + "\",\"path\":\"" + path + "\",\"body\":" + body + "}")), "id");
            Dictionary<string, object> command = null;
            // success, failed and unconfirmed are treated as final; command is reassigned on each
            // poll, so the last read is the one returned, with up to 90 seconds allowed.
            Programs.WaitFor(() => new[] { "success", "failed", "unconfirmed" }.Contains(J.S(command = J.List(Admin("commands")).Select(J.Map).Single(c => J.S(c, "id") == id), "state")), path + " never finished", 90);
            return command;
        }

        [Fact]
        public void ClientSignsInCarriesOutPortalCommandsAndSignsOut() {
            string portal = Portal();
            var cloud = run.Service("cloud"); var pool = run.Service("pool"); started.Add(cloud.Process); started.Add(pool.Process);
            // The Client's data directory points at the portal and cloud and mines on the CPU
            // against the local pool.
            string root = run.Rig("win-portal", 19568, 19566, "\"portal_url\":\"" + portal + "\",\"cloud_url\":\"" + cloud.Url + "\",\"bill\":\"cpu\",\"wait\":0,\"add_params\":\"--threads 1\"," +
                "\"cpu\":{\"core\":\"bravatocpu_1.0\",\"wallet\":\"wallet1\",\"server1\":\"127.0.0.1:" + pool.Port + "\",\"pool1\":\"local\"}");
            File.WriteAllText(run.Path_("bad"), "wrong\n"); File.WriteAllText(run.Path_("good"), "secret\n");
            // A wrong portal password must make the Client exit with code 1 and write the
            // connection error to fatal.log.
            var refused = run.Run(Programs.Client, "--headless", "--data", root, "--seconds", "5", "--portal-account", "operator", "--portal-password-file", run.Path_("bad"));
            Assert.Equal(1, refused.Code);
            Assert.Contains("网页群控暂时无法连接", File.ReadAllText(Path.Combine(root, "fatal.log")));
            // Runs for up to 120 seconds with the right password, long enough to sync and run the
            // queued commands.
            var client = Start(Programs.Client, "--headless", "--data", root, "--seconds", "120", "--portal-account", "operator", "--portal-password-file", run.Path_("good"));
            Programs.WaitFor(() => Device("win-portal") != null, "the Client never synced its status");
            string id = J.S(Device("win-portal"), "id");
            // start and then stop must each finish as success.
            foreach (var body in new[] { "{\"action\":\"start\"}", "{\"action\":\"stop\"}" }) Assert.Equal("success", J.S(Finished(id, "POST", "/api/action", body), "state"));
            Assert.Equal("success", J.S(Finished(id, "POST", "/api/native", "{\"cmd\":\"set\",\"wait\":20}"), "state"));
            Assert.Equal("success", J.S(Finished(id, "POST", "/api/overclock-batch", "{\"defaults\":{\"core_offset\":100},\"cards\":[]}"), "state"));
            Programs.Stop(root, client);
            // A run with --auto-discover must leave portal_enabled false in the saved config.
            Assert.Equal(0, run.Run(Programs.Client, "--headless", "--data", root, "--seconds", "1", "--auto-discover").Code);
            Assert.False(J.B(J.Map(J.Read(File.ReadAllText(Path.Combine(root, "bravato.config")))), "portal_enabled"));
        }

        [Fact]
        public void ControllerSyncsDevicesRunsPortalCommandsAndServesScreen() {
            string portal = Portal();
            // Runs the Controller as a program, so its settings are written as a file instead of
            // through Settings.Update.
            string root = run.Path_("ctl"); Directory.CreateDirectory(root);
            var cfg = new Dictionary<string, object>(Ports) { { "enable_kwqk", true }, { "user_name", "operator" }, { "password_dpapi", Settings.ProtectPassword("secret") }, { "portal_url", portal }, { "relay_host", "127.0.0.1" } };
            File.WriteAllText(Path.Combine(root, "bravato_server.cfg"), J.Write(cfg));
            Start(Programs.Controller, "--data", root);
            Start(Programs.Rigs, "os-rig", "--pcid", "os-a", "--controller", "127.0.0.1:19569", "--udp", "19501", "--api", "19511", "--web", "19529", "--interval", "1");
            Start(Programs.Rigs, "screen-peer", "--pcid", "screen-rig", "--controller", "127.0.0.1:19569", "--udp", "19504");
            // Both the OS rig and the screen peer must appear in the portal's device list.
            Programs.WaitFor(() => Device("os-a") != null && Device("screen-rig") != null, "the Controller never synced its devices", 90);
            var started = Finished("os-a", "POST", "/api/action", "{\"action\":\"start\"}");
            Assert.Equal("success", J.S(started, "state"));
            Programs.WaitFor(() => Said("os-a: 开始挖矿"), "the rig never started");
            var open = Finished("screen-rig", "POST", "/api/screen", "{\"action\":\"open\"}");
            Assert.Equal("success", J.S(open, "state"));
            // The session returned by open identifies the screen in each frame request.
            string session = J.S(J.Map(J.Get(open, "result")), "session");
            Dictionary<string, object> frame = null;
            // Each poll queues a new frame command until the image comes back as a JPEG data URL;
            // frame keeps the last result.
            Programs.WaitFor(() => J.S(J.Map(J.Get(frame = Finished("screen-rig", "POST", "/api/screen", "{\"action\":\"frame\",\"session\":\"" + session + "\"}"), "result")), "image").StartsWith("data:image/jpeg;base64,"), "no screen snapshot", 60);
            Assert.Equal(640, J.I(J.Map(J.Get(frame, "result")), "width"));
        }

        [Fact]
        public void ControllerSendsItsReleaseMailThroughThePortal() {
            // Portal runs first because the mail service uses the server.pfx it creates.
            string portal = Portal(), tls = run.Path_("tls"), root = run.Path_("ctl"), mail = run.Path_("mail"), services = Programs.Services;
            Start(services, "cloud", "--port", "18480"); Start(services, "mail", "--port", "18465", "--cert", Path.Combine(tls, "server.pfx"), "--user", "ops@localhost", "--secret", "mailpw", "--mail", mail);
            Directory.CreateDirectory(root); string cloud = "http://127.0.0.1:18480";
            var cfg = new Dictionary<string, object>(Ports) { { "enable_kwqk", true }, { "user_name", "operator" }, { "password_dpapi", Settings.ProtectPassword("secret") }, { "portal_url", portal }, { "cloud_url", cloud },
                { "enable_mail", true }, { "notify_options", new object[] { 0, 1 } }, { "mail_user", "ops@localhost" }, { "mail_password", Settings.ProtectPassword("mailpw") }, { "smtp_host", "localhost" }, { "smtp_port", 18465 }, { "smtp_security", "ssl" } };
            File.WriteAllText(Path.Combine(root, "bravato_server.cfg"), J.Write(cfg));
            // Revisions mailed before, and newer ones pending for ten minutes.
            File.WriteAllText(Path.Combine(root, "release-mail.json"), J.Write(new Dictionary<string, object> { { "scope", J.Digest(cloud + "\n" + "ops@localhost" + "\n" + portal + "\n" + "operator") },
                { "software_update", new Dictionary<string, object> { { "client", "5.0.34" }, { "controller", "5.0.50" } } }, { "core_update", new Dictionary<string, object> { { "bravatocpu", "0.9" } } },
                { "since", DateTime.UtcNow.AddMinutes(-10).Ticks.ToString() } }));
            Start(Programs.Controller, "--data", root);
            // Waits up to 120 seconds for the Controller to report the mail as sent.
            Programs.WaitFor(() => Said("portal: release mail sent"), "the release mail was never confirmed to the portal", 120);
            // The claim and submit steps must both have been printed as well.
            Assert.True(Said("portal: release mail claim") && Said("portal: release mail submit"));
            // The mail service must have written at least one message into its directory.
            Assert.NotEmpty(Directory.GetFiles(mail));
        }
    }
}
