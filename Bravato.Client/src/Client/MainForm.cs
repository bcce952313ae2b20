/*
 * Runs the main window of a GPU mining client and coordinates it with a settings store
 * (`Settings`), a core/pool catalog (`Catalog`) and a mining engine (`Engine`), all created in the
 * constructor. The window has a header with four page buttons and start/stop/back buttons, a
 * content area of form-definition views, and a footer. The views are status, advanced, overclock
 * and help at indexes 0 to 3, plus core and pool managers at 4 and 5, which are built on first
 * use. Engine callbacks and background `Task.Run` work post their results to the UI thread through
 * `OnUI`, and a one-second timer polls the engine, refreshes the status page and runs the
 * autostart countdown. User edits are written to settings by `SaveCurrent` and `SaveAdvanced`
 * before a page change, a start or a close. Closing sets a flag that makes `OnUI` drop later
 * posts, cancels `uiRequests`, and disposes the network, the local HTTP service and the engine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Bravato.Overclock;
using Bravato.Ui;

namespace Bravato.Client {
    /// <summary>
    /// Apart from the bodies of `Task.Run` blocks, members are meant to run on the UI thread;
    /// background work posts back through `OnUI`, and only `RecordLog` locks shared state (`logs`)
    /// itself.
    /// </summary>
    public sealed class MainForm : LightForm {
        private readonly Settings settings;
        private readonly Catalog catalog;
        private readonly Engine engine;
        /// <summary>
        /// When true, there is no network, no engine polling and no downloads, and system-changing
        /// actions show a preview notice instead of acting.
        /// </summary>
        private readonly bool offline;
        /// <summary>
        /// Set by a restart; the last `Shown` handler then sends a start command once and clears
        /// any autostart countdown.
        /// </summary>
        private readonly bool resumeAfterRestart;
        /// <summary>
        /// Suppresses the autostart countdown that `Initialize` would otherwise arm.
        /// </summary>
        private readonly bool preserveStopped;
        private HiveOcEditor ocEditor;
        private Network network;
        private LocalHttp http;
        private readonly Panel content = new Panel(), head = new Panel(), foot = new Panel();
        private readonly Button[] navigation = new Button[4];
        private readonly Button start = new LightButton(), stop = new LightButton(), back = new LightButton();
        private readonly Label sys = new Label(), news = new Label(), version = new Label();
        private readonly Dictionary<int, DfmView> pages = new Dictionary<int, DfmView>();
        private readonly GpuGrid gpuGrid = new GpuGrid();
        private readonly TextBox runtimeLog = new LightTextBox();
        private readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer();
        private readonly List<string> logs = new List<string>();
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly CancellationTokenSource uiRequests = new CancellationTokenSource();
        /// <summary>
        /// True while `LoadSettings` writes stored values into controls, so change handlers and
        /// both Save methods skip writing those values back.
        /// </summary>
        private bool binding;
        /// <summary>
        /// Set once `OnClosing` commits to closing; from then on `OnUI` drops every posted action
        /// and async handlers stop touching controls.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Skips the "mining still running" confirmation in `OnClosing`; set before programmatic
        /// closes for upgrade and restart, and temporarily by `RenderAll`.
        /// </summary>
        private bool allowClose;
        /// <summary>
        /// Index of the visible page: 0 to 3 are the navigation pages, and 4 and 5 are the core and
        /// pool managers, where only the back button shows.
        /// </summary>
        private int page;
        /// <summary>
        /// Sub-view of the status page: 1 GPU grid, 2 chart, 3 embedded miner window, 4 log.
        /// </summary>
        private int statusPage = 1;
        /// <summary>
        /// UTC moment at which autostart fires; `DateTime.MaxValue` means no countdown is pending.
        /// </summary>
        private DateTime autoAt = DateTime.MaxValue;
        /// <summary>
        /// The `sample_at` value of the last point added to the chart, so each engine sample is
        /// charted once.
        /// </summary>
        private string lastSample = "";
        private readonly object logGate = new object();
        /// <summary>
        /// Maps control names on the advanced page to settings keys; `LoadSettings` fills these
        /// controls and `SaveAdvanced` writes them back.
        /// </summary>
        private readonly Dictionary<string, string> advFields = new Dictionary<string, string> {
            { "edtRebootInterval", "RebootInterval2" }, { "edtRebootSpeed", "RebootSpeed" }, { "edtRxBoost", "rxboost" },
            { "edtStrap", "strap" }, { "edtServer", "DefaultSvrIp" }, { "edtQkUserName", "qk_user" }, { "cldWorkGPU", "devices" },
            { "edtAdvParams", "add_params" }, { "edtWaitTime", "wait" }
        };
        /// <summary>
        /// Maps checkbox names on the advanced page to boolean settings keys, handled the same way
        /// as `advFields`.
        /// </summary>
        private readonly Dictionary<string, string> advChecks = new Dictionary<string, string> {
            { "cbAutoDetectServer", "auto_detect_server" }, { "cbUseComputerName", "UseComputerName" }, { "cbWorkerIncludeSpecChar", "WorkerIncludeSpecChar" },
            { "cbAutoRun", "autorun" }, { "cbAutoStart", "autostart" }, { "chkStopNoReset", "stop_no_reset" }
        };
        /// <summary>
        /// Keeps `RefreshHiveCards` from starting a second read while one runs, and keeps the
        /// overclock editor busy in the `Changed` callback.
        /// </summary>
        private bool ocRefreshing;
        /// <summary>
        /// Request id of the last overclock result that caused a card reload, so each result
        /// reloads the cards once.
        /// </summary>
        private string lastOcResult = "";
        private bool helpRefreshing;
        private string newsUrl = "";
        /// <summary>
        /// True while `ManageCore` downloads a core; start, client update and the loading window
        /// are held back meanwhile.
        /// </summary>
        private bool coreTransfer;
        private OriginalForm progressWindow;
        private OriginalForm loadingWindow;
        /// <summary>
        /// Allocated page file size in MB, written by the background part of `RefreshSystemInfo`
        /// and read by the virtual memory prompts.
        /// </summary>
        private long pagefileMb;
        /// <summary>
        /// The single open popup selector; `ShowSelector` and `CloseSelector` keep at most one
        /// open.
        /// </summary>
        private OriginalSelector selector;
        /// <summary>
        /// Refresh actions that `BuildManager` registers for the manager pages, keyed by page index
        /// 4 or 5.
        /// </summary>
        private readonly Dictionary<int, Action> managerRefresh = new Dictionary<int,Action>();
        /// <summary>
        /// Guards `RefreshWorkingGpus` so one GPU probe runs at a time.
        /// </summary>
        private bool workingGpuRefresh;
        /// <summary>
        /// The core name and time of the last GPU probe; a probe for the same core within 15
        /// seconds is skipped.
        /// </summary>
        private string workingGpuCore = "";
        private DateTime workingGpuAt = DateTime.MinValue;
        private MiningGpuList workingGpus = new MiningGpuList();

        /// <summary>
        /// Wiring order matters: catalog and engine come first, their callbacks are attached next,
        /// then the pages are built, settings loaded and page 0 selected. The three `Shown`
        /// handlers run in the order they are registered: layout, `Initialize`, then the restart
        /// resume.
        /// </summary>
        public MainForm(Settings s, bool off, bool resume = false, bool stopped = false) {
            settings = s;
            preserveStopped = stopped;
            offline = off;
            resumeAfterRestart = resume;
            catalog = new Catalog(s);
            engine = new Engine(s, catalog, off);
            // Catalog messages are logged as kind 1; like every log call they may arrive from any
            // thread.
            catalog.Log = text => Log(text, 1);
            // Download progress arrives off the UI thread and is shown in the progress window
            // through `OnUI`.
            catalog.Progress = (message, percent) => OnUI(() => ShowDownloadProgress(message, percent));
            engine.Log = Log;
            // On each engine change, stored values are reloaded into the controls and the status
            // refreshed. When the overclock editor exists, it also mirrors the busy state and the
            // message of `hive_oc_result`. The cards are reloaded only once per new `request_id`,
            // only after the engine is idle, and only while the overclock page is shown.
            engine.Changed = () => OnUI(() => {
                LoadSettings();
                RefreshStatus();
                if (ocEditor != null) {
                    ocEditor.Busy(engine.Busy || ocRefreshing);
                    Dictionary<string,object> commandResult=J.Map(J.Get(settings.Snapshot(),"hive_oc_result"));
                    if (commandResult.Count > 0) {
                        ocEditor.Status(J.S(commandResult,"message",""));
                        string request=J.S(commandResult,"request_id","");
                        if (!engine.Busy && request != lastOcResult) {
                            lastOcResult=request;
                            if (page == 2) RefreshHiveCards();
                        }
                    }
                }
            });
            // An upgrade saves the current settings first; a failed save throws, which records the
            // update as failed and logs the message. On success, `ClientUpdate` is launched with
            // the current running flag, and `allowClose` lets `Close` skip the running-mining
            // confirmation.
            engine.UpgradeApplication = (stage) => OnUI(() => {
                try {
                    if (!SaveCurrent()) throw new IOException("当前设置未能保存，已取消升级");
                    ClientUpdate.Launch(stage, settings.Root, J.B(engine.Runtime(), "running", false), false, 3600);
                    allowClose = true;
                    Close();
                } catch(Exception ex) {
                    ClientUpdate.State(settings, "failed", ex.Message, J.S(settings.Snapshot(), "update_version", ""));
                    Log("升级失败：" + ex.Message, 3);
                }
            });
            // Like an upgrade, but when saving fails it just returns, because `SaveCurrent` has
            // already shown the error.
            engine.RestartApplication = () => OnUI(() => {
                if (!SaveCurrent()) return;
                ClientRestart.Schedule(settings.Root, J.B(engine.Runtime(), "running", false), false, 3600, offline);
                allowClose = true;
                Close();
            });
            // A mining command from outside cancels any pending autostart and locks the worker
            // name field; while locked, `SaveCurrent` stops validating and saving the worker name.
            engine.MiningCommandReceived = () => OnUI(() => {
                autoAt = DateTime.MaxValue;
                start.Text = "开始挖矿";
                pages[0].Get<Control>("edtWorker").Enabled = false;
            });

            OriginalChrome = true;
            Text="轻松矿工 - 为用户创造价值";
            Font = OriginalTypography.Form("frmBravatoClientMain");
            BackColor = Color.White;
            AutoScaleMode=AutoScaleMode.None;
            FormBorderStyle=FormBorderStyle.Sizable;
            MaximizeBox=true;
            ClientSize = new Size(744,494);
            // `Size` now includes the border added around the 744x494 client area, so the window
            // cannot shrink below its initial size.
            MinimumSize=Size;
            StartPosition=FormStartPosition.CenterScreen;
            string iconPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"dalnezo.ico");
            // Falls back to the system application icon when the icon file is not next to the
            // executable.
            Icon=File.Exists(iconPath)?new Icon(iconPath):SystemIcons.Application;
            BuildMain();
            BuildStatus();
            BuildAdvanced();
            BuildOverclock();
            BuildHelp();
            LoadSettings();
            SelectPage(0);
            SetStatusPage(1);
            Shown+=(a,b)=>LayoutMain();
            tray.Icon=Icon;
            tray.Text=Text;
            tray.Visible=true;
            tray.DoubleClick+=(a,b)=>{Show();WindowState=FormWindowState.Normal;Activate();};
            // Minimizing hides the window so only the tray icon remains; the tray double-click
            // handler above shows and restores it.
            Resize+=(a,b)=>{if(WindowState==FormWindowState.Minimized)Hide();else LayoutMain();};
            FormClosing+=OnClosing;
            // `Initialize` runs on `Shown` rather than here so the window handle exists and `OnUI`
            // can `BeginInvoke` the results of background work.
            Shown+=(a,b)=>Initialize();
            tick.Interval=1000;
            tick.Tick+=(a,b)=>OnTick();
            tick.Start();
            // Registered after `Initialize`, so on a resumed restart it cancels any countdown
            // `Initialize` just armed. It sends a bare start command instead of the stored task
            // that `StartMining` would send.
            Shown+=(a,b)=>{if(resumeAfterRestart&&!offline){autoAt=DateTime.MaxValue;Log("客户端重启完成，正在恢复原挖矿任务",1);engine.Submit(new Dictionary<string,object>{{"cmd","start"}});}};
        }

        /// <summary>
        /// Lays everything out for a fixed 744-pixel width; `LayoutMain` later stretches the panels
        /// and moves the buttons to the real client size.
        /// </summary>
        private void BuildMain() {
            head.SetBounds(0,0,744,75);
            head.BackColor=Color.White;
            Controls.Add(head);
            string[] names={"挖矿状态","高级设置","超频设置","帮助"};
            // `index` is copied inside the loop so each click handler selects its own page rather
            // than the final loop value.
            for(int i=0;i<4;i++) {
                int index=i;
                var b=new LightButton {Text=names[i],Bounds=new Rectangle(i*100,0,100,75),Font=OriginalTypography.Form("frmBravatoClientMain",
                    new[]{"PanelStatus","PanelAdv","PanelBestBill","PanelHelp"}[i]),BackColor=Color.White,UseVisualStyleBackColor=false,
                    FlatStyle=FlatStyle.Flat};
                b.FlatAppearance.BorderColor=Color.Silver;
                b.Click+=(a,e)=>SelectPage(index);
                navigation[i]=b;
                head.Controls.Add(b);
            }
            // `start`, `stop` and `back` start in different slots, but `LayoutMain` moves all
            // three to the rightmost 100 pixels, so `UpdateActionButtons` decides by visibility
            // which one shows.
            start.Text="开始挖矿";
            start.Bounds=new Rectangle(644,0,100,75);
            start.ForeColor=Color.Black;
            start.Font=OriginalTypography.Form("frmBravatoClientMain","btnStart");
            start.BackColor=Color.White;
            start.FlatStyle=FlatStyle.Flat;
            start.FlatAppearance.BorderColor=Color.Silver;
            start.Click+=(a,b)=>StartMining();
            head.Controls.Add(start);
            stop.Text="停止挖矿";
            stop.Bounds=new Rectangle(544,0,100,75);
            stop.ForeColor=LightStyle.GrayText;
            stop.Font=start.Font;
            stop.BackColor=Color.White;
            stop.FlatStyle=FlatStyle.Flat;
            stop.FlatAppearance.BorderColor=Color.Silver;
            stop.Click+=(a,b)=>StopMining();
            head.Controls.Add(stop);
            back.Text="返回";
            back.Font=start.Font;
            back.Bounds=new Rectangle(444,0,100,75);
            back.FlatStyle=FlatStyle.Flat;
            back.FlatAppearance.BorderColor=Color.Silver;
            back.Click+=(a,b)=>SelectPage(0);
            head.Controls.Add(back);
            back.Visible=false;

            content.SetBounds(0,75,744,389);
            Controls.Add(content);
            foot.SetBounds(0,464,744,28);
            foot.BackColor=Color.White;
            Controls.Add(foot);
            // Placeholder text; `RefreshSystemInfo` replaces it with OS, page file, driver and GPU
            // details.
            sys.Text="Win "+(Environment.Is64BitOperatingSystem ? "64" : "32");
            sys.Bounds=new Rectangle(8,8,63,17);
            sys.ForeColor=SystemColors.GrayText;
            sys.Cursor=Cursors.Default;
            foot.Controls.Add(sys);
            news.Bounds=new Rectangle(79,8,566,17);
            news.AutoEllipsis=true;
            news.Text="最新消息获取中，请检查网络";
            news.ForeColor=SystemColors.GrayText;
            news.Cursor=Cursors.Hand;
            // The news line opens a page only after the news feed supplied a URL.
            news.Click+=(a,b)=>{ if(newsUrl!="") OpenWeb(newsUrl);};
            foot.Controls.Add(news);
            version.Text="v5.0.34 检查更新";
            version.ForeColor=SystemColors.GrayText;
            version.Bounds=new Rectangle(656,8,80,17);
            version.Cursor=Cursors.Hand;
            version.Click+=(a,b)=>CheckClientUpdate();
            foot.Controls.Add(version);
            // Three 1-pixel separator panels; `LayoutFooter` finds them by type and repositions
            // them only when exactly three `Panel` children exist.
            foreach(Rectangle r in new[]{new Rectangle(0,0,744,1),new Rectangle(72,5,1,22),new Rectangle(651,5,1,22)})
                foot.Controls.Add(new Panel {Bounds=r,BackColor=Color.Gainsboro});
            // The caption menu comes from the form definition, with every item enabled, and each
            // click is dispatched by name to `MenuAction`.
            var menu=LightResourceMenu.Create(DfmView.Definition("frmBravatoClientMain"),"pmMenu",MenuAction,n=>true);
            CaptionMenu=menu;
        }

        /// <summary>
        /// Registers the view under its page index and docks it to fill the content area;
        /// `SelectPage` later shows only the selected view.
        /// </summary>
        private DfmView CreatePage(int i,string name) {
            var v=new DfmView(name) {Dock=DockStyle.Fill};
            pages[i]=v;
            content.Controls.Add(v);
            return v;
        }
        /// <summary>
        /// Replaces the defined grid with `GpuGrid` in the same parent. The chart, log and miner
        /// panels are docked to fill the same space and hidden; `SetStatusPage` shows one at a
        /// time.
        /// </summary>
        private void BuildStatus() {
            var v=CreatePage(0,"frmStatus");
            var grid=v.Get<Control>("StrGrid");
            grid.Hide();
            gpuGrid.Dock=DockStyle.Fill;
            grid.Parent.Controls.Add(gpuGrid);
            v.Get<Control>("lblLine4").BackColor=Color.FromArgb(240,240,240);
            var viewLink=v.Get<Button>("btnGoPool");
            viewLink.Text="";
            viewLink.Image=LightStyle.Glyph("frmStatus.btnGoPool",1);
            viewLink.FlatStyle=FlatStyle.Flat;
            viewLink.FlatAppearance.BorderSize=0;
            v.Get<Control>("Panel2");
            foreach(string n in new[]{"Chart1","PanelLog","PanelMiner"}) {
                Control c=v.Get<Control>(n);
                c.Dock=DockStyle.Fill;
                c.Hide();
            }
            runtimeLog.Multiline=true;
            runtimeLog.ReadOnly=true;
            runtimeLog.WordWrap=true;
            runtimeLog.ScrollBars=ScrollBars.Vertical;
            runtimeLog.BorderStyle=BorderStyle.None;
            runtimeLog.BackColor=Color.Black;
            runtimeLog.ForeColor=Color.White;
            runtimeLog.Font=OriginalTypography.Form("frmStatus","mmoLog");
            runtimeLog.Dock=DockStyle.Fill;
            // The defined log panel is emptied so the black read-only text box is its only child.
            v.Get<Control>("PanelLog").Controls.Clear();
            v.Get<Control>("PanelLog").Controls.Add(runtimeLog);
            // Click names from the status view: coin, core and pool fields open selectors, the
            // hash link opens the revenue page, and the four page markers switch the sub-view.
            v.Clicked=name=>{
                switch(name) {
                case "edtBill": SelectCoin(); break;
                case "edtCore": SelectCore(); break;
                case "edtPool": SelectPool(); break;
                case "lblViewHash":
                case "btnGoPool": OpenRevenue(); break;
                case "lblPage1": SetStatusPage(1); break;
                case "lblPage2": SetStatusPage(2); break;
                case "lblPage3": SetStatusPage(3); break;
                case "lblPage4": SetStatusPage(4); break;
                }
            };
            // Leaving the worker or wallet field saves them; if saving fails, a notice is shown
            // and nothing else happens.
            v.Get<Control>("edtWorker").Leave+=(a,b)=>SaveCurrent();
            v.Get<Control>("edtWallet").Leave+=(a,b)=>SaveCurrent();
            // Statistic labels start empty; `RefreshStatus` fills them. `lblTotalPassTime` gets
            // 145 pixels and the others 99.
            foreach(string n in new[]{"lblTotalSpeed","lblRejectRate","lblPoolDelay","lblCoreRebootTimes","lblTotalPower","lblWorkTime2","lblTotalPassTime"}) {
                v.TextOf(n,"");
                var l=v.Get<Label>(n);
                l.Width=n=="lblTotalPassTime"?145:99;
            }
            var panelMiner=v.Get<Panel>("PanelMiner");
            // A hidden "no window" label placed on top inside the miner panel.
            var emptyMiner=new Label {Text="没有发现原版窗口(No Window)",Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,ForeColor=Color.Gray};
            panelMiner.Controls.Add(emptyMiner);
            emptyMiner.Visible=false;
            emptyMiner.BringToFront();
        }
        /// <summary>
        /// Text fields save on `Leave`, and checkboxes and the fan combo save on change, except
        /// while `binding` is set so that `LoadSettings` does not trigger saves.
        /// </summary>
        private void BuildAdvanced() {
            var v=CreatePage(1,"frmAdvSet");
            foreach(var p in advFields) {
                v.TextOf(p.Key,"");
                v.Get<Control>(p.Key).Leave+=(a,b)=>SaveAdvanced();
            }
            foreach(var p in advChecks) v.Get<CheckBox>(p.Key).CheckedChanged+=(a,b)=>{if(!binding)SaveAdvanced();};
            var fan=v.Get<ComboBox>("cbFanSpeed");
            fan.Items.Add("驱动或小飞机控制");
            // Index 0 leaves the fan to the driver; then come 10% to 100% in steps of 5, 19
            // entries in all. `SaveAdvanced` parses the percent text back to a number.
            for(int i=10;i<=100;i+=5) fan.Items.Add(i+"%");
            fan.SelectedIndex=0;
            fan.SelectedIndexChanged+=(a,b)=>{if(!binding)SaveAdvanced();};
            v.Clicked=name=>{
                // Help labels open tutorial topics through `OpenTutorial`.
                if(name.StartsWith("lblHelp") || name=="lbHelplRxboost" || name=="Label8") OpenTutorial(name);
            };
            // The GPU list is configured before its `SelectionCommitted` handler is attached; a
            // committed selection is saved at once.
            ConfigureWorkingGpus();
            v.Get<OriginalCheckListEdit>("cldWorkGPU").SelectionCommitted+=(a,b)=>SaveAdvanced();
            ConfigurePortalLogin(v);
            ConfigureVirtualMemoryMenu();
            v.TextOf("lblVMemSize","—");
            v.Get<Label>("lblFreeSize").Width=260;
            try {
                // Free space of the settings drive, in units of 1073741824 bytes (2^30); for
                // example 53687091200 bytes shows as 50.0 GB. `RefreshSystemInfo` replaces the
                // text later.
                var drive=new DriveInfo(Path.GetPathRoot(settings.Root));
                v.TextOf("lblFreeSize","磁盘剩余 "+(drive.AvailableFreeSpace/1073741824.0).ToString("0.0")+" GB");
            } catch {
                v.TextOf("lblFreeSize","");
            }
        }
        /// <summary>
        /// The defined controls of the overclock page are discarded and replaced by a
        /// `HiveOcEditor` that fills the page; it runs in preview mode when offline.
        /// </summary>
        private void BuildOverclock() {
            var v=CreatePage(2,"frmOverClockSet");
            v.Controls.Clear();
            ocEditor=new HiveOcEditor {Dock=DockStyle.Fill,Preview=offline};
            v.Controls.Add(ocEditor);
            ocEditor.Reload=() => RefreshHiveCards();
            // The reset command carries a new 32-hex-digit request id; the `Changed` callback
            // compares `hive_oc_result`'s `request_id` with `lastOcResult` to reload the cards
            // once per result.
            ocEditor.ResetOverclock=() => {
                if (offline) return;
                ocEditor.Busy(true);
                ocEditor.Status("正在取消超频并恢复默认参数…");
                engine.Submit(new Dictionary<string,object>{{"cmd","reset_overclock"},{"request_id",Guid.NewGuid().ToString("N")}});
            };
            // The editor hands over a dictionary of commands; `Single` throws unless it holds
            // exactly one entry, and only that value is submitted.
            ocEditor.Submit=commands => {
                if (offline) return;
                ocEditor.Busy(true);
                engine.Submit(commands.Values.Single());
            };
        }

        /// <summary>
        /// Offline, demo cards are shown at once. Online, one read runs at a time: the engine's
        /// overclock info is read in the background, cards are built from its `gpu` list, and a
        /// saved `hive_oc` profile is applied. The `finally` post comes after the success or error
        /// post, so the busy state is cleared last and returns to the engine's own busy state.
        /// </summary>
        private void RefreshHiveCards() {
            if (offline) { ocEditor.SetCards(OcVisual.DemoCards()); return; }
            if (ocRefreshing) return;
            ocRefreshing=true;
            ocEditor.Busy(true);
            Task.Run(() => {
                try {
                    Dictionary<string,object> info=engine.ReadOverclock(true);
                    OnUI(() => {
                        // Each card takes its index, PCI id and name from the GPU entry and the
                        // worker name from settings, and keeps the whole entry as `Info`.
                        ocEditor.SetCards(J.List(J.Get(info,"gpu")).Select(J.Map).Select(d => new OcCard {
                            Index=J.I(d,"i",0),Pci=J.S(d,"pci",""),Name=J.S(d,"name",""),WorkerName=J.S(settings.Snapshot(),"worker",""),
                            Info=d
                        }));
                        Dictionary<string,object> visual=J.Map(J.Get(settings.Snapshot(),"hive_oc"));
                        // The saved visual profile is loaded only when it is not empty, so a
                        // device without one keeps the editor defaults.
                        if (visual.Count>0) ocEditor.LoadProfile(visual);
                    });
                } catch (Exception ex) {
                    OnUI(() => ocEditor.Status(ex.Message));
                } finally {
                    OnUI(() => {
                        ocRefreshing=false;
                        ocEditor.Busy(engine.Busy);
                    });
                }
            });
        }

        /// <summary>
        /// The help page gets a 100-pixel button column and silver borders on both areas. It first
        /// shows the "refreshing" state, then a cached `help.json` if it has at least two rows; row
        /// 0 holds the categories and the rest are articles. Parse failures leave the refreshing
        /// text until `RefreshHelp` completes.
        /// </summary>
        private void BuildHelp() {
            var v=CreatePage(3,"frmHelp");
            v.Properties["ButtonGroup1"]["Width"]=100;
            v.PerformLayout();
            foreach(string name in new[]{"ButtonGroup1","ScrollBox1"}) {
                v.Get<Control>(name).Paint+=(s,e)=>{
                    Control c=(Control)s;
                    // The rectangle is drawn one pixel in from each edge so it stays inside the
                    // control; `Math.Max` avoids a negative size on a collapsed control.
                    using(Pen p=new Pen(Color.Silver)) e.Graphics.DrawRectangle(p,0,0,Math.Max(0,c.Width-1),Math.Max(0,c.Height-1));
                };
            }
            ShowHelpStatus(false);
            string cache=Path.Combine(settings.Root,"help.json");
            if(File.Exists(cache)) try {
                var rows=J.List(J.Read(File.ReadAllText(cache,Encoding.UTF8))).Select(J.Map).ToArray();
                if(rows.Length>1) ShowHelpRows(rows);
            } catch {}
        }
        /// <summary>
        /// Shows either the "refreshing" text or, on failure, a gray message followed by a retry
        /// link placed after the measured text width.
        /// </summary>
        private void ShowHelpStatus(bool failed) {
            var v=pages[3];
            var buttons=v.Get<FlowLayoutPanel>("ButtonGroup1");
            var area=v.Get<Panel>("ScrollBox1");
            buttons.Controls.Clear();
            area.Controls.Clear();
            area.Padding=Padding.Empty;
            string text=failed?"获取帮助信息失败,请":"正在刷新...";
            int width=TextRenderer.MeasureText(text,Font,Size.Empty,TextFormatFlags.NoPadding).Width;
            area.Controls.Add(new VclLabel {Text=text,Font=Font,ForeColor=failed?Color.Gray:Color.Black,Bounds=new Rectangle(20,20,width,20)});
            if(failed) {
                var retry=new LinkLabel {Text="重试",AutoSize=true,Font=Font,LinkColor=Color.Blue,LinkBehavior=LinkBehavior.NeverUnderline,Location=new Point(20+width,23)};
                // Retry does nothing offline, since `RefreshHelp` would need the network.
                retry.LinkClicked+=(s,e)=>{if(!offline)RefreshHelp();};
                area.Controls.Add(retry);
            }
        }
        /// <summary>
        /// System info and the GPU list load every time. Online, it also starts the group-control
        /// network, migrates legacy cores, loads news and refreshes help, all in the background.
        /// </summary>
        private void Initialize() {
            RefreshSystemInfo();
            RefreshWorkingGpus();
            if(!offline) {
                StartNetwork();
                Task.Run(()=>{
                    // The migration is cancelled through `uiRequests` when the window closes, so
                    // that cancellation is expected and ignored.
                    try { catalog.MigrateLegacyCores(uiRequests.Token); }
                    catch(OperationCanceledException) {}
                    catch(Exception e) { Log("旧核心迁移未完成："+e.Message,3); }
                });
                Task.Run(()=>{
                    try {
                        byte[] source=ClientDownloads.Feed(settings,"news","news2.php",1048576,CancellationToken.None);
                        // Uses the first news item with a non-empty `msg`; the click URL falls
                        // back from `url` to `link`.
                        var item=J.List(J.Read(Encoding.UTF8.GetString(source))).Select(J.Map).FirstOrDefault(x=>J.S(x,"msg","")!="");
                        if(item!=null) OnUI(()=>{news.Text=J.S(item,"msg","");newsUrl=J.S(item,"url",J.S(item,"link",""));});
                    } catch {}
                });
                RefreshHelp();
            }
            Dictionary<string,object> snapshot=settings.Snapshot();
            // Autostart arms only when online, not restarted as stopped, `autostart` is on and a
            // core is chosen. With the default `wait` of 15, `autoAt` is set to now plus 15
            // seconds and `OnTick` counts down.
            if(!offline && !preserveStopped && J.B(snapshot,"autostart",false) && J.S(settings.Task(),"corename","")!="")
                autoAt=DateTime.UtcNow.AddSeconds(J.I(snapshot,"wait",15));
            Log("客户端已就绪，版本 5.0.34", 1);
            RefreshStatus();
        }
        /// <summary>
        /// Only one refresh runs at a time. The help feed is downloaded, checked for at least two
        /// rows, written atomically to `help.json` and shown. On any failure the cache is tried,
        /// and the failed state shows only if that also fails. The flag is cleared on the UI thread
        /// in every case.
        /// </summary>
        private void RefreshHelp() {
            if(helpRefreshing)return;
            helpRefreshing=true;
            ShowHelpStatus(false);
            Task.Run(()=>{
                try {
                    byte[] source=ClientDownloads.Feed(settings,"help","help2.php",4194304,CancellationToken.None);
                    var rows=J.List(J.Read(Encoding.UTF8.GetString(source))).Select(J.Map).ToArray();
                    if(rows.Length<2)throw new InvalidDataException("帮助数据为空");
                    J.Atomic(Path.Combine(settings.Root,"help.json"),J.Write(rows),true);
                    OnUI(()=>ShowHelpRows(rows));
                } catch {
                    bool restored=false;
                    string cache=Path.Combine(settings.Root,"help.json");
                    if(File.Exists(cache)) try {
                        var rows=J.List(J.Read(File.ReadAllText(cache,Encoding.UTF8))).Select(J.Map).ToArray();
                        if(rows.Length>1) { OnUI(()=>ShowHelpRows(rows)); restored=true; }
                    } catch {}
                    if(!restored) OnUI(()=>ShowHelpStatus(true));
                } finally { OnUI(()=>helpRefreshing=false); }
            });
        }
        /// <summary>
        /// Row 0's `groups` value is a `;`-separated category list, for example "A;B", which yields
        /// two buttons with A shown first. Rows 1 and up are articles filtered by their `group`.
        /// </summary>
        private void ShowHelpRows(Dictionary<string,object>[] rows) {
            var v=pages[3];
            var groups=v.Get<FlowLayoutPanel>("ButtonGroup1");
            var area=v.Get<Panel>("ScrollBox1");
            groups.Controls.Clear();
            area.Controls.Clear();
            area.Padding=new Padding(10);
            string[] categories=J.S(rows[0],"groups","").Split(';');
            // Each category click rebuilds the article area from scratch.
            Action<string> show=category => {
                area.Controls.Clear();
                var scroll=new FlowLayoutPanel {Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};
                area.Controls.Add(scroll);
                foreach(var article in rows.Skip(1).Where(x=>J.S(x,"group","")==category)) {
                    // Links are at least 200 pixels wide, or the area width minus 40.
                    var link=new LinkLabel {Text=J.S(article,"title",""),Width=Math.Max(200,area.Width-40),Height=25,Margin=new Padding(0,5,0,0)};
                    link.LinkClicked+=(s,e)=>{
                        // An article with a `url` opens it resolved against `cloud_url`; one
                        // without a url shows its `content` in a notice.
                        if(J.S(article,"url","")!="")OpenWeb(new Uri(new Uri(J.S(settings.Snapshot(),"cloud_url","")),J.S(article,"url","")).ToString());
                        else Notice(J.S(article,"content",""));
                    };
                    scroll.Controls.Add(link);
                    // The content text, when present, sits below the title as a label that wraps
                    // at the link width.
                    if(J.S(article,"content","")!="")scroll.Controls.Add(new Label {Text=J.S(article,"content",""),Width=Math.Max(200,area.Width-40),AutoSize=true,
                        MaximumSize=new Size(Math.Max(200,area.Width-40),0),Margin=new Padding(0,0,0,8)});
                }
            };
            foreach(string category in categories) {
                string value=category;
                var button=new LightButton {Text=value,Width=90,Height=34,Margin=Padding.Empty,FlatStyle=FlatStyle.Flat};
                button.FlatAppearance.BorderColor=Color.Silver;
                button.Click+=(s,e)=>show(value);
                groups.Controls.Add(button);
            }
            if(categories.Length>0)show(categories[0]);
        }

        /// <summary>
        /// Recreates both services from current settings, disposing any previous instances. Each
        /// has its own try so one failing still lets the other start. Failures are logged locally
        /// with transmit off.
        /// </summary>
        private void StartNetwork() {
            try {
                if(network!=null)network.Dispose();
                network=new Network(settings,engine);
                network.Log=(text,kind)=>RecordLog(text,kind,false);
                network.Changed=()=>{};
                network.Start();
            } catch(Exception e) { RecordLog("群控连接未启动："+e.Message,3,false); }
            try {
                if(http!=null)http.Dispose();
                http=new LocalHttp(settings,engine);
                http.Start();
            } catch(Exception e) { RecordLog("文件服务未启动："+e.Message,3,false); }
        }
        /// <summary>
        /// Once closing or disposed, actions are dropped. From another thread, the action is posted
        /// with `BeginInvoke` only if the handle exists, otherwise dropped. On the UI thread it
        /// runs immediately and synchronously.
        /// </summary>
        private void OnUI(Action action) {
            if(IsDisposed||closing)return;
            if(InvokeRequired) { if(IsHandleCreated)BeginInvoke(action); return; }
            action();
        }
        /// <summary>
        /// Public entry that also forwards the message to the network; see `RecordLog`.
        /// </summary>
        public void Log(string text,int kind) { RecordLog(text,kind,true); }
        /// <summary>
        /// Callable from any thread: the in-memory list and the file append are done under
        /// `logGate`, and the text box is then rebuilt on the UI thread from the whole list.
        /// </summary>
        private void RecordLog(string text,int kind,bool transmit) {
            string line=DateTime.Now.ToString("HH:mm:ss")+"  "+text;
            lock(logGate) {
                logs.Add(line);
                // Keeps the newest 1000 lines; with 1003 lines, the oldest 3 are removed.
                if(logs.Count>1000) logs.RemoveRange(0,logs.Count-1000);
                string directory=Path.Combine(settings.Root,"log");
                Directory.CreateDirectory(directory);
                string file=Path.Combine(directory,"client.log");
                // Rotates once the file exceeds 5 MB (5242880 bytes): the old `.1` copy is deleted
                // and the current file renamed, so one backup is kept.
                if(File.Exists(file) && new FileInfo(file).Length>5*1024*1024) {
                    if(File.Exists(file+".1")) File.Delete(file+".1");
                    File.Move(file,file+".1");
                }
                // Written as UTF-8 without a byte order mark.
                File.AppendAllText(file,line+Environment.NewLine,new UTF8Encoding(false));
            }
            // The whole text is replaced and the caret moved to the end so the box scrolls to the
            // newest line.
            OnUI(()=>{
                string text2;
                lock(logGate) text2=string.Join(Environment.NewLine,logs);
                runtimeLog.Text=text2;
                runtimeLog.SelectionStart=runtimeLog.TextLength;
                runtimeLog.ScrollToCaret();
            });
            // Only transmitted when requested, when a network exists and when `kind` is not 0.
            if(transmit && network!=null && kind!=0) network.SendLog(text,kind);
        }
        /// <summary>
        /// Runs every second: restarts the network if its settings changed, polls the engine when
        /// online, refreshes the status and drives autostart.
        /// </summary>
        private void OnTick() {
            if(!offline && network!=null && network.SettingsChanged()) StartNetwork();
            if(!offline)engine.Poll();
            RefreshStatus();
            // The countdown is cleared before `StartMining` so autostart fires only once, even if
            // saving then fails.
            if(DateTime.UtcNow>=autoAt) {
                autoAt=DateTime.MaxValue;
                StartMining();
            } else if(autoAt!=DateTime.MaxValue) {
                // With `autoAt` 12.7 seconds away, the cast truncates to 12 and the button reads
                // "开始挖矿 (12)"; `Math.Max` keeps it from going negative.
                start.Text="开始挖矿 ("+Math.Max(0,(int)(autoAt-DateTime.UtcNow).TotalSeconds)+")";
            }
        }
        /// <summary>
        /// Reads the engine's runtime snapshot each call and updates buttons, field locks,
        /// statistics, grid and chart. `fresh` requires running, ready, a speed value and a
        /// `sample_at` under 15 seconds old; otherwise speed-based values show "-" and the grid is
        /// emptied.
        /// </summary>
        private void RefreshStatus() {
            var runtime=engine.Runtime();
            bool running=J.B(runtime,"running",false);
            UpdateActionButtons(running);
            // Overrides the `Enabled` state set by `UpdateActionButtons` with a stricter rule that
            // also requires mining to be stopped.
            start.Enabled=!running&&!engine.Busy&&!coreTransfer;
            stop.Enabled=running||engine.Busy;
            stop.ForeColor=stop.Enabled?Color.Black:LightStyle.GrayText;
            var p=pages[0];
            // Power and work-time labels show only on sub-view 1 while running.
            foreach(string n in new[]{"lblTotalPower1","lblTotalPower","lblWorkTime1","lblWorkTime2"}) p.Get<Control>(n).Visible=running&&statusPage==1;
            p.Get<Control>("lblBottomTips").Visible=running;
            bool fresh=running&&J.B(runtime,"ready",false)&&J.Get(runtime,"speed")!=null
                && DateTime.TryParse(J.S(runtime,"sample_at",""),out DateTime sampled)
                && (DateTime.Now-sampled).TotalSeconds<15;
            // Worker, coin, wallet, pool and core fields are locked while mining runs or the
            // engine is busy.
            foreach(string n in new[]{"edtWorker","edtBill","edtWallet","edtPool","edtCore"}) p.Get<Control>(n).Enabled=!running&&!engine.Busy;
            var launch=engine.Launch();
            string unit=J.S(launch,"unit","H/s");
            var cards=J.List(J.Get(runtime,"gpu")).Select(J.Map).ToList();
            gpuGrid.Rows=fresh?cards:new List<Dictionary<string,object>>();
            gpuGrid.Unit=unit;
            gpuGrid.Invalidate();
            // Speed uses two decimals plus the launch unit, which defaults to "H/s".
            p.TextOf("lblTotalSpeed",fresh?J.D(runtime,"speed",0).ToString("0.00")+" "+unit:"-");
            p.TextOf("lblPoolDelay",running?(engine.PoolDelay ?? "-"):"-");
            p.TextOf("edtPool",CorePoolStatus.Display(runtime,settings.Task()));
            double shares=J.D(runtime,"shares",0),rejected=J.D(runtime,"rejected",0);
            // Reject rate is rejected / (shares + rejected) × 100; for 98 shares and 2 rejected
            // this gives "2.00%". With no shares at all it shows "0.00%" rather than dividing by
            // zero.
            p.TextOf("lblRejectRate",fresh?(shares+rejected>0?(rejected*100/(shares+rejected)).ToString("0.00")+"%":"0.00%"):"-");
            p.TextOf("lblCoreRebootTimes",engine.Restarts.ToString());
            // Total power shows only if every card reports `p`; cards at 120 and 135 give "255 W".
            p.TextOf("lblTotalPower",running&&cards.Count>0&&cards.All(x=>J.Get(x,"p")!=null)?cards.Sum(x=>J.D(x,"p",0)).ToString("0")+" W":"");
            // Uptime is local now minus `started_at`, formatted as days.hours:minutes:seconds; 1
            // day 2 h 3 min 4 s shows "01.02:03:04".
            p.TextOf("lblWorkTime2",running&&DateTime.TryParse(J.S(runtime,"started_at",""),out DateTime started)?(DateTime.Now-started).ToString(@"dd\.hh\:mm\:ss"):"");
            p.TextOf("lblTotalPassTime",fresh?"算力刷新："+DateTime.Parse(J.S(runtime,"sample_at","")).ToLocalTime().ToString("HH:mm:ss"):"");
            // A chart point is added only when `sample_at` differs from the last charted one, so
            // the one-second ticks do not duplicate samples.
            if(fresh&&lastSample!=J.S(runtime,"sample_at","")) {
                lastSample=J.S(runtime,"sample_at","");
                p.Get<RateChart>("Chart1").Add(DateTime.Parse(lastSample).ToLocalTime(),J.D(runtime,"speed",0),cards);
            }
            // While the miner sub-view is shown, the console window is re-attached on every
            // refresh.
            if(statusPage==3) EmbedMiner();
            // The loading window shows while the engine is busy, or while mining runs but is not
            // ready, except during a core download.
            UpdateLoading(!coreTransfer&&(engine.Busy||(running&&!J.B(runtime,"ready",false))));
        }
        /// <summary>
        /// `binding` is set so change handlers do not save the values being loaded; `finally`
        /// clears it even if a control lookup throws.
        /// </summary>
        private void LoadSettings() {
            binding=true;
            try {
                var s=settings.Snapshot();
                var task=settings.Task();
                var p=pages[0];
                p.TextOf("edtWorker",J.S(s,"worker",""));
                p.TextOf("edtBill",J.S(task,"bill",""));
                p.TextOf("edtWallet",J.S(task,"wallet",""));
                p.TextOf("edtCore",J.S(task,"corename",""));
                p.TextOf("edtPool",J.S(task,"pool_name",""));
                p.Get<PickerEdit>("edtWallet").Mask=J.I(s,"WalletPasswordChar",0)!=0;
                // The GPU field is skipped while its dropdown is open, so the frequent reloads
                // from `Changed` and page switches do not overwrite a selection in progress.
                foreach(var f in advFields)
                    if(f.Value!="devices"||!pages[1].Get<OriginalCheckListEdit>("cldWorkGPU").DropDownVisible)
                        pages[1].TextOf(f.Key,J.S(s,f.Value,f.Value=="wait"?"15":f.Value=="DefaultSvrIp"||f.Value=="qk_user"||f.Value=="devices"||f.Value=="add_params"?"":"0"));
                foreach(var c in advChecks) pages[1].Get<CheckBox>(c.Key).Checked=J.B(s,c.Value,false);
                var fan=pages[1].Get<ComboBox>("cbFanSpeed");
                // `FanSpeed` 35 selects "35%" and 0 selects the driver entry. A value not in the
                // list, such as 37, selects nothing, and the next line falls back to index 0.
                fan.SelectedItem=J.I(s,"FanSpeed",0)>0?J.I(s,"FanSpeed",0)+"%":"驱动或小飞机控制";
                if(fan.SelectedIndex<0) fan.SelectedIndex=0;
                var mode=pages[2].Get<ComboBox>("cbbMode");
                mode.SelectedIndex=J.B(s,"oc_using_msi",false)?1:0;
                Dictionary<string,object> oc=J.Map(J.Get(s,"std_oc"));
                // Each name maps to an `std_oc` key; for example "CoreVolt" reads `oc_corevolt`
                // into `edtCoreVolt`.
                foreach(string n in new[]{"Power","Temp","Core","Mem","Fan","CoreVolt","MemVolt"}) pages[2].TextOf("edt"+n,J.S(oc,"oc_"+n.ToLowerInvariant(),"0"));
                pages[2].Get<CheckBox>("chkAllowOverClock").Checked=J.B(s,"oc",false);
                pages[2].Get<CheckBox>("chkAllowOverClock2").Checked=J.B(s,"oc",false);
                // The two voltage fields are then set to "0" whatever was loaded above.
                pages[2].TextOf("edtCoreVolt","0");
                pages[2].TextOf("edtMemVolt","0");
            } finally { binding=false; }
        }
        /// <summary>
        /// Returns true during `binding`. The worker name is validated and saved only while its
        /// field is editable. The mask flag is stored as 42 or 0. The wallet goes into the task
        /// only when a coin is set. Any exception is shown and false returned, so callers such as
        /// `SelectPage`, `StartMining` and `OnClosing` abort.
        /// </summary>
        private bool SaveCurrent() {
            if(binding) return true;
            try {
                var v=pages[0];
                bool canEditWorker=v.Get<Control>("edtWorker").Enabled;
                string worker=v.TextOf("edtWorker");
                if(canEditWorker) Settings.ValidateWorkerName(worker);
                settings.Update(d=>{
                    if(canEditWorker) d["worker"]=worker;
                    d["WalletPasswordChar"]=v.Get<PickerEdit>("edtWallet").Mask?42:0;
                });
                var task=settings.Task();
                if(J.S(task,"bill","")!="") {
                    task["wallet"]=v.TextOf("edtWallet").Trim();
                    settings.SaveTask(task);
                }
                return true;
            } catch(Exception e){ Notice(e.Message); return false; }
        }
        /// <summary>
        /// Writes every advanced field and check into settings in one `Update`. A nonnumeric or
        /// negative numeric field throws out of the update delegate, the message is shown and false
        /// returned. Autorun changes are applied to the system afterwards, and the network is
        /// restarted if its settings changed.
        /// </summary>
        private bool SaveAdvanced() {
            if(binding)return true;
            try {
                var snapshot=settings.Snapshot();
                bool oldAutorun=J.B(snapshot,"autorun",false);
                var fan=pages[1].Get<ComboBox>("cbFanSpeed");
                // Index 0 means 0 (driver control); "35%" parses to 35.
                int targetFan=fan.SelectedIndex<=0?0:int.Parse(fan.Text.TrimEnd('%'));
                // The fan is changed through an engine command, instead of being stored directly,
                // only when online, with overclocking off and a new value.
                bool applyFan=!offline&&!J.B(snapshot,"oc",false)&&targetFan!=J.I(snapshot,"FanSpeed",0);
                settings.Update(d=>{
                    foreach(var f in advFields) {
                        string value=pages[1].TextOf(f.Key).Trim();
                        // The device selection is rewritten as a comma-separated list of
                        // invariant-culture numbers parsed by `MinerDeviceSelection`.
                        if(f.Value=="devices")value=String.Join(",",MinerDeviceSelection.Parse(value).Select(x=>x.ToString(CultureInfo.InvariantCulture)));
                        if(new[]{"RebootInterval2","RebootSpeed","rxboost","strap","wait"}.Contains(f.Value)) {
                            int number;
                            if(!int.TryParse(value,out number) || number<0) throw new ArgumentException("请输入有效的非负整数："+f.Value);
                            d[f.Value]=number;
                        } else d[f.Value]=value;
                    }
                    foreach(var c in advChecks) d[c.Value]=pages[1].Get<CheckBox>(c.Key).Checked;
                    if(!applyFan)d["FanSpeed"]=targetFan;
                });
                // If applying autorun to the system fails, the stored flag is reverted and the
                // controls reloaded before rethrowing, so the setting matches the system; the
                // outer catch shows the error.
                if(!offline&&oldAutorun!=J.B(settings.Snapshot(),"autorun",false)) {
                    try {
                        SystemActions.SetAutorun(J.B(settings.Snapshot(),"autorun",false),settings.Root);
                    } catch {
                        settings.Update(d=>d["autorun"]=oldAutorun);
                        LoadSettings();
                        throw;
                    }
                }
                if(!offline&&network!=null&&network.SettingsChanged())StartNetwork();
                // The fan command is submitted only after the other settings are saved.
                if(applyFan)engine.Submit(new Dictionary<string,object>{{"cmd","set_fan"},{"fan",targetFan}});
                return true;
            } catch(Exception e){ Notice(e.Message); return false; }
        }
        /// <summary>
        /// Closes any open selector and refuses to leave page 0 or 1 unless its save succeeds. It
        /// then relayouts, refreshes data the target page needs (cards for 2, GPUs for 1) and shows
        /// only that page. Navigation stays enabled for pages 0 to 3 and is disabled on the manager
        /// pages, where the back button takes over.
        /// </summary>
        public void SelectPage(int index) {
            CloseSelector();
            if(page==1 && !SaveAdvanced())return;
            if(page==0 && !SaveCurrent())return;
            page=index;
            LayoutMain();
            if(index==2) RefreshHiveCards();
            if(index==1) RefreshWorkingGpus();
            foreach(var item in pages) item.Value.Visible=item.Key==index;
            pages[index].BringToFront();
            for(int i=0;i<4;i++) {
                ((LightButton)navigation[i]).Selected=i==index;
                navigation[i].Enabled=index<4;
            }
            UpdateActionButtons(J.B(engine.Runtime(),"running",false));
            // Returning to the status page reloads the stored values into its fields.
            if(index==0)LoadSettings();
        }
        /// <summary>
        /// On sub-view 1 the statistics panel is 195 pixels wide; elsewhere it collapses to 16,
        /// leaving only `PanelPage` with its markers. Children show on sub-view 1 only if their
        /// definition marks them visible.
        /// </summary>
        private void SetStatusPage(int value) {
            statusPage=value;
            var p=pages[0];
            p.Properties["PanelStatics"]["Width"]=value==1?195:16;
            p.PerformLayout();
            foreach(Control c in p.Get<Control>("PanelStatics").Controls)
                if(c.Name!="PanelPage")c.Visible=value==1&&J.B(p.Properties[c.Name],"Visible",true);
            gpuGrid.Visible=value==1;
            p.Get<Control>("Chart1").Visible=value==2;
            p.Get<Control>("PanelMiner").Visible=value==3;
            p.Get<Control>("PanelLog").Visible=value==4;
            var active=value==1?(Control)gpuGrid:p.Get<Control>(value==2?"Chart1":value==3?"PanelMiner":"PanelLog");
            active.BringToFront();
            // The marker of the active sub-view uses the filled digit and the others the hollow
            // one.
            string[] hollow={"①","②","③","④"},solid={"❶","❷","❸","❹"};
            for(int i=1;i<=4;i++) {
                var l=p.Get<Label>("lblPage"+i);
                l.Text=i==value?solid[i-1]:hollow[i-1];
                l.ForeColor=Color.Black;
            }
            if(value==3) EmbedMiner();
        }
        /// <summary>
        /// Ignored during a core download. The countdown is cancelled, and both saves must succeed
        /// before the stored task is submitted with `cmd` set to "start".
        /// </summary>
        private void StartMining() {
            if(coreTransfer)return;
            autoAt=DateTime.MaxValue;
            start.Text="开始挖矿";
            if(!SaveCurrent() || !SaveAdvanced()) return;
            var task=settings.Task();
            task["cmd"]="start";
            engine.Submit(task);
        }
        /// <summary>
        /// Stopping also cancels a pending autostart so it cannot restart mining on the next tick.
        /// </summary>
        private void StopMining() {
            autoAt=DateTime.MaxValue;
            start.Text="开始挖矿";
            engine.Submit(new Dictionary<string,object>{{"cmd","stop"}});
        }
        /// <summary>
        /// Callers cast the form's first control to `DfmView` to reach the defined controls.
        /// </summary>
        private Form Dialog(string name) {
            var form=new OriginalForm(name);
            return form;
        }
        /// <summary>
        /// Refreshes the catalog in the background, then reloads settings and runs `after` on the
        /// UI thread; errors are only logged.
        /// </summary>
        private void RefreshCatalog(Action after=null) {
            Log("正在刷新内核与矿池…",1);
            Task.Run(() => {
                try {
                    catalog.Refresh(CancellationToken.None);
                    OnUI(() => {
                        LoadSettings();
                        Log("内核与矿池清单已刷新",1);
                        if(after!=null)after();
                    });
                } catch(Exception e) { Log(e.Message,3); }
            });
        }
        /// <summary>
        /// Opens the pool editor for `original`, or for a new pool when it is null. The coin
        /// defaults to the original's, else `selectedBill`, else the current setting. OK requires
        /// coin, name and server, works on a clone of `original`, saves through `catalog.SavePool`
        /// and closes the modal by setting `DialogResult`.
        /// </summary>
        private void EditPool(Dictionary<string,object> original,string selectedBill=null) {
            using(Form form=Dialog("frmModiPool")) {
                var content=(DfmView)form.Controls[0];
                var bill=content.Get<ComboBox>("cbBill");
                bill.Items.AddRange(catalog.Bills());
                bill.SelectedItem=original!=null ? J.S(original,"bill","") : selectedBill ?? J.S(settings.Snapshot(),"bill","");
                if(original!=null) {
                    content.TextOf("edtName",J.S(original,"name",""));
                    content.TextOf("edtServer",J.S(original,"server",""));
                    content.TextOf("edtUrl",J.S(original,"url",J.S(original,"web","")));
                }
                content.Clicked=name=>{
                    if(name=="Button2") form.Close();
                    if(name=="lbl4") OpenHelp();
                    if(name!="btnOK") return;
                    try {
                        if(bill.Text==""||content.TextOf("edtName").Trim()==""||content.TextOf("edtServer").Trim()=="")
                            throw new ArgumentException("币种、矿池名称和地址不能为空");
                        var pool=original==null?new Dictionary<string,object>():J.Clone(original);
                        pool["bill"]=bill.Text;pool["name"]=content.TextOf("edtName").Trim();
                        pool["server"]=content.TextOf("edtServer").Trim();pool["url"]=content.TextOf("edtUrl").Trim();
                        catalog.SavePool(original,pool);
                        form.DialogResult=DialogResult.OK;
                    } catch(Exception e) { LightMessageBox.Show(form,e.Message,form.Text,MessageBoxButtons.OK,MessageBoxIcon.Information); }
                };
                form.ShowDialog(this);
            }
        }
        /// <summary>
        /// Lists ready fixed drives and preselects the stored drive or the system drive. `SizeMB`
        /// and `Drive` reject bad input before the request runs in the background with the buttons
        /// disabled. Success stores size and drive and marks the value as pending a reboot; failure
        /// re-enables the buttons if the dialog is still open.
        /// </summary>
        private void ShowVirtualMemory() {
            using(Form form=Dialog("frmVMemAdvSet")) {
                var content=(DfmView)form.Controls[0];
                var drives=content.Get<ComboBox>("cbSaveDrive");
                foreach(var d in DriveInfo.GetDrives().Where(x=>x.IsReady && x.DriveType==DriveType.Fixed))
                    drives.Items.Add(d.Name);
                var s=settings.Snapshot();
                drives.SelectedItem=J.S(s,"dyn_vmem_drive",Path.GetPathRoot(Environment.SystemDirectory));
                if(drives.SelectedIndex<0 && drives.Items.Count>0)drives.SelectedIndex=0;
                content.TextOf("edtSize",J.I(s,"dyn_vmem_size",16).ToString());
                content.Clicked=name=>{
                    if(name=="btnCancel")form.Close();
                    if(name=="Label3")OpenHelp();
                    if(name!="btnOK")return;
                    if(offline){Notice("当前为离线预览模式。");return;}
                    int gb;
                    if(!int.TryParse(content.TextOf("edtSize"),out gb)){Notice("请输入虚拟内存大小（GB）");return;}
                    string drive=drives.Text;
                    try { VirtualMemory.SizeMB(gb); VirtualMemory.Drive(drive); } catch(Exception e){Notice(e.Message);return;}
                    content.Get<Button>("btnOK").Enabled=false;
                    content.Get<Button>("btnCancel").Enabled=false;
                    Task.Run(() => {
                        try {
                            VirtualMemory.Request(settings.Root,drive,gb);
                            settings.Update(d=>{d["dyn_vmem_size"]=gb;d["dyn_vmem_drive"]=drive;});
                            OnUI(()=>{
                                pages[1].TextOf("lblVMemSize",gb+" GB（待重启）");
                                form.Close();
                                Notice("虚拟内存已设置，重启电脑后生效。");
                            });
                        } catch(Exception e){ OnUI(()=>{
                            if(!form.IsDisposed){content.Get<Button>("btnOK").Enabled=true;content.Get<Button>("btnCancel").Enabled=true;}
                            Notice("虚拟内存设置未完成："+e.Message);
                        });}
                    });
                };
                form.ShowDialog(this);
            }
        }
        /// <summary>
        /// All buttons in the dialog are disabled; only the help label responds.
        /// </summary>
        private void ShowBios() {
            using(var form=Dialog("frmBiosMgr")) {
                var content=(DfmView)form.Controls[0];
                foreach(var button in content.Named.Values.OfType<Button>()) button.Enabled=false;
                content.Clicked=name=>{if(name=="Label9")OpenHelp();};
                form.ShowDialog(this);
            }
        }
        /// <summary>
        /// The four folder items map to `log`, `drivers`, `cache` and `bios` under the settings
        /// root, each created if missing and opened through the shell; for example `mmiOpenLogPath`
        /// opens `&lt;root&gt;\log`.
        /// </summary>
        private void MenuAction(string name) {
            string directory=name=="mmiOpenLogPath"?"log":name=="mmiOpenDrvPath"?"drivers":name=="mmiOpenTempPath"?"cache":name=="mmiOpenBiosPath"?"bios":"";
            if(directory!="") {
                string path=Path.Combine(settings.Root,directory);
                Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo(path){UseShellExecute=true});
                return;
            }
            if(name=="mmiAboutWindows"){Process.Start("winver.exe");return;}
            if(name=="mmiSnapScreen") {
                using(var dialog=new SaveFileDialog {Filter="PNG 图片|*.png",FileName="bravato-client.png"})
                    if(dialog.ShowDialog(this)==DialogResult.OK)SaveScreenshot(dialog.FileName);
                return;
            }
            // Resolution, firewall, auto-update and blue-screen items go to `SystemMenuAction`.
            if(name=="mmi1024x768" || name=="mmi800x600" || name.StartsWith("mmiFireWall") || name.StartsWith("mmiAutoUpdate")
                || name.StartsWith("mmiBlueScreen") || name=="Win101")
                SystemMenuAction(name);
        }
        /// <summary>
        /// The task's `pool_viewurl` template gets its `{wallet}` placeholder replaced by the
        /// URL-escaped wallet.
        /// </summary>
        private void OpenRevenue() {
            string template=J.S(settings.Task(),"pool_viewurl","");
            if(template=="") {
                Notice("当前矿池未配置收益查询地址。");
                return;
            }
            OpenWeb(template.Replace("{wallet}",Uri.EscapeDataString(J.S(settings.Task(),"wallet",""))));
        }
        private void OpenHelp() { OpenWeb("https://help.example/guide.html#windows-client"); }
        /// <summary>
        /// Only absolute http or https addresses are opened; anything else is ignored without
        /// notice.
        /// </summary>
        private static void OpenWeb(string link) {
            Uri uri;
            if(Uri.TryCreate(link,UriKind.Absolute,out uri)&&(uri.Scheme=="https"||uri.Scheme=="http"))
                Process.Start(new ProcessStartInfo(link){UseShellExecute=true});
        }
        private void About() {
            Notice("轻松矿工客户端 5.0.34\r\n\r\n支持局域网群控与网页群控、核心更新、飞行表和显卡超频。\r\n使用教程：https://home.example/connect.html\r\n工作目录："+settings.Root);
        }
        private void Notice(string text) { LightMessageBox.Show(this,text,"轻松矿工",MessageBoxButtons.OK,MessageBoxIcon.Information); }

        /// <summary>
        /// The version label works as the button and is disabled during the check to prevent
        /// reentry. The latest release is fetched in the background with the `uiRequests` token and
        /// compared through `VersionOf`. After the user confirms, the busy check is repeated,
        /// because state can change while the dialog is open. The update command is then submitted,
        /// and its error callback is rethrown into the catch. `finally` restores the label unless
        /// the window is closing.
        /// </summary>
        private async void CheckClientUpdate() {
            if (!version.Enabled || closing) return;
            version.Enabled=false;
            version.Text="正在检查更新";
            try {
                if(offline)throw new InvalidOperationException("当前为离线预览模式。");
                if(engine.Busy || coreTransfer)throw new InvalidOperationException("正在执行其他操作，请完成后再升级。");
                var release = await Task.Run(() => ClientVersions.LatestRelease(settings, uiRequests.Token));
                // After each await the window may have started closing, so the method stops
                // without touching controls.
                if(closing || IsDisposed)return;
                string latest=J.S(release,"ver","");
                if(ClientUpdate.VersionOf(latest)<=ClientUpdate.VersionOf("5.0.34")) {
                    Notice("当前客户端已是最新版本。");
                    return;
                }
                if(LightMessageBox.Show(this,"发现新版本："+latest+"\r\n"+ClientVersions.Notes(release)+
                    "\r\n\r\n立即下载并升级？完成后自动重启客户端，保留配置和当前挖矿状态。","客户端升级",
                    MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1)!=DialogResult.Yes)return;
                if(closing || IsDisposed)return;
                if(engine.Busy || coreTransfer) throw new InvalidOperationException("正在执行其他操作，请完成后再升级。");
                if(!SaveCurrent()) return;
                autoAt=DateTime.MaxValue;
                version.Text="正在升级 "+latest;
                Exception failure=null;
                // `Submit`'s second argument receives any failure; it is captured and rethrown so
                // one catch handles every error path.
                await engine.Submit(ClientVersions.UpdateCommand(release), ex => failure=ex);
                if(failure!=null) throw failure;
            } catch(OperationCanceledException) {
                if(!closing && !IsDisposed)Notice("客户端升级已取消。");
            } catch(Exception e) {
                if(!closing && !IsDisposed)Notice("客户端升级未完成："+e.Message);
            } finally {
                if(!closing && !IsDisposed) {
                    version.Text="v5.0.34 检查更新";
                    version.Enabled=true;
                }
            }
        }

        /// <summary>
        /// `Win101` is a no-op. Resolution changes run synchronously; other items run as a
        /// background request under the settings root.
        /// </summary>
        private async void SystemMenuAction(string name) {
            if(name=="Win101")return;
            try {
                if(offline){Notice("当前为离线预览模式。");return;}
                if(name=="mmi1024x768" || name=="mmi800x600") {
                    OriginalSystemMenu.Resolution(name=="mmi1024x768"?1024:800,name=="mmi1024x768"?768:600);
                    return;
                }
                await Task.Run(()=>OriginalSystemMenu.Request(settings.Root,name));
            } catch(Exception e){ Notice(e.Message); }
        }

        /// <summary>
        /// Asks for confirmation when mining runs, unless `allowClose` is set, and cancels the
        /// close if saving fails. Teardown then sets `closing` first, so background tasks finishing
        /// meanwhile are dropped by `OnUI`, and cancels pending requests before disposing the
        /// windows, timer, tray icon and services.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs e) {
            if(closing)return;
            CloseSelector();
            if(!allowClose && J.B(engine.Runtime(),"running",false)) {
                DialogResult answer=LightMessageBox.Show(this,"挖矿仍在运行。确定退出并停止挖矿？","轻松矿工",
                    MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1);
                if(answer!=DialogResult.Yes) { e.Cancel=true; return; }
            }
            if(!SaveCurrent()) {
                e.Cancel=true;
                return;
            }
            closing=true;
            uiRequests.Cancel();
            CloseProgress();
            if(loadingWindow!=null)loadingWindow.Close();
            tick.Stop();
            tray.Visible=false;
            tray.Dispose();
            if(network!=null)network.Dispose();
            if(http!=null)http.Dispose();
            engine.Dispose();
        }

        /// <summary>
        /// Captures the whole window including its frame at its current size as a PNG.
        /// </summary>
        public void SaveScreenshot(string path) {
            using(var bitmap=new Bitmap(Width,Height)) {
                DrawToBitmap(bitmap,new Rectangle(0,0,Width,Height));
                bitmap.Save(path,System.Drawing.Imaging.ImageFormat.Png);
            }
        }
        /// <summary>
        /// Saves a PNG of each of the four pages, of the advanced page scrolled down, and of two
        /// overclock dialogs drawn off-screen. It also writes `layout.json` listing every named
        /// control's bounds, text and font. `Application.DoEvents` lets layout and painting finish
        /// before each capture. `allowClose` is restored to its previous value at the end.
        /// </summary>
        public void RenderAll(string directory) {
            Directory.CreateDirectory(directory);
            bool previousAllow=allowClose;
            allowClose=true;
            int[] render=new[]{0,1,2,3};
            foreach(int i in render) {
                SelectPage(i);
                Application.DoEvents();
                SaveScreenshot(Path.Combine(directory,new[]{"status","advanced","overclock","help"}[i]+".png"));
            }
            SelectPage(1);
            var scroll=pages[1].Get<Panel>("ScrollBox1");
            if(scroll!=null){
                scroll.AutoScrollPosition=new Point(0,600);
                Application.DoEvents();
                SaveScreenshot(Path.Combine(directory,"advanced-bottom.png"));
                scroll.AutoScrollPosition=Point.Empty;
            }
            SelectPage(2);
            Action<Form,string> renderDialog=(dialog,name)=>{
                dialog.StartPosition=FormStartPosition.Manual;
                // The dialog is placed far off-screen so it can be shown and painted without
                // appearing to the user.
                dialog.Location=new Point(-10000,-10000);
                dialog.Show();
                Application.DoEvents();
                using(var bitmap=new Bitmap(dialog.Width,dialog.Height)) { dialog.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size)); bitmap.Save(Path.Combine(directory,name)); }
                dialog.Hide();
            };
            using(var dialog=ocEditor.CreateSettingsDialog(null)) {
                dialog.SetValue("core_offset","150");dialog.SetValue("memory_offset","1600");dialog.SetValue("power_w","160");dialog.SetValue("fan","80");
                renderDialog(dialog,"overclock-batch.png");
            }
            // `Cards[1]` needs at least two cards, as the offline demo set provides.
            using(var dialog=ocEditor.CreateSettingsDialog(ocEditor.Cards[1])) renderDialog(dialog,"overclock-per-card.png");
            var layout=pages.SelectMany(p => p.Value.Named.Select(c => new {
                page=p.Key,name=c.Key,bounds=c.Value.Bounds.ToString(),text=c.Value.Text,font=c.Value.Font.ToString(),preferred=c.Value.PreferredSize.ToString() })).ToArray();
            File.WriteAllText(Path.Combine(directory,"layout.json"),J.Write(layout));
            SelectPage(0);
            allowClose=previousAllow;
        }

        /// <summary>
        /// Attaches the engine's host process console to the miner panel; `host_pid` is 0 when the
        /// runtime has none.
        /// </summary>
        private void EmbedMiner() {
            ConsoleEmbedding.Attach(J.I(engine.Runtime(),"host_pid",0),pages[0].Get<Panel>("PanelMiner"));
        }
        /// <summary>
        /// Skipped until the header is added. The content height is the client height minus 75 for
        /// the header and 28 for the footer, at least 1; a 494-pixel client gives 391.
        /// </summary>
        private void LayoutMain() {
            if(head.Parent==null)return;
            head.Width=ClientSize.Width;
            content.SetBounds(0,75,ClientSize.Width,Math.Max(1,ClientSize.Height-103));
            foot.SetBounds(0,ClientSize.Height-28,ClientSize.Width,28);
            start.Left=stop.Left=back.Left=ClientSize.Width-100;
            LayoutFooter();
        }
        /// <summary>
        /// Manager pages (index 4 and up) show only back. Otherwise start shows when idle and stop
        /// shows while mining runs or the engine is busy.
        /// </summary>
        private void UpdateActionButtons(bool running) {
            bool assist=page>=4;
            back.Visible=assist;
            start.Visible=!assist && !running && !engine.Busy;
            start.Enabled=!coreTransfer && !engine.Busy;
            stop.Visible=!assist && (running || engine.Busy);
        }
        /// <summary>
        /// The version label takes the right 96 pixels. The system label is its measured width plus
        /// 8, at least 60 and at most `right` − 130. For a 744 width, `right` is 648, and a
        /// 150-pixel text gives 158, so the news label starts at 168 and is 474 wide.
        /// </summary>
        private void LayoutFooter() {
            int right=ClientSize.Width-96;
            int sysWidth=Math.Min(Math.Max(60,TextRenderer.MeasureText(sys.Text,sys.Font,Size.Empty,TextFormatFlags.NoPadding).Width+8),Math.Max(60,right-130));
            sys.SetBounds(5,7,sysWidth,17);
            news.SetBounds(sysWidth+10,7,Math.Max(0,right-sysWidth-16),17);
            version.SetBounds(right,7,96,17);
            var separators=foot.Controls.OfType<Panel>().ToArray();
            // Separators are moved only when exactly three `Panel` children exist, matching the
            // three added in `BuildMain`.
            if(separators.Length==3) {
                separators[0].Width=ClientSize.Width;
                separators[1].Left=sysWidth+6;
                separators[2].Left=right-4;
            }
        }
        /// <summary>
        /// Builds footer text such as "Win10 / 15G / driver / model x count" and the page file and
        /// free-space texts in the background, then applies them in one UI post. Each probe's
        /// failure just leaves its part out.
        /// </summary>
        private void RefreshSystemInfo() {
            Task.Run(() => {
                // Major version 10 or higher shows "Win10"; older ones show major.minor, such as
                // "6.1".
                string text="Win"+(Environment.OSVersion.Version.Major>=10?"10":Environment.OSVersion.Version.ToString(2));
                string memoryText="",free="";
                try {
                    Dictionary<string,object> memory=VirtualMemory.Read();
                    pagefileMb=(long)J.D(memory,"allocated_mb",0);
                    // Integer division truncates; 16383 MB shows as 15G.
                    text+=" / "+(pagefileMb/1024)+"G";
                    memoryText="当前"+(pagefileMb/1024)+" G";
                    // The "limit" adds the current page file size to the whole free gigabytes of
                    // every ready fixed drive.
                    long total=pagefileMb/1024;
                    foreach(DriveInfo drive in DriveInfo.GetDrives().Where(x=>x.IsReady && x.DriveType==DriveType.Fixed)) {
                        long gb=drive.AvailableFreeSpace/1073741824;
                        total+=gb;
                        // Each fixed drive contributes its letter (first character of its name)
                        // and its free whole gigabytes.
                        free+=(free==""?"":" / ")+drive.Name.Substring(0,1)+"盘空闲"+gb+" G";
                    }
                    free+=" / 极限可设置"+total+" G";
                } catch {}
                try {
                    Dictionary<string,object> nvidia=NvidiaControl.Probe();
                    text+=" / "+J.D(nvidia,"driver",0).ToString("0.00");
                    foreach(var group in J.List(J.Get(nvidia,"gpu")).Select(J.Map).GroupBy(x=>J.S(x,"name",""))) {
                        // Vendor and series prefixes are stripped for display; cards are grouped
                        // by full name, so identical cards appear once with their count.
                        string name=group.Key.Replace("NVIDIA ","").Replace("GeForce ","").Replace("RTX ","").Replace("GTX ","");
                        text+=" / "+name+" x "+group.Count();
                    }
                } catch {}
                OnUI(() => {
                    sys.Text=text;
                    LayoutFooter();
                    pages[1].TextOf("lblVMemSize",memoryText);
                    var label=pages[1].Get<Control>("lblFreeSize");
                    // The free-space label stretches to the page width minus the scroll bar, never
                    // below 260 pixels.
                    label.Width=Math.Max(260,pages[1].Width-label.Left-SystemInformation.VerticalScrollBarWidth-2);
                    label.Text=free;
                });
            });
        }
        /// <summary>
        /// Maps a help control name to a topic number and then to an anchor; for example
        /// `lblHelpIntranet` gives topic 16 and the "lan" anchor. Names without a topic open the
        /// general help page.
        /// </summary>
        private void OpenTutorial(string control) {
            int topic = control=="lblHelpIntranet"?16 : control=="lblHelpInternet"?7 : control=="Label8" || control=="Label3"?9 :
                control=="lblHelpServer"?1 : control=="lblHelpParams"?5 : 0;
            if(topic>0) {
                string anchor=topic==16?"lan":topic==7?"controller":topic==2?"mining":topic==1?"pool":"parameters";
                OpenWeb("https://help.example/guide.html#"+anchor);
            } else OpenHelp();
        }
        /// <summary>
        /// Offers sizes from 12 to 60 GB in steps of 6 (12, 18, …, 60, nine entries) plus a custom
        /// entry. A left click opens the menu below the button, and the menu is disposed with the
        /// button.
        /// </summary>
        private void ConfigureVirtualMemoryMenu() {
            var button=pages[1].Get<Button>("btnSetVMem");
            var menu=new LightContextMenuStrip();
            for(int gb=12;gb<=60;gb+=6) {
                int size=gb;
                menu.Items.Add(size+"G",null,(s,e)=>SetVirtualMemory(size));
            }
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("自定义",null,(s,e)=>CustomVirtualMemory());
            button.ContextMenuStrip=menu;
            button.Click+=(s,e)=>menu.Show(button,new Point(0,button.Height));
            button.Disposed+=(s,e)=>menu.Dispose();
        }
        /// <summary>
        /// The prompt defaults to the current page file size in GB, at least 1; cancelling returns
        /// null and does nothing.
        /// </summary>
        private void CustomVirtualMemory() {
            string answer=OriginalInputDialog.Ask(this,"设置虚拟内存","请输入虚拟内存大小：",Math.Max(1,pagefileMb/1024).ToString());
            if(answer==null)return;
            int gb;
            if(!int.TryParse(answer,out gb)) { Notice("请输入虚拟内存大小"); return; }
            SetVirtualMemory(gb);
        }
        /// <summary>
        /// `SizeMB` validates the size before the offline check and the confirmation. The request
        /// targets the system drive and runs in the background, then system info is refreshed and
        /// an immediate reboot is offered; any exception is shown as a notice.
        /// </summary>
        private async void SetVirtualMemory(int gb) {
            try {
                VirtualMemory.SizeMB(gb);
                if(offline){Notice("当前为离线预览模式。");return;}
                if(LightMessageBox.Show(this,"当前虚拟内存"+(pagefileMb/1024)+"GB，是否确定设置为"+gb+"GB?","设置虚拟内存",
                    MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1)!=DialogResult.Yes)return;
                string drive=Path.GetPathRoot(Environment.SystemDirectory);
                await Task.Run(()=>VirtualMemory.Request(settings.Root,drive,gb));
                RefreshSystemInfo();
                if(LightMessageBox.Show(this,"已经重新设置虚拟内存，是否立即重启矿机生效?","提示",
                    MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1)==DialogResult.Yes)
                    SystemActions.Power(true);
            } catch(Exception e) { Notice(e.Message); }
        }
        /// <summary>
        /// Refused while a download runs or the engine is busy. An installed core is uninstalled
        /// after confirmation, passing the running task's `corehash`, or empty when not running.
        /// Otherwise a task for this coin and core is passed to `catalog.Prepare` in the
        /// background, with `coreTransfer` set and the progress window shown. `finally` clears the
        /// flag, closes the progress window and refreshes the status.
        /// </summary>
        private async void ManageCore(Dictionary<string,object> core,string bill,Action refresh) {
            if(coreTransfer || engine.Busy) {
                Notice("内核正在使用，请稍后再试。");
                return;
            }
            if(catalog.Installed(core)) {
                if(LightMessageBox.Show(this,"确定要卸载"+J.S(core,"corename","")+"吗?","卸载",
                    MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1)!=DialogResult.Yes) return;
                try {
                    catalog.Uninstall(core,J.B(engine.Runtime(),"running",false)?J.S(J.Map(J.Get(engine.Launch(),"task")),"corehash",""):"");
                    refresh();
                } catch(Exception e) { Notice(e.Message); }
                return;
            }
            if(offline) { Notice("当前为离线预览模式。"); return; }
            Dictionary<string,object> task=settings.Task();
            task["bill"]=bill;
            task["corename"]=J.S(core,"corename","");
            task["corever"]=J.I(core,"corever",0);
            task["corehash"]=J.S(core,"hash","");
            // Wallet and pool server are set to "download-only" in this task, which is passed to
            // `Prepare` and not saved through `SaveTask` here.
            task["wallet"]="download-only";
            task["pool_server"]="download-only";
            coreTransfer=true;
            UpdateActionButtons(J.B(engine.Runtime(),"running",false));
            ShowDownloadProgress("正在下载",0);
            try {
                await Task.Run(()=>catalog.Prepare(task,CancellationToken.None));
                refresh();
            } catch(Exception e) { Log(e.Message,3); Notice(e.Message); }
            finally {
                coreTransfer=false;
                CloseProgress();
                RefreshStatus();
            }
        }
        /// <summary>
        /// Reuses the progress window while it is open. The title is the message plus the percent,
        /// such as "正在下载 0%"; a negative percent omits the number.
        /// </summary>
        private void ShowDownloadProgress(string message,int percent) {
            if(IsDisposed || closing)return;
            if(progressWindow==null || progressWindow.IsDisposed) {
                progressWindow=new OriginalForm("frmDownloadProgress");
                progressWindow.ControlBox=false;
                progressWindow.Show(this);
            }
            progressWindow.Text=message+(percent>=0?" "+percent+"%":"");
        }
        private void CloseProgress() {
            if(progressWindow!=null){progressWindow.Close();progressWindow.Dispose();progressWindow=null;}
        }
        /// <summary>
        /// Does nothing during a core download, and offline it never shows. Hiding also closes the
        /// download progress window.
        /// </summary>
        private void UpdateLoading(bool waiting) {
            if(coreTransfer)return;
            if(offline)waiting=false;
            if(waiting) {
                if(loadingWindow==null || loadingWindow.IsDisposed) {
                    loadingWindow=new OriginalForm("frmBravatoLoading");
                    loadingWindow.ControlBox=false;
                    loadingWindow.View.Clicked=name=>{
                        if(name=="lblHelp")OpenWeb("https://help.example/guide.html#mining");
                        // "Show core window" switches to the miner sub-view and only hides the
                        // loading window; it stays allocated and is closed once waiting ends.
                        if(name=="lblShowCoreWindow"){SelectPage(0);SetStatusPage(3);loadingWindow.Hide();}
                    };
                    loadingWindow.Show(this);
                }
            } else {
                CloseProgress();
                if(loadingWindow!=null){loadingWindow.Close();loadingWindow.Dispose();loadingWindow=null;}
            }
        }
        /// <summary>
        /// The user-name field is narrowed to 78 pixels in both the definition properties and the
        /// control, so later layouts keep that width. The connection button sits 6 pixels to its
        /// right and is repositioned on every parent layout. A click is refused while busy,
        /// requires `SaveAdvanced` to succeed, and on OK reloads settings and restarts the network.
        /// </summary>
        private void ConfigurePortalLogin(DfmView view) {
            var input=view.Get<Control>("edtQkUserName");
            view.Properties["edtQkUserName"]["Width"]=78;
            input.Width=78;
            var login=new LightButton {Text="连接设置",Width=66,Height=25};
            input.Parent.Controls.Add(login);
            input.Parent.Layout+=(s,e)=>login.SetBounds(input.Right+6,input.Top,66,input.Height);
            login.SetBounds(input.Right+6,input.Top,66,input.Height);
            login.Click+=(s,e)=>{
                if(engine.Busy) {
                    Notice("当前操作尚未完成，请稍后修改连接");
                    return;
                }
                if(!SaveAdvanced()) return;
                using(var dialog=new ClientConnectionDialog(settings)) {
                    if(dialog.ShowDialog(this)!=DialogResult.OK) return;
                    LoadSettings();
                    if(!offline) StartNetwork();
                    Notice("群控连接已保存，正在连接");
                }
            };
        }
        /// <summary>
        /// The field is cleared before `Close`, so the `FormClosed` handler from `ShowSelector`
        /// sees another form in `selector` and leaves the field alone.
        /// </summary>
        private void CloseSelector() {
            OriginalSelector form=selector;
            selector=null;
            if(form!=null && !form.IsDisposed) form.Close();
        }
        /// <summary>
        /// Closes any previous selector first. The `FormClosed` handler clears `selector` only if
        /// it still refers to this form, since a newer selector may have replaced it.
        /// </summary>
        private void ShowSelector(OriginalSelector form,string anchor,bool right) {
            CloseSelector();
            selector=form;
            form.FormClosed+=(s,e)=>{if(ReferenceEquals(selector,form))selector=null;};
            form.Open(this,pages[0].Get<Control>(anchor),right);
        }

        private void SelectCoin() { SelectCoinThen(null); }
        /// <summary>
        /// `after` is used to continue into the core or pool selector once a coin has been chosen.
        /// </summary>
        private void SelectCoinThen(Action after) { ShowSelector(CreateCoinSelector(after),"edtBill",false); }
        /// <summary>
        /// Builds three sections: up to 7 hot coins from the cores' `hot` lists that also appear in
        /// the coin list (case-insensitive), coins that have their own saved settings entry, and
        /// all coins. Choices sit on a grid of 7 per row, 65 pixels wide and 25 pixels tall.
        /// </summary>
        private OriginalSelector CreateCoinSelector(Action after) {
            var form=new OriginalSelector("frmSelBill");
            var area=form.Area;
            string[] bills=catalog.Bills();
            // A coin counts as saved when settings hold a non-empty map under that coin's name.
            string[] saved=bills.Where(b=>J.Map(J.Get(settings.Snapshot(),b)).Count>0).ToArray();
            string[] hot=catalog.Cores().SelectMany(c=>J.List(J.Get(c,"hot"))).Select(Convert.ToString).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(x=>bills.Contains(x,StringComparer.OrdinalIgnoreCase)).Take(7).ToArray();
            int y=10;
            if(hot.Length>0) {
                form.Text="热门币种";
                for(int i=0;i<hot.Length;i++) { string choice=hot[i]; form.Choice(choice.ToUpperInvariant(),10+i*65,10,()=>ChooseCoin(form,choice,after),choice); }
                y=35;
            }
            if(saved.Length>0) {
                form.Heading("我的币种",y);
                y+=25;
                for(int i=0;i<saved.Length;i++) { string choice=saved[i];
                    form.Choice(choice.ToUpperInvariant(),10+(i%7)*65,y+(i/7)*25,()=>ChooseCoin(form,choice,after),choice); }
                // Rows round up: 8 saved coins take (8 + 6) / 7 = 2 rows, so `y` advances by 50.
                y+=((saved.Length+6)/7)*25;
            }
            form.Heading("所有币种("+bills.Length+")",y);
            y+=25;
            for(int i=0;i<bills.Length;i++) {
                string choice=bills[i];
                form.Choice(choice.ToUpperInvariant(),10+(i%7)*65,y+(i/7)*25,()=>ChooseCoin(form,choice,after),choice);
            }
            form.ClientSize=new Size(440,300);
            return form;
        }
        /// <summary>
        /// Saves the status fields first and aborts if that fails; then stores the coin, closes the
        /// selector, reloads the fields and runs `after`.
        /// </summary>
        private void ChooseCoin(OriginalSelector form,string choice,Action after) {
            if(!SaveCurrent())return;
            settings.Update(d=>d["bill"]=choice);
            form.Close();
            LoadSettings();
            if(after!=null)after();
        }
        /// <summary>
        /// With no coin chosen, the coin selector opens first and reopens this method after the
        /// choice.
        /// </summary>
        private void SelectCore() {
            if(J.S(settings.Snapshot(),"bill","")=="") {
                SelectCoinThen(SelectCore);
                return;
            }
            ShowSelector(CreateCoreSelector(),"edtCore",true);
        }
        /// <summary>
        /// The platform boxes are hidden and fixed to `n` on, `a` off. Shown cores are those with
        /// platform `b`, empty, or `n`. `fill` serializes the cores plus the recommended name and
        /// skips rebuilding when nothing changed. Older cores come after a "history" heading in
        /// gray, and picking a core stores its name, version and hash in the task.
        /// </summary>
        private OriginalSelector CreateCoreSelector() {
            var form=new OriginalSelector("frmSelCore");
            var content=form.View;
            var amd=content.Get<CheckBox>("cbAmd");
            var nv=content.Get<CheckBox>("cbNvidia");
            amd.Checked=false;
            nv.Checked=true;
            amd.Visible=false;
            nv.Visible=false;
            content.Properties["cbAmd"]["Visible"]=false;
            content.Properties["cbNvidia"]["Visible"]=false;
            string rendered=null;
            Action fill=()=>{
                var cores=catalog.ForCoin(J.S(settings.Snapshot(),"bill",""));
                // The recommendation is the first non-empty value under "<coin>.n" in any core's
                // `recommend` list; for coin "xyz" the key is "xyz.n".
                string latestChoice=catalog.Cores().SelectMany(c=>J.List(J.Get(c,"recommend"))).Select(J.Map)
                    .Select(d=>J.S(d,J.S(settings.Snapshot(),"bill","")+".n","")).FirstOrDefault(x=>x!="");
                string state=J.Write(cores)+latestChoice;
                if(rendered==state)return;
                form.BeginChoices();
                try {
                    form.ClearChoices();
                    int row=0;
                    var visible=cores.Where(c=>(J.S(c,"platform","")=="b"||J.S(c,"platform","")=="")
                        || (amd.Checked && J.S(c,"platform","")=="a") || (nv.Checked && J.S(c,"platform","")=="n")).ToList();
                    bool oldVersion=false;
                    foreach(Dictionary<string,object> core in visible) {
                        // The history heading is inserted once, before the first old core met.
                        if(J.B(core,"old",false) && !oldVersion) { form.Heading("历史版本",8+row++*30); oldVersion=true; }
                        Dictionary<string,object> captured=core;
                        LinkLabel choice=form.Choice(J.S(core,"corename","")+(J.S(core,"corename","")==latestChoice?"  · 推荐":""),10,8+row++*30,()=>{
                            if(!SaveCurrent())return;
                            var task=settings.Task();
                            task["corename"]=J.S(captured,"corename","");
                            task["corever"]=J.I(captured,"corever",0);
                            task["corehash"]=J.S(captured,"hash","");
                            settings.SaveTask(task);
                            form.Close();
                            LoadSettings();
                        },captured);
                        if(J.B(core,"old",false)) choice.LinkColor=Color.Gray;
                    }
                    // An empty list shows a "no cores" heading, and the height is still fitted to
                    // at least one row.
                    if(row==0)form.Heading("暂无可用内核",10);
                    form.FitRows(Math.Max(1,row),pages[0].Height-pages[0].Get<Control>("pnlOptions").Height,300);
                    rendered=state;
                } finally { form.EndChoices(); }
            };
            fill();
            // Online, a background refresh starts once the selector is shown; the cached list is
            // displayed meanwhile.
            if(!offline)form.Shown+=(s,e)=>RefreshCoreSelector(form,fill);
            content.Clicked=name=>{
                if(name=="btnCoreMgr"){form.Close();ShowManager(true);return;}
                if(name=="lblHowToChoose"){form.Close();OpenWeb("https://help.example/guide.html#mining");}
            };
            return form;
        }
        /// <summary>
        /// The linked token is cancelled by window close (`uiRequests`), by this selector closing,
        /// or after 20 seconds. After the await, results are applied only if this selector is still
        /// the current one. On failure, the cached list is shown with a retry that calls this
        /// method again. `finally` unsubscribes the close handler.
        /// </summary>
        private async void RefreshCoreSelector(OriginalSelector form,Action fill) {
            using(var request=CancellationTokenSource.CreateLinkedTokenSource(uiRequests.Token)) {
                bool closed=false;
                var complete=new FormClosedEventHandler((s,e)=>{closed=true;request.Cancel();});
                form.FormClosed+=complete;
                request.CancelAfter(TimeSpan.FromSeconds(20));
                form.Text="选择内核 · 正在后台刷新";
                try {
                    await Task.Run(()=>catalog.RefreshCores(request.Token,true));
                    if(request.IsCancellationRequested || closed || closing || form.IsDisposed || !ReferenceEquals(selector,form))return;
                    fill();
                    form.ClearRetry();
                    form.Text="选择内核";
                    PositionCoreSelector(form);
                } catch(Exception) {
                    if(closed || closing || form.IsDisposed || !ReferenceEquals(selector,form))return;
                    fill();
                    form.Text="选择内核 · 使用本地缓存";
                    form.ShowRetry(()=>RefreshCoreSelector(form,fill));
                    PositionCoreSelector(form);
                } finally { form.FormClosed-=complete; }
            }
        }
        private void PositionCoreSelector(OriginalSelector form) { form.Reposition(); }
        /// <summary>
        /// Same coin-first redirect as `SelectCore`.
        /// </summary>
        private void SelectPool() {
            if(J.S(settings.Snapshot(),"bill","")=="") {
                SelectCoinThen(SelectPool);
                return;
            }
            ShowSelector(CreatePoolSelector(),"edtPool",false);
        }
        /// <summary>
        /// Works only while idle and when the task's coin matches `bill`. The list holds the coin's
        /// catalog pools, excluding the primary endpoint and duplicate servers, then stored backups
        /// not in the catalog, then a final custom entry. `ordered` records check order, which
        /// becomes the saved order.
        /// </summary>
        private void EditBackupPool(string bill) {
            if(engine.Busy || J.B(engine.Runtime(),"running",false)) return;
            Dictionary<string,object> task=settings.Task();
            if(J.S(task,"bill","")!=bill) return;
            using(var dialog=new Form {Text="备用矿池",ClientSize=new Size(442,326),StartPosition=FormStartPosition.CenterParent,
                FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false}) {
                var title=new Label {Text="按勾选顺序使用 "+bill.ToUpperInvariant()+" 备用矿池，自定义地址可用逗号分隔。",
                    AutoSize=true,Left=12,Top=10};
                var list=new LightCheckedListBox {Name="backupPools",CheckOnClick=true,IntegralHeight=false,
                    Bounds=new Rectangle(12,34,418,208),DisplayMember="Key"};
                var customLabel=new Label {Text="矿池地址",Left=12,Top=256,AutoSize=true};
                var customAddress=new TextBox {Name="poolAddress",ReadOnly=true,Bounds=new Rectangle(78,252,352,24)};
                string[] current=J.S(task,"backup_pool_server","").Split(new[]{','},StringSplitOptions.RemoveEmptyEntries);
                var items=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
                foreach(Dictionary<string,object> pool in catalog.Pools(bill)) {
                    string server=J.S(pool,"server","").Trim();
                    if(server=="" || BackupPool.SameEndpoint(server,J.S(task,"pool_server","")))continue;
                    // A server without "://" gets the pool's `scheme` prepended, so it matches the
                    // stored addresses.
                    if(!server.Contains("://")) server=J.S(pool,"scheme","")+server;
                    if(items.ContainsKey(server))continue;
                    string name=J.S(pool,"name","");
                    // `items` maps each server address to its list index, so stored backups can
                    // find and check their entry.
                    items[server]=list.Items.Add(new KeyValuePair<string,string>(name==""?server:name,server));
                }
                var ordered=new List<int>();
                foreach(string address in current.Select(s=>s.Trim())) {
                    if(address=="" || BackupPool.SameEndpoint(address,J.S(task,"pool_server","")))continue;
                    int index;
                    if(!items.TryGetValue(address,out index)) { index=list.Items.Add(new KeyValuePair<string,string>(address,address)); items[address]=index; }
                    if(!ordered.Contains(index)){list.SetItemChecked(index,true);ordered.Add(index);}
                }
                int customIndex=list.Items.Add(new KeyValuePair<string,string>("自定义地址",""));
                string manual="";
                // Joins the checked entries in check order; if `ordered` is [2, 0], the result is
                // "server2,server0", and the custom entry contributes the typed text at its
                // position.
                Func<string> selection=()=>String.Join(",",ordered.Select(i=>i==customIndex?manual:((KeyValuePair<string,string>)list.Items[i]).Value));
                customAddress.Text=selection();
                // The typed text is kept only while the box is editable, so the computed list
                // shown while read-only never overwrites it.
                customAddress.TextChanged+=(s,e)=>{if(!customAddress.ReadOnly)manual=customAddress.Text;};
                // `ItemCheck` fires before the state changes, so `NewValue` is used; re-checking
                // an item moves it to the end of the order.
                list.ItemCheck+=(s,e)=>{
                    ordered.Remove(e.Index);
                    if(e.NewValue==CheckState.Checked)ordered.Add(e.Index);
                    customAddress.ReadOnly=!ordered.Contains(customIndex);
                    // While the custom entry is unchecked, the box is read-only and shows the
                    // computed list; once checked, it shows only the typed address.
                    customAddress.Text=customAddress.ReadOnly?selection():manual;
                };
                var ok=new LightButton{Text="确定",Bounds=new Rectangle(267,288,76,26)};
                var cancel=new LightButton{Text="取消",Bounds=new Rectangle(354,288,76,26),DialogResult=DialogResult.Cancel};
                ok.Click+=(s,e)=>{
                    try {
                        Dictionary<string,object> latest=settings.Task();
                        // Re-checks before saving; if the coin changed or mining started
                        // meanwhile, the dialog closes without saving.
                        if(J.S(latest,"bill","")!=bill || engine.Busy || J.B(engine.Runtime(),"running",false)) {
                            dialog.Close();
                            return;
                        }
                        string addresses=selection();
                        if(list.GetItemChecked(customIndex) && String.IsNullOrWhiteSpace(manual))
                            throw new ArgumentException("请输入自定义矿池地址，或取消勾选。");
                        // `BackupPool.Validate` checks the list against the primary server before
                        // it is stored.
                        latest["backup_pool_server"]=BackupPool.Validate(addresses,J.S(latest,"pool_server",""));
                        settings.SaveTask(latest);
                        dialog.Close();
                    } catch(Exception ex){Notice(ex.Message);}
                };
                dialog.AcceptButton=ok;dialog.CancelButton=cancel;
                dialog.Controls.AddRange(new Control[]{title,list,customLabel,customAddress,ok,cancel});
                dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Shows the current primary pool as a heading. If that server is not in the catalog, it
        /// gets its own row that only closes the selector. Each pool may get a home icon opening
        /// its web page. Picking a pool stores its name, server, view URL, extra parameters and
        /// scheme, and removes backups on the same endpoint, but only if the task is still on this
        /// coin.
        /// </summary>
        private OriginalSelector CreatePoolSelector() {
            var form=new OriginalSelector("frmSelPool"){Text="选择主矿池"};
            Dictionary<string,object> task=settings.Task();
            string bill=J.S(task,"bill",""),server=J.S(task,"pool_server",""),rawName=J.S(task,"pool_name","");
            string current=string.IsNullOrWhiteSpace(rawName)?server:rawName;
            var refresh=form.View.Get<Button>("btnPoolMgr");
            var backup=new LightButton{Name="btnBackupPool",Text="备用矿池…",Left=8,Top=refresh.Top,Width=90,Height=refresh.Height};
            // `BeginInvoke` defers the backup dialog until the selector has finished closing.
            backup.Click+=(s,e)=>{form.Close();BeginInvoke((Action)(()=>EditBackupPool(bill)));};
            refresh.Parent.Controls.Add(backup);
            string rendered=null;
            Action fill=()=>{
                var pools=catalog.Pools(bill);
                string state=J.Write(pools);
                if(rendered==state)return;
                form.BeginChoices();
                try {
                    form.ClearChoices();
                    form.Heading("当前主矿池："+(current==""?"未选择":current), 8);
                    int row=1;
                    // Server names are compared case-insensitively when looking for the current
                    // primary in the catalog.
                    if(server!="" && !pools.Any(p=>string.Equals(J.S(p,"server",""),server,StringComparison.OrdinalIgnoreCase)))
                        form.Choice(current,5,8+row++*30,()=>form.Close());
                    foreach(Dictionary<string,object> pool in pools) {
                        string web=J.S(pool,"url",J.S(pool,"web",""));
                        if(web!="") {
                            // The icon's top (12 + row × 30) lines up with its choice at 8 + row ×
                            // 30.
                            var link=new PictureBox {Image=NativeImages.Home,Bounds=new Rectangle(1,12+row*30,19,19),
                                Cursor=Cursors.Hand,Tag="web"};
                            link.Click+=(s,e)=>{form.Close();OpenWeb(web);};
                            form.Area.Controls.Add(link);
                        }
                        form.Choice(J.S(pool,"name",""), web!="" ? 25 : 5, 8+row++*30,()=>{
                            Dictionary<string,object> latest=settings.Task();
                            if(string.Equals(J.S(latest,"bill",""),bill,StringComparison.OrdinalIgnoreCase)) {
                                latest["pool_name"]=J.S(pool,"name","");
                                latest["pool_server"]=J.S(pool,"server","");
                                string[] backups=J.S(latest,"backup_pool_server","").Split(new[]{','},StringSplitOptions.RemoveEmptyEntries);
                                string[] filtered=backups.Select(a=>a.Trim()).Where(a=>!BackupPool.SameEndpoint(a,J.S(pool,"server","")))
                                    .ToArray();
                                latest["backup_pool_server"]=String.Join(",",filtered);
                                latest["pool_viewurl"]=web;
                                latest["pool_add_params"]=J.S(pool,"ap","");
                                latest["pool_scheme"]=J.S(pool,"scheme","");
                                settings.SaveTask(latest);
                            }
                            form.Close();
                            LoadSettings();
                        },pool);
                    }
                    // With no pools, an add entry opens `EditPool` for this coin after the
                    // selector closes, then reopens the pool selector.
                    if(pools.Count==0)form.Choice("添加主矿池…",5,8+row++*30,()=>{form.Close();BeginInvoke((Action)(()=>{EditPool(null,bill);SelectPool();}));});
                    form.FitRows(row,pages[0].Height-pages[0].Get<Control>("pnlOptions").Height+40,300);
                    rendered=state;
                } finally { form.EndChoices(); }
            };
            fill();
            if(!offline)form.Shown+=(s,e)=>RefreshPoolSelector(form,fill,bill);
            form.View.Clicked=name=>{if(name=="btnPoolMgr"){form.Close();ShowManager(false);}};
            return form;
        }
        /// <summary>
        /// Same refresh pattern as `RefreshCoreSelector`, limited to the selector's coin.
        /// </summary>
        private async void RefreshPoolSelector(OriginalSelector form,Action fill,string bill) {
            using(var request=CancellationTokenSource.CreateLinkedTokenSource(uiRequests.Token)) {
                bool closed=false;
                var complete=new FormClosedEventHandler((s,e)=>{closed=true;request.Cancel();});
                form.FormClosed+=complete;
                request.CancelAfter(TimeSpan.FromSeconds(20));
                form.Text="选择主矿池 · 正在后台刷新";
                try {
                    await Task.Run(()=>catalog.RefreshPools(request.Token,bill));
                    if(request.IsCancellationRequested || closed || closing || form.IsDisposed || !ReferenceEquals(selector,form))return;
                    fill();
                    form.ClearRetry();
                    form.Text="选择主矿池";
                    PositionPoolSelector(form);
                } catch(Exception) {
                    if(closed || closing || form.IsDisposed || !ReferenceEquals(selector,form))return;
                    fill();
                    form.Text="选择主矿池 · 使用本地缓存";
                    form.ShowRetry(()=>RefreshPoolSelector(form,fill,bill));
                    PositionPoolSelector(form);
                } finally { form.FormClosed-=complete; }
            }
        }
        private void PositionPoolSelector(OriginalSelector form) { form.Reposition(); }
        /// <summary>
        /// Page 4 manages cores and page 5 pools; each is built once and then reused, and its
        /// refresh action runs each time it opens. Online, pools are also refreshed from the
        /// network.
        /// </summary>
        private void ShowManager(bool cores) {
            int index=cores?4:5;
            if(!pages.ContainsKey(index))BuildManager(cores,index);
            SelectPage(index);
            managerRefresh[index]();
            if(!cores && !offline)RefreshPoolManager(index);
        }
        /// <summary>
        /// Gives up after 20 seconds, and reruns the manager refresh only if that page is still
        /// shown. Cancellation is ignored, and other errors are logged while the cached list stays.
        /// </summary>
        private async void RefreshPoolManager(int index) {
            using(var request=CancellationTokenSource.CreateLinkedTokenSource(uiRequests.Token)) {
                request.CancelAfter(TimeSpan.FromSeconds(20));
                try {
                    string bill=J.S(settings.Snapshot(),"bill","");
                    await Task.Run(()=>catalog.RefreshPools(request.Token,bill));
                    if(!closing && !IsDisposed && page==index)managerRefresh[index]();
                } catch(OperationCanceledException) {
                } catch(Exception e) { if(!closing)Log("矿池清单刷新未完成，保留本地缓存："+e.Message,3); }
            }
        }
        /// <summary>
        /// The left list holds coins and the right list holds cores or pools. `fill` keeps the
        /// selected entry across rebuilds by name, but drops it when the coin changes. The pool
        /// list ends with an "add" row whose `Tag` is null. `refresh` rebuilds the coin list,
        /// keeping the chosen coin or falling back to the first.
        /// </summary>
        private void BuildManager(bool cores,int index) {
            var v=CreatePage(index,cores?"frmAddCores":"frmAddPools");
            var bills=v.Get<ListView>("ListViewBill");
            var entries=v.Get<ListView>(cores?"ListViewCore":"ListViewPool");
            Control hint=cores?v.Get<Control>("PanelHint"):null;
            if(hint!=null){hint.Visible=false;hint.BringToFront();}
            string loadedBill="";
            Action fill=()=>{
                if(v.IsDisposed)return;
                int selected=entries.SelectedIndices.Count==0?-1:entries.SelectedIndices[0];
                string selectedName=selected<0?null:entries.Items[selected].Text;
                entries.BeginUpdate();
                try {
                    entries.Items.Clear();
                    // Returning inside the `try` still runs the `finally`, which ends the update
                    // and updates the hint panel.
                    if(bills.SelectedItems.Count==0)return;
                    string bill=(string)bills.SelectedItems[0].Tag;
                    if(loadedBill!=bill)selected=-1;
                    loadedBill=bill;
                    foreach(var core in cores?catalog.ForCoin(bill):catalog.Pools(bill)) {
                        var item=new ListViewItem(J.S(core,cores?"corename":"name",""));
                        // Core rows show update time, description and an action column reading
                        // uninstall or download; pool rows show the server and an operations
                        // column.
                        if(cores){item.SubItems.Add(J.S(core,"updatetime",""));item.SubItems.Add(J.S(core,"desc",""));item.SubItems.Add(catalog.Installed(core)?"卸载":"下载");}
                        else {item.SubItems.Add(J.S(core,"server",""));item.SubItems.Add("操作");}
                        item.Tag=core;
                        entries.Items.Add(item);
                    }
                    if(!cores)entries.Items.Add(new ListViewItem(new[]{"","","添加"}));
                    if(selected>=0 && entries.Items.Count>0) {
                        var restored=entries.Items.Cast<ListViewItem>().FirstOrDefault(x=>x.Text==selectedName)
                            ?? entries.Items[Math.Min(selected,entries.Items.Count-1)];
                        restored.Selected=true;
                        restored.Focused=true;
                        restored.EnsureVisible();
                    }
                } finally {entries.EndUpdate();if(hint!=null){hint.Visible=entries.Items.Count==0;hint.BringToFront();}}
            };
            Action refresh=()=>{
                if(v.IsDisposed)return;
                string chosen=bills.SelectedItems.Count>0?(string)bills.SelectedItems[0].Tag:J.S(settings.Snapshot(),"bill","");
                bills.BeginUpdate();
                bills.Items.Clear();
                foreach(string bill in catalog.Bills())bills.Items.Add(bill.ToUpperInvariant()).Tag=bill;
                bills.EndUpdate();
                var selected=bills.Items.Cast<ListViewItem>().FirstOrDefault(x=>string.Equals((string)x.Tag,chosen,StringComparison.OrdinalIgnoreCase))
                    ?? bills.Items.Cast<ListViewItem>().FirstOrDefault();
                if(selected!=null){selected.Selected=true;selected.Focused=true;selected.EnsureVisible();}
                fill();
            };
            managerRefresh[index]=refresh;
            bills.SelectedIndexChanged+=(s,e)=>fill();
            // The "add" row's `Tag` is null, so editing it calls `EditPool(null, bill)` and
            // creates a new pool; the list is rebuilt afterwards.
            Action edit=()=>{if(entries.SelectedItems.Count==0 || bills.SelectedItems.Count==0)return;EditPool(entries.SelectedItems[0].Tag as Dictionary<string,object>,(string)bills.SelectedItems[0].Tag);fill();};
            Action delete=()=>{
                if(entries.SelectedItems.Count==0)return;
                var pool=entries.SelectedItems[0].Tag as Dictionary<string,object>;if(pool==null)return;
                try {
                    // Only entries marked `_local` can be deleted; cloud entries raise an
                    // explanatory notice.
                    if(!J.B(pool,"_local",false))throw new InvalidOperationException("此条来自云端清单，只能删除本地自定义矿池");
                    if(LightMessageBox.Show(this,"确定删除"+J.S(pool,"name","")+"矿池吗?","提示",
                        MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1)!=DialogResult.Yes)return;
                    catalog.DeletePool(pool);
                    fill();
                } catch(Exception e){Notice(e.Message);}
            };
            Action download=()=>{
                if(entries.SelectedItems.Count==0 || bills.SelectedItems.Count==0)return;
                ManageCore((Dictionary<string,object>)entries.SelectedItems[0].Tag,(string)bills.SelectedItems[0].Tag,fill);
            };
            // N1 refreshes the catalog and then this manager, N3 edits and N4 deletes.
            var menu=v.Popup("PopupMenu1",name=>{if(name=="N1")RefreshCatalog(refresh);else if(name=="N3")edit();else if(name=="N4")delete();});
            Bravato.Ui.LightContextMenuStrip operations=null;
            if(!cores) {
                operations=v.Popup("PopupMenu2",name=>{if(name=="mmiModi")edit();else if(name=="mmiDel")delete();});
                // On the pool manager, edit and delete are disabled when nothing is selected or
                // the "add" row is selected.
                menu.Opening+=(s,e)=>{
                    bool online=entries.SelectedItems.Count>0 && entries.SelectedItems[0].Tag!=null;
                    menu.Items["N3"].Enabled=menu.Items["N4"].Enabled=online;
                };
            }
            // Acts only on a single left click in the last column: cores download or uninstall,
            // the pool "add" row opens a new pool editor, and other pools open the operations menu
            // below the cell.
            entries.MouseClick+=(s,e)=>{
                if(e.Button!=MouseButtons.Left || e.Clicks>1)return;
                ListViewHitTestInfo hit=entries.HitTest(e.Location);
                if(hit.Item==null || hit.SubItem==null || hit.Item.SubItems.IndexOf(hit.SubItem)!=entries.Columns.Count-1)return;
                if(cores)download();
                else if(hit.Item.Tag==null)edit();
                else operations.Show(entries,new Point(hit.SubItem.Bounds.Left,hit.Item.Bounds.Bottom));
            };
            // Double-clicking a pool row edits it; core rows ignore double clicks.
            entries.DoubleClick+=(s,e)=>{if(!cores && entries.SelectedItems.Count>0)edit();};
        }

        /// <summary>
        /// The list starts empty and read-only until `ApplyWorkingGpus` fills it; opening the
        /// dropdown asks for a refresh, which the 15-second cache may skip.
        /// </summary>
        private void ConfigureWorkingGpus() {
            var list=pages[1].Get<OriginalCheckListEdit>("cldWorkGPU");
            list.Items=new string[0];
            list.ReadOnly=true;
            list.DropSize=new Size(320,200);
            list.EmptyMessage="正在读取本机显卡…";
            list.DropDownOpening+=(s,e)=>RefreshWorkingGpus();
            pages[1].TextOf("lblWorkerGpu","不选默认全部 · 正在读取显卡");
        }

        /// <summary>
        /// Skipped offline, while a probe runs, or while closing. Results are cached per core for
        /// 15 seconds. The probe uses the catalog's device probe for the current task; cancellation
        /// returns without posting, and other errors become a list carrying the message in `Error`.
        /// </summary>
        private void RefreshWorkingGpus() {
            if(offline || workingGpuRefresh || closing) return;
            Dictionary<string,object> task=settings.Task();
            string core=J.S(task,"corename","");
            if(core==workingGpuCore && (DateTime.UtcNow-workingGpuAt).TotalSeconds<15) return;
            workingGpuRefresh=true;
            Task.Run(() => {
                MiningGpuList result;
                try {
                    result=MiningGpuInventory.Read(catalog.DeviceProbe(task),uiRequests.Token);
                } catch(OperationCanceledException) {
                    return;
                } catch(Exception e) {
                    result=new MiningGpuList { Error=e.Message };
                }
                OnUI(()=>{
                    workingGpuRefresh=false;
                    // If the core changed during the probe, the cache time is reset and a new
                    // probe runs for the new core instead of applying stale cards.
                    if(J.S(settings.Task(),"corename","")!=core) {
                        workingGpuAt=DateTime.MinValue;
                        RefreshWorkingGpus();
                        return;
                    }
                    workingGpuCore=core;
                    workingGpuAt=DateTime.UtcNow;
                    ApplyWorkingGpus(result);
                });
            });
        }

        /// <summary>
        /// Items are the card indexes as strings, displayed through their labels. The empty message
        /// tells a read error (non-empty `Error`) apart from finding no cards.
        /// </summary>
        private void ApplyWorkingGpus(MiningGpuList result) {
            workingGpus=result;
            var list=pages[1].Get<OriginalCheckListEdit>("cldWorkGPU");
            var cards=result.Cards.ToDictionary(x=>x.Index.ToString(),x=>x.Label);
            list.Items=cards.Keys.ToArray();
            list.ItemText=id=>cards.ContainsKey(id)?cards[id]:id;
            list.EmptyMessage=result.Error!=""?"未能读取显卡，请检查驱动后重试":"未识别到可用显卡";
            list.RefreshChoices();
            pages[1].TextOf("lblWorkerGpu",cards.Count>0?"不选默认全部 · 已识别 "+cards.Count+" 张"
                :"未识别到显卡，请检查驱动");
        }

        /// <summary>
        /// Offline only. Named previews open the failed help state, a manager, a status sub-view or
        /// a selector; "status", "advanced", "overclock" and "help" select pages 0 to 3, and any
        /// other name throws.
        /// </summary>
        public void ReviewPage(string name) {
            if(!offline)throw new InvalidOperationException("UI preview requires offline mode.");
            if(name=="help-failed"){SelectPage(3);navigation[3].Focus();ShowHelpStatus(true);return;}
            if(name=="cores" || name=="pools") {ShowManager(name=="cores");return;}
            if(name=="chart" || name=="miner" || name=="log") {
                SelectPage(0);SetStatusPage(name=="chart"?2:name=="miner"?3:4);return;
            }
            if(name == "coin-selector") { SelectCoin(); return; }
            // Opens the selectors directly, bypassing the coin-first redirect in `SelectCore` and
            // `SelectPool`.
            if(name == "core-selector") { ShowSelector(CreateCoreSelector(),"edtCore",true); return; }
            if(name == "pool-selector") { ShowSelector(CreatePoolSelector(),"edtPool",false); return; }
            string[] names="status,advanced,overclock,help".Split(',');
            int index=Array.IndexOf(names,name);
            if(index<0)throw new ArgumentException("Unknown preview page.");
            SelectPage(index);
            navigation[index].Focus();
        }
    }
}
