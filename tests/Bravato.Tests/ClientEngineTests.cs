using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Bravato.Client;
using Xunit;

namespace Bravato.Tests {
    /// <summary>
    /// The Client's Engine on headless rigs that mine the stand-in core, commanded as the Controller
    /// does it: Wire packets from 127.0.0.1 on the rig's controller port, reports and logs back there.
    /// </summary>
    public class ClientEngineTests {
        const int ListenPort = 29168, HttpPort = 29166, ControllerPort = 29169, ControllerHttp = 29167;
        static readonly string Bin = Path.GetDirectoryName(Programs.Client);
        static readonly string Package = Directory.GetFiles(Path.Combine(Bin, "data"), "*.bak").Single();

        /// <summary>A rig whose task is the stand-in core, with the core's package in its download cache unless cached is false.</summary>
        static string Rig(Programs p, string name, string extra, string cloud = "http://127.0.0.1:29000", bool cached = true, int httpPort = HttpPort) {
            string root = p.Rig(name, ListenPort, httpPort, "\"bill\":\"cpu\",\"cpu\":{\"core\":\"bravatocpu_1.0\",\"wallet\":\"wallet1\",\"server1\":\"127.0.0.1:29333\",\"pool1\":\"local\"}," +
                "\"wait\":0,\"add_params\":\"--threads 1\",\"controller_port\":" + ControllerPort + ",\"controller_log\":29164,\"controller_http\":" + ControllerHttp + ",\"cloud_url\":\"" + cloud + "\"," + extra);
            Directory.CreateDirectory(Path.Combine(root, "download-cache"));
            if (cached) File.Copy(Package, Path.Combine(root, "download-cache", Path.GetFileName(Package)));
            return root;
        }
        static string Log(string root) => File.Exists(Path.Combine(root, "headless.log")) ? File.ReadAllText(Path.Combine(root, "headless.log")) : "";
        /// <summary>Waits until nothing runs from the rig's folder any more: the Client and its adapter host have stopped.</summary>
        static void Gone(string root) => Programs.WaitFor(() => Programs.Running(root).Length == 0, "processes left running from " + root, 30);

