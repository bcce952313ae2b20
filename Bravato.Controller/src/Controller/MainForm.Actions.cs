using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Log texts each "不显示" menu item hides from the rig log.
        /// </summary>
        static readonly Dictionary<string, string> HiddenLogTexts = new Dictionary<string, string> {
            { "mmiDontShowOpenApp", "软件运行" }, { "mmiDontShowStartMiner", "开始挖矿" }, { "mmiDontShowStopMiner", "停止挖矿" }, { "mmiDontShowReboot", "重启" } };

        static Dictionary<string, object> Command(string cmd, string key = null, object value = null)
        {
            var d = new Dictionary<string, object> { { "cmd", cmd } }; if (key != null) d[key] = value; return d;
        }

        /// <summary>
        /// Runs a menu item, button or key by its action name once the lock and the user's rights
        /// allow it. Batch actions act on the checked rigs; N15, N27, N29 and N30 on the current row.
        /// </summary>
        void Run(string action)
        {
            if (!Authorized(action)) return;
            Worker current = OsCurrentWorker(); string[] ids;
            switch (action)
            {
                case "actStartBatch": ShowStart(); break;
                case "actStartAll": case "N5": ConfirmSend("开始挖矿", Command("start")); break;
                case "actStopBatch": case "N6": ConfirmSend("停止挖矿", Command("stop")); break;
                case "actRebootBatch": case "mmiReboot": PowerDialog(); break;
                case "actOverlockBatch": ShowOverclock(Targets(), this); break;
                case "N30": if (current != null) ShowOverclock(new[] { current.Id }, this); break;
                case "actBatchSet": BatchSettings(); break;
                case "N15": DeviceSettings(); break;
                case "actAutoWorker": RenameWorkers(); break;
                case "actClean": CleanDialog(); break;
                case "actExec":
                    if (Targets().Length == 0) break;
                    string text = ResourceDialog.Input(this, "一键运行", "系统命令：", "");
                    if (!string.IsNullOrWhiteSpace(text)) ConfirmSend("执行系统命令", Command("exec", "str", text));
                    break;
                case "actTestSigning": ConfirmSend("设置驱动测试模式", Command("testsigning")); break;
                case "actDyn2Static": ConfirmSend("设置静态地址", Command("dyn2static")); break;
                case "actRemote": case "mmiScreenCtrl": Remote(); break;
                case "actUpdateClient": case "actInstallDrv": case "actUpdateServer": Install(action); break;
                case "actFileTransfer": ShowFileTransfers(); break;
                case "actPoolMgr": ShowPools(); break;
                case "actRightMgr":
                    using (var d = new RightsDialog(access)) d.ShowDialog(this);
                    if (network != null) network.Operator = access.Operator;
                    break;
                case "actSet":
                    // The dialog restarts the network itself for a portal login; saved settings
                    // take effect through a restart too.
                    using (var d = new SettingsDialog(settings, true, RestartNetwork, () => network))
                        if (d.ShowDialog(this) == DialogResult.OK) { RestartNetwork(); RefreshFleet(); }
                    break;
                case "actExport": ExportWorkers(); break;
                case "actClose": Close(); break;
                case "actAutoColSize": Grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.DisplayedCells); break;
                case "actViewMgr": ManageViews(); break;
                case "actDefaultView": DefaultView(); break;
                case "N13":
                    int[] columns = ViewsDialog.SelectColumns(this, Grid, Grid.ConfiguredColumns());
                    if (columns != null) { overviewMode = false; ClearOverviewScope(); ApplyColumns(columns); SaveView(); RefreshFleet(); }
                    break;
                case "N31": SaveNamedView(); break;
                case "actSelAll": Grid.ToggleSelectVisible(); break;
                case "mmiSelectAll": Grid.SelectVisible(true); break;
                case "mmiUnselectAll": Grid.SelectVisible(false); break;
                case "mmiInvertSelect": Grid.Invert(); break;
                case "N11": AddGroup(); RefreshFleet(); break;
                case "mmiCancelGroup": ids = Targets(); if (ids.Length > 0) { fleet.Metadata(ids, "group", ""); RefreshFleet(); } break;
                case "mmiGroupMgr": using (var d = new GroupsDialog(settings, fleet)) d.ShowDialog(this); RefreshFleet(); break;
                case "N27": if (Grid.CurrentRow != null) WorkerCellAction(Grid.CurrentRow.Index, 3); break;
                case "N29": if (current != null) { logWorker = current.Id; logRevision = -1; RefreshLogs(); } break;
                case "N1":
                    ids = Targets(); if (ids.Length == 0) break;
                    if (LightMessageBox.Show(this, "删除勾选的 " + ids.Length + " 台矿机记录？矿机再次上报时会重新出现。", "删除矿机", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                    { fleet.Remove(ids); RefreshFleet(); }
                    break;
                case "mmiRecountHashrate": RecountHashrate(); break;
                case "actRepairLog":
                    // Shows or hides the repair log with its splitter.
                    bool show = !J.B(view.Properties["PanelRepairLog"], "Visible", true);
                    foreach (string name in new[] { "PanelRepairLog", "Splitter2" }) { view.Properties[name]["Visible"] = show; view.Named[name].Visible = show; }
                    view.Named["Panel3"].PerformLayout();
                    break;
                case "N24": ExportLogs(); break;
                case "N21": ClearLogs(d => !J.B(d, "repair", false)); break;
                case "N22": ClearLogs(d => !J.B(d, "repair", false) && J.I(d, "kind", 0) == 3); break;
                case "N23": ClearLogs(d => !J.B(d, "repair", false) && J.I(d, "kind", 0) == 4); break;
                case "mmiDelAllRepairLog": ClearLogs(d => J.B(d, "repair", false)); break;
                case "mmiDontShowOpenApp": case "mmiDontShowStartMiner": case "mmiDontShowStopMiner": case "mmiDontShowReboot":
                    if (!hiddenLogs.Add(HiddenLogTexts[action])) hiddenLogs.Remove(HiddenLogTexts[action]);
                    logRevision = -1; RefreshLogs();
                    break;
            }
        }

        /// <summary>
        /// Stores the current columns as a named view and makes it the active one; a view of the
        /// same name, in any case, is replaced.
        /// </summary>
        void SaveNamedView()
        {
            string name = ResourceDialog.Input(this, "保存视图", "视图名称：", "");
            if (string.IsNullOrWhiteSpace(name)) return; name = name.Trim();
            overviewMode = false; ClearOverviewScope();
            var item = new Dictionary<string, object> { { "name", name }, { "columns", Grid.ConfiguredColumns().Cast<object>().ToArray() }, { "layout", CaptureLayout(Grid) } };
            settings.Update(d => {
                d["views"] = J.List(J.Get(d, "views")).Where(v => !J.S(J.Map(v), "name", "").Equals(name, StringComparison.OrdinalIgnoreCase)).Concat(new object[] { item }).ToArray();
                d["active_view"] = name;
            });
            SaveView(); RefreshFleet();
        }
    }
}
