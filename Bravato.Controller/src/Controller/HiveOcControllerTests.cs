/*
 * Runs the controller-side overclock checks as named actions handed to a caller-supplied runner.
 * The checks cover message labels, editor view modes, all-card summaries, schema and GPU-identity
 * gating on dispatch, permission mapping, the wire round-trip, receipt handling, and the dialogs
 * opened from grid menus and settings windows. Status builds fake broadcast payloads from demo
 * cards, and these are fed into one shared Fleet rooted in a fresh temporary directory. Later
 * checks build on earlier ones: the receipt checks reuse worker "new" and the profile's request
 * id, and several checks mutate that same fleet, so their order matters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Bravato.Overclock;
using Bravato.Ui;

namespace Bravato.Controller {
public static class HiveOcControllerTests {
    /// <summary>
    /// Builds a broadcast payload as a client would send it, with oc_schema set to the given schema
    /// (tests use 0 for an old client and 2 for a new one). Take(count) means asking for more cards
    /// than the demo set holds yields fewer cards, not an error.
    /// </summary>
    static Dictionary<string, object> Status(string id, int schema, int count = 2) {
        var cards = OcVisual.DemoCards().Take(count).Select(c => {
            // Copies Info into a new dictionary so the added i/pci/name keys, and any later edits
            // to this payload, leave the demo card's own dictionary unchanged.
            var x = new Dictionary<string, object>(c.Info);
            x["i"] = c.Index; x["pci"] = c.Pci; x["name"] = c.Name; return x;
        }).ToArray();
        return OcData.Obj("cmd", "broadcast", "pcid", id, "worker", id,
            "oc_schema", schema, "oc_gpus", cards);
    }
    // Avoid DialogResult/Dispose testing paths that permit modal orphans. The
    // timer forms the same ownership boundary as OK/Cancel while keeping
    // success assertions inside the dialog's thread.
    static void InspectOpenedDialog(Action open, Action<HiveOverclockDialog> inspect) {
        // The deadline is five seconds. An exception from inspect is stored, not thrown, so it
        // never escapes inside the modal message loop that runs the Tick handler.
        bool seen = false; Exception failure = null; var limit = DateTime.UtcNow.AddSeconds(5);
        // A Forms timer ticks on the UI thread, so it keeps firing while open() is blocked in a
        // modal dialog's message loop.
        using (var timer = new Timer { Interval = 20 }) {
            EventHandler tick = (s, e) => {
                // LastOrDefault picks the most recently opened overclock dialog if several are
                // open.
                var dialog = Application.OpenForms.OfType<HiveOverclockDialog>().LastOrDefault();
                if (dialog != null) {
                    // The timer is stopped first so only one tick handles the dialog. Closing it
                    // in finally ends the modal loop, so open() returns even when inspect throws.
                    timer.Stop(); seen = true;
                    try { inspect(dialog); } catch (Exception ex) { failure = ex; }
                    finally { dialog.Close(); }
                } else if (DateTime.UtcNow > limit) {
                    // On timeout every modal form is closed so that open() returns instead of
                    // hanging the test run.
                    timer.Stop(); failure = new Exception("Overclock dialog did not open");
                    foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray()) form.Close();
                }
            };
            // If open() returns without running a message loop, no tick fires and seen stays
            // false.
            timer.Tick += tick; timer.Start(); open(); timer.Stop();
        }
        // The stored failure is rethrown here, after the modal loop has ended, so the runner sees
        // it as a normal check failure.
        if (failure != null) throw failure;
        // Catches the case where open() returned without any overclock dialog being observed.
        HiveOcTests.Equal(seen, true);
    }

    /// <summary>
    /// Each check passes a name and an action to the runner, and the runner decides how failures
    /// are reported. Locals declared partway down are captured by the lambdas that follow them.
    /// </summary>
    public static void Run(Action<string, Action> check) {
        // With a single card, the uniform dialog (null card) and the per-card dialog set the same
        // fan value, yet Success must tell them apart by label.
        check("one-GPU uniform setting and single setting keep distinct success labels", () => {
            using (var editor = new HiveOcEditor()) {
                var card = OcVisual.DemoCards()[0];
                editor.SetCards(new[] { card });
                using (var uniform = editor.CreateSettingsDialog(null))
                using (var single = editor.CreateSettingsDialog(card)) {
                    uniform.SetValue("fan", "70"); single.SetValue("fan", "70");
                    // BuildCommands keys its output by worker id, so the card's WorkerId selects
                    // the command for this one worker.
                    HiveOcTests.Equal(OcMessages.Success(uniform.BuildCommands()[card.WorkerId]),
                        "统一超频设置成功");
                    HiveOcTests.Equal(OcMessages.Success(single.BuildCommands()[card.WorkerId]),
                        "单卡超频设置成功");
                }
            }
        });
        check("client success log is concise while failures and unrelated logs are preserved", () => {
            // OcLogAt is set to now, which puts the worker inside the window where ClientLog
            // shortens success text to its scope label.
            var worker = new Worker { OcScope = "统一超频", OcLogAt = DateTime.UtcNow };
            HiveOcTests.Equal(OcMessages.ClientLog(worker,
                "设置成功：锁频已写入驱动，设置目标以 * 显示；实际频率见上方读数。，共 8 张显卡"), "统一超频设置成功");
            worker.OcScope = "单卡超频";
            HiveOcTests.Equal(OcMessages.ClientLog(worker, "设置已应用并读回核对，共 1 张显卡"),
                "单卡超频设置成功");
            // Failure text and success-like text that is not an OC receipt pass through unchanged.
            HiveOcTests.Equal(OcMessages.ClientLog(worker, "设置失败：显卡不存在"), "设置失败：显卡不存在");
            HiveOcTests.Equal(OcMessages.ClientLog(worker, "其他设置成功"), "其他设置成功");
            // With the log time three minutes in the past, the same success text is no longer
            // shortened.
            worker.OcLogAt = DateTime.UtcNow.AddMinutes(-3);
            HiveOcTests.Equal(OcMessages.ClientLog(worker, "设置已应用并读回核对"), "设置已应用并读回核对");
        });
        // One worker with eight cards opens in per-card mode: 8 GPU rows and no all-card row.
        // ShowAllMode(true) swaps this for a single all-card row.
        check("single selected miner defaults to the compact per-card view", () => {
            using (var dialog = new HiveOverclockDialog(() => new[] {
                new Worker { Id = "one", Data = Status("one", 2, 8) } }, true, (_, __) => { })) {
                HiveOcTests.Equal(dialog.Editor.AllMode, false);
                HiveOcTests.Equal(dialog.Editor.VisibleGpuRows, 8);
                HiveOcTests.Equal(dialog.Editor.VisibleAllRows, 0);
                dialog.Editor.ShowAllMode(true);
                HiveOcTests.Equal(dialog.Editor.VisibleGpuRows, 0);
                HiveOcTests.Equal(dialog.Editor.VisibleAllRows, 1);
                HiveOcTests.Equal(dialog.Editor.Cards.Length, 8);
                using (var batch = dialog.Editor.CreateSettingsDialog(null)) {
                    batch.SetValue("fan", "70");
                    // A batch (null-card) command still lists every one of the worker's 8 cards.
                    HiveOcTests.Equal(OcProfile.Parse(batch.BuildCommands()["one"]).Cards.Count, 8);
                }
            }
        });
        check("multiple selected miners default to one all-card row and retain exact targets", () => {
            var one = new Worker { Id = "one", Data = Status("one", 2, 8) };
            var two = new Worker { Id = "two", Data = Status("two", 2, 8) };
            using (var dialog = new HiveOverclockDialog(() => new[] { one, two }, true, (_, __) => { })) {
                // With two workers selected, the editor starts in all-card mode with one summary
                // row.
                HiveOcTests.Equal(dialog.Editor.AllMode, true);
                HiveOcTests.Equal(dialog.Editor.VisibleGpuRows, 0);
                HiveOcTests.Equal(dialog.Editor.VisibleAllRows, 1);
                using (var batch = dialog.Editor.CreateSettingsDialog(null)) {
                    batch.SetValue("power_w", "150");
                    var requests = batch.BuildCommands();
                    // Two miners are submitted → one envelope per miner.
                    HiveOcTests.Equal(requests.Count, 2);
                    // Each per-miner envelope carries all 8 of that miner's cards, not a merged
                    // list.
                    HiveOcTests.Equal(requests.Values.All(c =>
                        OcProfile.Parse(c).Cards.Count == 8), true);
                }
                dialog.Editor.ShowAllMode(false);
                // 16 rows come from 8 cards times 2 miners.
                HiveOcTests.Equal(dialog.Editor.VisibleGpuRows, 16);
                HiveOcTests.Equal(dialog.Editor.VisibleAllRows, 0);
                dialog.Editor.Reload();
                HiveOcTests.Equal(dialog.Editor.AllMode, false);
                // While the editor is busy, ShowAllMode(true) is ignored and AllMode stays false.
                dialog.Editor.Busy(true);
                dialog.Editor.ShowAllMode(true);
                HiveOcTests.Equal(dialog.Editor.AllMode, false);
            }
        });
        check("all-card summary only displays common scheme values and never the first card's measured value", () => {
            var cards = OcVisual.DemoCards().Take(2).ToArray();
            // Core offset plans differ (220 vs 200) while memory lock plans match (810), so column
            // 0 must show the mixed label and column 3 the shared value.
            cards[0].Info["core_offset_plan"] = 220; cards[1].Info["core_offset_plan"] = 200;
            cards[0].Info["memory_lock_plan"] = 810; cards[1].Info["memory_lock_plan"] = 810;
            var values = OcAllRow.PlanValues(cards);
            HiveOcTests.Equal(values[0], "各卡不同");
            HiveOcTests.Equal(values[3], "810");
            // Preset/save name is intentionally blank, never inherited from GPU 1.
            HiveOcTests.Equal(values[4], "");
            // A scheme missing on any card is mixed rather than inherited.
            cards[1].Info.Remove("memory_lock_plan");
            HiveOcTests.Equal(OcAllRow.PlanValues(cards)[3], "各卡不同");
        });
        var root = Path.Combine(Path.GetTempPath(), "bravato-oc-controller-" + Guid.NewGuid().ToString("N"));
        var settings = new Settings(root); var fleet = new Fleet(settings);
        // Loopback source endpoint used for every simulated broadcast below, so all test workers
        // appear to come from the same address.
        var source = new IPEndPoint(IPAddress.Loopback, 19168);
        // All=true with a fan default of 60. The serialized request is reused by the dispatch
        // checks, and profile.RequestId by the receipt checks.
        var profile = new OcProfile { All = true, Defaults = new Dictionary<string, int> { { "fan", 60 } } };
        var request = profile.ToCommand();
        // "old" reports schema 0 and "new" schema 2, each with two demo cards.
        fleet.Receive(Status("old", 0), source); fleet.Receive(Status("new", 2), source);
        using (var network = new Network(settings, fleet, new LogBook(root), new Catalog(settings, false))) {
            check("controller refuses new OC schema for original clients", () => {
                // Dispatch returns one result per target id; Single asserts exactly one result for
                // one target.
                var result = network.Dispatch(new[] { "old" }, request).Single();
                HiveOcTests.Equal(J.B(result, "sent"), false);
                HiveOcTests.Equal(J.S(result, "error").Contains("升级客户端"), true);
            });
            check("controller checks GPU identity before sending", () => {
                // Adds a card entry under a PCI address that the test expects "new" not to report,
                // so dispatch must refuse with a no-longer-exists error.
                var old = OcProfile.Parse(request); old.Cards["0000:09:00.0"] = new Dictionary<string, int>();
                var result = network.Dispatch(new[] { "new" }, old.ToCommand()).Single();
                HiveOcTests.Equal(J.B(result, "sent"), false);
                HiveOcTests.Equal(J.S(result, "error").Contains("已不存在"), true);
            });
        }
        check("OC editor and single-card menu require native overclock permission", () => {
            // The batch action and the single-card menu item N30 must both map to the overclock
            // right.
            HiveOcTests.Equal(AccessControl.RightFor("actOverlockBatch"), "overclock");
            HiveOcTests.Equal(AccessControl.RightFor("N30"), "overclock");
        });
        check("wire roundtrip preserves schema and six independent fields", () => {
            var wireProfile = new OcProfile { All = true };
            // Every field is set to 0, so a count of 6 after the round-trip shows zero values
            // survive encoding rather than being dropped.
            foreach (var field in OcProfile.Fields) wireProfile.Defaults[field.Key] = 0;
            var parsed = OcProfile.Parse(Wire.Decode(Wire.Encode(wireProfile.ToCommand())));
            HiveOcTests.Equal(parsed.Defaults.Count, 6);
            HiveOcTests.Equal(parsed.RequestId, wireProfile.RequestId);
        });
        // Simulates a broadcast from "new" carrying an oc_result for the given request id.
        // update_state "completed" is included to show that it does not override the OC delivery
        // state.
        Action<string, string> receipt = (id, state) => {
            var status = Status("new", 2); status["oc_result"] = OcData.Obj("request_id", id, "state", state,
                "message", "test receipt"); status["update_state"] = "completed";
            fleet.Receive(status, source, false);
        };
        check("stale or other request receipt cannot confirm OC", () => {
            // MarkSent records profile.RequestId as pending. A receipt with a fresh random id must
            // leave the delivery text at the waiting-for-report state.
            fleet.MarkSent("new", "overclock_v2", profile.RequestId);
            receipt(Guid.NewGuid().ToString("N"), "verified");
            HiveOcTests.Equal(fleet.Find("new").Delivery, "已发送，等待回报");
        });
        check("accepted locks never reported as independently verified", () => {
            // No MarkSent here: this relies on the pending id left by the previous check. An
            // "accepted" receipt must be shown as accepted but not read back.
            receipt(profile.RequestId, "accepted");
            HiveOcTests.Equal(fleet.Find("new").Delivery.StartsWith("锁频接口已接受，目标未独立读回"), true);
        });
        check("failed receipt remains visible despite stale update status", () => {
            // Re-marks the request as sent before the failed receipt, so the failure is checked
            // against a pending request.
            fleet.MarkSent("new", "overclock_v2", profile.RequestId);
            receipt(profile.RequestId, "failed");
            HiveOcTests.Equal(fleet.Find("new").Delivery.StartsWith("超频失败"), true);
        });
        check("verified receipt clears pending request only once", () => {
            fleet.MarkSent("new", "overclock_v2", profile.RequestId);
            // A verified receipt clears PendingOcId. A later "failed" receipt for the same id must
            // not replace the verified text.
            receipt(profile.RequestId, "verified"); HiveOcTests.Equal(fleet.Find("new").PendingOcId, "");
            receipt(profile.RequestId, "failed");
            HiveOcTests.Equal(fleet.Find("new").Delivery.StartsWith("超频已读回核对"), true);
        });
        check("dialog refresh reads latest fleet inventory", () => {
            // The provider lambda reads the fleet each time. Even with "old" also offered, only
            // two cards load, so only one worker's two cards count here.
            using (var dialog = new HiveOverclockDialog(() => new[] { fleet.Find("new"), fleet.Find("old") },
                true, (_, __) => { })) {
                HiveOcTests.Equal(dialog.Editor.Cards.Length, 2);
                // Starts from a two-card status, then replaces oc_gpus with a single card so
                // Reload must show the count dropping to 1.
                var refreshed = Status("new", 2, 2);
                refreshed["oc_gpus"] = new object[] { OcData.Obj("i", 0, "pci", "0000:02:00.0",
                    "name", "NVIDIA RTX 4070 SUPER") };
                fleet.Receive(refreshed, source);
                dialog.Editor.Reload();
                HiveOcTests.Equal(dialog.Editor.Cards.Length, 1);
                HiveOcTests.Equal(dialog.Editor.Cards[0].Pci, "0000:02:00.0");
            }
        });
        // "menu-a" is checked and "menu-b" is right-clicked, so the single-miner menu and the
        // batch menu must each target their own miner.
        check("right-click single miner and checked batch menus keep separate target scopes", () => {
            fleet.Receive(Status("menu-a", 2, 8), source);
            fleet.Receive(Status("menu-b", 2, 8), source);
            using (var main = new MainForm(settings, fleet, new LogBook(root), new Catalog(settings, false), null, true)) {
                // The form is placed off-screen so it can be shown, and its handles and layout
                // created, without appearing on the visible desktop.
                main.StartPosition = FormStartPosition.Manual; main.Location = new Point(-10000, -10000);
                main.Show(); Application.DoEvents();
                // Only "menu-a" is checked, and RefreshFleet rebuilds the grid rows tagged with
                // the worker ids.
                main.Grid.CheckedIds.Clear(); main.Grid.CheckedIds.Add("menu-a"); main.RefreshFleet();
                var right = main.Grid.Rows.Cast<DataGridViewRow>()
                    .Single(r => (string)r.Tag == "menu-b");
                var args = new DataGridViewCellMouseEventArgs(1, right.Index, 2, 2,
                    new MouseEventArgs(MouseButtons.Right, 1, 2, 2, 0));
                // OnCellMouseDown is protected, so reflection calls it to simulate a right-click
                // on the "menu-b" row at cell (1, row).
                typeof(DataGridView).GetMethod("OnCellMouseDown",
                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                    new[] { typeof(DataGridViewCellMouseEventArgs) }, null).Invoke(main.Grid, new object[] { args });
                var single = main.Grid.ContextMenuStrip.Items.Find("N30", true).Single();
                HiveOcTests.Equal(single.Enabled, true);
                InspectOpenedDialog(() => single.PerformClick(), form => {
                    HiveOcTests.Equal(form.Editor.Cards.Length, 8);
                    HiveOcTests.Equal(form.Editor.Cards.All(c => c.WorkerId == "menu-b"), true);
                });
                // The right-click must not change the checked targets, which still hold only
                // "menu-a".
                HiveOcTests.Equal(string.Join(",", main.Grid.Targets()), "menu-a");
                // The batch overclock item lives in btnOther's context menu and acts on the
                // checked miners, not on the right-clicked one.
                var menu = main.Controls.OfType<DfmView>().Single().Named["btnOther"].ContextMenuStrip.Items.Find("mmiOverclock", true).Single();
                InspectOpenedDialog(() => menu.PerformClick(), form => {
                    HiveOcTests.Equal(form.Editor.Cards.Length, 8);
                    HiveOcTests.Equal(form.Editor.Cards.All(c => c.WorkerId == "menu-a"), true);
                });
                main.Close();
            }
        });
        check("worker settings opens six-field editor without saving unrelated changes", () => {
            var opens = 0;
            // The callback only counts how many times the editor is opened, so no real overclock
            // dialog is shown.
            using (var dialog = new WorkerSettingsDialog(fleet.Find("new"), owner => opens++)) {
                dialog.StartPosition = FormStartPosition.Manual;
                dialog.Location = new Point(-10000, -10000);
                dialog.Show(); Application.DoEvents();
                // Types an unsaved worker name so the check can show that opening the editor
                // neither saves it nor closes the dialog.
                dialog.View.TextOf("edtWorker", "未保存的矿工名");
                var button = (Button)dialog.Controls.Find("btnHiveOverclock", true).Single();
                button.PerformClick();
                HiveOcTests.Equal(opens, 1);
                HiveOcTests.Equal(dialog.Command == null, true);
                HiveOcTests.Equal(dialog.DialogResult, DialogResult.None);
                // The fan-speed field in the worker settings form is hidden, since fan is set
                // through the overclock editor.
                HiveOcTests.Equal(dialog.View.Named["cbFanSpeed"].Visible, false);
                dialog.Close();
            }
        });
        check("batch settings OC option opens editor and ordinary parameters remain independent", () => {
            int opens = 0; using (var batch = new BatchParameterDialog(owner => opens++))
            {
                batch.StartPosition = FormStartPosition.Manual;
                batch.Location = new Point(-10000, -10000);
                batch.Show(); Application.DoEvents();
                var combo = batch.View.Get<ComboBox>("cbbParams");
                // Choosing the hive_oc parameter shows the editor button and disables the ordinary
                // apply button (Button1).
                combo.SelectedItem = combo.Items.OfType<ParameterChoice>().Single(p => p.Key == "hive_oc");
                var button = (Button)batch.Controls.Find("btnHiveOverclock", true).Single();
                HiveOcTests.Equal(button.Visible, true);
                HiveOcTests.Equal(batch.View.Get<Button>("Button1").Enabled, false);
                button.PerformClick(); HiveOcTests.Equal(opens, 1); HiveOcTests.Equal(batch.Command == null, true);
                // Switching to an ordinary parameter hides the editor button again.
                combo.SelectedItem = combo.Items.OfType<ParameterChoice>().Single(p => p.Key == "autostart");
                HiveOcTests.Equal(button.Visible, false);
                var value = (ComboBox)batch.Controls.Find("parameterChoice", true).Single();
                // The value combo starts unselected. Picking index 0 and applying builds a
                // two-entry command, cmd "set" with autostart false.
                HiveOcTests.Equal(value.SelectedIndex, -1); value.SelectedIndex = 0;
                batch.View.Get<Button>("Button1").PerformClick(); HiveOcTests.Equal(batch.Command.Count, 2);
                HiveOcTests.Equal(J.S(batch.Command, "cmd"), "set"); HiveOcTests.Equal(J.B(batch.Command, "autostart"), false);
            }
        });
        // Every dialog here gets a no-op send callback, so rendering the screenshots sends
        // nothing.
        check("render eight-card batch and per-card editor without hardware or network writes", () => {
            var demo = Status("DEMO-WINDOWS", 2, 8);
            Worker worker = new Worker { Id = "demo", Data = demo };
            Worker other = new Worker { Id = "demo-linux", Data = Status("DEMO-HIVEOS", 2, 8) };
            using (var dialog = new HiveOverclockDialog(() => new[] { worker }, true, (_, __) => { })) {
                // Screenshots go to tests/screenshots-hive, one level above the application base
                // directory. The directory is created if it is missing.
                var directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "tests", "screenshots-hive");
                Directory.CreateDirectory(directory);
                Program.Render(dialog, Path.Combine(directory, "overclock.png"));
                using (var batch = dialog.Editor.CreateSettingsDialog(null)) {
                    // Fills the batch dialog with sample core, memory, power and fan values so the
                    // batch screenshot shows populated fields.
                    batch.SetValue("core_offset", "150");
                    batch.SetValue("memory_offset", "1600");
                    batch.SetValue("power_w", "160");
                    batch.SetValue("fan", "80");
                    Program.Render(batch, Path.Combine(directory, "overclock-batch.png"));
                }
                using (var single = dialog.Editor.CreateSettingsDialog(dialog.Editor.Cards[1])) {
                    Program.Render(single, Path.Combine(directory, "overclock-per-card.png"));
                }
                // The dialog's client width must equal UiDpi.Px(800).
                HiveOcTests.Equal(dialog.ClientSize.Width, UiDpi.Px(800));
                // The auto-scrolling panel inside the editor's layout table must fit all eight
                // cards without a vertical scrollbar.
                var editorPanel = dialog.Editor.Controls.OfType<TableLayoutPanel>().Single()
                    .Controls.OfType<Panel>().Single(p => p.AutoScroll);
                HiveOcTests.Equal(editorPanel.VerticalScroll.Visible, false);
                using (var multiple = new HiveOverclockDialog(() => new[] { worker, other },
                    true, (_, __) => { })) {
                    Program.Render(multiple, Path.Combine(directory, "overclock-multiple-workers.png"));
                }
                using (var batch = new BatchParameterDialog(owner => { })) {
                    var combo = batch.View.Get<ComboBox>("cbbParams");
                    combo.SelectedItem = combo.Items.OfType<ParameterChoice>().Single(p => p.Key == "hive_oc");
                    Program.Render(batch, Path.Combine(directory, "batch-settings-overclock.png"));
                }
                using (var one = new WorkerSettingsDialog(worker, owner => { })) {
                    Program.Render(one, Path.Combine(directory, "worker-settings-overclock.png"));
                }
            }
        });
    }

}
}
