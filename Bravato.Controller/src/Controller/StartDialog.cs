/*
 * Builds a task command from a chosen bill, core, wallet, pool, backup pools and optional
 * dual-coin settings. Its fields start from a given Worker's data or from the last saved task.
 * ChangeBill refills pools, wallets and algorithms, then sets the core through SetCore. SetCore
 * runs FillOptions, which runs FillDualPools, which ends in LayoutOptions to resize the dialog.
 * The bill and core pickers open popup selectors that await one shared background catalog refresh.
 * Once the refresh finishes, the current choices are reloaded and kept where still valid; this
 * reload waits while a popup is open, tracked by choicesPending. The `changing` flag silences
 * combo-change handlers while lists are rebuilt in code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Bravato.Controller;

/// <summary>
/// Results leave through Command, set by the OK button, or through HistoryFlight, set along with
/// DialogResult.Retry when a history entry of kind "hive" is loaded.
/// </summary>
public sealed class StartDialog : ResourceDialog
{
    private readonly Settings settings;
    private readonly Catalog catalog;
    private readonly bool refreshOnline;
    private readonly Action<string>? reportRefresh;
    /// <summary>
    /// Backup endpoints restored from saved data that match no pool of the current bill. They are
    /// kept as extra check items so the selection survives refills, and they are cleared on a bill
    /// switch or a new restore.
    /// </summary>
    private readonly List<string> restoredBackupAddresses = [];
    private string bill = "", core = "";
    /// <summary>
    /// changing is raised while combo items are rebuilt in code, so the cbbDualCoin and cbbAlgo
    /// handlers skip their reactions. choicesPending marks a catalog refresh that finished while a
    /// popup was open.
    /// </summary>
    private bool changing, choicesPending;
    /// <summary>
    /// The popup currently shown; ShowSelector closes any earlier one, so at most one stays open.
    /// </summary>
    private OriginalSelector? selector;
    /// <summary>
    /// Shared in-flight refresh, so the open-time refresh and both selectors await one run instead
    /// of starting parallel ones.
    /// </summary>
    private System.Threading.Tasks.Task<string>? catalogRefresh;
    public Dictionary<string, object?>? Command;
    public Dictionary<string, object?>? HistoryFlight;

    /// <summary>
    /// Ordinal, case-insensitive comparison; two nulls are equal, but null and "" are not.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Handlers on cbbDualCoin and cbbAlgo are attached before ChangeBill runs. That is safe
    /// because ChangeBill raises `changing` while it rebuilds those lists.
    /// </summary>
    public StartDialog(Settings s, Catalog c, string[] targets, Worker? initial, bool refreshOnline = false, Action<string>? report = null) : base("frmStartMiner")
    {
        View.Get<CheckListEdit>("cbBakPool").KeepCheckOrder = true;
        settings = s; catalog = c;
        this.refreshOnline = refreshOnline;
        this.reportRefresh = report;
        if (c.Linux) Text += " - Linux";
        // The refresh starts only after the window is shown; RefreshOnOpen catches refresh
        // failures itself.
        if (refreshOnline) Shown += async (_, _) => await RefreshOnOpen(report);
        // Bill and core are not typed; they change only through the popups opened via
        // View.Clicked.
        View.Get<PickerEdit>("edtBill").ReadOnly = View.Get<PickerEdit>("edtCore").ReadOnly = true;
        View.Clicked = name =>
        {
            if (name == "edtBill") ChooseBill();
            if (name == "edtCore") ChooseCore();
            // After the pool manager closes, pools and options are refilled so added or removed
            // pools appear in cbPool and the backup list.
            if (name == "btnMgrPool") { using var d = new PoolDialog(settings, catalog); d.ShowDialog(this); FillPools(); FillOptions(); }
            if (name == "btnMgrWallet") { using var d = new WalletDialog(settings, bill); d.ShowDialog(this); FillWallets(); }
        };
        var cbDualCoin = View.Get<ComboBox>("cbbDualCoin");
        // Guarded because FillOptions rebuilds this list under `changing` and then calls
        // FillDualPools itself.
        cbDualCoin.SelectedIndexChanged += (_, _) => { if (!changing) FillDualPools(); };
        var tbDualIntensity = View.Get<TrackBar>("tbDualIntensity");
        tbDualIntensity.ValueChanged += (_, _) => View.TextOf("lblIntensityValue", View.Get<TrackBar>("tbDualIntensity").Value.ToString());
        View.Get<Button>("btnMgrDualWallet").Click += (_, _) => { using var d = new WalletDialog(settings, View.TextOf("cbbDualCoin")); d.ShowDialog(this); FillDualPools(); };
        // Picking an algorithm makes the first core that supports it current, or the first core of
        // the bill when the algorithm is blank, or "" when none qualifies.
        View.Get<ComboBox>("cbbAlgo").SelectedIndexChanged += (_, _) => { if (!changing) SetCore(AvailableCores().Select(x => J.S(x, "corename", "")).FirstOrDefault() ?? ""); };

        // The saved task is kept under a separate key for Linux.
        var task = J.Map(J.Get(settings.Snapshot(), catalog.Linux ? "last_task_linux" : "last_task"));
        string initialBill = initial == null ? J.S(task, "bill") : J.S(initial.Data, "bill");
        // Falls back to the first bill when the saved bill is not in the catalog, and to "" when
        // the catalog is empty. For example, saved "ETC" with catalog [etc, rvn] matches
        // case-insensitively, so bill becomes "etc".
        ChangeBill(catalog.Bills().FirstOrDefault(x => Same(x, initialBill)) ?? catalog.Bills().FirstOrDefault() ?? "");
        string desired = initial == null ? J.S(task, "corename") : J.S(initial.Data, "core_name");
        // A saved core is applied only if the bill still offers it; otherwise the first core
        // chosen by ChangeBill stays.
        if (catalog.Cores(bill).Any(x => Same(J.S(x, "corename", ""), desired))) SetCore(desired);
        string wallet = initial == null ? J.S(task, "wallet") : J.S(initial.Data, "wallet");
        string pool = initial == null ? J.S(task, "pool_name") : J.S(initial.Data, "pool1_name");
        // Wallet, pool and backups are restored only when the saved bill survived, since otherwise
        // they belong to another coin.
        if (wallet != "" && Same(initialBill, bill)) View.TextOf("cbbWallet", wallet);
        string server = initial == null ? J.S(task, "pool_server") : J.S(initial.Data, "pool1_server");
        // A pool matches by name, or by server address when one is known.
        var exactPool = catalog.Pools(bill).FirstOrDefault(p => Same(J.S(p, "name", ""), pool) || (server != "" && Same(J.S(p, "server", ""), server)));
        if (Same(initialBill, bill) && exactPool != null) View.TextOf("cbPool", J.S(exactPool, "name", ""));
        else if (Same(initialBill, bill) && server != "" && catalog.Linux) View.TextOf("cbPool", "使用当前矿池");
        if (Same(initialBill, bill))
        {
            // Saved tasks hold backups as option entries turned into endpoint strings, while
            // worker data holds one comma-separated string. "a:1, b:2" splits into "a:1" and "
            // b:2"; RestoreBackups trims the space.
            var backupAddresses = initial == null
                ? J.List(J.Get(J.Map(J.Get(task, "task_options")), "backups")).Select(J.Map).Select(Catalog.PoolEndpoint).ToArray()
                : J.S(initial.Data, "backup_pool_server").Split(',');
            RestoreBackups(backupAddresses);
        }
        View.TextOf("edtParams", initial == null ? J.S(task, "params") : J.S(initial.Data, "set_params"));
        foreach (var name in new[] { "btnMgrWallet", "btnMgrPool", "btnMgrDualWallet" }) View.Get<Bravato.Ui.LightButton>(name).Toolbar = true;
        View.Get<Control>("PanelBtn").Paint += (sender, e) =>
        {
            using var divider = new SolidBrush(Color.FromArgb(242, 242, 242));
            e.Graphics.FillRectangle(divider, 0, 0, ((Control)sender!).Width, Bravato.Ui.UiDpi.Px(3));
        };
        string okButtonName = "btnOK";
        // The order matters: TaskFor builds the command, Options adds backups and dual settings,
        // then algo and keep_params are added. The result is stored as the last task and
        // remembered in flight history.
        Ok(okButtonName, () =>
        {
            Command = catalog.TaskFor(bill, core, View.TextOf("cbbWallet").Trim(), View.TextOf("cbPool"), View.TextOf("edtParams"));
            var backups = View.Get<CheckListEdit>("cbBakPool");
            // Backups are passed only while the list is enabled; FillOptions disables it when the
            // current core is not in the catalog.
            catalog.Options(Command, backups.Enabled ? backups.SelectedText : [], View.TextOf("cbbDualCoin"), View.TextOf("cbbDualWallet").Trim(), View.TextOf("cbDualPool"), View.Get<TrackBar>("tbDualIntensity").Value);
            if (View.TextOf("cbbAlgo") != "") Command["algo"] = View.TextOf("cbbAlgo");
            Command["keep_params"] = View.Get<CheckBox>("chkKeepParams").Checked;
            settings.Update(d => d[catalog.Linux ? "last_task_linux" : "last_task"] = J.Clone(Command));
            FlightHistory.Remember(settings, catalog.Linux, "mining", Command);
        });
        // Linux only: this button closes with Retry and leaves Command and HistoryFlight unset.
        if (catalog.Linux) { var panel = View.Get<Control>("PanelBtn"); var changeFlightSheet = new Bravato.Ui.LightButton { Name = "btnFlightSheet", Text = "一键切换飞行表", Bounds = new Rectangle(Bravato.Ui.UiDpi.Px(14), Bravato.Ui.UiDpi.Px(18), Bravato.Ui.UiDpi.Px(146), Bravato.Ui.UiDpi.Px(25)) }; panel.Controls.Add(changeFlightSheet); changeFlightSheet.Click += (_, _) => { DialogResult = DialogResult.Retry; Close(); }; }
        View.Get<Button>("btnOK").SetBounds(Bravato.Ui.UiDpi.Px(180), Bravato.Ui.UiDpi.Px(18), Bravato.Ui.UiDpi.Px(75), Bravato.Ui.UiDpi.Px(25));
        View.Get<Button>("Button2").SetBounds(Bravato.Ui.UiDpi.Px(274), Bravato.Ui.UiDpi.Px(18), Bravato.Ui.UiDpi.Px(75), Bravato.Ui.UiDpi.Px(25));
        { Control panel = View.Get<Control>("PanelBtn"); var history = new Bravato.Ui.LightButton { Name = "btnFlightHistory", Text = "历史飞行表", Bounds = new Rectangle(Bravato.Ui.UiDpi.Px(14), Bravato.Ui.UiDpi.Px(catalog.Linux ? 52 : 18), Bravato.Ui.UiDpi.Px(146), Bravato.Ui.UiDpi.Px(25)) };
          history.Click += (_, _) => LoadHistory(); panel.Controls.Add(history); if (catalog.Linux) { View.Properties["PanelBtn"]["Height"] = Bravato.Ui.UiDpi.Px(88); panel.Height = Bravato.Ui.UiDpi.Px(88); LayoutOptions(); } }
    }

    /// <summary>
    /// Hive entries go back unchanged through HistoryFlight. Other entries are checked first, then
    /// replayed into the controls.
    /// </summary>
    private void LoadHistory()
    {
        var entry = FlightHistory.Pick(this, settings, catalog.Linux); if (entry == null) return;
        var task = J.Map(J.Get(entry, "body"));
        if (J.S(entry, "kind", "") == "hive") { HistoryFlight = task; DialogResult = DialogResult.Retry; Close(); return; }
        // keep_core replaces the stored core with the Linux-only leading core item.
        string selectedBill = J.S(task, "bill", ""); string selectedCore = J.B(task, "keep_core", false) ? "使用当前内核" : J.S(task, "corename", "");
        // Rejects the entry if its bill is gone, or if its core is gone when keep_core is off; no
        // control is touched in that case.
        if (!catalog.Bills().Any(b => Same(b, selectedBill)) || (!J.B(task, "keep_core", false) && !catalog.Cores(selectedBill).Any(c => Same(J.S(c, "corename", ""), selectedCore)))) { Bravato.Ui.LightMessageBox.Show(this, "历史币种或核心已不在当前可用列表中，请重新选择。", Text); return; }
        var opt = J.Map(J.Get(task, "task_options")); ChangeBill(selectedBill); SetCore(selectedCore);
        View.TextOf("cbbWallet", J.B(task, "keep_wallet", false) ? "使用当前钱包" : J.S(task, "wallet", ""));
        // History pools match by server only, unlike the constructor, which also tries the name.
        var pool = catalog.Pools(bill).FirstOrDefault(p => Same(J.S(p, "server", ""), J.S(task, "pool_server", ""))); View.TextOf("cbPool", J.B(task, "keep_pool", false) ? "使用当前矿池" : pool == null ? "" : J.S(pool, "name", ""));
        if (pool == null && !J.B(task, "keep_pool", false)) Bravato.Ui.LightMessageBox.Show(this, "历史矿池未在当前列表中，请在矿池管理中添加后选择：" + J.S(task, "pool_server", ""), Text);
        View.TextOf("edtParams", J.S(task, "params", "")); View.Get<CheckBox>("chkKeepParams").Checked = J.B(task, "keep_params", false);
        // Setting cbbAlgo fires its handler with `changing` off, which resets the core to the
        // first core for that algorithm. SetCore runs again to restore the history core.
        if (J.S(task, "algo", "") != "") { View.TextOf("cbbAlgo", J.S(task, "algo", "")); SetCore(selectedCore); }
        RestoreBackups(J.List(J.Get(opt, "backups")).Select(J.Map).Select(Catalog.PoolEndpoint));
        if (J.S(task, "dualcoin", "") != "")
        {
            View.TextOf("cbbDualCoin", J.S(task, "dualcoin", "")); FillDualPools(); View.TextOf("cbbDualWallet", J.S(opt, "dual_wallet", ""));
            // Intensity is clamped to the trackbar range. With a range of 0..100, a stored 150
            // becomes 100, and a missing value reads as 0.
            var p = catalog.Pools(J.S(task, "dualcoin", "")).FirstOrDefault(x => Same(J.S(x, "server", ""), J.S(opt, "dual_server", ""))); View.TextOf("cbDualPool", p == null ? "" : J.S(p, "name", "")); var i = View.Get<TrackBar>("tbDualIntensity"); i.Value = Math.Max(i.Minimum, Math.Min(i.Maximum, J.I(opt, "intensity", 0)));
        }
    }

    /// <summary>
    /// With online refresh off, only the local catalog is reloaded and no problem is reported.
    /// Otherwise it starts or joins the background refresh and returns its error text, or null.
    /// </summary>
    private async System.Threading.Tasks.Task<string?> FetchCurrentCatalog()
    {
        if (!refreshOnline) { catalog.Load(); return null; }
        var refresh = catalogRefresh ?? (catalogRefresh = System.Threading.Tasks.Task.Run(RefreshCatalog));
        // Clears the shared task only if it is still this one, so the next call starts a fresh
        // refresh.
        try { return await refresh; }
        finally { if (ReferenceEquals(catalogRefresh, refresh)) catalogRefresh = null; }
    }

    /// <summary>
    /// Snapshots every current selection, rebuilds the lists from the refreshed catalog, and
    /// reapplies only the values that still exist.
    /// </summary>
    private void ReloadCurrentChoices()
    {
        string oldBill = bill, oldCore = core, oldAlgo = View.TextOf("cbbAlgo"), oldWallet = View.TextOf("cbbWallet"), oldPool = View.TextOf("cbPool");
        string oldDual = View.TextOf("cbbDualCoin"), oldDualWallet = View.TextOf("cbbDualWallet"), oldDualPool = View.TextOf("cbDualPool");
        var oldBackups = View.Get<CheckListEdit>("cbBakPool"); var oldPickedBackups = oldBackups.SelectedText;
        int oldIntensity = View.Get<TrackBar>("tbDualIntensity").Value;
        // Passing the same bill keeps ChangeBill from clearing wallet, pool and backups.
        // ChangeBill still resets algo and core, which is why the old values were captured first.
        ChangeBill(oldBill != "" ? oldBill : catalog.Bills().FirstOrDefault() ?? "");
        // Stops the cbbAlgo handler from resetting the core while the old algorithm is restored.
        changing = true;
        if (View.Get<ComboBox>("cbbAlgo").Items.Contains(oldAlgo)) View.TextOf("cbbAlgo", oldAlgo);
        changing = false;
        // The old core stays if it is the Linux keep item or is still available; otherwise it
        // becomes "". An empty core leaves FillOptions without an entry, which disables backups.
        SetCore(oldCore == "使用当前内核" && catalog.Linux || AvailableCores().Any(x => Same(J.S(x, "corename", ""), oldCore)) ? oldCore : "");
        // Wallet text is restored even when the address is not a list item.
        View.TextOf("cbbWallet", oldWallet);
        if (View.Get<ComboBox>("cbPool").Items.Contains(oldPool)) View.TextOf("cbPool", oldPool);
        SelectBackupNames(oldPickedBackups);
        if (View.Get<ComboBox>("cbbDualCoin").Items.Contains(oldDual))
        {
            View.TextOf("cbbDualCoin", oldDual); FillDualPools(); View.TextOf("cbbDualWallet", oldDualWallet);
            if (View.Get<ComboBox>("cbDualPool").Items.Contains(oldDualPool)) View.TextOf("cbDualPool", oldDualPool);
        }
        // Clamped because the trackbar range may not hold the old value.
        var i = View.Get<TrackBar>("tbDualIntensity"); i.Value = Math.Max(i.Minimum, Math.Min(i.Maximum, oldIntensity));
    }

    /// <summary>
    /// Choices reload in `finally`, so the lists reflect the local cache even when the refresh
    /// fails.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshOnOpen(Action<string>? report)
    {
        string? problem = null;
        try { problem = await FetchCurrentCatalog(); }
        catch (Exception e) { problem = UserText.Error(e); }
        finally
        {
            // Skipped when the dialog was closed during the await.
            if (!IsDisposed && !Disposing) RefreshParentChoices();
        }
        if (problem != null && !IsDisposed && !Disposing)
            Text = "一键切换 · 使用本地缓存";
    }

    /// <summary>
    /// A blank algorithm means every core of the bill; otherwise only cores whose algo list
    /// contains it, ignoring case.
    /// </summary>
    private IEnumerable<Dictionary<string, object?>> AvailableCores()
    {
        string algo = View.TextOf("cbbAlgo");
        return catalog.Cores(bill).Where(c => algo == "" || J.List(J.Get(c, "algo")).Select(Convert.ToString).Any(x => Same(x, algo)));
    }

    /// <summary>
    /// On Linux a keep item is prepended, so the default is index 1 (the first real pool), or index
    /// 0 otherwise. It is -1 when there is no real pool. The earlier text is then reselected if it
    /// is still listed. For example, Linux with [keep, p1] gives a count of 2, which is above 1, so
    /// index 1 is selected.
    /// </summary>
    private void FillPools()
    {
        var cb = View.Get<ComboBox>("cbPool"); string old = cb.Text; cb.Items.Clear();
        if (catalog.Linux) cb.Items.Add("使用当前矿池");
        cb.Items.AddRange([.. catalog.Pools(bill).Select(p => J.S(p, "name", ""))]);
        cb.SelectedIndex = cb.Items.Count > (catalog.Linux ? 1 : 0) ? (catalog.Linux ? 1 : 0) : -1;
        if (cb.Items.Contains(old)) cb.SelectedItem = old;
    }

    /// <summary>
    /// Wallets come from settings, filtered by bill and deduplicated. Earlier text is kept even if
    /// unlisted; ChangeBill blanks it on a bill switch, so it is only kept for the same bill.
    /// </summary>
    private void FillWallets()
    {
        var cb = View.Get<ComboBox>("cbbWallet"); string old = cb.Text; cb.Items.Clear();
        if (catalog.Linux) cb.Items.Add("使用当前钱包");
        cb.Items.AddRange([.. J.List(J.Get(settings.Snapshot(), "wallets")).Select(J.Map).Where(d => Same(J.S(d, "bill", ""), bill)).Select(d => J.S(d, "address", "")).Distinct()]);
        if (old != "") { cb.Text = old; return; }
        if (cb.Items.Count > (catalog.Linux ? 1 : 0)) { cb.SelectedIndex = catalog.Linux ? 1 : 0; return; }
        cb.Text = "";
    }

    /// <summary>
    /// Selections are cleared only when switching from a non-empty bill to a different one; the
    /// constructor's first call has nothing to clear.
    /// </summary>
    private void ChangeBill(string value)
    {
        if (bill != "" && !Same(bill, value)) { restoredBackupAddresses.Clear(); View.Get<CheckListEdit>("cbBakPool").Selected = []; View.TextOf("cbPool", ""); View.TextOf("cbbWallet", ""); }
        bill = value; View.TextOf("edtBill", bill.ToUpperInvariant()); FillPools(); FillWallets(); changing = true;
        var algo = View.Get<ComboBox>("cbbAlgo"); algo.Items.Clear(); algo.Items.Add("");
        // A blank first item means no filter. Names are trimmed, blanks and names equal to the
        // bill are dropped, and duplicates are removed ignoring case.
        algo.Items.AddRange([.. catalog.Cores(bill).SelectMany(x => J.List(J.Get(x, "algo"))).Select(Convert.ToString).Select(x => x.Trim()).Where(x => x != "" && !Same(x, bill)).Distinct(StringComparer.OrdinalIgnoreCase)]);
        algo.SelectedIndex = 0; changing = false;
        // The first core of the bill, unfiltered, since the algorithm was just reset to blank.
        SetCore(catalog.Cores(bill).Select(x => J.S(x, "corename", "")).FirstOrDefault() ?? "");
    }

    private void SetCore(string name)
    {
        // The name is not checked against the catalog; FillOptions copes with unknown cores.
        core = name; View.TextOf("edtCore", name); FillOptions();
    }
    /// <summary>
    /// Maps each endpoint to its pool name. Endpoints with no pool stay as raw address items, so
    /// they remain selectable.
    /// </summary>
    private void RestoreBackups(IEnumerable<string> addresses)
    {
        var pools = catalog.Pools(bill); var names = new List<string>(); restoredBackupAddresses.Clear();
        foreach (var endpoint in addresses.Select(a => a.Trim()).Where(a => a != ""))
        {
            var pool = pools.FirstOrDefault(p => Same(Catalog.PoolEndpoint(p), endpoint));
            if (pool == null) restoredBackupAddresses.Add(endpoint);
            names.Add(pool == null ? endpoint : J.S(pool, "name", ""));
        }
        SelectBackupNames(names);
    }
    private void SelectBackupNames(IEnumerable<string> selected)
    {
        // Items are pool names plus restored addresses, deduplicated. Selected names map to
        // indices, and names no longer present are dropped.
        string[] names = [.. catalog.Pools(bill).Select(p => J.S(p, "name", "")).Concat(restoredBackupAddresses).Distinct(StringComparer.OrdinalIgnoreCase)];
        var box = View.Get<CheckListEdit>("cbBakPool"); box.SetItems(names);
        box.Selected = [.. selected.Select(s => Array.FindIndex(names, n => Same(n, s))).Where(i => i >= 0)];
    }

    private void FillOptions()
    {
        // Falls back to an empty entry for "" or the Linux keep item, which disables backups, dual
        // coins and intensity.
        var coreEntry = catalog.Cores(bill).FirstOrDefault(c => Same(J.S(c, "corename", ""), core)) ?? [];
        var backups = View.Get<CheckListEdit>("cbBakPool");
        // Reapplying the current selection rebuilds the list for the current bill without losing
        // checks.
        SelectBackupNames(backups.SelectedText);
        backups.Enabled = coreEntry.Count > 0;
        changing = true;
        var coins = View.Get<ComboBox>("cbbDualCoin"); coins.Items.Clear(); coins.Items.Add("");
        // A dual coin qualifies when it names no main coin or names the current bill.
        coins.Items.AddRange([.. J.List(J.Get(coreEntry, "dualcoin")).Select(J.Map).Where(x => J.S(x, "mcoin", "") == "" || Same(J.S(x, "mcoin", ""), bill)).Select(x => J.S(x, "coin", "")).Where(x => x != "").Distinct(StringComparer.OrdinalIgnoreCase)]);
        // Enabled only when there is more than the blank item.
        coins.SelectedIndex = 0; coins.Enabled = coins.Items.Count > 1; changing = false;
        View.Get<TrackBar>("tbDualIntensity").Enabled = J.List(J.Get(coreEntry, "dual_intensity")).Length > 0;
        FillDualPools();
    }

    /// <summary>
    /// A blank coin leaves the pool list empty and the dual controls disabled. Dual wallets are
    /// settings wallets whose bill equals the dual coin.
    /// </summary>
    private void FillDualPools()
    {
        string coin = View.TextOf("cbbDualCoin");
        var pool = View.Get<ComboBox>("cbDualPool"); pool.Items.Clear();
        if (coin != "") pool.Items.AddRange([.. catalog.Pools(coin).Select(p => J.S(p, "name", ""))]);
        pool.SelectedIndex = pool.Items.Count > 0 ? 0 : -1;
        var wallet = View.Get<ComboBox>("cbbDualWallet"); wallet.Items.Clear();
        wallet.Items.AddRange([.. J.List(J.Get(settings.Snapshot(), "wallets")).Select(J.Map).Where(w => Same(J.S(w, "bill", ""), coin)).Select(w => J.S(w, "address", ""))]);
        wallet.Text = ""; if (wallet.Items.Count > 0) wallet.SelectedIndex = 0;
        foreach (string name in new[] { "cbDualPool", "cbbDualWallet", "btnMgrDualWallet" }) View.Named[name].Enabled = coin != "";
        LayoutOptions();
    }

    /// <summary>
    /// Visibility is stored in View.Properties as well as on the control, because LayoutOptions
    /// computes the height from the stored values.
    /// </summary>
    private void Row(string name, bool visible) { View.Properties[name]["Visible"] = visible; View.Named[name].Visible = visible; }
    private void LayoutOptions()
    {
        SuspendLayout(); View.SuspendLayout();
        try
        {
            Row("PanelAlgo", View.Get<ComboBox>("cbbAlgo").Items.Count > 1);
            Row("PanelBakPool", View.Get<CheckListEdit>("cbBakPool").Enabled);
            Row("PanelDualCoin", View.Get<ComboBox>("cbbDualCoin").Enabled);
            bool dual = View.TextOf("cbbDualCoin") != ""; Row("PanelDualWallet", dual); Row("PanelDualPool", dual);
            Row("PanelIntensity", dual && View.Get<TrackBar>("tbDualIntensity").Enabled);
            // Client height is the sum of the stored Height of each visible top-aligned control;
            // controls without a stored entry are ignored.
            int height = View.Controls.Cast<Control>().Where(x => View.Properties.ContainsKey(x.Name) && J.S(View.Properties[x.Name], "Align", "") == "alTop" && J.B(View.Properties[x.Name], "Visible", true)).Sum(x => J.I(View.Properties[x.Name], "Height", 0));
            if (ClientSize.Height != height) ClientSize = new Size(ClientSize.Width, height);
        }
        finally { View.ResumeLayout(true); ResumeLayout(true); }
    }

    /// <summary>
    /// Defers the reload while a popup is open, so lists do not change under it.
    /// </summary>
    private void RefreshParentChoices()
    {
        if (selector != null && !selector.IsDisposed) { choicesPending = true; return; }
        choicesPending = false;
        ReloadCurrentChoices();
    }

    /// <summary>
    /// Closes any earlier popup before showing the next. Its close handler ignores stale popups
    /// and, for anchored popups, posts a deferred reload that runs only if this dialog is still
    /// open and undecided.
    /// </summary>
    private void ShowSelector(OriginalSelector next, string? anchor)
    {
        if (selector != null && !selector.IsDisposed) selector.Close();
        selector = next;
        next.FormClosed += (_, _) =>
        {
            // Clear exactly this selector.
            if (!ReferenceEquals(selector, next)) return;
            selector = null;
            if (anchor != null && choicesPending && !IsDisposed && !Disposing && IsHandleCreated)
                BeginInvoke(new Action(() => { if (!IsDisposed && !Disposing && Visible && DialogResult == DialogResult.None) RefreshParentChoices(); }));
        };
        // With no anchor the popup is modal and blocks here; ChooseBill relies on that to read the
        // choice after its `using` block.
        if (anchor == null) next.OpenModal(this); else next.Open(this, View.Get<Control>(anchor));
    }

    private void ChooseBill()
    {
        string? selectedBill = null;
        Action<string>? choose = null;
        using (var form = new OriginalSelector("frmSelBill"))
        {
            // Only records the choice; ChangeBill runs after the modal popup returns.
            choose = value =>
            {
                selectedBill = value;
                form.DialogResult = DialogResult.OK;
                form.Close();
            };
            FillBillSelector(form, choose);
            form.Text = "选择币种 · 正在后台刷新";
            // After the refresh, if this popup is still the current one, the parent and the
            // buttons are refreshed and the title reports fresh data, a cache fallback, or a
            // failure with no bills.
            form.Shown += async (_, _) =>
            {
                string? problem = null;
                try { problem = await FetchCurrentCatalog(); }
                catch (Exception e) { problem = UserText.Error(e); }
                if (!IsDisposed && !Disposing && !form.IsDisposed && ReferenceEquals(selector, form))
                {
                    RefreshParentChoices();
                    FillBillSelector(form, choose, problem);
                    form.Text = problem == null ? "选择币种" : catalog.Bills().Length > 0 ? "选择币种 · 使用本地缓存" : "选择币种 · 获取失败，请关闭后重试";
                }
            };
            ShowSelector(form, null);
        }
        // The choice applies only while this dialog is still open with no result.
        if (!IsDisposed && !Disposing && Visible && DialogResult == DialogResult.None)
        {
            if (selectedBill != null && !Same(selectedBill, bill)) ChangeBill(selectedBill);
            if (choicesPending) RefreshParentChoices();
            BringToFront();
            Activate();
            View.Get<Control>("edtBill").Focus();
        }
    }

    /// <summary>
    /// Reuses buttons by their Tag, disposes those whose bill vanished, and adds new ones in a
    /// grid. For example, a 340 client width with cw 100 and gap 10 gives (340-10)/110 = 3 columns,
    /// so item 4 lands at column 1, row 1.
    /// </summary>
    private void FillBillSelector(OriginalSelector form, Action<string> choose, string? problem = null)
    {
        var bills = catalog.Bills();
        var label = form.Area.Controls.OfType<Label>().FirstOrDefault();
        if (label == null) label = form.Heading("", 10);
        label.Text = bills.Length == 0 ? (problem == null ? "暂无本地币种，正在获取最新列表…" : "未获取到币种，请检查网络，关闭后重新打开重试。可按 Esc 返回。 ") : "币种（" + bills.Length + "）";
        var oldButtons = form.Area.Controls.OfType<Button>().ToArray();
        foreach (var old in oldButtons)
            if (!bills.Any(x => Same(x, Convert.ToString(old.Tag)))) old.Dispose();
        int cw = Math.Max(Bravato.Ui.UiDpi.NativePx(80), bills.Select(x => TextRenderer.MeasureText(x.ToUpperInvariant(), form.Font).Width + Bravato.Ui.UiDpi.NativePx(24)).DefaultIfEmpty(0).Max()), gap = Bravato.Ui.UiDpi.NativePx(10), rowHeight = Bravato.Ui.UiDpi.NativePx(38);
        int cols = Math.Max(1, (form.Area.ClientSize.Width - gap) / (cw + gap));
        for (int i = 0; i < bills.Length; i++)
        {
            string choice = bills[i];
            var button = oldButtons.FirstOrDefault(x => !x.IsDisposed && Same(Convert.ToString(x.Tag), choice));
            if (button == null) { button = new Bravato.Ui.LightButton { Text = choice.ToUpperInvariant(), Tag = choice, Font = form.Font, UseMnemonic = false, TabStop = true, AccessibleName = choice.ToUpperInvariant(), Cursor = Cursors.Hand }; button.Click += (_, _) => choose(choice); form.Area.Controls.Add(button); }
            button.TabIndex = i; button.SetBounds(gap + i % cols * (cw + gap), Bravato.Ui.UiDpi.NativePx(35) + i / cols * rowHeight, cw, Bravato.Ui.UiDpi.NativePx(30));
        }
        // The scroll height covers the rows rounded up: 7 bills in 3 columns need 3 rows.
        form.Area.AutoScrollMinSize = new Size(0, Bravato.Ui.UiDpi.NativePx(35) + (bills.Length + cols - 1) / cols * rowHeight);
    }

    /// <summary>
    /// An anchored, non-modal popup; the refresh is awaited after it opens, and the list is rebuilt
    /// only if it is still the current popup.
    /// </summary>
    private async void ChooseCore()
    {
        var form = new OriginalSelector("frmSelCore");
        // Hides these controls in both the control and the stored properties, matching how layout
        // reads visibility.
        foreach (var name in new[] { "cbNvidia", "cbAmd" }) { form.View.Get<CheckBox>(name).Visible = false; form.View.Properties[name]["Visible"] = false; }
        form.View.Get<Button>("btnCoreMgr").Visible = false; form.View.Properties["btnCoreMgr"]["Visible"] = false;
        FillCoreSelector(form);
        form.Text = "选择内核 · 正在后台刷新";
        ShowSelector(form, "edtCore");
        string? problem = await FetchCurrentCatalog();
        if (!IsDisposed && !Disposing && !form.IsDisposed && ReferenceEquals(selector, form))
        {
            RefreshParentChoices();
            FillCoreSelector(form);
            form.Text = problem == null ? "选择内核" : "选择内核 · 使用本地缓存";
        }
    }

    private void FillCoreSelector(OriginalSelector form)
    {
        form.ClearChoices();
        var cores = AvailableCores().ToArray(); int rows = 0;
        // Each row advances 25 units; on Linux the keep item takes the first row.
        if (catalog.Linux) form.Choice("使用当前内核", 10, 8 + rows++ * 25, () => { SetCore("使用当前内核"); form.Close(); }, "使用当前内核");
        bool old = false;
        foreach (var entry in cores)
        {
            // A heading goes before the first entry flagged "old", and old entries are greyed.
            if (J.B(entry, "old", false) && !old) { form.Heading("历史版本", 8 + rows++ * 25); old = true; }
            string choice = J.S(entry, "corename", ""); var label = form.Choice(choice, 10, 8 + rows++ * 25, () => { SetCore(choice); form.Close(); }, entry);
            if (J.B(entry, "old", false)) label.LinkColor = Color.Gray;
        }
        if (rows == 0) form.Heading("暂无可用内核", 10);
        // Fits at least one row into the space below edtCore, never less than 70.
        var core = View.Get<Control>("edtCore"); form.FitRows(Math.Max(1, rows), Math.Max(70, ClientSize.Height - core.Bottom + 5), 224); form.Width = Bravato.Ui.UiDpi.NativePx(265);
        var bounds = core.Parent!.RectangleToScreen(core.Bounds); form.Bounds = OriginalSelector.DropBounds(bounds, form.Size, Screen.FromControl(core).WorkingArea, bounds.Left);
    }

    /// <summary>
    /// Closes any open popup along with the dialog.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        if (selector != null && !selector.IsDisposed) selector.Close();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Runs on the thread pool and turns any exception into user-facing text; null means success.
    /// </summary>
    private string? RefreshCatalog()
    {
        try { catalog.Refresh(); return null; } catch (System.Exception e) { return UserText.Error(e); }
    }
}
