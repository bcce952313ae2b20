using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using C = Bravato.Client;
using K = Bravato.Controller;

namespace Bravato.Tests {
    /// <summary>
    /// The jobs that go through the outside servers, run against their stand-ins (stubs/Services):
    /// the cloud download server, the relay, the pool and the mail server.
    /// </summary>
    public class OutsideServicesTests {
        const string MailUser = "ops@bravato.test", MailSecret = "s3cret";

        /// <summary>A rig folder that reaches no Controller and takes its cloud at url.</summary>
        static string Rig(Programs p, string name, string cloud, string extra = "") =>
            p.Rig(name, Programs.FreePort(), Programs.FreePort(), "\"DefaultSvrIp\":\"\",\"controller_port\":" + Programs.FreePort() + ",\"controller_http\":" + Programs.FreePort() + ",\"cloud_url\":\"" + cloud + "\"" + (extra == "" ? "" : "," + extra));

        /// <summary>A Controller's data folder on free ports, with its cloud at url; returns its settings.</summary>
        static K.Settings Controller(Programs p, string name, string cloud, Action<Dictionary<string, object>> more = null) {
            var s = new K.Settings(p.Path_(name));
            s.Update(d => {
                foreach (var port in new[] { "listen_port", "client_port", "log_port", "http_port", "screen_port" }) d[port] = Programs.FreePort();
                d["auto_detect_server"] = false; d["cloud_url"] = cloud; d["offline_seconds"] = 5; more?.Invoke(d);
            });
            return s;
        }

        /// <summary>The mail stand-in, with a certificate made for the test and trusted by the programs it starts.</summary>
        static Programs.StandIn Mail(Programs p) {
            var tls = p.Path_("tls");
            using (var made = Process.Start(new ProcessStartInfo("sh", "\"" + Path.Combine(Programs.Root, "stubs/tls.sh") + "\" \"" + tls + "\"") { UseShellExecute = false })) { made.WaitForExit(); Assert.Equal(0, made.ExitCode); }
            p.Variables["XDG_CONFIG_HOME"] = Path.Combine(tls, "config");
            return p.Service("mail", "--cert", Path.Combine(tls, "server.pfx"), "--user", MailUser, "--secret", MailSecret, "--mail", p.Path_("mail"));
        }
        static Action<Dictionary<string, object>> MailTo(Programs.StandIn mail, string password, params int[] options) => d => {
            d["enable_mail"] = true; d["notify_options"] = options.Cast<object>().ToArray(); d["mail_user"] = MailUser;
            d["mail_password"] = K.Secrets.Protect(password); d["smtp_host"] = "localhost"; d["smtp_port"] = mail.Port;
        };
        /// <summary>The subject and the text of each mail the mail stand-in kept.</summary>
        static string[] Mails(Programs p) => Directory.Exists(p.Path_("mail")) ? Directory.GetFiles(p.Path_("mail")).Select(f => {
            var parts = File.ReadAllText(f).Split(new[] { "\r\n\r\n" }, 2, StringSplitOptions.None); var subject = parts[0].Split('\n').First(l => l.StartsWith("Subject: =?UTF-8?B?")).TrimEnd('\r');
            return Encoding.UTF8.GetString(Convert.FromBase64String(subject.Substring(19, subject.Length - 21))) + "\n" + Encoding.UTF8.GetString(Convert.FromBase64String(string.Concat(parts[1].Split('\r', '\n'))));
        }).ToArray() : new string[0];

        static Process StartController(Programs p, K.Settings s, string bin = null) =>
            p.Start(bin == null ? Programs.Controller : Path.Combine(bin, "bravato-controller.exe"), "--data", s.Root);
        static void Stop(Process process) { try { process.Kill(); process.WaitForExit(10000); } catch { } }

        [Fact]
        public void ClientCoreAndPoolListsRefreshFromTheCloud() {
            using (var p = new Programs()) using (var cloud = p.Service("cloud")) {
                var catalog = new C.Catalog(new C.Settings(Rig(p, "rig", cloud.Url)));
                catalog.Refresh(CancellationToken.None);
                Assert.Contains(catalog.Cores(), c => C.J.S(c, "corename", "") == "bravatocpu_1.0" && C.J.S(c, "hash", "").Length == 32);
                Assert.Contains(catalog.Pools("cpu"), x => C.J.S(x, "name", "") == "本机矿池 A" && C.J.S(x, "server", "") == "127.0.0.1:3333");
            }
        }

