/*
 * Builds the Controller's objects in the test process in Program.Main's order: Settings on a
 * scratch folder with the shipped .db files, then Fleet, LogBook, Catalog and AccessControl, an
 * optional Network on loopback ports, and a shown MainForm. One rig is received as a broadcast and
 * checked in the grid. Tests call MainForm's private Run, the dispatcher the menus, buttons and
 * keys share, and answer the dialogs it opens with callbacks passed to Programs.Modal in the order
 * they appear. Results are read back from Settings snapshots, the settings file, Fleet, the log
 * book, written files, or packets a test socket receives.
 */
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
        /// <summary>
        /// Gives each test its own folder, optional ports and one rig. Dispose closes the form
        /// before it stops the network and deletes the files.
        /// </summary>
        sealed class Console : IDisposable {
            public readonly Programs Files = new Programs();
            public readonly Settings Settings; public readonly Fleet Fleet; public readonly LogBook Logs; public readonly AccessControl Access;
            public readonly Network Network; public readonly MainForm Form; public readonly string Rig;
            /// <summary>With ports, a Network listens on 127.0.0.1 from that port on; without, the window is offline.</summary>
            public Console(int ports = 0, int rigPort = 19168) {
                // The catalog the Controller ships; the cloud is refused at once.
                foreach (var db in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(Programs.Controller), "data"), "*.db")) File.Copy(db, Files.Path_(Path.GetFileName(db)));
                // Settings is built only after the .db files are copied into the folder.
                Settings = new Settings(Files.Dir);
                // Ports are laid out from the given base: listen at base, log at base+1, http at
                // base+2, screen at base+3. For example, 19300 gives 19300 to 19303. The cloud
                // points at loopback port 1.
                if (ports != 0) Settings.Update(d => { d["cloud_url"] = "http://127.0.0.1:1"; d["listen_address"] = "127.0.0.1"; d["listen_port"] = ports; d["log_port"] = ports + 1; d["http_port"] = ports + 2; d["screen_port"] = ports + 3; });
                Fleet = new Fleet(Settings); Logs = new LogBook(Files.Dir); var catalog = new Catalog(Settings, false); Access = new AccessControl(Settings);
                // Only a console with ports starts a Network. An offline console passes a null
                // Network, and ports == 0 becomes MainForm's offline flag.
                if (ports != 0) { Network = new Network(Settings, Fleet, Logs, catalog); Network.Start(); }
                Form = new MainForm(Settings, Fleet, Logs, catalog, Network, ports == 0, Access); Form.Show(); Application.DoEvents();
                Rig = Fleet.Receive(new Dictionary<string, object> { { "cmd", "broadcast" }, { "pcid", "rig-1" }, { "worker", "rig1" }, { "app_ver", "5.0.34" },
                    { "running", 1 }, { "speed", 120.5 }, { "unit", "MH/s" }, { "bill", "CPU" }, { "gpu_count", 1 } }, new IPEndPoint(IPAddress.Loopback, rigPort)).Id;
                // Refreshes the grid so the rig has a row, then checks it so that batch actions
                // target it.
                Form.RefreshFleet(); Form.Grid.CheckedIds.Add(Rig);
            }
            /// <summary>
            /// Every action name goes through this one private method. Exceptions thrown inside it
            /// arrive wrapped in TargetInvocationException.
            /// </summary>
            public void Run(string action) => typeof(MainForm).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { action });
            public void Dispose() { Form.Close(); Form.Dispose(); Network?.Dispose(); Files.Dispose(); }
        }
        /// <summary>
        /// The dialogs the tests drive are ResourceDialog forms whose View finds controls by name;
        /// any other form makes the cast throw.
        /// </summary>
        static T Get<T>(Form form, string name) where T : Control => ((ResourceDialog)form).View.Get<T>(name);
        static void Type(Form form, string name, string text) => ((ResourceDialog)form).View.TextOf(name, text);
        static void Click(Form form, string name) => Get<Button>(form, name).PerformClick();
        static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        static Action<Form> Answer(DialogResult result) => form => form.DialogResult = result;
        /// <summary>
        /// Answers the naming dialog that groups and views share: types into edtName and confirms
        /// with btnOK.
        /// </summary>
        static Action<Form> Input(string text) => form => { Type(form, "edtName", text); Click(form, "btnOK"); };
        static void CellClick(DataGridView grid, int column, int row) {
            // CurrentCell is set first so that the click handler sees that cell as current, as it
            // would after a real click.
            grid.CurrentCell = grid.Rows[row].Cells[column];
            typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { new DataGridViewCellEventArgs(column, row) });
        }

        [Fact]
        public void StartsOnAFreshFolderAndListensOnItsPorts() {
            using (var p = new Programs()) {
                // Only the address and three ports are written; everything else starts from an
                // empty folder.
                File.WriteAllText(p.Path_("bravato_server.cfg"), "{\"listen_address\":\"127.0.0.1\",\"listen_port\":19269,\"log_port\":19264,\"http_port\":19267}");
                var controller = p.Start(Programs.Controller, "--data", p.Dir);
                try {
                    using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)) { Client = { ReceiveTimeout = 1000 } }) {
                        var from = new IPEndPoint(IPAddress.Any, 0); byte[] reply = null;
                        // Resends the two-byte probe on every try, because the process may not be
                        // listening yet; the 1-second receive timeout ends each attempt.
                        Programs.WaitFor(() => { udp.Send(new byte[] { 0x0F, 0xF0 }, 2, "127.0.0.1", 19269); try { reply = udp.Receive(ref from); } catch (SocketException) { } return reply != null; }, "no UDP answer");
                        Assert.Equal(new byte[] { 0xF0, 0x0E }, reply);
                    }
                    // Connecting to log_port 19264 succeeds only if the TCP listener is up.
                    using (var tcp = new TcpClient()) tcp.Connect("127.0.0.1", 19264);
                    // http_port 19267 must serve bravato.cores.db with content.
                    using (var web = new WebClient()) Assert.NotEmpty(web.DownloadData("http://127.0.0.1:19267/bravato.cores.db"));
                    Assert.False(controller.HasExited);
                    Assert.False(File.Exists(p.Path_("fatal.log")));
                } finally { controller.Kill(); controller.WaitForExit(); }
            }
        }

        [Fact]
        public void LoginIsAskedOnceAUserExistsAndRefusesAWrongPassword() => Programs.OnUiThread(() => {
            using (var files = new Programs()) {
                var access = new AccessControl(new Settings(files.Dir));
                // With no users saved, PromptLogin returns true and no dialog is expected.
                Programs.Modal(() => Assert.True(access.PromptLogin(null)));
                // Saving a user and logging out means the next prompt has to ask, and admin rights
                // are gone until then.
                access.SaveUser("admin", "管理员", "secret", new[] { "admin" }); access.Logout();
                Assert.False(access.Can("actSet"));
                bool shown = false;
                // The wrong password leaves CurrentId empty and the form open, and the right one
                // logs in. The following box is answered with OK.
                Programs.Modal(() => shown = access.PromptLogin(null), form => {
                    Type(form, "edtUserId", "admin"); Type(form, "edtPwd", "wrong"); Click(form, "Button1");
                    Assert.Equal("", access.CurrentId);
                    Type(form, "edtPwd", "secret"); Click(form, "Button1");
                }, Answer(DialogResult.OK));
                Assert.True(shown); Assert.Equal("admin", access.CurrentId); Assert.True(access.Can("actSet"));
            }
        });

        [Fact]
        public void TheLockRefusesEveryActionUntilALogin() => Programs.OnUiThread(() => {
            using (var c = new Console()) {
                c.Access.SaveUser("admin", "", "secret", new[] { "admin" });
                // btnLock locks the window, so Run("actSet") shows a refusal instead of a
                // SettingsDialog.
                var button = (Button)c.Form.Controls.Find("btnLock", true)[0]; button.PerformClick();
                Programs.Modal(() => c.Run("actSet"), refused => { Assert.IsNotType<SettingsDialog>(refused); refused.DialogResult = DialogResult.OK; });
                // Pressing the lock button again asks for a login, and a correct one restores
                // access.
                Programs.Modal(() => button.PerformClick(), login => { Type(login, "edtUserId", "admin"); Type(login, "edtPwd", "secret"); Click(login, "Button1"); });
                Opens(c, "actSet", "SettingsDialog");
            }
        });

        [Fact]
        public void FiveFailedLoginsLockTheIdForThirtySeconds() {
            using (var files = new Programs()) {
                // The time is passed in, so the lock is tested without waiting: five failures at
                // now lock the id.
                var access = new AccessControl(new Settings(files.Dir)); var now = DateTime.UtcNow;
                access.SaveUser("admin", "", "secret", new[] { "admin" }); access.Logout();
                for (int i = 0; i < 5; i++) Assert.False(access.Login("admin", "wrong", now));
                // At now+29 s the correct password still throws; at now+31 s it succeeds.
                Assert.Throws<InvalidOperationException>(() => access.Login("admin", "secret", now.AddSeconds(29)));
                Assert.True(access.Login("admin", "secret", now.AddSeconds(31)));
            }
        }
            /// <summary>The window each menu item, button and key opens through Run, told by its class, form or caption.</summary>
        static readonly string[][] Windows = {
            new[] { "actStartBatch", "StartDialog" }, new[] { "actStartAll", "开始挖矿" }, new[] { "N5", "开始挖矿" }, new[] { "actStopBatch", "停止挖矿" }, new[] { "N6", "停止挖矿" },
            new[] { "actOverlockBatch", "HiveOverclockDialog" }, new[] { "N30", "HiveOverclockDialog" }, new[] { "actBatchSet", "BatchParameterDialog" }, new[] { "N15", "WorkerSettingsDialog" },
            new[] { "actRebootBatch", "frmBatchShutdown" }, new[] { "mmiReboot", "frmBatchShutdown" }, new[] { "actPoolMgr", "PoolDialog" }, new[] { "actSet", "SettingsDialog" },
            new[] { "actAutoWorker", "frmAutoWorkerName" }, new[] { "actClean", "frmCleanOptions" }, new[] { "actExec", "一键运行" }, new[] { "actTestSigning", "设置驱动测试模式" },
            new[] { "actDyn2Static", "设置静态地址" }, new[] { "actExport", "frmExport" }, new[] { "actRightMgr", "RightsDialog" }, new[] { "N11", "新建分组" }, new[] { "mmiGroupMgr", "GroupsDialog" },
            new[] { "N27", "备注" }, new[] { "N13", "frmSelectCols" }, new[] { "N31", "保存视图" }, new[] { "actViewMgr", "ViewsDialog" }, new[] { "N21", "清空日志" }, new[] { "N22", "清空日志" },
            new[] { "N23", "清空日志" }, new[] { "mmiDelAllRepairLog", "清空日志" }, new[] { "N24", "Save" }, new[] { "N1", "删除矿机" } },
            Online = { new[] { "actUpdateServer", "升级群控" }, new[] { "actUpdateClient", "升级矿工" }, new[] { "actInstallDrv", "DriverDialog" }, new[] { "actFileTransfer", "FileTransferDialog" } };
        static void Opens(Console c, string action, string window) {
            string opened = null;
            // Records the class name, Name and Text of the first dialog, so the expected word can
            // match any of them, then cancels it. Failures are rethrown with the action name.
            try { Programs.Modal(() => c.Run(action), form => { opened = form.GetType().Name + " " + form.Name + " " + form.Text; form.DialogResult = DialogResult.Cancel; }); }
            catch (Exception x) { throw new Exception(action, x); }
            Assert.True(opened.Contains(window), action + " opened " + opened);
        }

        [Fact]
        public void EveryMenuItemAndButtonOpensItsWindowOrDoesItsAction() => Programs.OnUiThread(() => {
            using (var c = new Console(19300)) {
                // Online actions need a Network, so they run first on a console with ports
                // starting at 19300.
                foreach (var pair in Online) Opens(c, pair[0], pair[1]);
                foreach (var action in new[] { "actRemote", "mmiScreenCtrl" }) {
                    // actRemote and mmiScreenCtrl open a RemoteScreenForm that is not modal, so
                    // each one is closed by hand.
                    Programs.Modal(() => c.Run(action));
                    Application.OpenForms.OfType<RemoteScreenForm>().Single().Close();
                }
            }
            using (var c = new Console()) {
                foreach (var pair in Windows) Opens(c, pair[0], pair[1]);
                var repair = c.Form.Controls.Find("PanelRepairLog", true)[0]; bool shown = repair.Visible;
                // actRepairLog toggles PanelRepairLog's visibility.
                Programs.Modal(() => c.Run("actRepairLog")); Assert.NotEqual(shown, repair.Visible);
                // The flat list is paired by index / 2 into an action and the expected targets.
                // Unselect gives none, select all gives rig-1, invert then gives none, and
                // actSelAll gives rig-1.
                foreach (var step in new[] { "mmiUnselectAll", "", "mmiSelectAll", "rig-1", "mmiInvertSelect", "", "actSelAll", "rig-1" }.Select((x, i) => new { x, i }).GroupBy(x => x.i / 2, x => x.x)) {
                    Programs.Modal(() => c.Run(step.First())); Assert.Equal(step.Last(), string.Join(",", c.Form.Grid.Targets()));
                }
                // mmiRecountHashrate must add a 重新统计算力 entry to the log book.
                Programs.Modal(() => c.Run("mmiRecountHashrate")); Assert.Contains(c.Logs.Snapshot(), d => J.S(d, "msg", "").StartsWith("重新统计算力"));
                // actClose disposes the form; Dispose then closes it again.
                Programs.Modal(() => c.Run("actClose")); Assert.True(c.Form.IsDisposed);
            }
        });
    
        [Fact]
        public void AConfirmedBatchCommandReachesTheRig() => Programs.OnUiThread(() => {
            // The socket listens on 19330, the rigPort passed to Console, so it receives what the
            // controller sends to the rig.
            using (var rig = new UdpClient(new IPEndPoint(IPAddress.Loopback, 19330)) { Client = { ReceiveTimeout = 10000 } })
            using (var c = new Console(19320, 19330)) {
                Programs.Modal(() => c.Run("actStartAll"), Answer(DialogResult.Yes));
                var from = new IPEndPoint(IPAddress.Any, 0); Dictionary<string, object> command;
                // Skips any other packets until a start command arrives. The 10-second timeout
                // makes Receive throw if none comes.
                do command = Wire.Decode(rig.Receive(ref from)); while (J.S(command, "cmd", "") != "start");
            }
        });

        [Fact]
        public void SettingsAreSavedAndTheNetworkRestarts() => Programs.OnUiThread(() => {
            using (var c = new Console(19340)) {
                // Counts the log lines that announce listening on UDP 19340; the console's own
                // start gives 1.
                Func<int> starts = () => c.Logs.Snapshot().Count(d => J.S(d, "msg", "").StartsWith("监听 UDP 19340"));
                Assert.Equal(1, starts());
                Programs.Modal(() => c.Run("actSet"), form => { Type(form, "edtWarnTemp", "75"); Click(form, "btnOK"); });
                Assert.Equal(75, J.I(J.Map(J.Read(File.ReadAllText(c.Settings.FileName))), "warn_temp", 0));
                // Saving the settings restarts the network, which adds a second listening line.
                Assert.Equal(2, starts());
            }
        });

        [Fact]
        public void APoolAndAWalletAreAddedForTheCoin() => Programs.OnUiThread(() => {
            using (var c = new Console()) {
                // Selects the first coin, clicks column 3 of MyGrid's last row and saves. The pool
                // form opened by that click is filled by the second callback.
                Programs.Modal(() => c.Run("actPoolMgr"), pools => { Get<DataGridView>(pools, "gridBill").CurrentCell = Get<DataGridView>(pools, "gridBill").Rows[0].Cells[0]; CellClick(Get<DataGridView>(pools, "MyGrid"), 3, Get<DataGridView>(pools, "MyGrid").Rows.Count - 1); Click(pools, "btnSave"); },
                    pool => { Type(pool, "edtName", "本地池"); Type(pool, "edtServer", "stratum+tcp://127.0.0.1:3333"); Click(pool, "Button1"); });
                Assert.Equal("stratum+tcp://127.0.0.1:3333", J.S(J.Map(J.List(J.Get(c.Settings.Snapshot(), "custom_pools")).Single()), "server", ""));
                string[] offered = null;
                // btnMgrWallet opens the wallet manager, whose column 3 in row 0 opens the wallet
                // form. The combo items are read after both dialogs have closed, then the start
                // dialog is closed.
                Programs.Modal(() => c.Run("actStartBatch"), start => { Click(start, "btnMgrWallet"); offered = Get<ComboBox>(start, "cbbWallet").Items.Cast<object>().Select(Convert.ToString).ToArray(); start.Close(); },
                    wallets => { CellClick(Get<DataGridView>(wallets, "StrGrid"), 3, 0); wallets.Close(); },
                    wallet => { Type(wallet, "edtName", "主钱包"); Type(wallet, "edtWallet", "ADDRESS-1"); Click(wallet, "Button1"); });
                Assert.Equal("ADDRESS-1", J.S(J.Map(J.List(J.Get(c.Settings.Snapshot(), "wallets")).Single()), "address", ""));
                Assert.Contains("ADDRESS-1", offered);
            }
        });

        [Fact]
        public void GroupsAreMadeRenamedAndLeft() => Programs.OnUiThread(() => {
            using (var c = new Console()) {
                // N11 makes group A组 and puts the checked rig in it.
                Programs.Modal(() => c.Run("N11"), Input("A组"));
                Assert.Equal("A组", c.Fleet.Find(c.Rig).Group);
                // The N3 context item on the first group asks for a new name, answered with B组.
                // Both the rig and the saved groups list follow the rename.
                Programs.Modal(() => c.Run("mmiGroupMgr"), groups => { Get<ListBox>(groups, "ListBox1").SelectedIndex = 0; Get<ListBox>(groups, "ListBox1").ContextMenuStrip.Items["N3"].PerformClick(); Click(groups, "btnOK"); }, Input("B组"));
                Assert.Equal("B组", c.Fleet.Find(c.Rig).Group);
                Assert.Equal(new object[] { "B组" }, J.List(J.Get(c.Settings.Snapshot(), "groups")));
                // mmiCancelGroup takes the rig out of its group, leaving its Group empty.
                Programs.Modal(() => c.Run("mmiCancelGroup"));
                Assert.Equal("", c.Fleet.Find(c.Rig).Group);
            }
        });

        [Fact]
        public void ColumnsAreChosenAndSavedAsARenamedView() => Programs.OnUiThread(() => {
            using (var c = new Console()) {
                // Unticking 分组 must hide grid column 2.
                Programs.Modal(() => c.Run("N13"), columns => { var list = Get<CheckedListBox>(columns, "CheckListBox1"); list.SetItemChecked(list.Items.IndexOf("分组"), false); Click(columns, "Button1"); });
                Assert.False(c.Form.Grid.Columns[2].Visible);
                Programs.Modal(() => c.Run("N31"), Input("矿池视图"));
                // In the views manager, N2 and then N1 are clicked; the naming dialog that follows
                // renames the saved view.
                Programs.Modal(() => c.Run("actViewMgr"), views => { Click(views, "N2"); Click(views, "N1"); }, Input("视图二"));
                var settings = c.Settings.Snapshot(); var view = J.Map(J.List(J.Get(settings, "views")).Single());
                Assert.Equal("视图二", J.S(view, "name", "")); Assert.Equal("视图二", J.S(settings, "active_view", ""));
                // The saved view must be the only one, be active, and leave out column 2.
                Assert.DoesNotContain(2, J.List(J.Get(view, "columns")).Select(Convert.ToInt32));
            }
        });

        [Fact]
        public void TheFleetIsExportedAsCsv() => Programs.OnUiThread(() => {
            using (var c = new Console()) {
                string file = c.Files.Path_("fleet.csv");
                Programs.Modal(() => c.Run("actExport"), export => { Type(export, "edtFileName", file); Click(export, "Button1"); });
                var lines = File.ReadAllLines(file);
                // The first line may begin with a byte order mark, so it is trimmed before the
                // quoted header is compared.
                Assert.StartsWith("\"矿工名\"", lines[0].TrimStart('\uFEFF')); Assert.StartsWith("\"rig1\"", lines[1]);
            }
        });

        [Fact]
        public void TheLogIsFilteredExportedAndCleared() => Programs.OnUiThread(() => {
            using (var c = new Console()) {
                // Three entries: a level-3 rig entry that the error filter shows, a level-2 rig
                // entry, and a controller entry with an empty id.
                c.Logs.Add(c.Rig, "rig1", "显卡掉线", 3); c.Logs.Add(c.Rig, "rig1", "开始挖矿", 2); c.Logs.Add("", "群控", "群控消息", 2);
                var grid = (DataGridView)c.Form.Controls.Find("gridWorkerLog", true)[0];
                // Re-renders the log grid and joins column 2 of each row.
                Func<string> shown = () => { c.Form.RefreshLogs(); return string.Join(",", grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[2].Value)); };
                ((Button)c.Form.Controls.Find("btnLogError", true)[0]).PerformClick(); Assert.Equal("显卡掉线", shown());
                ((Button)c.Form.Controls.Find("btnLogAll", true)[0]).PerformClick();
                // N29 hides the controller's own messages.
                Programs.Modal(() => c.Run("N29")); Assert.DoesNotContain("群控消息", shown());
                // mmiDontShowStartMiner also hides 开始挖矿, leaving only 显卡掉线.
                Programs.Modal(() => c.Run("mmiDontShowStartMiner")); Assert.Equal("显卡掉线", shown());
                string file = c.Files.Path_("logs.csv");
                // The export proposes 矿机日志.csv; the file then holds only the rows still shown.
                Programs.Modal(() => c.Run("N24"), save => { var name = All(save).First(x => x.Text == "矿机日志.csv"); name.Text = file; ((Button)save.AcceptButton).PerformClick(); });
                Assert.Contains("显卡掉线", File.ReadAllText(file)); Assert.DoesNotContain("开始挖矿", File.ReadAllText(file));
                // After Yes on N22, 显卡掉线 is gone from the log book while 开始挖矿 stays.
                Programs.Modal(() => c.Run("N22"), Answer(DialogResult.Yes));
                Assert.DoesNotContain(c.Logs.Snapshot(), d => J.S(d, "msg", "") == "显卡掉线"); Assert.Contains(c.Logs.Snapshot(), d => J.S(d, "msg", "") == "开始挖矿");
            }
        });
    }
}
