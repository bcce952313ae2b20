using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bravato.Controller;
using Bravato.Overclock;
using Xunit;

namespace Bravato.Tests {
    /// <summary>
    /// Each job that crosses between the two programs: the Controller's own classes joined as
    /// Program.Main joins them, in-process, and Clients as headless processes on rig folders whose
    /// bravato.config points at it, on loopback or on a LAN of their own.
    /// </summary>
    public class FleetTests {
        const int Udp = 39169, LogPort = 39164, Http = 39167;
        const string Task = "\"bill\":\"cpu\",\"cpu\":{\"core\":\"bravatocpu_1.0\",\"wallet\":\"wallet1\",\"server1\":\"127.0.0.1:39333\",\"pool1\":\"p1\"}";
        static int links;
        static readonly string Package = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(Programs.Client), "data"), "*.bak").Single();

        sealed class Side : IDisposable {
            public readonly Programs Files = new Programs();
            public readonly Settings Settings; public readonly Fleet Fleet; public readonly LogBook Logs; public readonly Catalog Catalog; public readonly Network Network;
            public readonly string Cloud = "http://127.0.0.1:1";
            readonly List<Process> processes = new List<Process>(); readonly List<string> rigs = new List<string>(); readonly Programs.StandIn cloud; bool lan;
            /// <summary>The Controller, with the cloud stand-in when cloud is set, and settings of the test's own.</summary>
            public Side(bool cloud = false, Action<Dictionary<string, object>> settings = null) {
                if (cloud) Cloud = (this.cloud = Files.Service("cloud")).Url;
                string root = Files.Path_("ctl"); Directory.CreateDirectory(root);
                foreach (var db in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(Programs.Controller), "data"), "*.db")) File.Copy(db, Path.Combine(root, Path.GetFileName(db)));
                Settings = new Settings(root);
                Settings.Update(d => { d["cloud_url"] = Cloud; d["listen_port"] = Udp; d["log_port"] = LogPort; d["http_port"] = Http; d["screen_port"] = Udp - 4; d["auto_detect_server"] = false;
                    d["custom_pools"] = new object[] { new Dictionary<string, object> { { "bill", "cpu" }, { "name", "p1" }, { "server", "127.0.0.1:39333" } } }; settings?.Invoke(d); });
                Fleet = new Fleet(Settings); Logs = new LogBook(root);
                Fleet.Notice = (id, text, kind) => Logs.Add(id, (Fleet.Find(id) ?? new Worker { Id = id }).Name, text, kind);
                Catalog = new Catalog(Settings, false); Network = new Network(Settings, Fleet, Logs, Catalog); Network.Start();
            }
            Process Started(Process p) { processes.Add(p); return p; }
            /// <summary>
            /// Rig n's folder: on loopback its ports are 39100 + 10n and the next; on the LAN it has the
            /// default ports and the address 10.77.1.1n, and finds the Controller at 10.77.1.2. With cached
            /// set, the core's package is in its download cache.
            /// </summary>
            public string Rig(int n, string extra = "", bool cached = false, bool lan = false) {
                string root = Files.Rig("rig" + n, lan ? 9168 : 39100 + 10 * n, lan ? 9166 : 39101 + 10 * n, "\"controller_port\":" + Udp + ",\"controller_log\":" + LogPort + ",\"controller_http\":" + Http +
                    ",\"cloud_url\":\"" + Cloud + "\",\"wait\":0,\"add_params\":\"--threads 1\"" + (lan ? ",\"DefaultSvrIp\":\"10.77.1.2\"" : "") + (extra == "" ? "" : "," + extra));
                Directory.CreateDirectory(Path.Combine(root, "download-cache"));
                if (cached) File.Copy(Package, Path.Combine(root, "download-cache", Path.GetFileName(Package)));
                rigs.Add(root); return root;
            }
            /// <summary>Starts a headless Client (the build's, or the exe given) on the folder and waits until its rig reports and the condition holds.</summary>
            public Worker Start(string root, Func<Worker, bool> ready = null, string exe = null) {
                Started(Files.Start(exe ?? Programs.Client, "--headless", "--data", root, "--seconds", "300")); string name = Path.GetFileName(root);
                return Wait(name, ready ?? (w => true), name + " never reported");
            }
            /// <summary>
            /// Starts the Client of a LAN rig in a network namespace of its own, with a sysfs of its own, whose
            /// eth0 is a veth into this namespace on a bridge where the Controller has 10.77.1.2/24.
            /// </summary>
            public Worker StartOnLan(string root, int n, Func<Worker, bool> ready = null) {
                if (!lan) { lan = true; Ip("link add fleetbr type bridge"); Ip("addr add 10.77.1.2/24 dev fleetbr"); Ip("link set fleetbr up"); }
                // Each link has a name of its own: an ended namespace takes its links down only after a while.
                int self = Process.GetCurrentProcess().Id; string link = "fleet" + Interlocked.Increment(ref links);
                File.WriteAllText(root + ".sh", "ip link set lo up && ip link add eth0 type veth peer name " + link + " netns " + self + " && ip addr add 10.77.1.1" + n + "/24 dev eth0 && ip link set eth0 up && " +
                    "nsenter -t " + self + " -n sh -c 'ip link set " + link + " master fleetbr && ip link set " + link + " up' && mount -t sysfs sysfs /sys && " +
                    "exec mono --debug bravato.exe --headless --data '" + root + "' --seconds 300\n");
                Started(Files.Launch("unshare", "-n -m sh '" + root + ".sh'", Path.GetDirectoryName(Programs.Client))); string name = Path.GetFileName(root);
                return Wait(name, ready ?? (w => true), name + " never reported from the LAN");
            }
            static void Ip(string arguments) { using (var p = Process.Start(new ProcessStartInfo("ip", arguments) { UseShellExecute = false })) p.WaitForExit(); }
            /// <summary>The process of the rig's Client.</summary>
            public Process Client(string root) => processes.Last(p => Programs.Running(root).Contains(p.Id));
            public Worker Wait(string name, Func<Worker, bool> condition, string message, int seconds = 60) {
                Worker found = null;
                Programs.WaitFor(() => (found = Fleet.Snapshot().FirstOrDefault(w => w.Name == name && condition(w))) != null, message, seconds);
                return found;
            }
            /// <summary>Waits for a log entry that contains the text, as "worker：message".</summary>
            public string Logged(string text, int seconds = 60) {
                string found = null;
                try { Programs.WaitFor(() => (found = Logs.Snapshot().Select(d => J.S(d, "worker") + "：" + J.S(d, "msg")).FirstOrDefault(m => m.Contains(text))) != null, "", seconds); }
                catch (TimeoutException) { throw new TimeoutException("no log " + text + " in:\n" + string.Join("\n", Logs.Snapshot().Select(d => J.S(d, "worker") + "：" + J.S(d, "msg")))); }
                return found;
            }
            public List<Dictionary<string, object>> Send(Dictionary<string, object> command, params Worker[] targets) {
                var rows = Network.Dispatch(targets.Select(w => w.Id), command);
                Assert.All(rows, row => Assert.True(J.B(row, "sent"), J.S(row, "error")));
                return rows;
            }
            public static string Log(string root) => File.Exists(Path.Combine(root, "headless.log")) ? File.ReadAllText(Path.Combine(root, "headless.log")) : "";
            public string Calls => File.Exists(Files.Calls) ? File.ReadAllText(Files.Calls) : "";
            public void Dispose() {
                foreach (var root in rigs) File.WriteAllText(Path.Combine(root, "exit"), "");
                foreach (var p in processes) { if (!p.WaitForExit(20000)) p.Kill(); p.WaitForExit(); }
                foreach (var root in rigs) Programs.WaitFor(() => Programs.Running(root).Length == 0, "processes left running from " + root, 30);
                Network.Dispose(); cloud?.Dispose(); if (lan) Ip("link del fleetbr"); Files.Dispose();
            }
        }
        static Dictionary<string, object> Cmd(string cmd, params object[] pairs) {
            var d = new Dictionary<string, object> { { "cmd", cmd } };
            for (int i = 0; i < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
            return d;
        }
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern int setns(int fd, int type);
        /// <summary>A UDP socket on the port in the network namespace of the process.</summary>
        static UdpClient ListenIn(Process process, int port) {
            UdpClient socket = null;
            var thread = new Thread(() => { if (setns(open("/proc/" + process.Id + "/ns/net", 0), 0x40000000) == 0) socket = new UdpClient(new IPEndPoint(IPAddress.Any, port)) { Client = { ReceiveTimeout = 10000 } }; });
            thread.Start(); thread.Join();
            Assert.NotNull(socket); return socket;
        }

        [Fact]
        public void RigsAppearWithTheirGpusAndAStoppedOneIsWarnedOffline() => Programs.OnUiThread(() => {
            using (var side = new Side(settings: d => d["offline_seconds"] = 8)) {
                var access = new AccessControl(side.Settings);
                using (var form = new MainForm(side.Settings, side.Fleet, side.Logs, side.Catalog, side.Network, false, access)) {
                    form.Show();
                    string first = side.Rig(1), second = side.Rig(2);
                    Func<Worker, bool> gpus = w => J.S(w.Data, "gpu_names") == "NVIDIA GeForce RTX 3070 / NVIDIA GeForce GTX 1660 SUPER" && J.I(w.Data, "gpu_count") == 2;
                    side.Start(first, gpus); side.Start(second, gpus);
                    Programs.WaitFor(() => { Application.DoEvents(); return form.Grid.Rows.Count == 2; }, "the grid never showed both rigs");
                    side.Logged("rig2：矿机上线：rig2");
                    Programs.Stop(second, side.Client(second));
                    Programs.WaitFor(() => { Application.DoEvents(); return side.Logs.Snapshot().Any(d => J.S(d, "worker") == "rig2" && J.S(d, "msg") == "矿机离线"); }, "no offline warning for rig2", 40);
                    Assert.DoesNotContain(side.Logs.Snapshot(), d => J.S(d, "worker") == "rig1" && J.S(d, "msg") == "矿机离线");
                    form.Close();
                }
            }
        });

        [Fact]
        public void LogsComeOverTheLogPortAndOverUdpWhenItIsClosed() {
            using (var side = new Side()) {
                var tcp = side.Start(side.Rig(1)); var udp = side.Start(side.Rig(2, "\"controller_log\":39199"));
                side.Send(Cmd("set", "wait", 20), tcp, udp);
                side.Logged("rig1：设备设置已保存"); side.Logged("rig2：设备设置已保存");
            }
        }

        [Fact]
        public void SwitchMiningStagesTheCoreAndTheRigsReportTheirRateAndTemperatures() {
            using (var side = new Side(cloud: true)) {
                var rigs = new[] { side.Start(side.Rig(1)), side.Start(side.Rig(2)) };
                side.Send(side.Catalog.TaskFor("cpu", "bravatocpu_1.0", "wallet1", "p1", "--threads 1"), rigs);
                foreach (var name in new[] { "rig1", "rig2" }) {
                    side.Logged(name + "：一键切换成功");
                    // One hashing thread: the core mines on the first GPU.
                    var w = side.Wait(name, x => J.D(x.Data, "speed") > 0 && J.List(J.Get(x.Data, "gpu")).Length == 1, name + " never reported its rate");
                    Assert.Equal(61, J.D(J.Map(J.List(J.Get(w.Data, "gpu"))[0]), "t"));
                    Assert.Equal("bravatocpu_1.0", J.S(w.Data, "core_name"));
                }
                Assert.Contains("正在从群控下载文件", Side.Log(side.Files.Path_("rig1")));
                // A rig that looks for the Controller's download service gets its answer.
                Assert.Equal(new[] { "http://127.0.0.1:" + Http }, Bravato.Downloads.LanPackages.FindControllers(Udp, CancellationToken.None, new[] { IPAddress.Loopback }));
            }
        }

        [Fact]
        public void OneRigStartsAndTheBatchStops() {
            using (var side = new Side()) {
                var one = side.Start(side.Rig(1, Task, true)); var two = side.Start(side.Rig(2, Task, true));
                side.Send(Cmd("start"), one);
                side.Logged("rig1：开始挖矿成功");
                Assert.Equal(0, J.I(side.Fleet.Find(two.Id).Data, "running"));
                side.Send(Cmd("stop"), one, two);
                side.Logged("rig1：停止挖矿成功"); side.Logged("rig2：停止挖矿成功");
                side.Wait("rig1", w => J.I(w.Data, "running") == 0, "rig1 still reported mining");
            }
        }

        /// <summary>
        /// Runs xdotool on the window's own X window, as a user's keys and clicks reach it, whatever else is on
        /// the screen; the window's message loop takes them until the condition holds.
        /// </summary>
        static async System.Threading.Tasks.Task User(Control window, Func<bool> taken, string actions) {
            using (var p = Process.Start(new ProcessStartInfo("xdotool", actions.Replace("WINDOW", window.Handle.ToString())) { UseShellExecute = false })) p.WaitForExit();
            for (var end = DateTime.UtcNow.AddSeconds(10); !taken(); await System.Threading.Tasks.Task.Delay(100))
                if (DateTime.UtcNow > end) throw new TimeoutException("the window never took: " + actions);
        }
        static System.Threading.Tasks.Task Press(Form form, Func<bool> taken, string keys) => User(form, taken, "windowfocus --sync WINDOW key --delay 20 " + keys);
        static System.Threading.Tasks.Task Click(TreeView tree, string node, Func<bool> taken) {
            // Scrolled into sight first, as the user does, where the drop-down shows it on the screen.
            var item = tree.Nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(n.Nodes.Cast<TreeNode>())).Single(n => n.Text == node);
            item.EnsureVisible(); var bounds = Rectangle.Intersect(item.Bounds, tree.ClientRectangle);
            Assert.True(tree.Parent.RectangleToScreen(tree.Parent.ClientRectangle).Contains(tree.RectangleToScreen(bounds)), node + " is out of the drop-down's sight");
            return User(tree, taken, "mousemove --window WINDOW " + (bounds.X + bounds.Width / 2) + " " + (bounds.Y + bounds.Height / 2) + " click --window WINDOW 1");
        }

        [Fact]
        public void SettingsReachTheRigsWithTheirReceiptAndAnOutOfRangeValueIsRefused() => Programs.OnUiThread(() => {
            using (var side = new Side())
            using (var form = new MainForm(side.Settings, side.Fleet, side.Logs, side.Catalog, side.Network, false, new AccessControl(side.Settings))) {
                form.Show();
                string first = side.Rig(1), second = side.Rig(2); var one = side.Start(first); var two = side.Start(second);
                Assert.Throws<ArgumentException>(() => side.Network.Dispatch(new[] { one.Id }, Cmd("set", "wait", 5000)));
                Programs.WaitFor(() => { Application.DoEvents(); return form.Grid.Rows.Count == 2; }, "the grid never showed both rigs");
                form.Grid.CheckedIds.Add(one.Id); form.Grid.CheckedIds.Add(two.Id);
                string refusal = null; Exception fault = null;
                // 一键设置: the parameter tree opened with F4, its first group 自动重启 → 定时重启电脑 clicked, then the value typed.
                try { Programs.Modal(() => typeof(MainForm).GetMethod("Run", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(form, new object[] { "actBatchSet" }), async batch => {
                    try {
                        var view = ((ResourceDialog)batch).View; var combo = view.Get<OriginalParameterTree>("cbbParams"); var value = view.Get<ComboBox>("parameterChoice");
                        var tree = (TreeView)typeof(OriginalParameterTree).GetField("tree", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(combo);
                        combo.Focus();
                        await Press(batch, () => tree.Parent?.Visible == true, "F4");
                        await Click(tree, "自动重启", () => tree.Nodes.Cast<TreeNode>().Any(n => n.IsExpanded));
                        await Click(tree, "定时重启电脑", () => (combo.SelectedItem as ParameterChoice)?.Key == "reboot_interval2");
                        value.Focus();
                        await Press(batch, () => value.Text == "9000", "9 0 0 0");
                        view.Get<Button>("Button1").PerformClick();
                        Assert.NotNull(refusal);
                        value.Focus();
                        await Press(batch, () => value.Text == "12", "End BackSpace BackSpace BackSpace BackSpace 1 2");
                        view.Get<Button>("Button1").PerformClick();
                    } catch (Exception x) { fault = x; batch.DialogResult = DialogResult.Cancel; }
                }, message => { refusal = message.Text; message.DialogResult = DialogResult.OK; }); } catch when (fault != null) { }
                if (fault != null) throw fault;
                side.Logged("rig1：修改设置成功"); side.Logged("rig2：修改设置成功");
                foreach (var rig in new[] { first, second }) {
                    side.Wait(Path.GetFileName(rig), w => J.S(w.Data, "set_reboot") == "12", rig + " never reported the new reboot interval");
                    Assert.Equal(12, J.D(J.Map(J.Read(File.ReadAllText(Path.Combine(rig, "bravato.config")))), "RebootInterval2"));
                }
                side.Send(Cmd("set", "worker", "rig1x"), one);
                side.Logged("矿工名已同步为“rig1x”");
                side.Wait("rig1x", w => FleetGrid.Value(w, 1) == "rig1x", "the grid never showed the new name");
                form.Close();
            }
        });

        [Fact]
        public async System.Threading.Tasks.Task OverclockOfOneCardAndOfAllCardsReachesTheStandInGpus() {
            using (var side = new Side()) {
                var rig = side.Start(side.Rig(1), w => J.List(J.Get(w.Data, "oc_gpus")).Length == 2);
                string first = J.S(J.Map(J.List(J.Get(rig.Data, "oc_gpus"))[0]), "pci");
                var one = new OcProfile(); one.Cards[first] = new Dictionary<string, int> { { "core_offset", 100 }, { "power_w", 200 }, { "fan", 70 } };
                var all = new OcProfile { All = true, Defaults = { { "memory_offset", 500 }, { "fan", 0 } } };
                foreach (var profile in new[] { one, all }) {
                    var result = (await side.Network.ApplyOverclocksAsync(new Dictionary<string, Dictionary<string, object>> { { rig.Id, profile.ToCommand() } }, CancellationToken.None, null)).Single();
                    Assert.True(result.Success, result.Message);
                }
                var gpus = J.List(J.Get(J.Map(J.Read(File.ReadAllText(side.Files.Gpus))), "gpus")).Select(J.Map).ToArray();
                Assert.Equal(100000, J.I(J.Map(J.Get(gpus[0], "core")), "delta"));
                Assert.All(gpus, g => Assert.Equal(0, J.I(J.Map(J.List(J.Get(g, "fans"))[0]), "policy")));
                var shown = J.List(J.Get(side.Fleet.Find(rig.Id).Data, "oc_gpus")).Select(J.Map).ToArray();
                Assert.Equal(new[] { 100, 0 }, shown.Select(g => J.I(g, "core_offset")));
                Assert.Equal(new[] { 500, 500 }, shown.Select(g => J.I(g, "memory_offset")));
            }
        }

        [Fact]
        public void RebootAndShutdownReachThePowerStandIn() {
            using (var side = new Side()) {
                var one = side.Start(side.Rig(1)); var two = side.Start(side.Rig(2));
                side.Send(Cmd("reboot_batch"), one); side.Send(Cmd("shutdown_batch"), two);
                Programs.WaitFor(() => side.Calls.Contains("shutdown.exe /r /t 10") && side.Calls.Contains("shutdown.exe /s /t 60"), "the power stand-in was not called");
            }
        }

        [Fact]
        public void TestSigningRunsBcdeditOnTheRig() {
            using (var side = new Side()) {
                side.Send(Cmd("testsigning"), side.Start(side.Rig(1)));
                side.Logged("rig1：已开启驱动测试模式，重启后生效");
                Assert.Contains("bcdedit.exe /set testsigning on", side.Calls);
            }
        }

        [Fact]
        public void WakeOnLanSendsTheMagicPacketToTheStoppedRig() {
            using (var side = new Side()) {
                string root = side.Rig(1, lan: true);
                var rig = side.StartOnLan(root, 1, w => J.S(w.Data, "mac") != "");
                var client = side.Client(root);
                using (var listener = ListenIn(client, 9)) {
                    File.WriteAllText(Path.Combine(root, "exit"), "");
                    side.Wait("rig1", w => !w.Online(DateTime.UtcNow, 3), "rig1 never went quiet", 30);
                    side.Send(Cmd("wol"), rig);
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    Assert.Equal(Commands.MagicPacket(J.S(rig.Data, "mac")), listener.Receive(ref from));
                }
            }
        }

        [Fact]
        public void Dyn2StaticMakesTheRigAddressStaticThroughNetsh() {
            using (var side = new Side()) {
                var rig = side.StartOnLan(side.Rig(1, lan: true), 1);
                side.Send(Cmd("dyn2static"), rig);
                side.Logged("rig1：设置静态地址成功，已改为静态地址 10.77.1.11");
                Assert.Contains("netsh.exe interface ipv4 set address name=eth0 static 10.77.1.11 255.255.255.0", side.Calls);
            }
        }

        [Fact]
        public void FileTransferReachesTheRigAndCancelStopsASlowOne() {
            var slow = new TcpListener(IPAddress.Loopback, 0);
            using (var side = new Side()) {
                var rig = side.Start(side.Rig(1));
                string file = side.Files.Path_("big.bin"); File.WriteAllBytes(file, Enumerable.Range(0, 3 << 20).Select(i => (byte)(i * 7)).ToArray());
                var job = side.Network.Files.Stage(file, false, "big.bin", CancellationToken.None, null);
                job["save_directory"] = ""; job["overwrite"] = false;
                side.Network.FileQueue.Add(new[] { rig.Id }, job, "test");
                Programs.WaitFor(() => side.Network.FileQueue.Snapshot().Any(r => J.S(r, "state") == "succeeded"), "the file never arrived");
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(side.Files.Path_("rig1/desk/big.bin")));
                // A link the rig downloads itself, served a few bytes at a time until the rig hangs up.
                slow.Start();
                System.Threading.Tasks.Task.Run(() => { using (var c = slow.AcceptTcpClient()) using (var s = c.GetStream()) {
                    var head = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100000000\r\nConnection: close\r\n\r\n"); s.Write(head, 0, head.Length);
                    try { while (true) { s.Write(new byte[1024], 0, 1024); Thread.Sleep(100); } } catch (IOException) { } } });
                side.Network.FileQueue.Add(new[] { rig.Id }, FileTransferStore.Direct("http://127.0.0.1:" + ((IPEndPoint)slow.LocalEndpoint).Port + "/slow.bin", "slow.bin"), "test");
                Func<Dictionary<string, object>> row = () => side.Network.FileQueue.Snapshot().Single(r => J.S(r, "file") == "slow.bin");
                Programs.WaitFor(() => J.S(row(), "state") == "downloading" && J.I(row(), "bytes") > 0, "the slow file never started");
                side.Network.FileQueue.Cancel(new[] { J.S(row(), "key") });
                Programs.WaitFor(() => J.S(row(), "state") == "cancelled", "the transfer was not cancelled: " + J.S(row(), "state"));
                Assert.False(File.Exists(side.Files.Path_("rig1/desk/slow.bin")));
                slow.Stop();
            }
        }

        [Fact]
        public void DriverInstallReachesTheInstallerStandIn() {
            using (var side = new Side(cloud: true)) {
                var rig = side.Start(side.Rig(1));
                var driver = new Packages(side.Settings).List("driver").Single();
                side.Network.InstallDriver(rig, driver, CancellationToken.None, null);
                Assert.Contains("nvidia-installer -s -noreboot", side.Calls);
                side.Logged("rig1：安装驱动或工具成功");
            }
        }

        [Fact]
        public void ScreenControlIsRefusedByTheClient() {
            using (var side = new Side()) {
                var rig = side.Start(side.Rig(1));
                side.Send(Cmd("screen_ctrl", "ip", "127.0.0.1", "port", Udp - 4, "timeout", 5000, "screen_protocol", 2), rig);
                side.Logged("rig1：暂不支持群控命令：screen_ctrl");
            }
        }

        [Fact]
        public void ARigWhoseRateStopsIsRebootedByTheRecoveryRuleAndItsRateIsKept() {
            using (var side = new Side(settings: d => { d["no_speed_action"] = 1; d["offline_seconds"] = 3600; })) {
                var rig = side.Start(side.Rig(1, Task + ",\"autostart\":true", true), w => J.D(w.Data, "speed") > 0);
                var history = new HashHistory(side.Settings); var recovery = new Recovery(side.Settings);
                history.Sample(side.Fleet.Snapshot(), DateTime.UtcNow); history.Enrich(new[] { rig }, DateTime.UtcNow);
                Assert.Equal(J.D(rig.Data, "speed"), J.D(rig.Data, "avg_speed"), 3);
                // The core hangs: the rig keeps reporting that it mines, with no rate.
                int host = Programs.Running("--adapter-host\0" + Path.Combine(side.Files.Path_("rig1"), "runtime")).Single();
                Process.Start("kill", "-STOP " + host).WaitForExit();
                try {
                    side.Wait("rig1", w => J.I(w.Data, "running") == 1 && J.Get(w.Data, "speed") == null, "rig1 never reported mining without a rate", 40);
                    Assert.Empty(recovery.Evaluate(side.Fleet.Snapshot(), DateTime.UtcNow));
                    var item = recovery.Evaluate(side.Fleet.Snapshot(), DateTime.UtcNow.AddMinutes(6)).Single();
                    Assert.Equal("rig1：超过5分钟无算力，自动重启矿机", item.Item3);
                    side.Network.Dispatch(new[] { item.Item1 }, item.Item2, CancellationToken.None, null, "自动恢复");
                    Programs.WaitFor(() => side.Calls.Contains("shutdown.exe /r"), "the rig was not rebooted");
                } finally { Process.Start("kill", "-CONT " + host).WaitForExit(); }
            }
        }

        [Fact]
        public void ClientUpgradeFromTheControllerSwapsTheClientAndTheNewVersionReports() {
            using (var side = new Side(cloud: true)) {
                string bin = side.Files.Path_("bin"); OutsideServicesTests.Copy(Path.GetDirectoryName(Programs.Client), bin);
                var rig = side.Start(side.Rig(1), null, Path.Combine(bin, "bravato.exe"));
                var packages = new Packages(side.Settings); var release = packages.List("client").First(d => J.S(d, "ver") == "5.0.35");
                packages.Stage("client", release, CancellationToken.None);
                side.Send(packages.Command("client", release), rig);
                side.Logged("rig1：升级客户端成功，当前版本 5.0.35", 120);
                side.Wait("rig1", w => J.S(w.Data, "app_ver") == "5.0.35", "rig1 never reported the new version");
                Assert.Equal("5.0.35", FileVersionInfo.GetVersionInfo(Path.Combine(bin, "bravato.exe")).FileVersion);
            }
        }

        [Fact]
        public void ARigTakesTheCatalogsAndTheCoreFromTheControllerAndTheControllerServesItsCatalog() {
            using (var side = new Side(cloud: true)) {
                // The coin is only in the cloud's catalog, so the rig asks the Controller for both catalogs.
                string root = side.Rig(1, "\"autostart\":true,\"bill\":\"vrsc\",\"vrsc\":{\"core\":\"bravatocpu_1.0\",\"wallet\":\"wallet1\",\"server1\":\"127.0.0.1:39333\",\"pool1\":\"p1\"}");
                side.Start(root, w => J.D(w.Data, "speed") > 0);
                Assert.Contains("内核与矿池清单已刷新", Side.Log(root));
                Assert.Contains("正在从群控下载文件", Side.Log(root));
                Assert.Contains(Wire.Catalog(File.ReadAllBytes(Path.Combine(root, "bravato.cores.db"))).Select(J.Map), c => J.List(J.Get(c, "coins")).Select(J.Map).Any(x => J.S(x, "name") == "vrsc"));
                Assert.NotEmpty(Wire.Catalog(File.ReadAllBytes(Path.Combine(root, "bravato.pools.db"))));
                using (var web = new WebClient { Proxy = null })
                    Assert.Equal(File.ReadAllBytes(Path.Combine(side.Settings.Root, "bravato.cores.db")), web.DownloadData("http://127.0.0.1:" + Http + "/bravato.cores.db"));
            }
        }

        [Fact]
        public void WithoutTheCoreAtTheControllerARigTakesItFromTheOtherRigsCache() {
            using (var side = new Side()) {
                side.StartOnLan(side.Rig(1, "", true, true), 1);
                string second = side.Rig(2, Task + ",\"autostart\":true", false, true);
                side.StartOnLan(second, 2, w => J.D(w.Data, "speed") > 0);
                Assert.Contains("正在从局域网设备下载文件", Side.Log(second));
                Assert.Equal(File.ReadAllBytes(Package), File.ReadAllBytes(Path.Combine(second, "download-cache", Path.GetFileName(Package))));
            }
        }
    }
}