        [Fact]
        public void ClientNewsLineAndHelpPageFill() {
            using (var p = new Programs()) using (var cloud = p.Service("cloud")) {
                var root = Rig(p, "rig", cloud.Url);
                var client = p.Start(Programs.Client, "--data", root);
                try {
                    Programs.WaitFor(() => File.Exists(Path.Combine(root, "help.json")) && cloud.Text.Contains("GET /news2.php 200"), "the help page and the news line were not fetched");
                    Assert.Contains("第一次挖矿", File.ReadAllText(Path.Combine(root, "help.json")));
                } finally { Stop(client); }
            }
        }

        [Fact]
        public void ClientCheckUpdateFindsTheNewerClientAndStartUpdateInstallsIt() {
            using (var p = new Programs()) using (var cloud = p.Service("cloud")) {
                var bin = p.Path_("bin"); Copy(Path.GetDirectoryName(Programs.Client), bin);
                int controller = Programs.FreePort();
                var root = p.Rig("rig", Programs.FreePort(), Programs.FreePort(), "\"controller_port\":" + controller + ",\"controller_http\":" + Programs.FreePort() + ",\"cloud_url\":\"" + cloud.Url + "\"");
                var release = C.ClientVersions.LatestRelease(new C.Settings(Rig(p, "check", cloud.Url)), CancellationToken.None);
                Assert.Equal("5.0.35", C.J.S(release, "ver", ""));
                var rig = p.Start(Path.Combine(bin, "bravato.exe"), "--headless", "--data", root, "--seconds", "120");
                try {
                    using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, controller))) {
                        // Sent, as the Controller sends a command, once the rig's first report came in.
                        var from = new IPEndPoint(IPAddress.Any, 0); udp.Client.ReceiveTimeout = 60000; udp.Receive(ref from);
                        var command = C.Wire.Encode(C.ClientVersions.UpdateCommand(release)); udp.Send(command, command.Length, from);
                    }
                    Programs.WaitFor(() => C.J.S(new C.Settings(root).Snapshot(), "update_state", "") == "completed", "the update was not installed", 120);
                    Assert.Equal("5.0.35", FileVersionInfo.GetVersionInfo(Path.Combine(bin, "bravato.exe")).FileVersion);
                    Programs.WaitFor(() => Directory.GetFiles(Path.Combine(root, "updates"), "launched.json", SearchOption.AllDirectories).Any(), "the new client was not started");
                } finally {
                    Programs.Stop(root, rig);
                    foreach (var f in Directory.Exists(Path.Combine(root, "updates")) ? Directory.GetFiles(Path.Combine(root, "updates"), "launched.json", SearchOption.AllDirectories) : new string[0])
                        try { using (var started = Process.GetProcessById(C.J.I(C.J.Map(C.J.Read(File.ReadAllText(f))), "pid", 0))) if (!started.WaitForExit(30000)) started.Kill(); } catch (ArgumentException) { }
                }
            }
        }

        [Fact]
        public void ClientDownloadsTheCoreFromTheCloudInstallsAndMinesAtThePool() {
            using (var p = new Programs()) using (var cloud = p.Service("cloud")) using (var pool = p.Service("pool")) {
                var hash = Path.GetFileNameWithoutExtension(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(Programs.Client), "data"), "*.bak").Single());
                var root = Rig(p, "rig", cloud.Url, "\"bill\":\"cpu\",\"cpu\":{\"core\":\"bravatocpu_1.0\",\"corever\":1,\"corehash\":\"" + hash + "\",\"wallet\":\"wallet1\",\"server1\":\"127.0.0.1:" + pool.Port + "\"},\"autostart\":true,\"wait\":1");
                var rig = p.Headless(root);
                try {
                    Programs.WaitFor(() => cloud.Text.Contains("GET /" + hash + ".bak 200") && Directory.Exists(Path.Combine(root, "exts", "bravatocpu")), "the core was not downloaded and installed", 90);
                    Programs.WaitFor(() => Directory.GetFiles(root, "miner-output.log", SearchOption.AllDirectories).Any(f => File.ReadAllText(f).Contains("connected to pool 127.0.0.1:" + pool.Port)), "the core did not reach the pool", 60);
                } finally { Programs.Stop(root, rig); }
            }
        }

        [Fact]
        public void ClientSendsItsUsageReport() {
            using (var p = new Programs()) using (var cloud = p.Service("cloud")) {
                var root = Rig(p, "rig-report", cloud.Url); var rig = p.Headless(root);
                try { Programs.WaitFor(() => cloud.Text.Contains("type=installation") && cloud.Text.Contains("worker=rig-report") && cloud.Text.Contains("POST /logerror.php 200"), "no usage report reached the cloud", 40); }
                finally { Programs.Stop(root, rig); }
            }
        }

        [Fact]
        public void RigOnlyReachedThroughTheRelayReportsAndTakesCommands() {
            using (var p = new Programs()) using (var relay = p.Service("relay")) {
                var root = Rig(p, "rig-far", "http://127.0.0.1:1", "\"qk_user\":\"234567\",\"relay_host\":\"127.0.0.1\",\"relay_port\":" + relay.Port);
                var s = Controller(p, "ctl", "http://127.0.0.1:1", d => { d["enable_kwqk"] = true; d["relay_host"] = "127.0.0.1"; d["relay_port"] = relay.Port; d["user_name"] = 234567; d["password_dpapi"] = K.Settings.ProtectPassword("relay-password"); });
                var fleet = new K.Fleet(s); var logs = new K.LogBook(s.Root);
                var rig = p.Headless(root);
                try {
                    using (var network = new K.Network(s, fleet, logs, new K.Catalog(s))) {
                        network.Start();
                        Programs.WaitFor(() => fleet.Snapshot().Any(w => w.Route == "relay" && w.Name == "rig-far"), "the rig did not show through the relay", 60);
                        var id = fleet.Snapshot().Single(w => w.Route == "relay").Id;
                        network.Dispatch(new[] { id }, new Dictionary<string, object> { { "cmd", "set_worker" }, { "worker", "rig-renamed" } });
                        Programs.WaitFor(() => C.J.S(new C.Settings(root).Snapshot(), "worker", "") == "rig-renamed", "the command did not reach the rig through the relay", 30);
                        Programs.WaitFor(() => fleet.Find(id).Name == "rig-renamed", "the rig's report after the command did not come back", 30);
                        // A rig that names its relay host needs no cloud address to be reached through it.
                        var bare = Rig(p, "rig-bare", "", "\"qk_user\":\"234567\",\"relay_host\":\"127.0.0.1\",\"relay_port\":" + relay.Port); var second = p.Headless(bare);
                        try { Programs.WaitFor(() => fleet.Snapshot().Any(w => w.Route == "relay" && w.Name == "rig-bare"), "a rig without a cloud address did not show through the relay", 60); }
                        finally { Programs.Stop(bare, second); }
                    }
                } finally { Programs.Stop(root, rig); }
            }
        }

        [Fact]
        public void ControllerCatalogsRefreshAndAreServedOnToLanClients() {
            using (var p = new Programs()) using (var cloud = p.Service("cloud")) {
                var s = Controller(p, "ctl", cloud.Url); var ctl = StartController(p, s);
                try {
                    Programs.WaitFor(() => File.Exists(Path.Combine(s.Root, "bravato.pools.db")) && File.Exists(Path.Combine(s.Root, "bravato.cores-linux.db")), "the Controller did not refresh its catalogs", 60);
                    var client = new C.Settings(p.Rig("lan-rig", Programs.FreePort(), Programs.FreePort(), "\"controller_http\":" + K.J.I(s.Snapshot(), "http_port", 0) + ",\"cloud_url\":\"http://127.0.0.1:1\""));
                    var pools = C.Wire.Catalog(C.ClientDownloads.Feed(client, "pools", "pools.php?ver=0", 16777216, CancellationToken.None)).Select(C.J.Map);
                    Assert.Contains(pools, x => C.J.S(x, "name", "") == "本机矿池 B");
                } finally { Stop(ctl); }
            }
        }

        [Fact]
        public void ControllerListsClientPackagesAndWindowsAndLinuxDrivers() {
            using (var p = new Programs()) using (var cloud = p.Service("cloud")) {
                var packages = new K.Packages(Controller(p, "ctl", cloud.Url));
                var client = packages.List("client").First();
                Assert.Equal("5.0.35", K.J.S(client, "ver", ""));
                Assert.Equal(K.J.S(client, "hash", ""), K.Packages.Digest(packages.Stage("client", client, CancellationToken.None)));
                Assert.Equal("552.22", K.J.S(packages.List("driver").Single(), "ver", ""));
                // Linux drivers only from NVIDIA's own address; the stand-in's, which its rigs download from, is not listed.
                Assert.Empty(packages.List("driver", true));
            }
        }

        [Fact]
        public void ControllerDownloadsItsOwnUpdateAndRelaunchesUpdated() {
            using (var p = new Programs()) using (var cloud = p.Service("cloud")) using (var screen = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1280x1024x24") { UseShellExecute = false, RedirectStandardOutput = true })) {
                // A screen of its own, where the Controller's windows stand where a user sees them.
                p.Variables["DISPLAY"] = ":" + screen.StandardOutput.ReadLine();
                var bin = p.Path_("bin"); Copy(Path.GetDirectoryName(Programs.Controller), bin);
                var s = Controller(p, "ctl", cloud.Url); var ctl = StartController(p, s, bin);
                Func<int> lists = () => cloud.Text.Split('\n').Count(l => l.Contains("GET /controllerver.php"));
                try {
                    Programs.WaitFor(() => lists() > 0, "the Controller did not look for its update", 60);
                    Thread.Sleep(3000); int seen = lists();
                    Click(p, 1107, 136);   // "v5.0.50 检查更新"
                    Programs.WaitFor(() => lists() > seen, "the update dialog did not ask the cloud", 30);
                    Thread.Sleep(3000); Click(p, 734, 628);   // 确定: download the selected 5.0.51
                    Programs.WaitFor(() => Directory.Exists(Path.Combine(s.Root, "updates")) && Directory.GetFiles(Path.Combine(s.Root, "updates"), "verified-files.json", SearchOption.AllDirectories).Any(), "the update was not downloaded", 60);
                    Thread.Sleep(3000); Click(p, 594, 523);   // Yes: close and update
                    Programs.WaitFor(() => FileVersionInfo.GetVersionInfo(Path.Combine(bin, "bravato-controller.exe")).FileVersion == "5.0.51.0", "the update was not applied", 90);
                    Programs.WaitFor(() => Relaunched(s.Root) != null, "the updated Controller was not started", 60);
                } finally { Stop(ctl); var again = Relaunched(s.Root); if (again != null) Stop(again); screen.Kill(); }
            }
        }

        [Fact]
        public void ControllerSendsTheDailyInstallationReport() {
            using (var p = new Programs()) using (var cloud = p.Service("cloud")) {
                var ctl = StartController(p, Controller(p, "ctl", cloud.Url));
                try { Programs.WaitFor(() => cloud.Text.Contains("management=controller") && cloud.Text.Contains("POST /logerror.php 200"), "no installation report reached the cloud", 60); }
                finally { Stop(ctl); }
            }
        }

        [Fact]
        public void ReleaseMailArrivesAtTheMailServer() {
            using (var p = new Programs()) using (var cloud = p.Service("cloud")) using (var mail = Mail(p)) {
                var s = Controller(p, "ctl", cloud.Url, MailTo(mail, MailSecret, 0, 1));
                // Revisions older than the cloud's, pending since ten minutes ago.
                File.WriteAllText(Path.Combine(s.Root, "release-mail.json"), K.J.Write(new Dictionary<string, object> {
                    { "scope", K.J.Digest(cloud.Url + "\n" + MailUser + "\n") }, { "since", DateTime.UtcNow.AddMinutes(-10).Ticks.ToString() },
                    { "software_update", new Dictionary<string, object> { { "client", "5.0.34" }, { "controller", "5.0.50" } } }, { "core_update", new Dictionary<string, object> { { "bravatocpu", "1.0" } } } }));
                var ctl = StartController(p, s);
                try {
                    Programs.WaitFor(() => Mails(p).Any(m => m.StartsWith("轻松矿工 · 版本更新通知\n") && m.Contains("软件更新：controller 5.0.51")), "no release mail arrived", 60);
                } finally { Stop(ctl); }
            }
        }

        /// <summary>A mining rig's report with one GPU at 85 ℃, as the Client sends it.</summary>
        static byte[] HotReport() => C.Wire.Encode(new Dictionary<string, object> {
            { "cmd", "broadcast" }, { "ver", 4 }, { "_", 6 }, { "os", false }, { "app_ver", "5.0.34" }, { "worker", "hot-rig" }, { "pcid", "0123456789abcdef0123456789abcdef" },
            { "running", 1 }, { "stats_valid", true }, { "speed", 10.0 }, { "gpu_count", 1 }, { "gpu", new object[] { new Dictionary<string, object> { { "i", 0 }, { "s", 10.0 }, { "t", 85 } } } } });

        [Fact]
        public void WarningMailsForAHotRigAndAnOfflineRigArrive() {
            using (var p = new Programs()) using (var mail = Mail(p)) {
                var s = Controller(p, "ctl", "http://127.0.0.1:1", MailTo(mail, MailSecret, 2, 4)); var ctl = StartController(p, s);
                try {
                    using (var rig = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
                        var report = HotReport(); var to = new IPEndPoint(IPAddress.Loopback, K.J.I(s.Snapshot(), "listen_port", 0));
                        Programs.WaitFor(() => { rig.Send(report, report.Length, to); return Mails(p).Any(m => m.Contains("GPU 高温：85")); }, "no temperature mail arrived", 60);
                    }
                    Programs.WaitFor(() => Mails(p).Any(m => m.Contains("矿机离线")), "no offline mail arrived", 60);
                } finally { Stop(ctl); }
            }
        }

        [Fact]
        public void AWrongMailPasswordIsRefused() {
            using (var p = new Programs()) using (var mail = Mail(p)) {
                var s = Controller(p, "ctl", "http://127.0.0.1:1", MailTo(mail, "wrong", 4)); var ctl = StartController(p, s);
                try {
                    using (var rig = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
                        var report = HotReport(); var to = new IPEndPoint(IPAddress.Loopback, K.J.I(s.Snapshot(), "listen_port", 0));
                        Programs.WaitFor(() => { rig.Send(report, report.Length, to); return File.Exists(Path.Combine(s.Root, "logs.jsonl")) && File.ReadAllText(Path.Combine(s.Root, "logs.jsonl")).Contains("邮件发送失败：SMTP 拒绝邮件：535"); }, "the refusal was not logged", 60);
                    }
                    Assert.Contains(MailUser + " refused", mail.Text);
                    Assert.Empty(Mails(p));
                } finally { Stop(ctl); }
            }
        }

        [Fact]
        public void AnUnreachableCloudShowsTheCodesOwnMessage() {
            using (var p = new Programs()) {
                var error = Assert.ThrowsAny<Exception>(() => new K.Packages(Controller(p, "ctl", "http://127.0.0.1:" + Programs.FreePort())).List("server"));
                Assert.Equal("无法连接服务器，请检查服务是否启动、地址和端口是否正确", K.UserText.Error(error));
            }
        }

        /// <summary>The Controller that the update helper started on the data folder, if it runs.</summary>
        static Process Relaunched(string root) {
            foreach (var d in Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit)))
                try { var line = File.ReadAllText("/proc/" + d + "/cmdline").Split('\0'); if (line.Any(a => a.EndsWith("bravato-controller.exe")) && line.Contains(root) && !line.Contains("--apply-update")) return Process.GetProcessById(int.Parse(d)); } catch { }
            return null;
        }
        internal static void Copy(string from, string to) {
            foreach (var d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(d.Replace(from, to));
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from, "*", SearchOption.AllDirectories)) File.Copy(f, f.Replace(from, to));
        }
        static void Click(Programs p, int x, int y) {
            var info = new ProcessStartInfo("xdotool", "mousemove " + x + " " + y + " click 1") { UseShellExecute = false };
            info.EnvironmentVariables["DISPLAY"] = p.Variables["DISPLAY"];
            using (var click = Process.Start(info)) click.WaitForExit();
        }
    }
}