        /// <summary>The test as the rig's Controller: a UDP socket on 127.0.0.1 at the rig's controller port.</summary>
        sealed class Controller : IDisposable {
            readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, ControllerPort)) { Client = { ReceiveTimeout = 500 } };
            public void Send(string json) { var b = Wire.Encode(J.Map(J.Read(json))); udp.Send(b, b.Length, "127.0.0.1", ListenPort); }
            /// <summary>Reads what the rig sends (status reports, logs) until a packet matches.</summary>
            public Dictionary<string, object> WaitFor(Func<Dictionary<string, object>, bool> match, string message, int seconds = 30) {
                var end = DateTime.UtcNow.AddSeconds(seconds); var from = new IPEndPoint(IPAddress.Any, 0);
                while (DateTime.UtcNow < end) {
                    byte[] b; try { b = udp.Receive(ref from); } catch (SocketException) { continue; }
                    Dictionary<string, object> m; try { m = Wire.Decode(b); } catch (Exception) { continue; } // a package query, not a message
                    if (match(m)) return m;
                }
                throw new TimeoutException(message);
            }
            public Dictionary<string, object> Report(Func<Dictionary<string, object>, bool> match, string message) => WaitFor(m => J.S(m, "cmd") == "broadcast" && match(m), message);
            public Dictionary<string, object> Logged(string text) => WaitFor(m => J.S(m, "cmd") == "log" && J.S(m, "msg") == text, "no log " + text);
            public void Dispose() => udp.Close();
        }

        [Fact]
        public void HeadlessRigMinesThroughTheAdapterHostAndStopsOnTheExitFile() {
            using (var p = new Programs())
            using (var cloud = p.Service("cloud")) {
                string root = Rig(p, "rig1", "\"autostart\":true", cloud.Url, false);
                var client = p.Headless(root);
                Dictionary<string, object> status = null;
                Programs.WaitFor(() => {
                    try { using (var web = new WebClient { Proxy = null }) status = J.Map(J.Read(web.DownloadString("http://127.0.0.1:" + HttpPort + "/status"))); } catch (WebException) { return false; }
                    return J.I(status, "running") == 1 && J.D(status, "speed") > 0;
                }, "/status never showed the core running with a rate");
                Assert.Equal("bravatocpu_1.0", J.S(status, "core_name"));
                Assert.True(J.B(status, "stats_valid"));
                Assert.NotEmpty(Programs.Running("--adapter-host" + "\0" + Path.Combine(root, "runtime", "core-")));
                Programs.WaitFor(() => Log(root).Contains("挖矿中：bravatocpu_1.0，算力 "), "headless.log never told the rate");
                Assert.Contains("挖矿核心已启动：bravatocpu_1.0", Log(root));
                Programs.Stop(root, client);
                Assert.Equal(0, client.ExitCode);
                Assert.Contains("客户端退出，已停止挖矿", Log(root));
                Assert.Empty(Programs.Running(root));
                Assert.EndsWith("stopped\n", File.ReadAllText(Path.Combine(root, "exts", "bravatocpu", "miner-output.log")));
            }
        }

        [Fact]
        public void ABadWorkerNameIsRefusedByTheRig() {
            using (var p = new Programs())
            using (var ctl = new Controller()) {
                string root = Rig(p, "rig1", "\"autostart\":false");
                var client = p.Headless(root);
                ctl.Report(m => true, "no status report");
                ctl.Send("{\"cmd\":\"set_worker\",\"worker\":\"bad name\"}");
                Assert.Equal(3, J.I(ctl.Logged("设置失败：设备名、矿工名须为 1–64 个字符，不能包含空格、换行或制表符"), "msg_type"));
                Programs.Stop(root, client);
                Assert.Equal("rig1", J.S(J.Map(J.Read(File.ReadAllText(Path.Combine(root, "bravato.config")))), "worker"));
            }
        }

        /// <summary>The Client's own reset (its window's 取消超频), which the Controller never sends, after an overclock of all cards.</summary>
        [Fact]
        public void OverclockResetRestoresTheStandInGpus() {
            using (var p = new Programs())
            using (var ctl = new Controller()) {
                string root = Rig(p, "rig1", "\"autostart\":false");
                var client = p.Headless(root);
                Func<List<Dictionary<string, object>>> gpus = () => J.List(J.Get(J.Map(J.Read(File.ReadAllText(p.Gpus))), "gpus")).Select(J.Map).ToList();
                Func<Dictionary<string, object>, string, int> value = (g, path) => J.I(J.Map(J.Get(g, path.Split('.')[0])), path.Split('.')[1]);
                ctl.Report(m => true, "no status report");
                ctl.Send("{\"cmd\":\"overclock_v2\",\"oc_schema\":2,\"request_id\":\"11111111111111111111111111111111\",\"all\":true,\"defaults\":{\"core_offset\":100,\"power_w\":110,\"fan\":70},\"cards\":[]}");
                Assert.Equal(1, J.I(ctl.Report(m => J.S(J.Map(J.Get(m, "oc_result")), "request_id") == "11111111111111111111111111111111", "no overclock result"), "set_oc"));
                ctl.Send("{\"cmd\":\"reset_overclock\",\"request_id\":\"22222222222222222222222222222222\"}");
                // The reset is reported running first, then with its outcome.
                var reset = ctl.Report(m => J.S(J.Map(J.Get(m, "oc_result")), "request_id") == "22222222222222222222222222222222" && J.S(J.Map(J.Get(m, "oc_result")), "state") != "running", "no reset result");
                Assert.Equal("verified", J.S(J.Map(J.Get(reset, "oc_result")), "state"));
                Assert.Equal(0, J.I(reset, "set_oc"));
                Assert.All(gpus(), g => {
                    Assert.Equal(0, value(g, "core.delta"));
                    Assert.Equal(value(g, "power.default"), value(g, "power.target"));
                    Assert.All(J.List(J.Get(g, "fans")).Select(J.Map), f => Assert.Equal(0, J.I(f, "policy")));
                });
                Programs.Stop(root, client);
            }
        }

        [Fact]
        public void SecondClientGetsTheCoreFromTheFirstThroughThePeerQuery() {
            using (var p = new Programs()) {
                string first = Rig(p, "rig1", "\"autostart\":false,\"listen_address\":\"10.77.0.1\""),
                    second = Rig(p, "rig2", "\"autostart\":true,\"listen_address\":\"127.0.0.1\",\"DefaultSvrIp\":\"\"", cached: false, httpPort: HttpPort - 1);
                File.WriteAllText(p.Path_("lan.sh"), "ip link set lo up && ip link add va type veth peer name vb && ip addr add 10.77.0.1/32 dev va && ip link set va up && ip link set vb up && mount -t sysfs sysfs /sys || exit 1\n" +
                    "mono --debug bravato.exe --headless --data '" + first + "' --seconds 60 &\nuntil ss -Htln | grep -q 10.77.0.1:" + HttpPort + "; do sleep 0.2; done\n" +
                    "mono --debug bravato.exe --headless --data '" + second + "' --seconds 60; wait\n");
                var lan = p.Launch("unshare", "-n -m sh " + p.Path_("lan.sh"), Bin);
                Programs.WaitFor(() => Log(second).Contains("挖矿核心已启动") || Log(second).Contains("启动挖矿失败"), "the second Client never started its core");
                File.WriteAllText(Path.Combine(first, "exit"), ""); File.WriteAllText(Path.Combine(second, "exit"), "");
                Assert.True(lan.WaitForExit(30000));
                Assert.Contains("正在从局域网设备下载文件", Log(second));
                Assert.Contains("挖矿核心已启动：bravatocpu_1.0", Log(second));
                Assert.Equal(File.ReadAllBytes(Package), File.ReadAllBytes(Path.Combine(second, "download-cache", Path.GetFileName(Package))));
            }
        }

        /// <summary>
        /// Mines through the start command, then sends the command that hands the rig over to a helper,
        /// and waits until the Client the helper relaunched has resumed mining after the old one stopped.
        /// </summary>
        static void Relaunch(Controller ctl, Process client, string root, string command) {
            ctl.Report(m => true, "no status report");
            ctl.Send("{\"cmd\":\"start\"}");
            ctl.Report(m => J.I(m, "running") == 1, "start did not lead to mining");
            ctl.Send(command);
            Assert.True(client.WaitForExit(30000));
            Assert.Equal(0, client.ExitCode);
            Programs.WaitFor(() => Log(root).Split(new[] { "挖矿核心已启动" }, StringSplitOptions.None).Length == 3, "the relaunched Client did not resume mining");
            string log = Log(root);
            Assert.True(log.IndexOf("客户端退出，已停止挖矿") < log.LastIndexOf("正在准备挖矿核心"), log);
        }
        /// <summary>The command line of the one process that runs with the argument on the rig's folder.</summary>
        static string Relaunched(string root, string argument) =>
            Assert.Single(Programs.Running(argument).Select(id => File.ReadAllText("/proc/" + id + "/cmdline")), c => c.Contains(root));

        /// <summary>reboot_app schedules the restart helper (--restart-client TICKET), which waits for the old Client and relaunches it with --resume-client.</summary>
        [Fact]
        public void RestartHelperWaitsForTheOldClientAndTheNewOneResumesMining() {
            using (var p = new Programs())
            using (var ctl = new Controller()) {
                string root = Rig(p, "rig1", "\"autostart\":false");
                Relaunch(ctl, p.Headless(root), root, "{\"cmd\":\"reboot_app\"}");
                Relaunched(root, "--resume-client");
                Assert.Empty(Directory.GetFiles(Path.Combine(root, "runtime"), "restart-*"));
                File.WriteAllText(Path.Combine(root, "exit"), "");
                Gone(root);
            }
        }

        /// <summary>
        /// start_update stages the cloud's newer release (ClientUpdate.Download, Prepare) and hands it
        /// to the update helper (Launch, --apply-client-update STAGE), which waits for the old Client to
        /// stop its core, swaps the files into the install folder and relaunches the new version.
        /// </summary>
        [Fact]
        public void UpdateHelperWaitsForTheMiningClientAndTheNewVersionResumesMining() {
            using (var p = new Programs())
            using (var cloud = p.Service("cloud"))
            using (var ctl = new Controller()) {
                string install = p.Path_("install"), root = Rig(p, "rig1", "\"autostart\":false", cloud.Url);
                OutsideServicesTests.Copy(Bin, install);
                Dictionary<string, object> release;
                using (var web = new WebClient { Proxy = null }) release = J.List(J.Read(web.DownloadString(cloud.Url + "/clientver.php?os=0"))).Select(J.Map).Single(r => J.S(r, "ver") == "5.0.35");
                Relaunch(ctl, p.Start(Path.Combine(install, "bravato.exe"), "--headless", "--data", root, "--seconds", "120"), root,
                    J.Write(new Dictionary<string, object> { { "cmd", "start_update" }, { "ref", "bravato-client" }, { "ext", "zip" }, { "hash", J.S(release, "hash") }, { "sha256", J.S(release, "sha256") }, { "version", "5.0.35" } }));
                Assert.Contains("--resume-update", Relaunched(root, "--updated-client"));
                Assert.Equal("5.0.35", FileVersionInfo.GetVersionInfo(Path.Combine(install, "bravato.exe")).FileVersion);
                Assert.Equal("completed", J.S(J.Map(J.Read(File.ReadAllText(Path.Combine(root, "bravato.config")))), "update_state"));
                File.WriteAllText(Path.Combine(root, "exit"), "");
                Gone(root);
            }
        }

        [Fact]
        public void AStatusFileWithoutTheRunningFieldKeepsTheLastGoodReport() {
            using (var p = new Programs()) {
                var state = new RuntimeState(); string path = p.Path_("core.json");
                File.WriteAllText(path, "{\"running\":true,\"speed\":5}"); state.Read(path, true, null, DateTime.UtcNow);
                File.WriteAllText(path, "{}");
                Assert.Equal(5, J.I(state.Read(path, true, null, DateTime.UtcNow), "speed"));
            }
        }
    }
}
