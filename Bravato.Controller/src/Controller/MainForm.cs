/*
 * Runs the main window of a LAN miner fleet-control console. It builds its UI from the
 * "frmLanSvrMain" resource view, wires designed actions, popup menus and hotkeys to handlers, and
 * keeps the worker grid, status bar and two log grids current. A one-second timer polls the fleet
 * and log revisions, runs warning checks and hashrate sampling with automatic recovery every ten
 * ticks, and saves every thirty. User commands pass through Targets and Authorized, then Send and
 * SendAsync, which dispatch through Network and report per-miner failures. The locked flag, the
 * overview or details mode and scope, pendingStops and hiveHandoffCancellation are shared across
 * handlers, and settings persist layout through LoadView and SaveView.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller
{
    public sealed partial class MainForm : LightForm
    {
        readonly UpdateNotifications updateNotifications;
        readonly AccessControl access;
        readonly HashHistory history;
        readonly Recovery recovery;
        readonly MailNotifications mail;
        readonly ReleaseMail releaseMail;
        /// <summary>
        /// The single remote-screen window. Remote reactivates it while it is open instead of
        /// opening a second one, and closing the form or RestartNetwork closes it.
        /// </summary>
        RemoteScreenForm remote;
        readonly Settings settings;
        readonly Fleet fleet;
        readonly LogBook logs;
        readonly Catalog catalog;
        /// <summary>
        /// Not readonly because RestartNetwork replaces it. When it is null, Monitor stops after
        /// sampling, CheckWarnings skips release mail and ShowFileTransfers refuses to open.
        /// </summary>
        Network network;
        readonly DfmView view;
        /// <summary>
        /// Public so other parts of the program can reach the worker grid; its Tag on each row
        /// holds the worker id used by every row lookup here.
        /// </summary>
        public readonly FleetGrid Grid;
        readonly DataGridView workerLog, repairLog;
        /// <summary>
        /// Drives the whole periodic schedule through the ticks counter; at 1000 ms, "every five
        /// ticks" means roughly every five seconds.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Every node of the form definition keyed by its "name", filled recursively by Index. A
        /// later node with the same name replaces an earlier one. Menus, captions and SimplifyMenus
        /// all look actions up here.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, object>> definitions =
            new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Popup menus built once from the definition's TPopupMenu nodes, keyed by menu name;
        /// Dispose frees them all.
        /// </summary>
        readonly Dictionary<string, ContextMenuStrip> menus = new Dictionary<string, ContextMenuStrip>();
        /// <summary>
        /// Last revisions that were drawn. Handlers set these to -1 so that the next tick's
        /// comparison differs from the source revision and forces a redraw.
        /// </summary>
        long fleetRevision = -1, logRevision = -1;
        /// <summary>
        /// Tick counter; the schedule uses its remainders. Tick 30, for example, is a multiple of
        /// 5, 10 and 30, so it runs every periodic step at once.
        /// </summary>
        int ticks;
        int logKind;  // 0 全部日志, 3 错误日志, 4 新版本
        /// <summary>
        /// locked is toggled by btnLock and makes Authorized refuse every action. offline comes
        /// from localOnly and turns sends, catalog refreshes and update checks into no-ops or a
        /// preview-mode message.
        /// </summary>
        bool locked, offline;
        /// <summary>
        /// Worker id that narrows the worker log; an empty string shows every worker. Escape and
        /// the log tab buttons reset it.
        /// </summary>
        string logWorker = "";
        /// <summary>
        /// Ids already reported offline, so an outage is logged and mailed once. The id is removed
        /// as soon as the worker is seen online, so the next outage is reported again.
        /// </summary>
        readonly HashSet<string> warnedOffline = new HashSet<string>();
        /// <summary>
        /// Time of the last temperature or CPU warning per worker id. Both kinds share one entry,
        /// which throttles them together to one every ten minutes.
        /// </summary>
        readonly Dictionary<string, DateTime> warnings = new Dictionary<string, DateTime>();
        /// <summary>
        /// Warnings and release mail are held back while the current UTC time is before this value;
        /// MinValue means no mute.
        /// </summary>
        DateTime muteUntil = DateTime.MinValue;
        /// <summary>
        /// Message substrings; a log entry whose text contains any of them is left out of the
        /// worker log and its CSV export.
        /// </summary>
        readonly HashSet<string> hiddenLogs = new HashSet<string>();
        /// <summary>
        /// Action names whose designed controls and menu items are enabled. SimplifyMenus removes
        /// the hidden actions from this set before the toolbars are arranged, and BuildMenu passes
        /// it as the enable test.
        /// </summary>
        readonly HashSet<string> supported = new HashSet<string>(new[] {
            "actOverlockBatch", "N30", "actRemote", "mmiScreenCtrl", "actUpdateClient", "actUpdateServer",
            "actInstallDrv", "actRightMgr", "act1KeySetVMem", "actDyn2Static", "actExec", "actTestSigning",
            "N35", "N53", "actStartBatch", "actStartAll", "actStopBatch", "actRebootBatch", "actSet",
            "actPoolMgr", "actClose", "actAutoColSize", "actViewMgr", "actDefaultView", "actAutoWorker",
            "actSelAll", "actClean", "actExport", "actBatchSet", "actRepairLog", "mmiAddGroup", "N11",
            "mmiCancelGroup", "mmiGroupMgr", "N5", "N6", "N33", "mmiReboot", "N15", "N1", "N10", "mmiSelectAll",
            "mmiInvertSelect", "mmiUnselectAll", "N27", "N36", "N110", "N61", "N121", "N241", "N29", "N7",
            "mmiDontShowOpenApp", "mmiDontShowStartMiner",
            "mmiDontShowStopMiner", "mmiDontShowReboot", "N24", "N22", "N23", "N21", "mmiDelAllRepairLog", "N57", "N13", "N31"
        });
        /// <summary>
        /// Cancelled when the form closes, so pending DispatchAsync calls end and Send suppresses
        /// their error boxes.
        /// </summary>
        readonly CancellationTokenSource commandCancellation = new CancellationTokenSource();
        /// <summary>
        /// Ids with a stop command in flight, compared case-insensitively. SendAsync drops a second
        /// stop for the same miner until the first finishes.
        /// </summary>
        readonly HashSet<string> pendingStops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Re-entry guard for the async Monitor, so a slow recovery pass is not overlapped by the
        /// next ten-tick call.
        /// </summary>
        bool monitoring;
        /// <summary>
        /// Non-null while a hive reclaim, return or uninstall is running. It blocks starting
        /// another one and keeps the right-click hive items disabled.
        /// </summary>
        CancellationTokenSource hiveHandoffCancellation;
        /// <summary>
        /// lastTraffic, lastTrafficTime and trafficRate keep TrafficRate's one-second sampling
        /// window between status-bar refreshes.
        /// </summary>
        long lastTraffic;
        DateTime lastTrafficTime = DateTime.UtcNow;
        double trafficRate;
        readonly TextBox searchBox = new LightTextBox { Name = "WorkerSearch", AccessibleName = "搜索矿机" };
        /// <summary>
        /// toolbarOrdered makes the z-order setup in RestoreNativeLayout run once. loadingOsCatalog
        /// and loadingPools stop a second dialog from opening while one is being prepared.
        /// </summary>
        bool toolbarOrdered, loadingOsCatalog, loadingPools;
        bool refreshingCatalogs;
        FleetOverviewPanel overviewPanel;
        Panel overviewScopeBar;
        Label overviewScopeText;
        bool overviewMode, arrangingOverview;
        /// <summary>
        /// overviewGroup is null for all groups and an empty string for the ungrouped ones,
        /// matching the labels built in RefreshOverview; overviewKind is the health kind handed to
        /// FleetHealth.
        /// </summary>
        string overviewGroup, overviewKind = "all";
        bool overviewScope;
        /// <summary>
        /// Offline timeout in seconds used by the scope filter. RefreshOverview copies it from the
        /// settings on each fleet refresh.
        /// </summary>
        int overviewTimeout = 300;
        /// <summary>
        /// When the saved column set equals this set and no display mode or view has been saved,
        /// InitializeOverview switches to overview mode.
        /// </summary>
        static readonly int[] OverviewColumns = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 11, 12, 13, 14, 15, 19, 24 };

        public MainForm(Settings s, Fleet f, LogBook l, Catalog c, Network n, bool localOnly, AccessControl rights = null)
        {
            settings = s;
            access = rights ?? new AccessControl(s);
            history = new HashHistory(s);
            recovery = new Recovery(s); mail = new MailNotifications(s, l);
            releaseMail = new ReleaseMail(s, n, l);
            logs = l;
            // Lets ObserveLog see each new entry; Dispose unsubscribes so the log book does not
            // keep calling a closed form.
            logs.Entry += ObserveLog;
            // The network tags dispatched commands with the current operator; this is refreshed
            // whenever btnLock changes the login.
            if (n != null) n.Operator = access.Operator;
            fleet = f; logs = l; catalog = c; network = n; offline = localOnly;
            // The update checker gets a lambda that takes a fresh fleet snapshot on each call, and
            // a factory that builds a Windows or Linux catalog and refreshes its cores.
            updateNotifications = new UpdateNotifications(s, l, () => fleet.Snapshot().ToArray(),
                linux => new Catalog(s, linux).RefreshCores());
            // Sizes in this form are computed explicitly with UiDpi.Px rather than through
            // WinForms autoscaling.
            AutoScaleMode = AutoScaleMode.None;
            Text = "轻松矿工·群控管理系统"; view = new DfmView("frmLanSvrMain"); Font = view.Font;
            ClientSize = view.Size; MinimumSize = new Size(800, 550); StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(view); view.Dock = DockStyle.Fill;
            Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dalnezo.ico"), UiDpi.Px(32), UiDpi.Px(32));
            // Must run before the menus are built and before the action lookups below, because
            // both read the definitions map.
            Index(DfmView.Definition("frmLanSvrMain"));
            // Columns 9 and 10 stay hidden in the grid, though WorkerCellAction still routes those
            // indexes to HashAction.
            Grid = view.Get<FleetGrid>("GridWorker"); Grid.Initialize(view.Properties["GridWorker"]);
            Grid.Columns[9].Visible = Grid.Columns[10].Visible = false;
            Grid.FilterChanged = () => RefreshFleet();
            // A right click moves the current cell to the clicked row, so the context menu's
            // actions, which read CurrentRow (DeviceSettings, OsCurrentWorker, HiveTargets), act
            // on that row.
            Grid.CellMouseDown += (a, e) =>
            {
                if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
                    Grid.CurrentCell = Grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            };
            Grid.CellDoubleClick += (a, e) => WorkerCellAction(e.RowIndex, e.ColumnIndex);
            workerLog = view.Get<DataGridView>("gridWorkerLog"); repairLog = view.Get<DataGridView>("gridRepairLog");
            SetupLog(workerLog, "时间", "矿工名", "日志");
            SetupLog(repairLog, "时间", "操作员", "日志");
            // Builds one ContextMenuStrip per popup-menu node, before the controls below are
            // linked to them by name.
            foreach (var m in definitions.Where(x => J.S(x.Value, "class", "") == "TPopupMenu"))
                menus[m.Key] = BuildMenu(m.Value);
            // For each named control with an Action, the caption comes from the action's
            // definition and the control is enabled only if the action is supported. The drop-down
            // menu name falls back to PopupMenu when DropDownMenu is not given.
            foreach (var pair in view.Named) {
                Dictionary<string, object> p = view.Properties[pair.Key];
                string action = J.S(p, "Action", "");
                if (action != "" && definitions.ContainsKey(action)) {
                    pair.Value.Text = J.S(J.Map(J.Get(definitions[action], "props")), "Caption", "");
                    pair.Value.Enabled = supported.Contains(action);
                }
                string dropName = J.S(p, "DropDownMenu", J.S(p, "PopupMenu", ""));
                if (dropName != "" && menus.ContainsKey(dropName)) pair.Value.ContextMenuStrip = menus[dropName];
            }
            // DFM declared tool-button visibility/captions. btnTest is an upstream hidden control.
            view.Get<Control>("btnTest").Visible = false;
            // The Visible property is cleared as well as the control, because ArrangeToolbar
            // selects controls by that property and would otherwise leave a gap for the button.
            view.Properties["btnTest"]["Visible"] = false;
            view.Get<Control>("btnScreenCtrl").Enabled = true;
            view.Get<Control>("btnInstall").Enabled = true;
            view.TextOf("btnLock", "");
            view.TextOf("btnComputerName", J.S(settings.Snapshot(), "display_name", Environment.MachineName));
            // The computer-name button is widened to its measured text plus 19 px, so a long
            // display name is not clipped.
            view.Properties["btnComputerName"]["Width"] = TextRenderer.MeasureText(
                view.TextOf("btnComputerName"), Font, Size.Empty, TextFormatFlags.NoPadding).Width + 19;
            view.TextOf("lblUpdate", "v5.0.50 检查更新");
            view.Get<Label>("lblUpdate").Cursor = Cursors.Hand;
            // SimplifyMenus must run before FixToolButtons: it hides controls through their
            // Visible property and moves btnDelLog's Left, and ArrangeToolbar filters by one and
            // orders by the other.
            SimplifyMenus();
            WireDeleteMenu();
            WireFileTransferMenu();
            FixToolButtons();
            WireStatusLayout();
            // Also adds the hive reclaim, return and uninstall items through WireHiveHandoffMenu.
            WireOsMenus();
            // Clicks on DFM controls are routed to their designed actions.
            view.Clicked = OnResourceClick;
            // The group submenu is rebuilt on every opening, so groups added in settings appear
            // without restarting.
            var right = menus["PopupMenuRight"];
            right.Opening += (a, e) => PopulateGroups();
            ContextMenuStrip myView = menus["PopupMenuMyView"];
            myView.Opening += (a, e) => PopulateViews();
            Grid.ContextMenuStrip = menus["PopupMenuRight"];
            KeyPreview = true;
            // Hotkeys: F1 toggles visible selection, F2 to F4 start or stop, Ctrl+F focuses
            // search. Escape clears search, filters, selections and the overview scope, and resets
            // the worker log filter with logRevision -1 so the log redraws on the next tick.
            KeyDown += (a, e) => {
                if (e.Modifiers == Keys.None && e.KeyCode == Keys.F1) { Grid.ToggleSelectVisible(); e.Handled = true; }
                if (e.Modifiers == Keys.None && e.KeyCode == Keys.F2) { Run("actStartBatch"); e.Handled = true; }
                if (e.Modifiers == Keys.None && e.KeyCode == Keys.F3) { Run("actStartAll"); e.Handled = true; }
                if (e.Modifiers == Keys.None && e.KeyCode == Keys.F4) { Run("actStopBatch"); e.Handled = true; }
                if (e.Modifiers == Keys.Control && e.KeyCode == Keys.F) { FocusSearch(); e.Handled = true; }
                if (e.Modifiers == Keys.None && e.KeyCode == Keys.Escape) { Grid.Search = ""; Grid.Filters.Clear(); Grid.Selections.Clear(); ClearOverviewScope(); RefreshFleet(); logWorker = ""; logRevision = -1; }
            };
            // The search footer must exist before InitializeOverview, since ApplyOverviewMode
            // looks it up as "SearchFooter" to hide it in overview mode.
            WireSearchFooter();
            WireSplitters();
            LoadView();
            InitializeOverview();
            // The size is clamped between 800x550 and the scaled 1200x780 design size, limited by
            // the working area. With unscaled pixels and a 1366x728 work area, for example, this
            // gives 1200x728.
            Size = new Size(Math.Max(800, Math.Min(UiDpi.Px(1200), Screen.PrimaryScreen.WorkingArea.Width)),
                            Math.Max(550, Math.Min(UiDpi.Px(780), Screen.PrimaryScreen.WorkingArea.Height)));
            // Also runs on every Resize to keep the repair log at 40% of the width until the user
            // has saved a width.
            RestoreNativeLayout();
            // Online only: catalogs refresh in the background and one update check is awaited when
            // the window first appears.
            Shown += async (sender, e) => {
                if (!offline) RefreshAllCatalogs();
                if (!offline) await updateNotifications.CheckAsync(DateTime.UtcNow);
            };
            Resize += (sender, e) => RestoreNativeLayout();
            // Fleet redraws when its revision changed or every fifth tick, so online and offline
            // states age even without new data. Logs redraw only on revision change. Every 10
            // ticks warnings and recovery run; every 30 the fleet and, if log_hash is set, the
            // hash history are saved.
            timer.Tick += async (a, e) => {
                ticks++;
                if (fleetRevision != fleet.Revision || ticks % 5 == 0) RefreshFleet();
                if (logRevision != logs.Revision) RefreshLogs();
                if (ticks % 10 == 0) { CheckWarnings(); Monitor(); }
                if (ticks % 30 == 0) { fleet.Save(); if (J.B(settings.Snapshot(), "log_hash", false)) history.Save(); }
                // The update check runs every five ticks and is awaited off the
                // UI thread's blocking path.
                if (!offline && ticks % 5 == 0)
                    await updateNotifications.CheckAsync(DateTime.UtcNow);
            };
            timer.Start(); RefreshFleet(); RefreshLogs();
            // Cancellation comes first so in-flight sends stop quietly, and the timer stops before
            // saving so no tick runs against a closing form. Layout, fleet and history are then
            // persisted.
            FormClosing += (a, e) => {
                commandCancellation.Cancel();
                timer.Stop();
                updateNotifications.Dispose();
                if (remote != null) remote.Close();
                SaveView(); fleet.Save();
                if (J.B(settings.Snapshot(), "log_hash", false)) history.Save();
            };
        }

        public void ShowStartupError(string message) => LightMessageBox.Show(this, message, "通信服务未启动", MessageBoxButtons.OK, MessageBoxIcon.Error);

        /// <summary>
        /// Depth-first walk over the definition tree; each node is indexed under its name before
        /// its children.
        /// </summary>
        void Index(Dictionary<string, object> n)
        {
            definitions[J.S(n, "name", "")] = n;
            foreach (object child in J.List(J.Get(n, "children"))) Index(J.Map(child));
        }

        /// <summary>
        /// Removes the actions listed in hidden from the supported set, from every popup menu
        /// (recursing into submenus) and from the toolbars. It then replaces the N33 item with a
        /// reboot item and appends a hashrate-recount item to the right-click menu.
        /// </summary>
        void SimplifyMenus()
        {
            var hidden = new HashSet<string>(new[] { "actChangeLog", "act1KeySetVMem" });
            supported.ExceptWith(hidden);
            Action<ToolStripItemCollection> prune = null;
            prune = items => {
                // Iterates over a copy because items are removed from the collection during the
                // loop.
                foreach (ToolStripItem it in items.Cast<ToolStripItem>().ToArray()) {
                    string a = definitions.TryGetValue(it.Name, out var d) ? J.S(J.Map(J.Get(d, "props")), "Action", "") : "";
                    if (hidden.Contains(a)) { items.Remove(it); it.Dispose(); }
                    else if (it is ToolStripMenuItem m && m.DropDownItems.Count > 0) prune(m.DropDownItems);
                }
                // Walks backwards so removals do not shift unvisited indexes. [Sep, A, Sep, Sep,
                // B, Sep] loses the trailing, doubled and leading separators and becomes [A, Sep,
                // B].
                for (int i = items.Count - 1; i >= 0; i--)
                    if (items[i] is ToolStripSeparator && (i == 0 || i == items.Count - 1 || items[i - 1] is ToolStripSeparator)) { var sep = items[i]; items.RemoveAt(i); sep.Dispose(); }
            };
            foreach (ContextMenuStrip m in menus.Values) prune(m.Items);
            foreach (var pair in view.Named) {
                if (hidden.Contains(J.S(view.Properties[pair.Key], "Action", ""))) {
                    pair.Value.Visible = false;
                    view.Properties[pair.Key]["Visible"] = false;
                }
            }
            // ToolButton4 is hidden and btnDelLog takes its Left in both the property and the
            // control, so ArrangeToolbar, which sorts by Left, places the clear-log button in that
            // slot.
            var buttonTest = view.Named["ToolButton4"];
            buttonTest.Visible = false;
            view.Properties["ToolButton4"]["Visible"] = false;
            var clearLog = view.Named["btnDelLog"];
            view.Properties["btnDelLog"]["Left"] = J.I(view.Properties["ToolButton4"], "Left", 0);
            clearLog.Left = buttonTest.Left;
            ContextMenuStrip right = menus["PopupMenuRight"];
            // The N33 item is disposed and a new mmiReboot item is inserted at the same index, so
            // the menu order stays the same while clicks go to Run("mmiReboot").
            if (right.Items["N33"] is ToolStripMenuItem ambiguousReboot) {
                int position = right.Items.IndexOf(ambiguousReboot);
                right.Items.Remove(ambiguousReboot); ambiguousReboot.Dispose();
                var reboot = new LightResourceMenuItem { Name = "mmiReboot", Text = "重启矿机" };
                reboot.Click += (s, e) => Run("mmiReboot");
                right.Items.Insert(position, reboot);
            }
            // Appended after a separator at the end of the right-click menu; it routes to Run with
            // its own name.
            var clear = new LightResourceMenuItem { Name = "mmiRecountHashrate", Text = "重新统计算力",
                ToolTipText = "清除所选矿机的旧日均统计，从当前时刻重新采样；不重启挖矿。" };
            clear.Click += (s, e) => Run("mmiRecountHashrate");
            right.Items.Add(new ToolStripSeparator()); right.Items.Add(clear);
        }

        /// <summary>
        /// Adds a delete-selected item to the btnOther drop-down that runs N1; nothing is added
        /// when the button has no menu.
        /// </summary>
        void WireDeleteMenu()
        {
            ContextMenuStrip more = view.Named["btnOther"].ContextMenuStrip;
            if (more == null) return;
            var item = new LightResourceMenuItem { Name = "mmiDeleteSelected", Text = "一键删除矿机" };
            item.Click += (s, e) => Run("N1");
            more.Items.Add(new ToolStripSeparator()); more.Items.Add(item);
        }

        void FixToolButtons()
        {
            ArrangeToolbar("ToolBar1"); ArrangeToolbar("ToolBar2");
        }

        /// <summary>
        /// Each menu is built from the full form definition and the menu's name, with Run as the
        /// click handler and the supported set deciding which items are enabled.
        /// </summary>
        ContextMenuStrip BuildMenu(Dictionary<string, object> node)
        {
            return LightResourceMenu.Create(DfmView.Definition("frmLanSvrMain"), J.S(node, "name", ""),
                Run, key => supported.Contains(key));
        }

        /// <summary>
        /// The first four drop-down items of mmiAddGroup are fixed; everything after them is
        /// rebuilt from the settings' groups list each time the menu opens.
        /// </summary>
        void PopulateGroups()
        {
            ToolStripMenuItem groups = menus["PopupMenuRight"].Items.OfType<ToolStripMenuItem>().First(x => x.Name == "mmiAddGroup");
            while (groups.DropDownItems.Count > 4) groups.DropDownItems.RemoveAt(4);
            foreach (string group in J.List(J.Get(settings.Snapshot(), "groups")).Select(Convert.ToString)) {
                // A per-iteration copy bound to the click handler. Each click checks N11 rights
                // and the ticked targets at click time, not when the menu was built.
                string captured = group;
                groups.DropDownItems.Add(captured, null, (a, e) => {
                    if (!Authorized("N11")) return;
                    string[] ids = Targets();
                    if (ids.Length > 0) { fleet.Metadata(ids, "group", captured); RefreshFleet(); }
                });
            }
        }

        /// <summary>
        /// Routes clicks on designed controls by name. The three log buttons also act as a radio
        /// group, so only the clicked one stays selected.
        /// </summary>
        void OnResourceClick(string name)
        {
            if (name == "btnLogAll" || name == "btnLogError" || name == "btnNewVer")
                foreach (string b in new[] { "btnLogAll", "btnLogError", "btnNewVer" })
                    ((LightButton)view.Get<Button>(b)).Selected = b == name;
            // These buttons show their drop-down menu just under themselves and do nothing else.
            if (name == "btnOther" || name == "Button1") {
                var box = view.Named[name]; box.ContextMenuStrip.Show(box, new Point(0, box.Height)); return;
            }
            // Locking requires at least one user account: with none, the rights dialog opens
            // first, and if no user exists afterwards the click is ignored. Locking logs out;
            // unlocking needs a successful PromptLogin.
            if (name == "btnLock") {
                if (!locked) {
                    if (!access.HasUsers) {
                        using (var first = new RightsDialog(access)) first.ShowDialog(this);
                        if (!access.HasUsers) return;
                    }
                    locked = true;
                    access.Logout();
                } else if (access.PromptLogin(this)) locked = false;
                view.TextOf("btnLock", "");
                ((LightButton)view.Get<Button>("btnLock")).Selected = locked;
                // The function panel is tinted with the selection color while locked, as a visible
                // cue that every action is blocked.
                view.Get<Control>("PanelFunc").BackColor = locked ? LightStyle.Selection : LightStyle.Surface;
                // The network is told the new operator, which is empty or changed after logout or
                // login.
                if (network != null) network.Operator = access.Operator;
            } else if (name == "btnScreenCtrl") Run("actRemote");
            else if (name == "btnInstall") { var box = view.Named[name]; box.ContextMenuStrip.Show(box, new Point(0, box.Height)); }
            else if (name == "lblUpdate") Run("actUpdateServer");
            else if (name == "btnLogAll") { logKind = 0; logWorker = ""; logRevision = -1; RefreshLogs(); }
            else if (name == "btnLogError") { logKind = 3; logWorker = ""; logRevision = -1; RefreshLogs(); }
            else if (name == "btnNewVer") { logKind = 4; logWorker = ""; logRevision = -1; RefreshLogs(); if (!offline) updateNotifications.CheckAsync(DateTime.UtcNow, true); }
            else if (name == "btnDelLog") menus["pmDelLog"].Show(view.Named[name], new Point(0, 25));
            else if (name == "SpeedButton1") Run("actRepairLog");
            else { var p = view.Properties[name]; if (J.S(p, "Action", "") != "") Run(J.S(p, "Action", "")); }
        }

        /// <summary>
        /// Callers return when this is empty, so the hint box is the only feedback for acting with
        /// nothing ticked.
        /// </summary>
        string[] Targets()
        {
            string[] v = Grid.Targets();
            if (v.Length == 0) LightMessageBox.Show(this, "请先勾选要操作的矿机。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return v;
        }

        /// <summary>
        /// The lock is checked before the user's rights, so a locked console always shows the lock
        /// message whatever the rights are.
        /// </summary>
        bool Authorized(string action)
        {
            if (locked) { LightMessageBox.Show(this, "群控已锁定，请先解锁。"); return false; }
            if (!access.Can(action)) { LightMessageBox.Show(this, "当前用户没有此操作权限。"); return false; }
            return true;
        }

        /// <summary>
        /// Clears the stored history and fleet hash counters for the ticked miners and samples
        /// again at once. It writes one log entry per miner still in the fleet and one summary
        /// entry with the count.
        /// </summary>
        void RecountHashrate()
        {
            string[] ids = Targets(); if (ids.Length == 0) return;
            history.Reset(ids);
            fleet.ResetHashStatistics(ids);
            // Anchor the fresh trailing-period baseline immediately so the UI and
            // auto recovery cannot retain or recompute from the pre-reset counter.
            history.Sample(fleet.Snapshot(), DateTime.UtcNow);
            history.Save();
            RefreshFleet();
            foreach (string id in ids) { var w = fleet.Find(id); if (w != null) logs.Add(id, w.Name, "重新统计算力：已清除旧日均统计，从当前时刻重新采样；挖矿继续运行。", 2, false); }
            logs.Add("", access.Operator, "重新统计算力：" + ids.Length + " 台", 2, true);
        }

        /// <summary>
        /// Asks before sending, naming up to five miners. With seven ticked, the box lists five
        /// names followed by "…". The default button is No.
        /// </summary>
        void ConfirmSend(string title, Dictionary<string, object> command)
        {
            string[] ids = Targets(); if (ids.Length == 0) return;
            string names = string.Join("、", ids.Take(5).Select(id => fleet.Find(id).Name)) + (ids.Length > 5 ? "…" : "");
            if (LightMessageBox.Show(this, "对勾选的 " + ids.Length + " 台矿机执行" + title + "？\n" + names, title,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                Send(ids, command);
        }

        /// <summary>
        /// An async void entry point for fire-and-forget sends. Cancellation is ignored. Other
        /// errors are shown only while the form is alive and not shutting down; otherwise they are
        /// swallowed, so closing never raises a box.
        /// </summary>
        async void Send(string[] ids, Dictionary<string, object> command)
        {
            try { await SendAsync(ids, command); }
            catch (OperationCanceledException) { }
            catch (Exception x) when (!IsDisposed && !Disposing && !commandCancellation.IsCancellationRequested)
            { LightMessageBox.Show(this, UserText.Error(x), "操作失败"); }
            catch (Exception) { }
        }

        /// <summary>
        /// Dispatches a command to the given miners. Preview mode only shows a message. Partial
        /// failures are listed with each miner's name, or its raw id when the fleet no longer knows
        /// it.
        /// </summary>
        async Task SendAsync(string[] ids, Dictionary<string, object> command)
        {
            if (offline) { LightMessageBox.Show(this, "当前为离线预览模式。"); return; }
            bool stop = J.S(command, "cmd", "") == "stop" || J.S(command, "cmd", "") == "stop_batch";
            // Ids are made distinct case-insensitively. For stop commands, pendingStops.Add also
            // drops ids whose stop is still running: with A pending, ["A", "a", "B"] becomes
            // ["B"]. Only ids this call added are removed in the finally block.
            ids = ids.Distinct(StringComparer.OrdinalIgnoreCase).Where(id => !stop || pendingStops.Add(id)).ToArray();
            if (ids.Length == 0) return;
            command = J.Clone(command);
            try {
                List<Dictionary<string, object>> results = null;
                // When any target needs core preparation for this command, the synchronous
                // Dispatch runs inside a modal TransferDialog that supplies the token and
                // progress; any result other than OK ends the send.
                if (ids.Select(fleet.Find).Any(w => Network.NeedsCorePreparation(w, J.S(command, "cmd", "")))) {
                    using (var transfer = new TransferDialog("准备切换内核", J.S(command, "corename", ""), (token, progress) =>
                        results = network.Dispatch(ids, command, token, progress)))
                        if (transfer.ShowDialog(this) != DialogResult.OK) return;
                } else {
                    // Keep menu, button, remote-screen and emergency-warning sends
                    // cancellable with application shutdown.
                    view.TextOf("StatusBar1", "正在发送操作，共 " + ids.Length + " 台，执行结果见右侧维护日志");
                    results = await network.DispatchAsync(ids, command, commandCancellation.Token);
                }
                // The form may have closed while the dispatch was awaited, and the checks below
                // then touch no controls.
                if (IsDisposed || Disposing || commandCancellation.IsCancellationRequested) return;
                // A result counts as delivered only when its "sent" flag is set; the failure list
                // is built from the remaining results.
                int count = results.Count(r => J.B(r, "sent", false));
                view.TextOf("StatusBar1", "正在处理 " + count + " / " + ids.Length + " 台，结果见右侧维护日志");
                if (count != ids.Length)
                    LightMessageBox.Show(this, string.Join(Environment.NewLine,
                        results.Where(r => !J.B(r, "sent", false)).Select(r => (fleet.Find(J.S(r, "id", "")) == null ? J.S(r, "id", "") : fleet.Find(J.S(r, "id", "")).Name) + "：" + J.S(r, "error", ""))),
                        "部分发送失败");
                RefreshLogs();
            } finally {
                if (stop) foreach (string id in ids) pendingStops.Remove(id);
            }
        }

        /// <summary>
        /// The trimmed group name is appended to the settings' groups without duplicates and then
        /// assigned to the ticked miners. A blank or cancelled name changes nothing.
        /// </summary>
        void AddGroup()
        {
            string[] ids = Targets(); if (ids.Length == 0) return;
            string name = ResourceDialog.Input(this, "新建分组", "分组名称：", "");
            if (string.IsNullOrWhiteSpace(name)) return; name = name.Trim();
            settings.Update(d => d["groups"] = J.List(J.Get(d, "groups")).Select(Convert.ToString).Concat(new[] { name }).Distinct().Cast<object>().ToArray());
            fleet.Metadata(ids, "group", name);
        }

        /// <summary>
        /// Power action guarded by a random code from 1000 to 9998, since Next's upper bound is
        /// exclusive. The radio index picks the command: 2 sends "wol", 0 "reboot_batch" and any
        /// other "shutdown_batch".
        /// </summary>
        void PowerDialog()
        {
            string[] ids = Targets(); if (ids.Length == 0) return;
            using (var d = new ResourceDialog("frmBatchShutdown")) {
                string code = new Random().Next(1000, 9999).ToString();
                // The menu provides the exact power choice; asking for a second
                // duplicate choice allowed selecting the wrong action while typing.
                d.View.TextOf("Label1", "请输入操作验证码：" + code);
                d.View.Get<Label>("Label1").Width = 275; d.View.TextOf("edtCode", "");
                var choice = d.View.Get<LightRadioGroup>("rg1");
                d.View.Get<Button>("btn2").DialogResult = DialogResult.Cancel;
                d.Ok("btn1", () => {
                    // A wrong code throws inside the Ok handler, so nothing is sent for that
                    // attempt.
                    if (d.View.TextOf("edtCode") != code) throw new ArgumentException("验证码不匹配");
                    Send(ids, new Dictionary<string, object> { ["cmd"] = choice.SelectedIndex == 2 ? "wol" : choice.SelectedIndex == 0 ? "reboot_batch" : "shutdown_batch" });
                });
                d.ShowDialog(this);
            }
        }

        /// <summary>
        /// The trash option starts ticked. A clean command is sent only if at least one of the two
        /// options is still ticked after OK.
        /// </summary>
        void CleanDialog()
        {
            string[] ids = Targets(); if (ids.Length == 0) return;
            using (var d = new ResourceDialog("frmCleanOptions")) {
                d.View.Get<CheckBox>("cbCleanTrash").Checked = true;
                if (d.ShowDialog(this) == DialogResult.OK) {
                    bool core = d.View.Get<CheckBox>("cbCleanCore").Checked;
                    bool trash = d.View.Get<CheckBox>("cbCleanTrash").Checked;
                    if (core || trash) Send(ids, new Dictionary<string, object> { ["cmd"] = "clean", ["clean_core"] = core, ["clean_trash"] = trash });
                }
            }
        }

        /// <summary>
        /// The dialog's worker source looks up the ids again on every call and drops miners no
        /// longer in the fleet. CanApply re-checks rights at apply time, since the console can be
        /// locked while the dialog is open.
        /// </summary>
        void ShowOverclock(string[] ids, IWin32Window owner)
        {
            if (ids.Length == 0 || !Authorized("actOverlockBatch")) return;
            using (var d = new HiveOverclockDialog(() => ids.Select(fleet.Find).Where(w => w != null).ToArray(), offline,
                (targets, command) => Send(targets, command), settings, fleet, network)) {
                d.CanApply = () => Authorized("actOverlockBatch");
                d.ShowDialog(owner);
            }
        }

        /// <summary>
        /// The parameter dialog can open overclocking for the same ids, and it is told whether the
        /// targets are Linux; its Command is sent only on OK.
        /// </summary>
        void BatchSettings()
        {
            string[] ids = Targets(); if (ids.Length == 0) return;
            using (var d = new BatchParameterDialog(owner => ShowOverclock(ids, owner),
                Packages.LinuxTargets(ids.Select(fleet.Find)), ids.Select(fleet.Find).ToArray()))
                if (d.ShowDialog(this) == DialogResult.OK) Send(ids, d.Command);
        }

        /// <summary>
        /// Acts on the current row rather than the ticked set. The command is sent only when it
        /// holds more than one entry.
        /// </summary>
        void DeviceSettings()
        {
            if (Grid.CurrentRow == null) return;
            var worker = fleet.Find((string)Grid.CurrentRow.Tag); if (worker == null) return;
            using (var d = new WorkerSettingsDialog(worker, owner => ShowOverclock(new[] { worker.Id }, owner)))
                if (d.ShowDialog(this) == DialogResult.OK && d.Command.Count > 1) Send(new[] { worker.Id }, d.Command);
        }

        /// <summary>
        /// Linux workers open their web page. Windows workers get one remote-screen window, whose
        /// sender dispatches synchronously and throws an IOException joining every error when no
        /// result was sent.
        /// </summary>
        void Remote()
        {
            if (Grid.CurrentRow == null) return;
            var worker = fleet.Find((string)Grid.CurrentRow.Tag);
            if (offline) { LightMessageBox.Show(this, "当前为离线预览模式。"); return; }
            if (OsCompatibility.IsLinux(worker)) { OsWeb.OpenPage(this, settings, worker); return; }
            if (remote != null && !remote.IsDisposed) { remote.Activate(); return; }
            remote = new RemoteScreenForm(worker, settings, command => {
                var results = network.Dispatch(new[] { worker.Id }, command);
                if (!results.Any(r => J.B(r, "sent", false)))
                    throw new IOException(string.Join("；", results.Select(r => J.S(r, "error", ""))));
                return true;
            }, network, false);
            remote.Show(this);
        }

        /// <summary>
        /// actInstallDrv maps to driver, actUpdateClient to client, and any other action to server.
        /// Server updates need no ticked miners. Client and driver installs require targets, and
        /// mixing platforms is reported through the exception from LinuxTargets.
        /// </summary>
        void Install(string action)
        {
            if (offline) { LightMessageBox.Show(this, "当前为离线预览模式。"); return; }
            string target = action == "actInstallDrv" ? "driver" : action == "actUpdateClient" ? "client" : "server";
            string[] ids = target == "server" ? new string[0] : Targets(); if (target != "server" && ids.Length == 0) return;
            bool linux = false; try { linux = target != "server" && Packages.LinuxTargets(ids.Select(fleet.Find)); }
            catch (Exception x) { LightMessageBox.Show(this, UserText.Error(x), target == "driver" ? "升级驱动" : "升级客户端"); return; }
            // Linux clients older than 1.6.34 must be stopped before they are updated.
            try { if (target == "client" && linux
                    && ids.Select(fleet.Find).Any(w => !OsCompatibility.AtLeast(w, "1.6.34")
                        && (J.B(w.Data, "running", false) || J.B(w.Data, "task_active", false))))
                    throw new InvalidOperationException("请先停止挖矿，确认设备已停止后再升级。"); }
            catch (Exception x) { LightMessageBox.Show(this, UserText.Error(x), "升级客户端"); return; }
            // Driver installs are handled completely by DriverDialog; the package dialog below is
            // only for client and server.
            if (target == "driver") { using (var drv = new DriverDialog(settings, ids.Select(fleet.Find).ToArray(), network, logs)) drv.ShowDialog(this); return; }
            using (var d = new PackageDialog(settings, target, linux, false,
                target == "client" ? ids.Select(id => J.S(fleet.Find(id).Data, "app_ver", "")).ToArray() : null)) {
                if (d.ShowDialog(this) == DialogResult.OK) {
                    // A server update launches the staged self-update and closes this form after a
                    // second confirmation. Client installs confirm with a text that mentions a
                    // reboot when the command requests one.
                    if (target == "server") {
                        string stage = d.UpdateStage;
                        if (LightMessageBox.Show(this, "升级包校验通过，关闭并升级群控？", "升级群控",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                        { SelfUpdate.Launch(stage, settings.Root); Close(); }
                    } else if (LightMessageBox.Show(this, "对勾选的 " + ids.Length + " 台矿机" + (target == "driver" ? "安装驱动/工具" : linux ? "升级 Linux 客户端（1.6.34+ 自动停矿并恢复原任务；较旧客户端须先停矿）" : "升级矿工") + "？" + (J.B(d.Command, "reboot", false) ? "\n安装完成后将重启矿机。" : ""), d.Text,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes) Send(ids, d.Command);
                }
            }
        }

        /// <summary>
        /// Column 9 edits a worker's target hashrate and needs setTarget rights; the other hash
        /// columns open its history. The worker is looked up among the displayed rows, so a row
        /// hidden by filters does nothing.
        /// </summary>
        void HashAction(string id, int column)
        {
            Worker w = Grid.Displayed.FirstOrDefault(x => x.Id == id); if (w == null) return;
            if (column == 9) {
                if (!Authorized("setTarget")) return;
                string text = ResourceDialog.Input(this, "目标算力 - " + w.Name, "目标算力（" + J.S(w.Data, "unit", "") + "）：", J.S(w.Data, "target_speed", J.S(w.Data, "speed", "0")));
                // A cancelled input returns null and changes nothing. Input that does not parse as
                // a number in the current culture is rejected with a message.
                if (text == null) return;
                if (!double.TryParse(text, out double speed)) { LightMessageBox.Show(this, "请输入有效算力"); return; }
                history.Target(w, speed); RefreshFleet();
            } else using (var d = new HistoryDialog(history, w)) d.ShowDialog(this);
        }

        /// <summary>
        /// Runs every ten ticks. Sampling happens on every call, even offline, while the guard only
        /// covers the recovery part. Each recovery item is logged and then dispatched on the thread
        /// pool one at a time; errors end the pass and are logged.
        /// </summary>
        async void Monitor()
        {
            if (monitoring) return;
            List<Worker> snapshot = fleet.Snapshot();
            // Sampling must never depend on whether warning email is configured, muted,
            // or whether a recovery action can be sent.
            history.Sample(snapshot, DateTime.UtcNow);
            if (offline || network == null) return;
            // Evaluate after sampling but do not overlap two sends for the same miner.
            monitoring = true;
            try {
                foreach (var item in recovery.Evaluate(snapshot, DateTime.UtcNow)) {
                    // Stop dispatching once this form has been disposed.
                    if (IsDisposed) break;
                    logs.Add(item.Item1, "自动恢复", item.Item3, 2, true);
                    await Task.Run(() => network.Dispatch(new[] { item.Item1 }, item.Item2, CancellationToken.None, null, "自动恢复"));
                }
            } catch (OperationCanceledException) { }
            catch (Exception x) { logs.Add("", "自动恢复", UserText.Error(x), 3); }
            finally { monitoring = false; }
        }

        /// <summary>
        /// Renames the ticked miners as prefix plus a zero-padded number in selection order. Prefix
        /// "rig" with length 3 gives rig001, rig002 and so on. Each rename is a separate Send, so
        /// one failure does not stop the others.
        /// </summary>
        void RenameWorkers()
        {
            string[] ids = Targets(); if (ids.Length == 0) return;
            using (var d = new ResourceDialog("frmAutoWorkerName")) {
                d.View.TextOf("Edit1", "");
                d.Ok("Button1", () => {
                    // The number length must be 2 to 30, and the prefix plus the length at most 64
                    // characters with no control characters; breaking a rule throws before any
                    // command is sent.
                    if (!int.TryParse(d.View.TextOf("Edit2"), out int width) || width < 2 || width > 30) throw new ArgumentException("编号长度须为 2–30");
                    string prefix = d.View.TextOf("Edit1"); if (prefix.Length + width > 64 || prefix.Any(char.IsControl)) throw new ArgumentException("矿工名过长或无效");
                    // Give each selected miner its own numbered name, in selection order.
                    for (int i = 0; i < ids.Length; i++)
                        Send(new[] { ids[i] }, new Dictionary<string, object> { ["cmd"] = "set_worker", ["worker"] = prefix + (i + 1).ToString(new string('0', width)) });
                });
                d.ShowDialog(this);
            }
        }

        /// <summary>
        /// Offers every visible column except column 0, in display order. The checked-list indexes
        /// line up with cols, so the Where index picks the chosen columns. It writes a header row
        /// plus one row per displayed worker.
        /// </summary>
        void ExportWorkers()
        {
            using (var d = new ResourceDialog("frmExport")) {
                var list = d.View.Get<CheckedListBox>("clbCols");
                var cols = Grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Index > 0 && c.Visible).OrderBy(c => c.DisplayIndex).ToArray();
                list.Items.AddRange(cols.Select(c => c.HeaderText).ToArray()); for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, true);
                d.View.Get<Button>("SpeedButton1").Click += (a, e) => { using (var save = new SaveFileDialog { Filter = "CSV 文件|*.csv", FileName = "矿机数据.csv" }) if (save.ShowDialog(d) == DialogResult.OK) d.View.TextOf("edtFileName", save.FileName); };
                d.Ok("Button1", () => {
                    if (d.View.TextOf("edtFileName") == "") throw new ArgumentException("请选择保存文件");
                    var selected = cols.Where((c, i) => list.GetItemChecked(i)).ToArray();
                    if (selected.Length == 0) throw new ArgumentException("请选择数据项");
                    var rows = new List<string[]> { selected.Select(c => c.HeaderText).ToArray() };
                    rows.AddRange(Grid.Displayed.Select(w => selected.Select(c => FleetGrid.Value(w, c.Index)).ToArray()));
                    Export.Csv(d.View.TextOf("edtFileName"), rows);
                });
                d.ShowDialog(this);
            }
        }

        /// <summary>
        /// Exports the worker-log filter applied to the raw snapshot, not the compacted view, so
        /// merged follow-up rows shown in the grid appear as separate rows in the file.
        /// </summary>
        void ExportLogs()
        {
            using (var save = new SaveFileDialog { Filter = "CSV 文件|*.csv", FileName = "矿机日志.csv" })
                if (save.ShowDialog(this) == DialogResult.OK) {
                    var rows = new List<string[]> { new[] { "时间", "矿工名", "日志" } };
                    rows.AddRange(FilteredLogs().Select(d => new[] { J.S(d, "time", ""), J.S(d, "worker", ""), J.S(d, "msg", "") }));
                    Export.Csv(save.FileName, rows);
                }
        }

        /// <summary>
        /// The predicate decides which entries are removed, and only after a Yes; the default
        /// button is No.
        /// </summary>
        void ClearLogs(Func<Dictionary<string, object>, bool> predicate)
        {
            if (LightMessageBox.Show(this, "确定清空这些日志？", "清空日志", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes) logs.Clear(predicate);
        }

        /// <summary>
        /// Splitter1 drags the log panel's height and Splitter2 the repair panel's width. Both are
        /// measured in screen coordinates from the press point. Each iteration's locals are
        /// captured separately, so the two splitters do not share drag state.
        /// </summary>
        void WireSplitters()
        {
            foreach (string name in new[] { "Splitter1", "Splitter2" }) {
                Control splitter = view.Named[name];
                bool vertical = name == "Splitter2";
                bool dragging = false;
                Point origin = Point.Empty;
                int initial = 0;
                splitter.Cursor = vertical ? Cursors.VSplit : Cursors.HSplit;
                splitter.MouseDown += (a, e) => { if (e.Button != MouseButtons.Left) return; origin = splitter.PointToScreen(e.Location); initial = J.I(view.Properties[vertical ? "PanelRepairLog" : "Panel3"], vertical ? "Width" : "Height", 0); dragging = true; splitter.Capture = true; };
                // Dragging right or down shrinks the panel. An initial width of 400 dragged 50 px
                // right gives 350, clamped to at least 150 and at most client width minus 400;
                // heights are clamped between 100 and client height minus 200.
                splitter.MouseMove += (a, e) => { if (!dragging) return; Point p = splitter.PointToScreen(e.Location); int value = initial - (vertical ? p.X - origin.X : p.Y - origin.Y); view.Properties[vertical ? "PanelRepairLog" : "Panel3"][vertical ? "Width" : "Height"] = Math.Max(vertical ? 150 : 100, Math.Min(vertical ? ClientSize.Width - 400 : ClientSize.Height - 200, value)); view.PerformLayout(); view.Named["Panel3"].PerformLayout(); };
                splitter.MouseUp += (a, e) => { dragging = false; splitter.Capture = false; };
            }
        }

        void ApplyColumns(IEnumerable<int> values)
        {
            Grid.ConfigureColumns(values);
        }

        /// <summary>
        /// Settings migrations run before anything is read. Panel sizes use saved values or the
        /// designed ones, with the repair panel at 40% of the client width: 1000 px gives 400, then
        /// clamped to the range 150 to 600.
        /// </summary>
        void LoadView()
        {
            FanColumns.Migrate(settings);
            FleetGrid.RemoveRetiredViewColumns(settings);
            var c = settings.Snapshot();
            // Absent explicit user values, use the designed log panel sizes.
            view.Properties["Panel3"]["Height"] = Math.Max(100, Math.Min(ClientSize.Height - 200, J.I(c, "log_height", UiDpi.Px(281))));
            view.Properties["PanelRepairLog"]["Width"] = Math.Max(150, Math.Min(ClientSize.Width - 400, J.I(c, "repair_width", (int)(ClientSize.Width * 0.4))));
            view.PerformLayout(); view.Named["Panel3"].PerformLayout();
            if (J.Get(c, "visible_columns") != null) ApplyColumns(J.List(J.Get(c, "visible_columns")).Select(Convert.ToInt32));
            // Layout entries are applied in ascending order so display indexes settle predictably.
            // Widths are clamped to 24–1000, and only columns from index 2 onward move, never
            // before position 2, so the first two columns stay in place.
            foreach (object layout in J.List(J.Get(c, "column_layout")).OrderBy(x => J.I(J.Map(x), "order", 0))) {
                Dictionary<string, object> item = J.Map(layout); int index = J.I(item, "index", -1);
                if (index >= 0 && index < Grid.Columns.Count) { Grid.Columns[index].Width = Math.Max(24, Math.Min(1000, J.I(item, "width", 64))); if (index >= 2) Grid.Columns[index].DisplayIndex = Math.Max(2, Math.Min(Grid.Columns.Count - 1, J.I(item, "order", index))); }
            }
        }

        /// <summary>
        /// Stores mode, panel sizes, visible columns and column layout. When a named view is
        /// active, its columns and layout are overwritten too, so switching away and back restores
        /// the current arrangement.
        /// </summary>
        void SaveView()
        {
            settings.Update(d => {
                d["fleet_display_mode"] = overviewMode ? "overview" : "details";
                d["log_height"] = J.I(view.Properties["Panel3"], "Height", 0);
                d["repair_width"] = J.I(view.Properties["PanelRepairLog"], "Width", 0);
                d["visible_columns"] = Grid.ConfiguredColumns().Cast<object>().ToArray();
                d["column_layout"] = CaptureLayout(Grid);
                string active = J.S(d, "active_view", "");
                if (active != "") {
                    var views = J.List(J.Get(d, "views")).Select(J.Map).ToArray();
                    Dictionary<string, object> view = views.FirstOrDefault(v => J.S(v, "name", "") == active);
                    if (view != null) { view["columns"] = d["visible_columns"]; view["layout"] = d["column_layout"]; d["views"] = views; }
                }
            });
        }

        /// <summary>
        /// Redraws grid, overview and status bar from one fleet snapshot. Reboot counts are shown
        /// relative to saved offsets, never below zero: a count of 7 with offset 5 shows 2, and
        /// with offset 9 shows 0.
        /// </summary>
        public void RefreshFleet()
        {
            var cfg = settings.Snapshot(); var workers = fleet.Snapshot(); history.Enrich(workers, DateTime.UtcNow);
            var offsets = J.Map(J.Get(cfg, "reboot_offsets"));
            foreach (var w in workers) if (offsets.ContainsKey(w.Id)) w.Data["reboot_count"] = Math.Max(0, J.I(w.Data, "reboot_count", 0) - J.I(offsets, w.Id, 0));
            Grid.RefreshFleet(workers, J.I(cfg, "offline_seconds", 300), J.I(cfg, "warn_temp", 80),
                !overviewMode);
            RefreshOverview(workers, J.I(cfg, "offline_seconds", 300));
            // Records the revision that was drawn, so the timer skips the fleet redraw until the
            // fleet changes or the fifth-tick refresh comes round.
            fleetRevision = fleet.Revision;
            Worker[] all = workers.ToArray();
            Worker[] online = all.Where(w => w.Online(DateTime.UtcNow, J.I(cfg, "offline_seconds", 0))).ToArray();
            int gpus = online.Sum(w => J.I(w.Data, "gpu_count", 0));
            // Busy GPUs are counted only on running online miners. Without a manual count, the GPU
            // entries with a positive "s" value are counted; otherwise the manual count is used.
            // Idle is the total minus busy, floored at zero.
            int busy = online.Where(w => J.I(w.Data, "running", 0) == 1).Sum(w => w.ManualGpuCount < 0 ? J.List(J.Get(w.Data, "gpu")).Select(J.Map).Count(g => J.D(g, "s", 0) > 0) : w.ManualGpuCount);
            double power = online.Sum(w => J.D(w.Data, "power", 0));
            // The portal state is shown only when a network exists and enable_kwqk is set;
            // otherwise it is an empty string.
            view.Get<NativeStatusBar>("StatusBar1").UpdateValues(all.Length, Grid.CheckedIds.Count, online.Length, busy, Math.Max(0, gpus - busy), power, TrafficRate(),
                network != null && J.B(cfg, "enable_kwqk", false) ? network.PortalConnected ? "在线" : "离线" : "",
                HashrateSummary.Totals(online.Select(w => w.Data)));
        }

        void ObserveLog(string id, string name, string message, int kind)
        {
            // A miner reporting that its software started resets its recovery state.
            if (id != "" && message == "软件运行") recovery.SoftwareStarted(id);
        }

        /// <summary>
        /// Runs every ten ticks. Offline miners that have ever been seen are reported once. A drop
        /// in the GPU count is mailed on every pass while it lasts. Temperature and CPU warnings
        /// are logged and mailed at most once per ten minutes per miner.
        /// </summary>
        void CheckWarnings()
        {
            mail.MutedUntil = muteUntil;
            if (!offline && network != null && DateTime.UtcNow >= muteUntil) releaseMail.Tick(DateTime.UtcNow, commandCancellation.Token);
            var cfg = settings.Snapshot();
            foreach (var w in fleet.Snapshot()) {
                bool online = w.Online(DateTime.UtcNow, J.I(cfg, "offline_seconds", 0));
                if (!online) {
                    if (w.Seen != DateTime.MinValue && warnedOffline.Add(w.Id)) { logs.Add(w.Id, w.Name, "矿机离线", 3); mail.Notify(2, w.Id, w.Name, "矿机离线"); }
                    continue;
                }
                warnedOffline.Remove(w.Id);
                if (J.I(w.Data, "running", 0) == 1 && J.B(w.Data, "stats_valid", false)
                    && J.List(J.Get(w.Data, "gpu")).Length > 0 && J.List(J.Get(w.Data, "gpu")).Length < J.I(w.Data, "gpu_count", 0))
                    mail.Notify(3, w.Id, w.Name, "矿机掉卡：内核报告显卡数量减少");
                // Hottest reported GPU temperature, or 0 when the worker reports no GPUs.
                double temp = J.List(J.Get(w.Data, "gpu")).Select(J.Map).Select(g => J.D(g, "t", 0))
                    .DefaultIfEmpty(0).Max();
                // Temperature is tested before CPU, so a hot and busy miner only gets the GPU
                // warning. A warn_temp of 0 disables temperature warnings and a warn_cpu of 0
                // disables CPU warnings.
                string warn = J.I(cfg, "warn_temp", 0) > 0 && temp >= J.I(cfg, "warn_temp", 0) ? "GPU 高温：" + temp + "℃"
                    : J.I(cfg, "warn_cpu", 80) > 0 && J.D(w.Data, "cpu_usage", 0) >= J.I(cfg, "warn_cpu", 80) ? "CPU 使用率高"
                    : "";
                // A warning 5 minutes after the last one for the same miner is skipped; one 10 or
                // more minutes later is logged and mailed again.
                if (warn != "" && DateTime.UtcNow >= muteUntil && !(warnings.TryGetValue(w.Id, out var at) && (DateTime.UtcNow - at).TotalMinutes < 10)) {
                    warnings[w.Id] = DateTime.UtcNow; logs.Add(w.Id, w.Name, warn, 3); mail.Notify(warn.StartsWith("GPU") ? 4 : 5, w.Id, w.Name, warn);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Cancels any hive operation, detaches the log handler and releases the timer, network
            // and menus only when disposing is true.
            if (disposing) { updateNotifications.Dispose(); if (hiveHandoffCancellation != null) hiveHandoffCancellation.Cancel(); logs.Entry -= ObserveLog; timer.Dispose(); if (network != null) network.Dispose(); foreach (ContextMenuStrip m in menus.Values) m.Dispose(); }
            base.Dispose(disposing);
        }

        // Adds the file-transfer command to the more-tools and right-click menus.
        void WireFileTransferMenu()
        {
            // A new item and separator are made for each menu because a ToolStripItem can belong
            // to only one menu at a time; a missing btnOther menu is skipped.
            foreach (ContextMenuStrip menu in new[] { view.Named["btnOther"].ContextMenuStrip, menus["PopupMenuRight"] }) {
                if (menu == null) continue;
                var item = new LightResourceMenuItem { Name = "actFileTransfer", Text = "一键传输文件…" };
                item.Click += (s, e) => Run("actFileTransfer");
                menu.Items.Add(new ToolStripSeparator()); menu.Items.Add(item);
            }
        }

        /// <summary>
        /// Passes the ticked ids as they are, even an empty array, without the prompt that Targets
        /// shows.
        /// </summary>
        void ShowFileTransfers()
        {
            if (network == null || offline) { LightMessageBox.Show(this, "请在正常运行的局域网群控中使用文件传输。", ""); return; }
            using (var dialog = new FileTransferDialog(network, Grid.Targets(), access.Operator)) dialog.ShowDialog(this);
        }

        /// <summary>
        /// Inserts the three bulk items before N46 in pmOther, or at the end if N46 is missing. On
        /// each opening of the right-click menu, the hive items appear only for Linux targets and
        /// are enabled only when no operation is running and some target is eligible and not busy.
        /// </summary>
        void WireHiveHandoffMenu()
        {
            ContextMenuStrip more = menus["pmOther"];
            int index = more.Items.IndexOfKey("N46"); if (index < 0) index = more.Items.Count;
            var reclaimAll = new LightResourceMenuItem { Name = "reclaimHiveOsAll", Text = "一键接管hive" };
            var returnAll = new LightResourceMenuItem { Name = "returnHiveOs", Text = "一键交还hive" };
            var uninstall = new LightResourceMenuItem { Name = "uninstallHiveOs", Text = "一键卸载轻松OS" };
            more.Items.Insert(index++, reclaimAll);
            more.Items.Insert(index++, returnAll);
            more.Items.Insert(index, uninstall);
            reclaimAll.Click += (_, __) => ReclaimHiveOs(reclaimAll);
            returnAll.Click += (_, __) => ReturnHiveOs(returnAll);
            uninstall.Click += (_, __) => UninstallHiveOs(uninstall);

            var reclaim = new LightResourceMenuItem { Name = "reclaimHiveOs", Text = "接管hive" };
            var handoff = new LightResourceMenuItem { Name = "returnHiveOsRight", Text = "交还hive" };
            ContextMenuStrip right = menus["PopupMenuRight"];
            right.Items.Add(reclaim); right.Items.Add(handoff);
            reclaim.Click += (_, __) => ReclaimHiveOs(reclaim);
            handoff.Click += (_, __) => ReturnHiveOs(handoff);
            right.Opening += (_, __) => {
                Worker[] targets = HiveTargets().Select(fleet.Find).ToArray();
                var cfg = settings.Snapshot();
                bool client = targets.Any(w => w != null && OsCompatibility.IsLinux(w));
                bool eligible = hiveHandoffCancellation == null && targets.Any(w =>
                    HiveHandoffService.SkipReason(w, cfg) == "" && !HiveHandoffState.Busy(cfg, w.Id));
                reclaim.Visible = handoff.Visible = client;
                reclaim.Enabled = handoff.Enabled = eligible;
            };
        }

        /// <summary>
        /// Prefers the ticked miners and falls back to the current row, so a right click on one
        /// unticked row still has a target.
        /// </summary>
        string[] HiveTargets()
        {
            string[] selected = Grid.Targets();
            if (selected.Length > 0) return selected;
            Worker current = OsCurrentWorker();
            return current == null ? new string[0] : new[] { current.Id };
        }

        /// <summary>
        /// Needs both the return and the uninstall rights. An empty eligible set returns without a
        /// message. Missing saved OS passwords are requested first, and a cancel aborts. The
        /// cancellation source is set before the await and cleared in finally, so the menu works
        /// again whether the run succeeds or fails.
        /// </summary>
        async void UninstallHiveOs(ToolStripMenuItem item)
        {
            if (hiveHandoffCancellation != null
                || !Authorized("actReturnHiveOs") || !Authorized("actUninstallOs")) return;
            string[] selected = HiveTargets();
            var cfg = settings.Snapshot();
            Worker[] clients = selected.Select(fleet.Find).Where(w =>
                HiveHandoffService.SkipReason(w, cfg) == "" && !HiveHandoffState.Busy(cfg, w.Id)).ToArray();
            if (clients.Length == 0) return;
            if (offline) { LightMessageBox.Show(this, "离线预览模式不能控制矿机。", "一键卸载轻松OS"); return; }
            // With nothing ticked the confirmation names the single current miner; otherwise it
            // gives the eligible count and how many requested miners are skipped.
            string text = Grid.Targets().Length == 0 ? HiveUninstallService.Confirmation(clients[0])
                : HiveUninstallService.Confirmation(clients.Length, selected.Length - clients.Length);
            if (LightMessageBox.Show(this, text, "一键卸载轻松OS", MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            Worker[] saved = clients.Where(w => J.S(OsWeb.Connection(settings, w), "password_dpapi", "") == "").ToArray();
            if (saved.Length > 0 && !OsWeb.Configure(this, settings, saved)) return;
            var cancellation = new CancellationTokenSource();
            hiveHandoffCancellation = cancellation; item.Enabled = false;
            try {
                // The full requested list is passed, not only the eligible miners; the result
                // array is not used here.
                HiveHandoffResult[] results = await new HiveUninstallService(
                    settings, fleet, logs, access.Operator).RunAsync(selected, cancellation.Token);
            } catch (Exception x) {
                if (!IsDisposed && !Disposing) LightMessageBox.Show(this, UserText.Error(x), "卸载客户端失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                hiveHandoffCancellation = null; cancellation.Dispose();
                if (!IsDisposed && !Disposing) { item.Enabled = true; RefreshLogs(); RefreshFleet(); }
            }
        }

        /// <summary>
        /// Follows the same guard, confirmation, password and cancellation sequence as
        /// UninstallHiveOs, but needs only the reclaim right.
        /// </summary>
        async void ReclaimHiveOs(ToolStripMenuItem item)
        {
            if (hiveHandoffCancellation != null || !Authorized("actReclaimHiveOs")) return;
            string[] selected = HiveTargets();
            var cfg = settings.Snapshot();
            Worker[] targets = selected.Select(fleet.Find).Where(w =>
                HiveHandoffService.SkipReason(w, cfg) == "" && !HiveHandoffState.Busy(cfg, w.Id)).ToArray();
            if (targets.Length == 0) return;
            if (offline) { LightMessageBox.Show(this, "离线预览模式不能控制矿机。", "接管hive"); return; }
            string text = Grid.Targets().Length == 0 ? HiveReclaimService.Confirmation(targets[0])
                : HiveReclaimService.Confirmation(targets.Length, selected.Length - targets.Length);
            if (LightMessageBox.Show(this, text, "接管hive", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            Worker[] saved = targets.Where(w => J.S(OsWeb.Connection(settings, w), "password_dpapi", "") == "").ToArray();
            if (saved.Length > 0 && !OsWeb.Configure(this, settings, saved)) return;
            var cancellation = new CancellationTokenSource();
            hiveHandoffCancellation = cancellation; item.Enabled = false;
            try {
                HiveHandoffResult[] results = await new HiveReclaimService(settings, fleet, logs, access.Operator)
                    .RunAsync(selected, cancellation.Token);
            } catch (Exception x) {
                if (!IsDisposed && !Disposing) LightMessageBox.Show(this, UserText.Error(x), "接管hive失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                hiveHandoffCancellation = null; cancellation.Dispose();
                if (!IsDisposed && !Disposing) { item.Enabled = true; RefreshLogs(); RefreshFleet(); }
            }
        }

        /// <summary>
        /// Unlike reclaim and uninstall, miners with busy handoff state are not filtered out, and
        /// an empty eligible set shows an explanatory message instead of returning silently.
        /// </summary>
        async void ReturnHiveOs(ToolStripMenuItem item)
        {
            if (hiveHandoffCancellation != null || !Authorized("actReturnHiveOs")) return;
            string[] requested = HiveTargets(); if (requested.Length == 0) return;
            var cfg = settings.Snapshot();
            Worker[] targets = requested.Select(fleet.Find)
                .Where(w => HiveHandoffService.SkipReason(w, cfg) == "").ToArray();
            if (targets.Length == 0) { LightMessageBox.Show(this, "请勾选在线的 HiveOS 客户端；Windows 和离线设备不能交还。",
                "一键交还hive", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (offline) { LightMessageBox.Show(this, "离线预览模式不能控制矿机。", "一键交还hive"); return; }
            if (LightMessageBox.Show(this, HiveHandoffService.Confirmation(targets.Length, requested.Length - targets.Length),
                "一键交还hive", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            Worker[] saved = targets.Where(w => J.S(OsWeb.Connection(settings, w), "password_dpapi", "") == "").ToArray();
            if (saved.Length > 0 && !OsWeb.Configure(this, settings, saved)) return;
            var cancellation = new CancellationTokenSource();
            hiveHandoffCancellation = cancellation; item.Enabled = false;
            try {
                // The requested list, not only the eligible miners, goes to the service together
                // with the numeric arguments as written.
                HiveHandoffResult[] results = await new HiveHandoffService(
                    settings, fleet, logs, access.Operator, null, 2000, 240000, null, true).RunAsync(requested, cancellation.Token);
            } catch (Exception x) {
                if (!IsDisposed && !Disposing) LightMessageBox.Show(this, UserText.Error(x), "交还 HiveOS 失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                hiveHandoffCancellation = null; cancellation.Dispose();
                if (!IsDisposed && !Disposing) { item.Enabled = true; RefreshLogs(); RefreshFleet(); }
            }
        }

        /// <summary>
        /// Row and header heights are the larger of 20 scaled px and the font height plus 5, so
        /// headers line up with rows. The time column fits a sample stamp, which has seconds in the
        /// worker log only. The message column is sized by SizeLogContent whenever the grid
        /// resizes.
        /// </summary>
        void SetupLog(DataGridView grid, params string[] columns)
        {
            PoolDialog.Configure(grid, columns);
            ((LightDataGridView)grid).ClipCellText = true;
            grid.ReadOnly = true;
            int rowHeight = Math.Max(UiDpi.Px(20), grid.Font.Height + UiDpi.Px(5));
            grid.RowTemplate.Height = rowHeight;
            // Keep the header flush with the rows instead of inheriting
            // WinForms header padding.
            grid.ColumnHeadersHeight = rowHeight;
            grid.ColumnHeadersDefaultCellStyle.Font = grid.Font;
            grid.RowHeadersWidth = UiDpi.Px(10);
            grid.DefaultCellStyle.Padding = new Padding(UiDpi.Px(3), 0, UiDpi.Px(3), 0);
            bool repair = grid == repairLog;
            string stamp = repair ? "10-20 23:59" : "10-20 23:59:59";
            grid.Columns[0].Width = Math.Max(UiDpi.Px(100), TextRenderer.MeasureText(stamp, grid.Font, Size.Empty, TextFormatFlags.NoPadding).Width + UiDpi.Px(10));
            grid.Columns[1].Width = UiDpi.Px(repair ? 80 : 100);
            grid.Columns[0].MinimumWidth = grid.Columns[0].Width;
            grid.Columns[1].MinimumWidth = UiDpi.Px(55);
            grid.Columns[2].MinimumWidth = UiDpi.Px(120);
            // The message column is sized explicitly to fit its longest line.
            grid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            grid.ScrollBars = ScrollBars.Both;
            grid.SizeChanged += (s, e) => SizeLogContent(grid);
            grid.CellBorderStyle = DataGridViewCellBorderStyle.None;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.DefaultCellStyle.SelectionBackColor = LightStyle.Selection;
            grid.DefaultCellStyle.SelectionForeColor = Color.Black;
            grid.ShowCellToolTips = true;
        }

        /// <summary>
        /// The message column fills the space left after the other columns and a scrollbar, widened
        /// to the longest message plus 12 px and capped at 65536. A client width of 800 with widths
        /// 10, 120, 100 and 17 leaves 551; a 700 px line makes it 712.
        /// </summary>
        static void SizeLogContent(DataGridView grid)
        {
            if (grid.Columns.Count < 3) return;
            int width = Math.Max(grid.Columns[2].MinimumWidth, grid.ClientSize.Width - grid.RowHeadersWidth
                - grid.Columns[0].Width - grid.Columns[1].Width - SystemInformation.VerticalScrollBarWidth - 2);
            foreach (DataGridViewRow row in grid.Rows)
                width = Math.Max(width, TextRenderer.MeasureText(Convert.ToString(row.Cells[2].Value), grid.Font,
                    new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.NoPadding).Width + UiDpi.Px(12));
            width = Math.Min(65536, width);
            if (grid.Columns[2].Width != width) grid.Columns[2].Width = width;
        }

        /// <summary>
        /// The status bar's preferred height for its current width becomes the parent panel's
        /// designed height. The arranging flag stops the layout triggered here from re-entering
        /// through another height-change event.
        /// </summary>
        void WireStatusLayout()
        {
            // Only NativeStatusBar.LayoutHeightChanged may resize its parent.
            var status = view.Get<NativeStatusBar>("StatusBar1"); Control panel = status.Parent;
            bool arranging = false;
            Action arrange = () => { if (arranging || status.Width <= 0) return; int needed = status.GetPreferredSize(new Size(status.Width, 0)).Height;
                if (J.I(view.Properties[panel.Name], "Height", 0) != needed) {
                    arranging = true;
                    try { view.Properties[panel.Name]["Height"] = needed; view.PerformLayout(); }
                    finally { arranging = false; }
                } };
            status.LayoutHeightChanged += (s, e) => arrange();
            arrange();
        }

        /// <summary>
        /// Repair and diagnostic entries never appear. Kind 0 shows the rest. Kind 4 shows kind-4
        /// entries or messages mentioning a new version or upgrade notice. Kind 3 shows kind-3
        /// entries except "软件关闭". Any other kind shows nothing. Worker and hidden-substring filters
        /// apply on top.
        /// </summary>
        IEnumerable<Dictionary<string, object>> FilteredLogs(IEnumerable<Dictionary<string, object>> source)
        {
            return source.Where(d => !J.B(d, "repair", false) && !LogPresentation.IsDiagnostic(d)
                && (logKind == 0 || logKind == 4 && (J.I(d, "kind", 0) == 4 || J.S(d, "msg", "").Contains("新版本") || J.S(d, "msg", "").Contains("升级通知"))
                || logKind == 3 && J.I(d, "kind", 0) == 3 && J.S(d, "msg", "") != "软件关闭")
                && (logWorker == "" || J.S(d, "id", "") == logWorker)
                && !hiddenLogs.Any(p => J.S(d, "msg", "").Contains(p)));
        }

        IEnumerable<Dictionary<string, object>> FilteredLogs()
        {
            return FilteredLogs(logs.Snapshot());
        }

        /// <summary>
        /// Repair rows show minutes, worker rows seconds; text that does not parse as a time is
        /// shown unchanged.
        /// </summary>
        static string LogTime(string text, bool repair)
        {
            return DateTime.TryParse(text, out DateTime value)
                ? value.ToString(repair ? "MM-dd HH:mm" : "MM-dd HH:mm:ss") : text;
        }

        /// <summary>
        /// The worker log shows at most 500 filtered entries and the repair log at most 300 repair
        /// entries, both from the same compacted snapshot.
        /// </summary>
        public void RefreshLogs()
        {
            // The revision is read before the snapshot so that entries added
            // meanwhile are not marked as displayed.
            long snapshotRevision = logs.Revision;
            var snapshot = logs.Snapshot();
            // Merge expanded follow-up rows only for presentation.
            var viewed = LogPresentation.Compact(snapshot);
            PopulateLog(workerLog, FilteredLogs(viewed).Take(500).ToArray(), false);
            PopulateLog(repairLog, viewed.Where(d => J.B(d, "repair", false)).Take(300).ToArray(), true);
            logRevision = snapshotRevision;
        }

        /// <summary>
        /// Rows are keyed by view_key. Kind-3 entries other than "软件关闭" are red and kind-4 entries
        /// blue. The message cell's tooltip carries the entry details while the other cells repeat
        /// their own text.
        /// </summary>
        static void PopulateLog(DataGridView grid, Dictionary<string, object>[] entries, bool repair)
        {
            // Leave the grid untouched when keys and rendered cells are unchanged;
            // otherwise rebuild it, preserving selection, top row and horizontal offset.
            string[][] values = entries.Select(d => new[] { LogTime(J.S(d, "time", ""), repair), J.S(d, "worker", ""), LogPresentation.Message(d) }).ToArray();
            bool unchanged = grid.Rows.Count == entries.Length;
            for (int i = 0; unchanged && i < entries.Length; i++) {
                if (Convert.ToString(grid.Rows[i].Tag) != J.S(entries[i], "view_key", "")) { unchanged = false; break; }
                for (int col = 0; col < 3; col++)
                    if (Convert.ToString(grid.Rows[i].Cells[col].Value) != values[i][col]) { unchanged = false; break; }
            }
            if (unchanged) return;

            // The top row is remembered only when scrolled past row 0. When that row disappears,
            // the same index is used, clamped to the last row; an unscrolled grid stays at row 0.
            int first = grid.FirstDisplayedScrollingRowIndex;
            string topKey = first > 0 ? Convert.ToString(grid.Rows[first].Tag) : null;
            string selected = grid.CurrentRow == null ? null : Convert.ToString(grid.CurrentRow.Tag);
            int currentColumn = grid.CurrentCell == null ? 0 : grid.CurrentCell.ColumnIndex;
            int horizontal = grid.HorizontalScrollingOffset;
            grid.SuspendLayout();
            try {
                grid.Rows.Clear();
                for (int i = 0; i < entries.Length; i++) {
                    Dictionary<string, object> d = entries[i];
                    var row = grid.Rows[grid.Rows.Add(values[i])]; row.Tag = J.S(d, "view_key", "");
                    Color color = J.I(d, "kind", 0) == 3 && J.S(d, "msg", "") != "软件关闭" ? Color.Red
                        : J.I(d, "kind", 0) == 4 ? Color.Blue : Color.Black;
                    row.DefaultCellStyle.ForeColor = row.DefaultCellStyle.SelectionForeColor = color;
                    for (int c = 0; c < 3; c++) row.Cells[c].ToolTipText = c == 2 ? LogPresentation.Details(d) : values[i][c];
                }
                SizeLogContent(grid);
                var replacement = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Convert.ToString(r.Tag) == selected);
                // The selection is restored by key in the same column, so a new entry arriving
                // above it does not move it to a different entry.
                if (replacement != null) grid.CurrentCell = replacement.Cells[currentColumn];
                if (topKey != null && grid.Rows.Count > 0) {
                    var anchor = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Convert.ToString(r.Tag) == topKey);
                    grid.FirstDisplayedScrollingRowIndex = anchor == null ? Math.Min(first, grid.Rows.Count - 1) : anchor.Index;
                } else if (grid.Rows.Count > 0) grid.FirstDisplayedScrollingRowIndex = 0;
                grid.HorizontalScrollingOffset = horizontal;
            } finally { grid.ResumeLayout(); }
        }

        /// <summary>
        /// Traffic in KiB per second, updated at most once a second. 51200 new bytes over 2 s gives
        /// 25. A counter that goes backwards gives 0 rather than a negative rate. Interlocked.Read
        /// reads the 64-bit counter atomically while other threads update it.
        /// </summary>
        double TrafficRate()
        {
            if (network == null) return 0;
            DateTime now = DateTime.UtcNow; double seconds = (now - lastTrafficTime).TotalSeconds;
            if (seconds >= 1) { long total = Interlocked.Read(ref network.TrafficBytes); trafficRate = Math.Max(0, total - lastTraffic) / 1024.0 / seconds; lastTraffic = total; lastTrafficTime = now; }
            return trafficRate;
        }

        /// <summary>
        /// Adds a footer under the grid with search box, next and previous buttons, and a
        /// horizontal scrollbar that replaces the grid's own. Grid.FooterHeight reserves the space,
        /// and arrange rebuilds the footer and scrollbar whenever layout, scrolling or columns
        /// change.
        /// </summary>
        void WireSearchFooter()
        {
            Control contents = Grid.Parent;
            // The grid keeps only its vertical scrollbar. Dock the horizontal
            // scrollbar at the bottom of the footer below the search controls.
            var footer = new Panel { Name = "SearchFooter", BackColor = Color.FromArgb(248, 248, 248) };
            var horizontal = new HScrollBar { Dock = DockStyle.Bottom, SmallChange = UiDpi.Px(20) };
            int margin = UiDpi.Px(18), padding = UiDpi.Px(6), gap = UiDpi.Px(8);
            searchBox.AutoSize = false;
            searchBox.Font = Grid.Font;
            int controlHeight = Math.Max(UiDpi.Px(26), searchBox.Font.Height + UiDpi.Px(8));
            footer.Height = controlHeight + padding * 2 + horizontal.Height;
            var next = new LightButton { Name = "SearchNext", Text = "↓ 下一个", Font = searchBox.Font };
            var previous = new LightButton { Name = "SearchPrevious", Text = "↑ 上一个", Font = searchBox.Font };
            int buttonWidth = Math.Max(UiDpi.Px(88), TextRenderer.MeasureText(next.Text, searchBox.Font).Width + UiDpi.Px(16));
            footer.Controls.Add(searchBox); footer.Controls.Add(next); footer.Controls.Add(previous);
            footer.Controls.Add(horizontal);
            contents.Controls.Add(footer);
            Grid.ScrollBars = ScrollBars.Vertical;
            Grid.FooterHeight = footer.Height;
            contents.PerformLayout();
            bool arranging = false;
            Action arrange = () => {
                if (arranging || Grid.IsDisposed) return; arranging = true;
                try {
                    Rectangle gridBounds = Grid.Bounds;
                    footer.SetBounds(gridBounds.Left, gridBounds.Bottom, gridBounds.Width, footer.Height);
                    int searchWidth = Math.Max(UiDpi.Px(72), Math.Min(UiDpi.Px(240),
                        footer.ClientSize.Width - margin * 2 - buttonWidth * 2 - gap * 2));
                    searchBox.SetBounds(margin, padding, searchWidth, controlHeight);
                    next.SetBounds(searchBox.Right + gap, padding, buttonWidth, controlHeight);
                    previous.SetBounds(next.Right + gap, padding, buttonWidth, controlHeight);
                    // Size the horizontal scrollbar from the grid's current client width.
                    int frozen = Grid.Columns.Cast<DataGridViewColumn>()
                        .Where(c => c.Visible && c.Frozen).Sum(c => c.Width);
                    int scrolling = Grid.Columns.Cast<DataGridViewColumn>()
                        .Where(c => c.Visible && !c.Frozen).Sum(c => c.Width);
                    // The viewport is the client width minus frozen columns and any visible
                    // vertical scrollbar. With 900, 150 and 17 it is 733; scrolling columns of
                    // 1200 give Maximum 1199, LargeChange 733 and the highest value 467.
                    int viewport = Math.Max(1, Grid.ClientSize.Width - frozen
                        - (Grid.Controls.OfType<VScrollBar>().Any(b => b.Visible)
                            ? SystemInformation.VerticalScrollBarWidth : 0));
                    horizontal.LargeChange = viewport;
                    horizontal.Maximum = Math.Max(viewport, scrolling) - 1;
                    horizontal.Enabled = scrolling > viewport;
                    horizontal.Value = Math.Max(0, Math.Min(
                        horizontal.Maximum - horizontal.LargeChange + 1,
                        Grid.HorizontalScrollingOffset));
                } finally { arranging = false; }
            };
            contents.Layout += (s, e) => arrange();
            Grid.Scroll += (s, e) => arrange();
            Grid.ColumnWidthChanged += (s, e) => arrange();
            Grid.ColumnStateChanged += (s, e) => arrange();
            // While arranging, setting the scrollbar's Value must not write back to the grid, or a
            // scroll event would feed itself.
            horizontal.ValueChanged += (s, e) => { if (!arranging) Grid.HorizontalScrollingOffset = horizontal.Value; };
            next.Enabled = previous.Enabled = false;
            // Typing filters the grid immediately; the next and previous buttons work only with
            // non-empty text.
            searchBox.TextChanged += (s, e) => { Grid.Search = searchBox.Text; next.Enabled = previous.Enabled = searchBox.Text.Length > 0; };
            next.Click += (s, e) => Grid.FindNext(searchBox.Text, 1); previous.Click += (s, e) => Grid.FindNext(searchBox.Text, -1);
            // Enter finds the next match and Shift+Enter the previous one; the key press is
            // suppressed so the text box does not also handle it.
            searchBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { Grid.FindNext(searchBox.Text, e.Shift ? -1 : 1); e.Handled = e.SuppressKeyPress = true; } };
            arrange();
        }

        /// <summary>
        /// Runs at construction and on every resize. The four toolbar controls are brought to the
        /// front once, in this sequence, which fixes their z-order for docking. Until the user
        /// saves a repair width, the repair panel keeps 40% of the client width: 1200 px gives 480.
        /// </summary>
        void RestoreNativeLayout()
        {
            if (view == null || view.Named.Count == 0) return;
            if (!toolbarOrdered) {
                toolbarOrdered = true;
                string[] importOrder = { "btnInstall", "btnOther", "btnScreenCtrl", "btnClose" };
                for (int i = 0; i < importOrder.Length; i++)
                    view.Named[importOrder[i]].BringToFront();
            } if (J.Get(settings.Snapshot(), "repair_width") == null) { int desired = (int)(ClientSize.Width * 0.4); if (J.I(view.Properties["PanelRepairLog"], "Width", 0) != desired) { view.Properties["PanelRepairLog"]["Width"] = desired; view.Named["Panel3"].PerformLayout(); } }
        }

        void FocusSearch()
        {
            searchBox.Focus(); searchBox.SelectAll();
        }

        /// <summary>
        /// Double clicks on column 3 edit the note, on column 6 the manual GPU count, and on
        /// columns 9–12 the hashrate actions; each edit checks its own right and any other column
        /// does nothing. A cancelled input returns null and changes nothing.
        /// </summary>
        void WorkerCellAction(int row, int column)
        {
            if (row < 0 || column < 0) return; string id = (string)Grid.Rows[row].Tag;
            if (column >= 9 && column <= 12) { HashAction(id, column); return; }
            if (column == 6) { if (!Authorized("manualGpuCount")) return;
                Worker w = fleet.Find(id); string text = ResourceDialog.Input(this, "显卡数", "显卡数：", FleetGrid.Value(w, 6));
                // The entered text is stored as given; the fleet's rejection is shown as a message
                // instead of escaping the handler.
                if (text == null) return; try { fleet.Metadata(new[] { id }, "man_gpu_count", text); RefreshFleet(); }
                catch (Exception x) { LightMessageBox.Show(this, UserText.Error(x), "显卡数"); }
                return; }
            if (column == 3) { if (!Authorized("N27")) return;
                Worker w = fleet.Find(id); string note = ResourceDialog.Input(this, "备注", "备注：", w.Note);
                if (note != null) { fleet.Metadata(new[] { id }, "note", note); RefreshFleet(); } }
        }

        /// <summary>
        /// Opens the start dialog with the Linux catalog when the ticked miners are Linux and the
        /// shared catalog otherwise, and sends its command on OK. A Retry result on Linux opens the
        /// flight-sheet dialog, seeded with the chosen history flight. The flag is reset in finally
        /// even when a dialog throws.
        /// </summary>
        void ShowStart()
        {
            if (loadingOsCatalog) return; string[] ids = Targets(); if (ids.Length == 0) return;
            try {
                bool linux = Packages.LinuxTargets(ids.Select(fleet.Find));
                Catalog portableCatalog = linux ? new Catalog(settings, true) : catalog;
                loadingOsCatalog = true; if (!offline) updateNotifications.CheckAsync(DateTime.UtcNow, true);
                Dictionary<string, object> history = null;
                DialogResult r;
                using (var d = new StartDialog(settings, portableCatalog, ids, fleet.Find(ids[0]),
                    !offline, message => logs.Add("", "群控", message, 3))) {
                    r = d.ShowDialog(this); history = d.HistoryFlight;
                    if (r == DialogResult.OK) Send(ids, d.Command);
                }
                if (r == DialogResult.Retry && linux && Authorized("actStartBatch"))
                    using (var d = new FlightSheetDialog(settings, ids.Select(fleet.Find).Where(w => w != null).ToArray(), fleet, logs, access.Operator, offline, history))
                        d.ShowDialog(this);
            } catch (Exception x) { if (!IsDisposed) LightMessageBox.Show(this, UserText.Error(x), "一键切换"); }
            finally { loadingOsCatalog = false; }
        }

        /// <summary>
        /// While online, the pool list is refreshed on the thread pool before the dialog opens; on
        /// failure the cached list is used and the error is logged. The guard stops a second click
        /// from opening another dialog during the refresh.
        /// </summary>
        async void ShowPools()
        {
            if (loadingPools) return; loadingPools = true;
            try {
                if (!offline) {
                    try { await Task.Run(catalog.Refresh); }
                    catch (Exception x) { logs.Add("", "群控", "矿池清单更新失败，使用缓存：" + UserText.Error(x), 3); }
                }
                if (!IsDisposed) using (var d = new PoolDialog(settings, catalog)) d.ShowDialog(this);
            } finally { loadingPools = false; }
        }

        /// <summary>
        /// Refreshes the Windows and Linux catalogs on the thread pool when they are more than five
        /// minutes stale. Each failure is logged separately, so one failing catalog does not stop
        /// the other.
        /// </summary>
        async void RefreshAllCatalogs()
        {
            if (refreshingCatalogs) return; refreshingCatalogs = true;
            try { await Task.Run(() => {
                Catalog[] clients = { catalog, new Catalog(settings, true) };
                foreach (Catalog client in clients) try { client.RefreshIfStale(TimeSpan.FromMinutes(5)); }
                catch (Exception x) { logs.Add("", "群控", (client.Linux ? "Linux" : "Windows") + " 在线清单更新失败，保留缓存：" + UserText.Error(x), 3); }
            }); } finally { refreshingCatalogs = false; }
        }

        /// <summary>
        /// The OS submenu has one item per page, each opening that page for the current row's
        /// worker.
        /// </summary>
        void WireOsMenus()
        {
            WireHiveHandoffMenu();
            ContextMenuStrip r = menus["PopupMenuRight"];
            var root = new LightResourceMenuItem { Text = "OS 矿机", Name = "osWorkerMenu" };
            foreach (string page in new[] { "矿机状态", "运行日志", "已保存飞行表" }) {
                string captured = page; var item = new LightResourceMenuItem { Text = page };
                item.Click += (sender, e) => ShowOsPage(captured); root.DropDownItems.Add(item);
            }
            r.Items.Add(root);
            // Shown only when the current worker is a Linux client.
            r.Opening += (sender, e) => { Worker w = OsCurrentWorker(); root.Visible = w != null && OsCompatibility.IsLinux(w); };
        }

        Worker OsCurrentWorker()
        {
            return Grid.CurrentRow == null ? null : fleet.Find(Convert.ToString(Grid.CurrentRow.Tag));
        }

        /// <summary>
        /// The pages need the remote right. A status page, log page or flight library opens only
        /// for a Linux current row, and the dialog is disposed when it closes.
        /// </summary>
        void ShowOsPage(string page)
        {
            if (!Authorized("actRemote")) return;
            Worker w = OsCurrentWorker(); if (w == null || !OsCompatibility.IsLinux(w)) return;
            Form dialog = page == "矿机状态" ? (Form)new OsDetailsDialog(settings, fleet, w, offline)
                : page == "运行日志" ? (Form)new OsLogsDialog(settings, w, offline)
                : new OsFlightLibraryDialog(settings, w, fleet, logs, access.Operator, Authorized, offline);
            using (dialog) dialog.ShowDialog(this);
        }

        /// <summary>
        /// The overview panel and the scope bar are added beside the grid and placed over it by
        /// ArrangeOverview. With no saved mode and no active view, a column set equal to
        /// OverviewColumns switches to overview mode and resets the grid to the default columns.
        /// </summary>
        void InitializeOverview()
        {
            overviewPanel = new FleetOverviewPanel();
            overviewScopeBar = new Panel { BackColor = Color.FromArgb(237, 245, 251), Visible = false };
            overviewScopeText = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill, Padding = new Padding(UiDpi.Px(8), 0, 0, 0) };
            var back = new LightButton { Text = "返回概览", Dock = DockStyle.Right, Width = UiDpi.Px(85) };
            back.Click += (s, e) => SelectBuiltinView(true);
            var details = new LightButton { Text = "全部明细", Dock = DockStyle.Right, Width = UiDpi.Px(85) };
            details.Click += (s, e) => { ClearOverviewScope(); RefreshFleet(); };
            overviewScopeBar.Controls.Add(overviewScopeText); overviewScopeBar.Controls.Add(details); overviewScopeBar.Controls.Add(back);
            Grid.Parent.Controls.Add(overviewPanel); Grid.Parent.Controls.Add(overviewScopeBar);
            overviewPanel.Open = OpenOverviewDetails;
            var cfg = settings.Snapshot(); overviewMode = J.S(cfg, "fleet_display_mode", "") == "overview";
            if (J.S(cfg, "fleet_display_mode", "") == "" && J.S(cfg, "active_view", "") == ""
                && new HashSet<int>(Grid.ConfiguredColumns()).SetEquals(OverviewColumns)) { overviewMode = true; Grid.ConfigureColumns(DefaultColumns()); }
            Grid.Parent.Layout += (s, e) => ArrangeOverview(); ApplyOverviewMode();
        }

        /// <summary>
        /// The panel covers the scope-header strip, the grid and the footer; the scope bar takes
        /// only the header strip above the grid. The flag keeps SetBounds from re-entering through
        /// the parent's Layout event.
        /// </summary>
        void ArrangeOverview()
        {
            if (arrangingOverview || overviewPanel == null) return;
            arrangingOverview = true;
            try {
                Rectangle b = Grid.Bounds; int header = Grid.ScopeHeaderHeight;
                overviewPanel.SetBounds(b.Left, b.Top - header, b.Width, b.Height + header + Grid.FooterHeight);
                overviewScopeBar.SetBounds(b.Left, b.Top - header, b.Width, header);
            } finally { arrangingOverview = false; }
        }

        /// <summary>
        /// The 30 px header is reserved only in details mode with an active scope. The grid, footer
        /// and scope bar are hidden in overview mode and the panel is brought to the front.
        /// </summary>
        void ApplyOverviewMode()
        {
            if (overviewPanel == null) return;
            Grid.ScopeHeaderHeight = !overviewMode && overviewScope ? UiDpi.Px(30) : 0;
            Grid.Visible = !overviewMode; overviewPanel.Visible = overviewMode; overviewScopeBar.Visible = !overviewMode && overviewScope;
            Control footer = Grid.Parent.Controls["SearchFooter"]; if (footer != null) footer.Visible = !overviewMode;
            Grid.Parent.PerformLayout(); ArrangeOverview();
            if (overviewMode) overviewPanel.BringToFront(); else if (overviewScope) overviewScopeBar.BringToFront();
        }

        void ClearOverviewScope()
        {
            overviewScope = false; overviewGroup = null; overviewKind = "all"; Grid.ScopeFilter = null; ApplyOverviewMode();
        }

        /// <summary>
        /// Opens details scoped to one group and health kind and drops other filters, selections
        /// and search. The scope filter reads the fields when it runs, so later changes to them
        /// apply on the next refresh.
        /// </summary>
        void OpenOverviewDetails(string group, string kind)
        {
            overviewMode = false; overviewScope = true; overviewGroup = group; overviewKind = kind;
            Grid.Filters.Clear(); Grid.Selections.Clear(); searchBox.Text = ""; Grid.Search = "";
            Grid.ScopeFilter = w => (overviewGroup == null || (w.Group ?? "").Trim() == overviewGroup)
                && FleetHealth.Matches(w, overviewKind, DateTime.UtcNow, overviewTimeout);
            ApplyOverviewMode(); SaveView(); RefreshFleet();
        }

        /// <summary>
        /// The overview is rebuilt only in overview mode, from the displayed rows. The scope label
        /// names the group, "全部" for all or "未分组" for ungrouped, with the kind and displayed count.
        /// </summary>
        void RefreshOverview(List<Worker> all, int timeout)
        {
            if (overviewPanel == null) return; overviewTimeout = timeout;
            if (overviewMode) {
                overviewPanel.Filtered = Grid.FilterCount > 0;
                overviewPanel.UpdateGroups(FleetGroupSummary.Build(Grid.Displayed, DateTime.UtcNow, timeout));
            }
            if (overviewScope) overviewScopeText.Text = (overviewGroup == null ? "全部" : overviewGroup == "" ? "未分组" : overviewGroup)
                + " · " + FleetHealth.Label(overviewKind) + "　" + Grid.Displayed.Count + " 台";
        }

        int[] DefaultColumns() { return Enumerable.Range(0, Grid.Columns.Count).Where(FleetGrid.AllowedColumn).ToArray(); }

        /// <summary>
        /// One entry per column with its index, width and display position, in the form LoadView
        /// and RestoreLayout read back.
        /// </summary>
        static object[] CaptureLayout(FleetGrid grid)
        {
            return grid.Columns.Cast<DataGridViewColumn>().Select(c => new Dictionary<string, object> { ["index"] = c.Index, ["width"] = c.Width, ["order"] = c.DisplayIndex }).ToArray();
        }

        /// <summary>
        /// Applies the same rules as LoadView: entries in order, widths 24–1000, and display
        /// positions from 2 onward only.
        /// </summary>
        void RestoreLayout(object value)
        {
            foreach (Dictionary<string, object> item in J.List(value).Select(J.Map).OrderBy(c => J.I(c, "order", 0))) {
                int index = J.I(item, "index", -1);
                if (index >= 0 && index < Grid.Columns.Count) {
                    Grid.Columns[index].Width = Math.Max(24, Math.Min(1000, J.I(item, "width", 64)));
                    if (index >= 2) Grid.Columns[index].DisplayIndex = Math.Max(2, Math.Min(Grid.Columns.Count - 1, J.I(item, "order", index)));
                }
            }
        }

        /// <summary>
        /// Leaves overview mode, applies the view's columns and layout under suspended layout and
        /// scrolls back to the left edge. The view name is stored as active before SaveView, so the
        /// current layout is written into that view.
        /// </summary>
        void SelectView(Dictionary<string, object> item)
        {
            overviewMode = false; ClearOverviewScope();
            Grid.SuspendLayout();
            try { Grid.ConfigureColumns(J.List(J.Get(item, "columns")).Select(Convert.ToInt32)); RestoreLayout(J.Get(item, "layout")); Grid.HorizontalScrollingOffset = 0; }
            finally { Grid.ResumeLayout(); }
            settings.Update(d => d["active_view"] = J.S(item, "name", "")); SaveView(); RefreshFleet();
        }

        /// <summary>
        /// Saves first so the dialog sees the current layout. Afterwards the chosen view is
        /// applied; if none was chosen and the active view no longer exists, details mode is
        /// restored.
        /// </summary>
        void ManageViews()
        {
            SaveView();
            using (var dialog = new ViewsDialog(settings, Grid)) {
                dialog.ShowDialog(this);
                var views = J.List(J.Get(settings.Snapshot(), "views")).Select(J.Map);
                Dictionary<string, object> selected = views.FirstOrDefault(v => J.S(v, "name", "") == dialog.SelectedView);
                if (selected != null) SelectView(selected);
                else if (J.S(settings.Snapshot(), "active_view", "") != "" && !views.Any(v => J.S(v, "name", "") == J.S(settings.Snapshot(), "active_view", ""))) DefaultView();
            }
        }

        void SelectBuiltinView(bool overview)
        {
            // The first SaveView stores the current layout into any active view; the second
            // records the new display mode.
            SaveView(); overviewMode = overview; ClearOverviewScope(); SaveView(); RefreshFleet();
        }

        void DefaultView() { SelectBuiltinView(false); }

        /// <summary>
        /// The first time, the menu is rebuilt as six fixed items: overview, detail, N13, N31, N12,
        /// N32. Each later opening removes everything after them and adds one radio item per saved
        /// view.
        /// </summary>
        void PopulateViews()
        {
            ContextMenuStrip menu = menus["PopupMenuMyView"];
            if (menu.Items["mmiOverview"] == null) {
                var overview = new LightResourceMenuItem { Name = "mmiOverview", Text = "概览", RadioItem = true, GroupIndex = 99 };
                overview.Click += (s, e) => { if (Authorized("actDefaultView")) SelectBuiltinView(true); };
                ToolStripItem detail = menu.Items["mmiDefaultView"];
                detail.Text = "明细";
                ToolStripItem[] custom = { overview, detail, menu.Items["N13"], menu.Items["N31"], menu.Items["N12"], menu.Items["N32"] };
                foreach (ToolStripItem item in custom) if (item.Owner == menu) menu.Items.Remove(item);
                menu.Items.AddRange(custom);
            } while (menu.Items.Count > 6) { ToolStripItem extra = menu.Items[6]; menu.Items.RemoveAt(6); extra.Dispose(); }
            int[] current = Grid.ConfiguredColumns(); var config = settings.Snapshot(); string active = J.S(config, "active_view", "");
            bool emphasized = false;
            foreach (Dictionary<string, object> entry in J.List(J.Get(config, "views")).Select(J.Map)) {
                Dictionary<string, object> view = J.Clone(entry);
                // Columns 0 and 1 are always included and the saved columns are filtered to
                // allowed indexes within the grid, matching how the view is compared with the
                // current columns.
                int[] columns = new[] { 0, 1 }.Concat(J.List(J.Get(view, "columns")).Select(Convert.ToInt32)
                    .Where(i => i < Grid.Columns.Count && FleetGrid.AllowedColumn(i))).Distinct().ToArray();
                // An active view is matched by name, otherwise by equal column sequence. Only the
                // first match is checked, and none in overview mode, so the detail item is checked
                // only when no view is.
                bool checkedView = active != "" ? J.S(view, "name", "") == active : current.SequenceEqual(columns);
                var item = new LightResourceMenuItem { Text = J.S(view, "name", ""), RadioItem = true, GroupIndex = 99, Checked = overviewMode || emphasized ? false : checkedView };
                emphasized |= item.Checked;
                item.Click += (s, e) => { if (Authorized("actDefaultView")) SelectView(view); };
                menu.Items.Add(item);
            }
            var detailItem = (ToolStripMenuItem)menu.Items["mmiDefaultView"];
            detailItem.Checked = !overviewMode && !emphasized; ((ToolStripMenuItem)menu.Items["mmiOverview"]).Checked = overviewMode;
            // N32 is shown only when saved views follow the six fixed items.
            menu.Items["N32"].Visible = menu.Items.Count > 6; menu.ShowCheckMargin = true;
        }

        /// <summary>
        /// Sizes the visible toolbar controls, lays them out left to right in designed Left order
        /// and wraps to new 25 px rows. The toolbar's designed height follows the row count.
        /// Separators are 8 px wide and disabled.
        /// </summary>
        void ArrangeToolbar(string name)
        {
            Panel panel = view.Get<Panel>(name); bool busy = false;
            Control[] controls = panel.Controls.Cast<Control>().Where(c => J.B(view.Properties[c.Name], "Visible", true))
                .OrderBy(c => J.I(view.Properties[c.Name], "Left", 0)).ToArray();
            foreach (Control c in controls) {
                Dictionary<string, object> p = view.Properties[c.Name];
                c.Height = UiDpi.Px(25);
                c.Width = J.S(p, "Style", "") == "tbsSeparator" ? UiDpi.Px(8) : c.Name == "SpeedButton1" ? UiDpi.Px(23) : Math.Max(UiDpi.Px(name == "ToolBar1" ? 91 : 55), TextRenderer.MeasureText(c.Text, c.Font, Size.Empty, TextFormatFlags.NoPadding).Width + UiDpi.Px(12));
                if (c is LightButton b) {
                    b.Toolbar = true;
                    b.FlatStyle = FlatStyle.Flat;
                    b.FlatAppearance.BorderSize = 0;
                    b.Selected = J.B(p, "Down", false);
                }
                if (J.S(p, "Style", "") == "tbsSeparator") { c.Enabled = false; c.Text = ""; }
            }
            Action arrange = () => {
                if (busy || panel.Width < 1) return; busy = true;
                try {
                    int x = 0, y = 0, step = UiDpi.Px(25);
                    foreach (Control c in controls) {
                        // In the primary toolbar, ToolButton3 wraps together with
                        // all buttons after it as one cluster.
                        bool grouped = name == "ToolBar1" && c.Name == "ToolButton3";
                        // In ToolBar1, ToolButton3's wrap test uses its width plus every later
                        // control's, so the whole tail moves to the next row together.
                        int width = grouped ? controls.SkipWhile(other => other != c).Sum(other => other.Width) : c.Width;
                        // A control wraps only when it is not first in its row and would cross the
                        // edge. On a 300 px panel, 91 px buttons sit at 0, 91 and 182, and the
                        // fourth wraps to y 25.
                        if (x > 0 && x + width > panel.ClientSize.Width) { x = 0; y += step; }
                        c.Location = new Point(x, y); x += c.Width;
                    }
                    int height = y + step;
                    if (J.I(view.Properties[name], "Height", 0) != height) { view.Properties[name]["Height"] = height; panel.Parent.PerformLayout(); }
                } finally { busy = false; }
            };
            panel.SizeChanged += (s, e) => arrange(); arrange();
        }

        /// <summary>
        /// Does nothing in preview mode. The remote window is closed first because it holds the old
        /// network, which is disposed before a new one is created, given the current operator and
        /// started.
        /// </summary>
        void RestartNetwork()
        {
            if (offline) return;
            if (remote != null) remote.Close();
            if (network != null) network.Dispose();
            network = new Network(settings, fleet, logs, catalog);
            network.Operator = access.Operator; network.Start();
        }
    }
}
