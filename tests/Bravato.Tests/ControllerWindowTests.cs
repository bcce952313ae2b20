using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Bravato.Controller;
using Xunit;

namespace Bravato.Tests {
    /// <summary>
    /// The Controller's main window and dialogs, joined as Program.Main joins them, driven through
    /// MainForm.Run as its menus, buttons and keys do, with one rig record in the fleet.
    /// </summary>
    public class ControllerWindowTests {
        sealed class Console : IDisposable {
            public readonly Programs Files = new Programs();
            public readonly Settings Settings; public readonly Fleet Fleet; public readonly LogBook Logs; public readonly AccessControl Access;
            public readonly Network Network; public readonly MainForm Form; public readonly string Rig;
            /// <summary>With ports, a Network listens on 127.0.0.1 from that port on; without, the window is offline.</summary>
            public Console(int ports = 0, int rigPort = 9168) {
                Settings = new Settings(Files.Dir);
                if (ports != 0) Settings.Update(d => { d["listen_address"] = "127.0.0.1"; d["listen_port"] = ports; d["log_port"] = ports + 1; d["http_port"] = ports + 2; d["screen_port"] = ports + 3; });
                Fleet = new Fleet(Settings); Logs = new LogBook(Files.Dir); var catalog = new Catalog(Settings, false); Access = new AccessControl(Settings);
                if (ports != 0) { Network = new Network(Settings, Fleet, Logs, catalog); Network.Start(); }
                Form = new MainForm(Settings, Fleet, Logs, catalog, Network, ports == 0, Access); Form.Show(); Application.DoEvents();
                Rig = Fleet.Receive(new Dictionary<string, object> { { "cmd", "broadcast" }, { "pcid", "rig-1" }, { "worker", "rig1" }, { "app_ver", "5.0.34" },
                    { "running", 1 }, { "speed", 120.5 }, { "unit", "MH/s" }, { "bill", "CPU" }, { "gpu_count", 1 } }, new IPEndPoint(IPAddress.Loopback, rigPort)).Id;
                Form.RefreshFleet(); Form.Grid.CheckedIds.Add(Rig);
            }
            public void Run(string action) => typeof(MainForm).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { action });
            public void Dispose() { Form.Close(); Form.Dispose(); Network?.Dispose(); Files.Dispose(); }
        }
        static T Get<T>(Form form, string name) where T : Control => ((ResourceDialog)form).View.Get<T>(name);
        static void Type(Form form, string name, string text) => ((ResourceDialog)form).View.TextOf(name, text);
        static void Click(Form form, string name) => Get<Button>(form, name).PerformClick();
        static Action<Form> Answer(DialogResult result) => form => form.DialogResult = result;
        static Action<Form> Input(string text) => form => { Type(form, "edtName", text); Click(form, "btnOK"); };
        static void CellClick(DataGridView grid, int column, int row) {
            grid.CurrentCell = grid.Rows[row].Cells[column];
            typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { new DataGridViewCellEventArgs(column, row) });
        }

        [Fact]
        public void StartsOnAFreshFolderAndListensOnItsPorts() {
            using (var p = new Programs()) {
                File.WriteAllText(p.Path_("bravato_server.cfg"), "{\"listen_address\":\"127.0.0.1\",\"listen_port\":19269,\"log_port\":19264,\"http_port\":19267}");
                var controller = p.Start(Programs.Controller, "--data", p.Dir);
                try {
                    using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)) { Client = { ReceiveTimeout = 1000 } }) {
                        var from = new IPEndPoint(IPAddress.Any, 0); byte[] reply = null;
                        Programs.WaitFor(() => { udp.Send(new byte[] { 0x0F, 0xF0 }, 2, "127.0.0.1", 19269); try { reply = udp.Receive(ref from); } catch (SocketException) { } return reply != null; }, "no UDP answer");
                        Assert.Equal(new byte[] { 0xF0, 0x0E }, reply);
                    }
                    using (var tcp = new TcpClient()) tcp.Connect("127.0.0.1", 19264);
                    using (var web = new WebClient()) Assert.Throws<WebException>(() => web.DownloadString("http://127.0.0.1:19267/none"));
                    Assert.False(controller.HasExited);
                    Assert.False(File.Exists(p.Path_("fatal.log")));
                } finally { controller.Kill(); controller.WaitForExit(); }
            }
        }

        [Fact]
        public void LoginIsAskedOnceAUserExistsAndRefusesAWrongPassword() => Programs.OnUiThread(() => {
            using (var files = new Programs()) {
                var access = new AccessControl(new Settings(files.Dir));
                Programs.Modal(() => Assert.True(access.PromptLogin(null)));
                access.SaveUser("admin", "管理员", "secret", new[] { "admin" }); access.Logout();
                Assert.False(access.Can("actSet"));
                bool shown = false;
                Programs.Modal(() => shown = access.PromptLogin(null), form => {
                    Type(form, "edtUserId", "admin"); Type(form, "edtPwd", "wrong"); Click(form, "Button1");
                    Assert.Equal("", access.CurrentId);
                    Type(form, "edtPwd", "secret"); Click(form, "Button1");
                }, Answer(DialogResult.OK));
                Assert.True(shown); Assert.Equal("admin", access.CurrentId); Assert.True(access.Can("actSet"));
            }
        });

        [Fact]
        public void FiveFailedLoginsLockTheIdForThirtySeconds() {
            using (var files = new Programs()) {
                var access = new AccessControl(new Settings(files.Dir)); var now = DateTime.UtcNow;
                access.SaveUser("admin", "", "secret", new[] { "admin" }); access.Logout();
                for (int i = 0; i < 5; i++) Assert.False(access.Login("admin", "wrong", now));
                Assert.Throws<InvalidOperationException>(() => access.Login("admin", "secret", now.AddSeconds(29)));
                Assert.True(access.Login("admin", "secret", now.AddSeconds(31)));
            }
        }
            /// <summary>The window each menu item, button and key opens through Run, told by its class, form or caption.</summary>
        static readonly string[][] Windows = {
            new[] { "actStartBatch", "StartDialog" }, new[] { "actStartAll", "开始挖矿" }, new[] { "N5", "开始挖矿" }, new[] { "actStopBatch", "停止挖矿" }, new[] { "N6", "停止挖矿" },
            new[] { "actOverlockBatch", "HiveOverclockDialog" }, new[] { "N30", "HiveOverclockDialog" }, new[] { "actBatchSet", "BatchParameterDialog" }, new[] { "N15", "WorkerSettingsDialog" },
            new[] { "actRebootBatch", "frmBatchShutdown" }, new[] { "mmiReboot", "frmBatchShutdown" }, new[] { "actPoolMgr", "PoolDialog" }, new[] { "actSet", "SettingsDialog" },
            new[] { "actUpdateServer", "升级群控" }, new[] { "actUpdateClient", "升级矿工" }, new[] { "actInstallDrv", "DriverDialog" }, new[] { "actFileTransfer", "FileTransferDialog" },
            new[] { "actAutoWorker", "frmAutoWorkerName" }, new[] { "actClean", "frmCleanOptions" }, new[] { "actExec", "一键运行" }, new[] { "actTestSigning", "设置驱动测试模式" },
            new[] { "actDyn2Static", "设置静态地址" }, new[] { "actExport", "frmExport" }, new[] { "actRightMgr", "RightsDialog" }, new[] { "N11", "新建分组" }, new[] { "mmiGroupMgr", "GroupsDialog" },
            new[] { "N27", "备注" }, new[] { "N13", "frmSelectCols" }, new[] { "N31", "保存视图" }, new[] { "actViewMgr", "ViewsDialog" }, new[] { "N21", "清空日志" }, new[] { "N22", "清空日志" },
            new[] { "N23", "清空日志" }, new[] { "mmiDelAllRepairLog", "清空日志" }, new[] { "N24", "Save" }, new[] { "N1", "删除矿机" } };

        [Fact]
        public void EveryMenuItemAndButtonOpensItsWindowOrDoesItsAction() => Programs.OnUiThread(() => {
            using (var c = new Console(19300)) {
                foreach (var pair in Windows) {
                    string opened = null;
                    try { Programs.Modal(() => c.Run(pair[0]), form => { opened = form.GetType().Name + " " + form.Name + " " + form.Text; form.DialogResult = DialogResult.Cancel; }); }
                    catch (Exception x) { throw new Exception(pair[0], x); }
                    Assert.True(opened.Contains(pair[1]), pair[0] + " opened " + opened);
                }
                foreach (var action in new[] { "actRemote", "mmiScreenCtrl" }) {
                    Programs.Modal(() => c.Run(action));
                    var remote = Application.OpenForms.OfType<RemoteScreenForm>().Single(); remote.Close();
                }
                var repair = c.Form.Controls.Find("PanelRepairLog", true)[0]; bool shown = repair.Visible;
                Programs.Modal(() => c.Run("actRepairLog")); Assert.NotEqual(shown, repair.Visible);
                foreach (var step in new[] { "mmiUnselectAll", "", "mmiSelectAll", "rig-1", "mmiInvertSelect", "", "actSelAll", "rig-1" }.Select((x, i) => new { x, i }).GroupBy(x => x.i / 2, x => x.x)) {
                    Programs.Modal(() => c.Run(step.First())); Assert.Equal(step.Last(), string.Join(",", c.Form.Grid.Targets()));
                }
                Programs.Modal(() => c.Run("mmiRecountHashrate")); Assert.Contains(c.Logs.Snapshot(), d => J.S(d, "msg", "").StartsWith("重新统计算力"));
                Programs.Modal(() => c.Run("actClose")); Assert.True(c.Form.IsDisposed);
            }
        });
    }
}
