/*
 * Drives the Client's windows inside the test process. Each Rig writes a data folder with a
 * bravato.config and builds Settings and a shown MainForm on it. The tests reach private MainForm
 * fields and the protected On* handlers of controls through reflection, so they can click, leave
 * and choose as a user would, and they pump the message loop with Until while background work
 * finishes. Modal boxes are answered by callbacks handed to Programs.Modal, one per dialog in the
 * order the dialogs appear. The static constructor points the process at a per-run copy of the GPU
 * list and at stubs/bin, so overclock writes land where Gpu reads them back. The last test instead
 * starts the Client executable for its --render and --ui-page jobs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Bravato.Client;
using Bravato.Overclock;
using Microsoft.Win32;
using Xunit;

namespace Bravato.Tests {
    /// <summary>
    /// The Client's windows, built in-process as Program.Main builds them (Settings, then MainForm with
    /// its Catalog and Engine), on a rig that mines the stand-in core, driven as a user clicks them;
    /// and the preview jobs, run as the program.
    /// </summary>
    public class ClientWindowTests {
        /// <summary>
        /// These binding flags reach MainForm's private fields and the protected On* methods of
        /// WinForms controls, which the helpers below invoke in place of real mouse and keyboard
        /// input.
        /// </summary>
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// The GUID (32 hex digits, no dashes) gives each test process its own copy of the GPU
        /// file, so overclock changes from one run never show up in another.
        /// </summary>
        static readonly string Gpus = Path.Combine(Path.GetTempPath(), "bravato-window-gpus-" + Guid.NewGuid().ToString("N") + ".json");
        /// <summary>
        /// Runs once, before any test in this class uses it. Environment variables are
        /// process-wide, so setting them here covers every window built afterwards.
        /// </summary>
        static ClientWindowTests() {
            // The windows in this process reach the stand-ins as a Client started by Programs does.
            File.Copy(Path.Combine(Programs.Root, "stubs/nvapi-gpus.json"), Gpus, true);
            // Gpu reads this same file, so the overclock test checks exactly what the windows
            // wrote through this variable.
            Environment.SetEnvironmentVariable("BRAVATO_NVAPI_GPUS", Gpus);
            // Prepending stubs/bin makes that folder searched before the existing PATH entries.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Programs.Root, "stubs/bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }
        /// <summary>
        /// Holds one Client per test: a Programs scratch area, an optional cloud service and the
        /// shown MainForm. Dispose releases them in reverse order of creation.
        /// </summary>
        sealed class Rig : IDisposable {
            /// <summary>
            /// Files is created by its field initialiser, which runs before the constructor body,
            /// so Service and RigFolder can already use it.
            /// </summary>
            public readonly Programs Files = new Programs(); public readonly string Root; public readonly Settings Settings; public readonly MainForm Form;
            /// <summary>
            /// This stays null unless the constructor asked for cloud; the ?. and ?? uses below
            /// rely on that.
            /// </summary>
            Programs.StandIn cloud;
            /// <summary>A rig whose task is the stand-in core; with cloud, the cloud stand-in runs for it; with cached, the core's package is in its download cache.</summary>
            public Rig(bool cloud = false, bool cached = false, string extra = "", string bill = "cpu") {
                if (cloud) this.cloud = Files.Service("cloud");
                // Without cloud, the config points at port 1 on loopback, where no test service is
                // started, so cloud requests simply fail.
                Root = RigFolder(Files, this.cloud?.Url ?? "http://127.0.0.1:1", extra, bill);
                // Copies every *.bak file from the data folder beside the Client executable into
                // the rig's download-cache, so the core's package is already present; the
                // autostart test needs this.
                if (cached) { Directory.CreateDirectory(Path.Combine(Root, "download-cache")); foreach (var bak in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(Programs.Client), "data"), "*.bak")) File.Copy(bak, Path.Combine(Root, "download-cache", Path.GetFileName(bak))); }
                // The variable is process-wide, so the most recently built Rig decides where calls
                // are logged. The caption-menu test reads that file (Files.Calls).
                Environment.SetEnvironmentVariable("BRAVATO_STUB_LOG", Files.Calls);
                // Settings must exist before MainForm takes it. Show followed by one DoEvents lets
                // the form's pending load messages run before the test touches it.
                Settings = new Settings(Root); Form = new MainForm(Settings, false); Form.Show(); Application.DoEvents();
            }
            /// <summary>
            /// Looks up a private MainForm field by name. A misspelt name makes GetField return
            /// null, and the call then throws NullReferenceException.
            /// </summary>
            public T Field<T>(string name) => (T)typeof(MainForm).GetField(name, Hidden).GetValue(Form);
            /// <summary>
            /// Pages are keyed by navigation index. As the tests use them: 0 status, 1 advanced, 2
            /// overclock, 3 help, 4 cores, 5 pools.
            /// </summary>
            public DfmView Page(int i) => Field<Dictionary<int, DfmView>>("pages")[i];
            public void Navigate(int i) => Click(Field<Button[]>("navigation")[i]);
            /// <summary>
            /// Re-reads bravato.config from disk on every access, so assertions see what the form
            /// saved.
            /// </summary>
            public Dictionary<string, object> Config => J.Map(J.Read(File.ReadAllText(Settings.FileName)));
            /// <summary>
            /// Gives an empty string until log/client.log exists, so a Contains check fails quietly
            /// until the first line is written instead of throwing.
            /// </summary>
            public string Log => File.Exists(Path.Combine(Root, "log/client.log")) ? File.ReadAllText(Path.Combine(Root, "log/client.log")) : "";
            /// <summary>
            /// Asks the engine for a fresh Runtime map each time, which lets Until poll it.
            /// </summary>
            public bool Running => J.B(Field<Engine>("engine").Runtime(), "running");
            public void Dispose() {
                // A test that answered Yes to the exit question has already closed and disposed
                // the form, so the form is closed only while it is still alive.
                if (!Form.IsDisposed) { Form.Close(); Form.Dispose(); }
                cloud?.Dispose();
                Files.Dispose();
            }
        }
        /// <summary>Writes the rig's bravato.config: its own ports, the cloud at url, and unless bill is empty the stand-in core's coin and task.</summary>
        static string RigFolder(Programs files, string url, string extra = "", string bill = "cpu") => files.Rig("rig1", 29568, 29566, "\"bill\":\"" + bill + "\"," + (bill == "" ? "" : "\"cpu\":{\"core\":\"bravatocpu_1.0\",\"wallet\":\"wallet1\",\"server1\":\"127.0.0.1:29333\",\"pool1\":\"local\"},") +
            "\"controller_port\":29569,\"add_params\":\"--threads 1\",\"cloud_url\":\"" + url + "\"" + extra);
        /// <summary>Runs the message loop until the condition holds, or fails with the message.</summary>
        static void Until(Func<bool> condition, string message, int seconds = 60) {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            // Checks the condition, then pumps pending window messages and sleeps 50 ms, so work
            // posted back to the UI thread can finish. With the default 60 seconds this makes
            // roughly 1200 checks before the TimeoutException.
            while (!condition()) { if (DateTime.UtcNow > end) throw new TimeoutException(message); Application.DoEvents(); Thread.Sleep(50); }
        }
        /// <summary>
        /// Calls the protected OnClick, so any control, labels included, raises Click without mouse
        /// input or focus.
        /// </summary>
        static void Click(Control control) => typeof(Control).GetMethod("OnClick", Hidden).Invoke(control, new object[] { EventArgs.Empty });
        /// <summary>
        /// Raises Leave. The status and advanced pages save an edited field on Leave, as the tests
        /// below show.
        /// </summary>
        static void Leave(Control control) => typeof(Control).GetMethod("OnLeave", Hidden).Invoke(control, new object[] { EventArgs.Empty });
        /// <summary>
        /// Raises LinkClicked for the link's first Link entry, as clicking its text does.
        /// </summary>
        static void Choose(LinkLabel link) => typeof(LinkLabel).GetMethod("OnLinkClicked", Hidden).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
        /// <summary>
        /// Walks depth-first, parent before its children, through every nested container. The walk
        /// is lazy, so it sees the controls that exist when it is enumerated.
        /// </summary>
        static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        /// <summary>
        /// Returns the first control of type T, in that depth-first order, whose text starts with
        /// text; First throws when none matches.
        /// </summary>
        static T Find<T>(Control root, string text) where T : Control => All(root).OfType<T>().First(c => c.Text.StartsWith(text));
        /// <summary>
        /// Searches by Name, recursing into each item's drop-down. Each item maps to itself when
        /// its name matches, otherwise to the nested result or null, and FirstOrDefault keeps the
        /// first non-null.
        /// </summary>
        static ToolStripMenuItem Item(ToolStripItemCollection items, string name) => items.OfType<ToolStripMenuItem>().Select(i => i.Name == name ? i : Item(i.DropDownItems, name)).FirstOrDefault(i => i != null);
        /// <summary>The text of a message box.</summary>
        static string Message(Form box) => (string)box.GetType().GetField("msgbox_text", Hidden).GetValue(box);
        /// <summary>
        /// Builds a Programs.Modal callback. It runs the optional check on the box text first, then
        /// sets DialogResult, which closes the modal box so the call that opened it returns.
        /// </summary>
        static Action<Form> Answer(DialogResult result, Action<string> check = null) => box => { check?.Invoke(Message(box)); box.DialogResult = result; };
        /// <summary>Clicks the selector's choice that starts with text, once it is offered.</summary>
        static void Select(string text) {
            LinkLabel link = null;
            // The choices sit in the Area of an OriginalSelector that opens as its own form, and
            // they may arrive later, hence the polling. The assignment inside the condition keeps
            // the match for Choose.
            Until(() => (link = Application.OpenForms.OfType<OriginalSelector>().SelectMany(s => All(s.Area)).OfType<LinkLabel>().FirstOrDefault(l => l.Text.StartsWith(text))) != null, "no choice " + text);
            Choose(link);
        }
        /// <summary>
        /// Reads gpus[card][field].delta from the GPU file. For example, Gpu(0, "core") is the core
        /// delta of the first card; a missing level makes the chain throw.
        /// </summary>
        static int Gpu(int card, string field) => J.I(J.Map(J.Get(J.Map(J.List(J.Get(J.Map(J.Read(File.ReadAllText(Gpus))), "gpus"))[card]), field)), "delta");
        /// <summary>Clicks a manager row's last column, where its action sits.</summary>
        static void Act(ListView list, ListViewItem item) {
            // Selects the row, then aims 3 pixels inside the bounds of its last sub-item, so the
            // click lands in the action column.
            item.Selected = true; var cell = item.SubItems[list.Columns.Count - 1].Bounds;
            // SubItem bounds and MouseEventArgs both use the ListView's client coordinates, so the
            // point can be passed through unchanged.
            typeof(Control).GetMethod("OnMouseClick", Hidden).Invoke(list, new object[] { new MouseEventArgs(MouseButtons.Left, 1, cell.X + 3, cell.Y + 3, 0) });
        }

        [Fact]
        public void TheSplashShowsUntilTheMainWindowOpens() => Programs.OnUiThread(() => {
            using (var p = new Programs()) {
                // root is a rig folder with the default cpu task. seen records each distinct set
                // of visible window titles in order, and ended stops the watcher.
                string root = RigFolder(p, "http://127.0.0.1:1"); var seen = new List<string>(); bool ended = false; int code;
                // Which of the two windows are up, watched from another thread, since the splash shows while the UI thread is busy.
                Func<string> shown = () => { try { return string.Join("+", Application.OpenForms.Cast<Form>().Where(f => f.Visible && (f is MainForm || f.Name == "frmStartLoading")).Select(f => f.Text)); } catch (InvalidOperationException) { return ""; } };
                // Polls about every millisecond and records a state only when it differs from the
                // last one. For example, seen becomes splash title, then main title.
                var watch = new Thread(() => { while (!ended) { string now = shown(); if (now != "" && seen.LastOrDefault() != now) seen.Add(now); Thread.Sleep(1); } });
                // A WinForms timer ticks on the UI thread inside Program.Main's message loop. Once
                // the main title is shown it closes MainForm, and that lets Main return.
                using (var timer = new System.Windows.Forms.Timer { Interval = 100 }) {
                    timer.Tick += (s, e) => { if (shown() == "轻松矿工 - 为用户创造价值") Application.OpenForms.OfType<MainForm>().Single().Close(); };
                    // Main blocks until its windows close and returns the exit code.
                    watch.Start(); timer.Start(); code = Program.Main(new[] { "--data", root });
                }
                // ended is set only after Main returns, so the watcher records until the end; Join
                // waits for its last pass.
                ended = true; watch.Join();
                Assert.Equal(0, code);
                // The first recorded state must be the splash title ("正在启动…") alone and the last
                // the main title alone. States in between may show both joined by +.
                Assert.Equal("轻松矿工 - 正在启动…", seen.First()); Assert.Equal("轻松矿工 - 为用户创造价值", seen.Last());
            }
        });

        [Fact]
        public void AutostartStartAndStopMineTheStandInCoreAndClosingWhileMiningAsksFirst() => Programs.OnUiThread(() => {
            // Starts with the core's package cached and with autostart true and wait 1 in the
            // config, so mining starts without a click.
            using (var rig = new Rig(cached: true, extra: ",\"autostart\":true,\"wait\":1")) {
                Until(() => rig.Running, "autostart never started the core");
                var status = rig.Page(0);
                // A rate ending in " H/s" together with a non-empty work time shows that the
                // status page received a reading.
                Until(() => status.TextOf("lblTotalSpeed").EndsWith(" H/s") && status.TextOf("lblWorkTime2") != "", "the status page never showed the rate");
                Assert.NotEmpty(rig.Field<GpuGrid>("gpuGrid").Rows);
                Until(() => rig.Log.Contains("挖矿中：bravatocpu_1.0，算力 "), "the log never told the rate");
                Assert.Contains("挖矿核心已启动：bravatocpu_1.0", rig.Log);
                // The four views, in order, are the GPU grid, Chart1, PanelMiner and PanelLog.
                var views = new[] { rig.Field<GpuGrid>("gpuGrid"), status.Get<Control>("Chart1"), status.Get<Control>("PanelMiner"), status.Get<Control>("PanelLog") };
                // Clicking lblPage(n+1) must show only view n; for example, view 2 gives false,
                // false, true, false. Ending on 0 leaves the grid showing again.
                foreach (int view in new[] { 1, 2, 3, 0 }) {
                    Click(status.Get<Control>("lblPage" + (view + 1)));
                    Assert.Equal(new[] { 0, 1, 2, 3 }.Select(i => i == view), views.Select(v => v.Visible));
                }
                // Closing while mining must ask first. Answering No must leave the form open and
                // the core running.
                Programs.Modal(() => rig.Form.Close(), Answer(DialogResult.No, text => Assert.Equal("挖矿仍在运行。确定退出并停止挖矿？", text)));
                Assert.False(rig.Form.IsDisposed); Assert.True(rig.Running);
                Click(rig.Field<Button>("stop"));
                // Busy is awaited as well, so the Start click below begins from an idle engine.
                Until(() => !rig.Running && !rig.Field<Engine>("engine").Busy, "Stop did not stop the core");
                // "-" is the rate text once mining has stopped.
                Until(() => status.TextOf("lblTotalSpeed") == "-", "the status page still showed a rate");
                Assert.Contains("停止挖矿", rig.Log);
                Click(rig.Field<Button>("start"));
                Until(() => rig.Running, "Start did not start the core");
                // Answering Yes both closes the form and stops the core, and the next line checks
                // both.
                Programs.Modal(() => rig.Form.Close(), Answer(DialogResult.Yes));
                Assert.True(rig.Form.IsDisposed); Assert.False(rig.Running);
            }
        });

        [Fact]
        public void StatusFieldsAndSelectorsFillTheConfig() => Programs.OnUiThread(() => {
            // With bill empty, no coin or task is written, so the selectors below fill them in
            // from nothing, with the cloud service running for the choices.
            using (var rig = new Rig(cloud: true, bill: "")) {
                var status = rig.Page(0);
                // TextOf with two arguments sets the text; Leave then saves it into the config.
                status.TextOf("edtWorker", "rig-7"); Leave(status.Get<Control>("edtWorker"));
                Assert.Equal("rig-7", J.S(rig.Config, "worker"));
                Click(status.Get<Control>("edtCore"));
                // The core selector asks for the coin first (CPU) and then offers that coin's
                // cores. Each choice is saved at once, as the asserts show.
                Select("CPU");
                Assert.Equal("cpu", J.S(rig.Config, "bill"));
                Select("bravatocpu_1.0");
                Assert.Equal("bravatocpu_1.0", J.S(rig.Settings.Task(), "corename"));
                Click(status.Get<Control>("edtPool"));
                Select("本机矿池 A");
                Assert.Equal("127.0.0.1:3333", J.S(rig.Settings.Task(), "pool_server"));
                var wallet = status.Get<PickerEdit>("edtWallet");
                // Clicks the PickerEdit's second child control, then leaves the field. The config
                // then records WalletPasswordChar as 42, the character code of '*'.
                wallet.Text = "WALLET-2"; Click(wallet.Controls[1]); Leave(wallet);
                Assert.Equal("WALLET-2", J.S(rig.Settings.Task(), "wallet")); Assert.Equal(42, J.I(rig.Config, "WalletPasswordChar"));
            }
        });

        [Fact]
        public void AdvancedPageSavesRulesCheckboxesAndFanAndRefusesANegativeNumber() => Programs.OnUiThread(() => {
            using (var rig = new Rig()) {
                rig.Navigate(1); var advanced = rig.Page(1);
                advanced.TextOf("edtRebootInterval", "12"); advanced.TextOf("edtRebootSpeed", "5"); Leave(advanced.Get<Control>("edtRebootSpeed"));
                Assert.Equal(12, J.I(rig.Config, "RebootInterval2")); Assert.Equal(5, J.I(rig.Config, "RebootSpeed"));
                // The value -1 must raise the refusal box on Leave and keep the saved RebootSpeed
                // at 5.
                advanced.TextOf("edtRebootSpeed", "-1");
                Programs.Modal(() => Leave(advanced.Get<Control>("edtRebootSpeed")), Answer(DialogResult.OK, text => Assert.Equal("请输入有效的非负整数：RebootSpeed", text)));
                Assert.Equal(5, J.I(rig.Config, "RebootSpeed"));
                // Puts the field back to the saved 5 before the checkboxes are changed.
                advanced.TextOf("edtRebootSpeed", "5");
                advanced.Get<CheckBox>("cbAutoStart").Checked = true;
                Assert.True(J.B(rig.Config, "autostart"));
                // Reads the current user's Run key on each call and gives null when the key or the
                // value is absent.
                Func<object> run = () => { using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) return key?.GetValue("BravatoClientReplica"); };
                advanced.Get<CheckBox>("cbAutoRun").Checked = true;
                // Ticking cbAutoRun must write a Run value containing the rig folder path;
                // unticking must remove it.
                Assert.True(J.B(rig.Config, "autorun")); Assert.Contains(rig.Root, (string)run());
                advanced.Get<CheckBox>("cbAutoRun").Checked = false;
                Assert.Null(run());
                // Choosing 60% is confirmed first by the log line and then by FanSpeed 60 in the
                // config.
                advanced.Get<ComboBox>("cbFanSpeed").SelectedItem = "60%";
                Until(() => rig.Log.Contains("风扇已设置为 60%"), "the fan was not set");
                Assert.Equal(60, J.I(rig.Config, "FanSpeed"));
            }
        });

        [Fact]
        public void TheConnectionDialogSavesAControllerAndTheVirtualMemoryMenuReportsItsRefusal() => Programs.OnUiThread(() => {
            using (var rig = new Rig()) {
                rig.Navigate(1); var advanced = rig.Page(1);
                // The first callback drives the connection dialog: it picks the second mode, puts
                // the address in the first visible text box and saves. The second callback answers
                // the confirmation box that follows.
                Programs.Modal(() => Click(Find<Button>(advanced, "连接设置")), dialog => {
                    All(dialog).OfType<ComboBox>().Single().SelectedIndex = 1;
                    All(dialog).OfType<TextBox>().First(t => t.Visible).Text = "192.168.5.20";
                    Click(Find<Button>(dialog, "保存并连接"));
                }, Answer(DialogResult.OK, text => Assert.Equal("群控连接已保存，正在连接", text)));
                Assert.Equal("192.168.5.20", J.S(rig.Config, "DefaultSvrIp"));
                var menu = advanced.Get<Button>("btnSetVMem").ContextMenuStrip;
                // The 12G item first asks for confirmation, showing the current virtual memory.
                // After Yes, a second box titled 轻松矿工 reports the refusal and is dismissed with
                // OK.
                Programs.Modal(() => menu.Items.Cast<ToolStripItem>().First(i => i.Text == "12G").PerformClick(),
                    Answer(DialogResult.Yes, text => Assert.StartsWith("当前虚拟内存", text)), refusal => { Assert.Equal("轻松矿工", refusal.Text); refusal.DialogResult = DialogResult.OK; });
            }
        });

        [Fact]
        public void OverclockPageReadsTheCardsAppliesPerCardAndAllCardAndResets() => Programs.OnUiThread(() => {
            using (var rig = new Rig()) {
                rig.Navigate(2); var editor = rig.Field<HiveOcEditor>("ocEditor");
                // Waits until the editor has read both cards from the GPU file. The failure
                // message adds the status text and the card count.
                Until(() => editor.Cards.Length == 2 && !editor.IsBusy, "the overclock page never read the cards: " + editor.StatusText + editor.Cards.Length);
                // apply returns a dialog callback that sets one field to 150 and presses 应用.
                Func<string, Action<Form>> apply = field => form => { ((HiveOcSettingsDialog)form).SetValue(field, "150"); Click(Find<Button>(form, "应用")); };
                // The single button on the first card's row opens the per-card dialog. Only card
                // 0's core changes, and the 150 typed there shows as 150000 in the file's delta.
                Programs.Modal(() => Click(All(editor).OfType<OcGpuRow>().First().Controls.OfType<Button>().Single()), apply("core_offset"));
                Until(() => Gpu(0, "core") == 150000 && !editor.IsBusy, "the card was not overclocked");
                Assert.Equal(0, Gpu(1, "core"));
                // 全部设置 opens the all-card dialog, so memory_offset reaches both cards.
                Programs.Modal(() => Click(Find<Button>(editor, "全部设置")), apply("memory_offset"));
                Until(() => Gpu(0, "mem") == 150000 && Gpu(1, "mem") == 150000 && !editor.IsBusy, "the cards were not overclocked");
                // 取消超频 resets, bringing every checked delta back to 0.
                Click(Find<Button>(editor, "取消超频"));
                Until(() => Gpu(0, "core") == 0 && Gpu(0, "mem") == 0 && Gpu(1, "mem") == 0 && !editor.IsBusy, "the overclock was not reset");
            }
        });

        [Fact]
        public void HelpAndNewsComeFromTheCloud() => Programs.OnUiThread(() => {
            using (var rig = new Rig(cloud: true)) {
                rig.Navigate(3); var help = rig.Page(3);
                // The help categories arrive from the cloud as two buttons in ButtonGroup1.
                // Clicking 常见问题 then lists its single entry as a link.
                Until(() => help.Get<Control>("ButtonGroup1").Controls.Count == 2, "the help categories never came");
                Click(Find<Button>(help.Get<Control>("ButtonGroup1"), "常见问题"));
                Assert.Equal(new[] { "内核下载失败" }, All(help.Get<Control>("ScrollBox1")).OfType<LinkLabel>().Select(l => l.Text));
                Until(() => rig.Field<Label>("news").Text == "本机云端已连接：内核与矿池清单每日更新", "the news line never came");
                // After this, the rig folder must hold help.json.
                Assert.True(File.Exists(Path.Combine(rig.Root, "help.json")));
            }
        });

        [Fact]
        public void TheCoresManagerDownloadsAndUninstallsACore() => Programs.OnUiThread(() => {
            using (var rig = new Rig(cloud: true)) {
                Click(rig.Page(0).Get<Control>("edtCore"));
                Until(() => Application.OpenForms.OfType<OriginalSelector>().Any(), "no core selector");
                // The selector's btnCoreMgr opens the cores page, page 4 of the form.
                Click(Application.OpenForms.OfType<OriginalSelector>().Single().View.Get<Button>("btnCoreMgr"));
                var cores = rig.Page(4).Get<ListView>("ListViewCore"); ListViewItem row = null;
                Until(() => (row = cores.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == "bravatocpu_1.0")) != null, "the core is not listed");
                // SubItems[3] is the action column: 下载 (download) before the download, 卸载
                // (uninstall) after it.
                Assert.Equal("下载", row.SubItems[3].Text);
                Act(cores, row);
                // The list may be rebuilt after the download, so the first row is read afresh
                // rather than reusing row.
                Until(() => cores.Items.Count > 0 && cores.Items[0].SubItems[3].Text == "卸载", "the core was not downloaded");
                // The log must confirm that the download and its MD5 check completed.
                Assert.Contains("内核下载与 MD5 校验完成", rig.Log);
                // Uninstalling asks for confirmation naming the core. Yes turns the action back to
                // 下载.
                Programs.Modal(() => Act(cores, cores.Items[0]), Answer(DialogResult.Yes, text => Assert.Equal("确定要卸载bravatocpu_1.0吗?", text)));
                Assert.Equal("下载", cores.Items[0].SubItems[3].Text);
            }
        });

        [Fact]
        public void ThePoolsManagerAddsEditsAndDeletesALocalPoolAndRefusesAnEmptyAddress() => Programs.OnUiThread(() => {
            using (var rig = new Rig()) {
                Click(rig.Page(0).Get<Control>("edtPool"));
                Until(() => Application.OpenForms.OfType<OriginalSelector>().Any(), "no pool selector");
                Click(Application.OpenForms.OfType<OriginalSelector>().Single().View.Get<Button>("btnPoolMgr"));
                var pools = rig.Page(5).Get<ListView>("ListViewPool"); var view = rig.Page(5);
                Func<Form, DfmView> fields = form => ((OriginalForm)form).View;
                // The last row of the list is the empty add row, and acting on it opens the pool
                // form. The first OK, with only a name, raises the refusal box that the second
                // callback answers; after the server is filled in, the second OK is accepted.
                Programs.Modal(() => Act(pools, pools.Items.Cast<ListViewItem>().Last()), form => {
                    fields(form).TextOf("edtName", "本地池"); Click(fields(form).Get<Button>("btnOK"));
                    fields(form).TextOf("edtServer", "127.0.0.1:4444"); Click(fields(form).Get<Button>("btnOK"));
                }, Answer(DialogResult.OK, text => Assert.Equal("币种、矿池名称和地址不能为空", text)));
                // The new pool comes first, followed by the empty add row.
                Assert.Equal(new[] { "本地池", "" }, pools.Items.Cast<ListViewItem>().Select(i => i.Text));
                pools.Items[0].Selected = true;
                Programs.Modal(() => view.Menus["PopupMenu2"].Items["mmiModi"].PerformClick(), form => { fields(form).TextOf("edtName", "本地池二"); Click(fields(form).Get<Button>("btnOK")); });
                // After the rename through mmiModi, bravato.pools still holds the one pool with
                // its server unchanged.
                Assert.Equal("127.0.0.1:4444", J.S(J.Map(J.List(J.Read(File.ReadAllText(Path.Combine(rig.Root, "bravato.pools")))).Single()), "server"));
                Assert.Equal("本地池二", pools.Items[0].Text);
                pools.Items[0].Selected = true;
                // mmiDel asks for confirmation; Yes leaves only the empty add row.
                Programs.Modal(() => view.Menus["PopupMenu2"].Items["mmiDel"].PerformClick(), Answer(DialogResult.Yes));
                Assert.Equal(new[] { "" }, pools.Items.Cast<ListViewItem>().Select(i => i.Text));
            }
        });

        [Fact]
        public void TheCaptionMenuShowsWinverAsksForAResolutionSetsASystemItemAndTakesAScreenshot() => Programs.OnUiThread(() => {
            using (var rig = new Rig()) {
                var menu = rig.Form.CaptionMenu.Items;
                // mmiAboutWindows must start winver.exe, which then appears in the Files.Calls
                // log.
                Programs.Modal(() => Item(menu, "mmiAboutWindows").PerformClick());
                Programs.WaitFor(() => File.Exists(rig.Files.Calls) && File.ReadAllText(rig.Files.Calls).Contains("winver.exe"), "winver was not started");
                // Setting 800x600 must report failure code -1 in a box and log the
                // ChangeDisplaySettingsW call.
                Programs.Modal(() => Item(menu, "mmi800x600").PerformClick(), Answer(DialogResult.OK, text => Assert.Equal("分辨率 800x600 设置失败（代码 -1）", text)));
                Assert.Contains("ChangeDisplaySettingsW 800x600", File.ReadAllText(rig.Files.Calls));
                // AutoReboot is removed first so that the check below proves the menu item wrote
                // 0. This needs write access to HKEY_LOCAL_MACHINE.
                using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\CrashControl")) key.DeleteValue("AutoReboot", false);
                Func<object> crash = () => { using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CrashControl")) return key.GetValue("AutoReboot"); };
                Programs.Modal(() => Item(menu, "mmiBlueScreenRebootDisable").PerformClick());
                Until(() => Equals(crash(), 0), "the blue-screen item was not set");
                string shot = rig.Files.Path_("shot.png");
                // The save dialog proposes bravato-client.png. That text is replaced with the shot
                // path and the dialog's accept button is pressed.
                Programs.Modal(() => Item(menu, "mmiSnapScreen").PerformClick(), save => { All(save).First(x => x.Text == "bravato-client.png").Text = shot; ((Button)save.AcceptButton).PerformClick(); });
                // 89 50 4E 47 is the start of the PNG file signature.
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(shot).Take(4));
            }
        });

        /// <summary>The control, by name or text, that shows each preview page is up.</summary>
        static readonly Dictionary<string, string> Previews = new Dictionary<string, string> {
            { "status", "lblTotalSpeed" }, { "advanced", "cbAutoRun" }, { "overclock", "AllCardMode" }, { "help", "正在刷新..." }, { "help-failed", "获取帮助信息失败,请" },
            { "cores", "ListViewCore" }, { "pools", "ListViewPool" }, { "chart", "Chart1" }, { "miner", "PanelMiner" }, { "log", "PanelLog" },
            { "coin-selector", "edtBill" }, { "core-selector", "edtCore" }, { "pool-selector", "edtPool" } };

        [Fact]
        public void RenderWritesEveryPageAndUiPageAuditsEachPageName() {
            using (var p = new Programs()) {
                // A --render run must exit with 0 and write the page images and layout.json into
                // the render folder.
                var render = p.Run(Programs.Client, "--data", p.Path_("rig"), "--render", p.Path_("render"));
                Assert.True(render.Code == 0, render.Output);
                foreach (var png in new[] { "status", "advanced", "advanced-bottom", "overclock", "help", "overclock-batch", "overclock-per-card" }) Assert.True(File.Exists(p.Path_("render/" + png + ".png")), png);
                // Every layout entry names a page, and the distinct pages in first-appearance
                // order must be exactly 0, 1, 2, 3.
                Assert.Equal(new object[] { 0, 1, 2, 3 }, J.List(J.Read(File.ReadAllText(p.Path_("render/layout.json")))).Select(c => J.Get(J.Map(c), "page")).Distinct());
                foreach (var page in Previews) {
                    string audit = p.Path_(page.Key + ".json");
                    // Each preview page runs as its own Client process. It is killed once its
                    // audit file appears, and WaitForExit makes sure it has ended before the next
                    // one starts.
                    using (var client = p.Start(Programs.Client, "--data", p.Path_("rig"), "--ui-page", page.Key, "--ui-audit", audit))
                        try { Programs.WaitFor(() => File.Exists(audit), "no audit of " + page.Key, 30); } finally { client.Kill(); client.WaitForExit(); }
                    // The audit must list a visible control whose name or text equals the Previews
                    // entry for that page.
                    Assert.Contains(J.List(J.Read(File.ReadAllText(audit))).Select(J.Map), c => J.B(c, "visible") && (J.S(c, "name") == page.Value || J.S(c, "text") == page.Value));
                }
                // No fatal.log may be left in the rig folder after all these runs.
                Assert.False(File.Exists(p.Path_("rig/fatal.log")));
            }
        }
    }
}
