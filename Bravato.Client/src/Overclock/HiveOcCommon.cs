/*
 * Provides a GPU overclock settings dialog that turns six typed fields into command dictionaries,
 * one per worker, plus shared display helpers and a gauge-icon button. The dialog works on copies
 * of the target cards. It pre-fills a field only when every target shares the same planned value,
 * and disables a field when any target reports that setting as unsupported. On Apply,
 * BuildCommands validates through the owning editor, parses each filled field and groups cards by
 * WorkerId. Memory offsets on cards reporting "windows_mhz" units are stored doubled, so the
 * dialog doubles input and OcVisual halves readings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Bravato.Ui;
namespace Bravato.Overclock {
/// <summary>
/// Modal dialog. Its only result is PreparedCommands, set just before it closes with
/// DialogResult.OK.
/// </summary>
public sealed class HiveOcSettingsDialog : LightForm {
    readonly Font hintFont;
    /// <summary>
    /// Slot i matches OcProfile.Fields[i]; BuildCommands, SetValue and the layout loop all rely on
    /// this shared index.
    /// </summary>
    readonly TextBox[] fields = new TextBox[6];
    readonly Label error = new Label();
    readonly Button apply = new LightButton();
    /// <summary>
    /// Only decides the "_oc_scope" tag written into each command.
    /// </summary>
    readonly bool uniform;
    readonly HiveOcEditor owner;
    /// <summary>
    /// Holds the result of Copy on each passed card, not the caller's array.
    /// </summary>
    public readonly OcCard[] Targets;
    /// <summary>
    /// Stays null until an Apply click builds commands without throwing.
    /// </summary>
    public Dictionary<string, Dictionary<string, object>> PreparedCommands { get; private set; }
    public HiveOcSettingsDialog(HiveOcEditor editor, OcCard[] targets, bool all) {
        // The hint font is 85% of the editor font size; this form owns it and disposes it in
        // Dispose.
        hintFont = new Font(editor.Font.FontFamily,
            editor.Font.Size * .85f, FontStyle.Regular, editor.Font.Unit);
        owner = editor;
        uniform = all;
        Targets = targets.Select(c => c.Copy()).ToArray();
        Text = all ? "统一超频 - 全部显卡" : "单卡超频 - GPU " + Targets[0].Index;
        OriginalChrome = true;
        Font = editor.Font;
        // Every control uses fixed pixel bounds, so automatic scaling is turned off to keep those
        // coordinates as written.
        AutoScaleMode = AutoScaleMode.None; ClientSize = new Size(440, 414);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false; BackColor = Color.White;
        Controls.Add(new Label { Text = all ? "全部显卡 · " + Targets.Length + " 张"
            : "GPU " + Targets[0].Index + " · " + OcVisual.Name(Targets[0]),
            Bounds = new Rectangle(18, 15, 404, 22), AutoEllipsis = true,
            Font = new Font(Font, FontStyle.Bold) });
        Controls.Add(new Label { Text = all
            ? Targets.Select(c => c.WorkerId).Distinct().Count() + " 台矿机；填写的参数将统一应用到这些显卡。"
            : Targets[0].WorkerName + "  /  " + Targets[0].Pci,
            Bounds = new Rectangle(18, 40, 404, 18), ForeColor = OcVisual.Muted, AutoEllipsis = true });
        Controls.Add(new Panel { BackColor = OcVisual.Line, Bounds = new Rectangle(18, 65, 404, 1) });
        // Lays the fields out in a two-column grid: x = 18 + (i % 2) * 212 and y = 80 + (i / 2) *
        // 76, so i = 3 lands at (230, 156).
        for (int i = 0; i < 6; i++) {
            var field = OcProfile.Fields[i];
            int x = 18 + i % 2 * 212, y = 80 + i / 2 * 76;
            Controls.Add(new Label { Text = field.Label + "  " + field.Unit,
                Bounds = new Rectangle(x, y, 192, 18) });
            fields[i] = new LightTextBox { Name = field.Key, Bounds = new Rectangle(x, y + 23, 192, 25), TabIndex = i };
            Controls.Add(fields[i]);
            // Lock fields check key + "_api", power_w has no capability flag, and the rest check
            // key + "_supported", e.g. "core_offset_supported".
            string capability = field.Key.EndsWith("_lock") ? field.Key + "_api"
                : field.Key == "power_w" ? null : field.Key + "_supported";
            // A field is disabled only when some target holds an explicit bool false; a missing or
            // non-bool flag leaves it enabled.
            bool unavailable = capability != null && Targets.Any(c => OcData.Get(c.Info, capability) is bool
                && (bool)c.Info[capability] == false);
            fields[i].Enabled = !unavailable;
            // Pre-fills only when all targets give the same input string; cards planning 150 and
            // 200 leave the box blank.
            var values = Targets.Select(c => OcVisual.PlanInput(c, field.Key)).Distinct().ToArray();
            if (!unavailable && values.Length == 1) fields[i].Text = values[0];
            Controls.Add(new Label { Name = "plan_" + field.Key, Font = hintFont,
                Text = unavailable ? (Targets.Length == 1 ? "此显卡不支持该项" : "部分显卡不支持该项") : CurrentHint(field),
                Bounds = new Rectangle(x, y + 51, 192, 20), ForeColor = OcVisual.Muted, AutoEllipsis = true });
        }
        // Blank means leave unchanged; 0 restores the default or releases a lock, and fan 0 means
        // automatic.
        Controls.Add(new Label { Text = "留空不修改；0 恢复默认 / 解除锁定，风扇 0 为自动。",
            Bounds = new Rectangle(18, 317, 404, 18), ForeColor = OcVisual.Muted });
        error.ForeColor = Color.FromArgb(170, 45, 40);
        error.SetBounds(18, 338, 404, 29); error.AutoEllipsis = true; Controls.Add(error);
        var clear = new LinkLabel { Text = "清空输入", AutoSize = true, Location = new Point(18, 380) };
        clear.Click += (s, e) => Fill(false); Controls.Add(clear);
        var reset = new LinkLabel { Text = "填入默认值", AutoSize = true, Location = new Point(94, 380) };
        reset.Click += (s, e) => Fill(true); Controls.Add(reset);
        var cancel = new LightButton { Text = "取消", Bounds = new Rectangle(246, 373, 75, 26),
            DialogResult = DialogResult.Cancel, UseVisualStyleBackColor = true };
        Controls.Add(cancel);
        apply.SetBounds(331, 373, 91, 26);
        apply.TabIndex = 6;
        apply.Text = "应用"; apply.UseVisualStyleBackColor = true;
        // Any exception from BuildCommands, including the rethrown parse error, is shown in the
        // error label and the dialog stays open.
        apply.Click += (s, e) => {
            try { PreparedCommands = BuildCommands(); DialogResult = DialogResult.OK; }
            catch (Exception ex) { error.Text = ex.Message; }
        };
        Controls.Add(apply);
        AcceptButton = apply;
        CancelButton = cancel;
    }
    /// <summary>
    /// Returns a "differs per card" hint when targets disagree and an empty string when there is no
    /// plan. The unit is left off the automatic and default words.
    /// </summary>
    string CurrentHint(OcField field) {
        var values = Targets.Select(c => OcVisual.Plan(c, field.Key)).Distinct().ToArray();
        if (values.Length != 1) return "方案：各卡不同";
        string value = values[0];
        if (value == "") return "";
        return "方案：" + value + (value == "自动" || value == "默认" ? "" : " " + field.Unit);
    }
    /// <summary>
    /// The base form is disposed first; the hint font is released only on an explicit dispose.
    /// </summary>
    protected override void Dispose(bool disposing) {
        base.Dispose(disposing);
        if (disposing) hintFont.Dispose();
    }
    /// <summary>
    /// Finds the box through the field's position in OcProfile.Fields. An unknown key throws
    /// ArgumentException.
    /// </summary>
    public void SetValue(string key, string value) {
        int i = Array.FindIndex(OcProfile.Fields, f => f.Key == key);
        if (i < 0) throw new ArgumentException("未知参数");
        fields[i].Text = value;
    }
    /// <summary>
    /// Reset writes "0" only into enabled boxes and blanks disabled ones. Clearing also clears the
    /// status label.
    /// </summary>
    public void Fill(bool reset = true) {
        foreach (var box in fields) box.Text = reset && box.Enabled ? "0" : "";
        error.Text = reset ? "已填入默认值，点击应用后生效。" : "";
    }
    /// <summary>
    /// Accepts only a sign and a decimal point in invariant culture, so "1,5" and "1e3" fail. The
    /// value must lie within ±5000 and be a multiple of 0.5. It returns half-MHz units: "12.5"
    /// gives 25, "-0.5" gives -1, and "0.3" throws.
    /// </summary>
    internal static int WindowsMemoryInput(string text) {
        decimal v;
        if (!decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out v) || v < -5000 || v > 5000
            || decimal.Truncate(v * 2) != v * 2)
            throw new ArgumentException("显存偏移请输入 -5000–5000 MHz，步长为 0.5 MHz");
        return (int)(v * 2);
    }
    /// <summary>
    /// Returns a map from WorkerId to one command. It throws ArgumentException when nothing is
    /// filled or a value is out of range.
    /// </summary>
    public Dictionary<string, Dictionary<string, object>> BuildCommands() {
        owner.ValidateTargets(Targets);
        // True only if every target reports windows_mhz units; the half-step parser is used only
        // in that case.
        bool windowsUnits = Targets.All(OcVisual.WindowsOffset);
        var values = new Dictionary<string, int>();
        for (int i = 0; i < fields.Length; i++) {
            // Disabled or blank boxes add nothing, which is what keeps the "blank leaves
            // unchanged" rule.
            if (!fields[i].Enabled || String.IsNullOrWhiteSpace(fields[i].Text)) continue;
            var field = OcProfile.Fields[i];
            try {
                values[field.Key] = field.Key == "memory_offset" && windowsUnits != false
                    ? WindowsMemoryInput(fields[i].Text.Trim())
                    : field.Parse(fields[i].Text.Trim());
            } catch {
                // Moves focus to the offending box and selects its text before rethrowing, so the
                // Apply handler can show the message.
                fields[i].Focus(); fields[i].SelectAll(); throw;
            }
        }
        if (values.Count == 0) throw new ArgumentException("请至少填写一项参数，空白表示不修改。");
        // One command per worker. Each command carries the shared values as Defaults plus one
        // entry per card keyed by Pci.
        return Targets.GroupBy(c => c.WorkerId).ToDictionary(g => g.Key, g => {
            var profile = new OcProfile { All = false, Defaults = new Dictionary<string, int>(values) };
            foreach (var card in g) {
                var adjusted = new Dictionary<string, int>();
                // For a mix of unit types, the memory offset was parsed plainly, so windows_mhz
                // cards get their own doubled override. Input 100 becomes 200 for those cards,
                // while other cards get an empty override.
                if (values.ContainsKey("memory_offset") && OcVisual.WindowsOffset(card) && windowsUnits == false) {
                    int v = values["memory_offset"];
                    if (v < -5000 || v > 5000) throw new ArgumentException("显存偏移请输入 -5000–5000 MHz");
                    adjusted["memory_offset"] = checked(v * 2);
                }
                profile.Cards.Add(card.Pci, adjusted);
            }
            // The command returned is the one produced by parsing the profile's command again.
            var command = OcProfile.Parse(profile.ToCommand()).ToCommand();
            command["_oc_scope"] = uniform ? "all" : "single";
            return command;
        });
    }
}
public static class OcVisual {
    public static readonly Color Ink = LightStyle.Ink;
    public static readonly Color Muted = Color.Gray;
    public static readonly Color Line = LightStyle.Border;
    public static readonly Color Header = LightStyle.Surface;
    /// <summary>
    /// Computed once when the type initialises. Each width is the larger of its minimum and the
    /// measured sample text plus 8 px.
    /// </summary>
    static readonly int[] widths = ColumnWidths();
    static int[] ColumnWidths() {
        using (Font font = OriginalTypography.Form("frmOverClockSet", null)) {
        // Sample texts sized to the widest content expected in each reading column; the last
        // column has only its minimum.
        string[] labels = { "温度", "设 100*", "限 999 W", "锁 6000*", "核心偏移",
            "锁 9999*", "显存偏移", "" };
        int[] minimum = { 36, 44, 70, 64, 58, 64, 58, 82 };
        return labels.Select((s, i) => Math.Max(minimum[i],
            TextRenderer.MeasureText(s, font, Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 8)).ToArray();
        }
    }
    /// <summary>
    /// Returns widths.Length + 1 rectangles placed left to right. The first takes the leftover
    /// width, never below 120: width 700 against a sum of 476 gives 224.
    /// </summary>
    public static Rectangle[] Columns(int width, int height) {
        Rectangle[] result = new Rectangle[widths.Length + 1]; int x = 0;
        for (int i = 0; i < result.Length; i++) {
            int w = i == 0 ? Math.Max(120, width - widths.Sum()) : widths[i - 1];
            result[i] = new Rectangle(x, 0, w, height); x += w;
        }
        return result;
    }
    /// <summary>
    /// NoPrefix stops "&amp;" from being drawn as a mnemonic underline, and EndEllipsis trims long
    /// text to a single line.
    /// </summary>
    public static void Text(Graphics g, string text, Font font, Rectangle rect, Color color, bool center = false) {
        TextRenderer.DrawText(g, text, font, rect, color,
            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
            | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
            | (center ? TextFormatFlags.HorizontalCenter : 0));
    }
    /// <summary>
    /// The nine labels line up with the nine rectangles from Columns. Only the first is
    /// left-aligned, each gets 4 px side padding, and the divider sits on the header's last pixel
    /// row.
    /// </summary>
    public static void DrawHeader(Graphics g, Font font, int width) {
        Rectangle[] cols = Columns(width, 24);
        string[] labels = { "GPU / 设备", "温度", "风扇", "功耗", "核心", "核心偏移", "显存", "显存偏移", "" };
        for (int i = 0; i < cols.Length; i++) {
            Rectangle r = cols[i]; r.Inflate(-4, 0);
            Text(g, labels[i], font, r, Muted, i > 0);
        }
        using (Pen p = new Pen(Line)) g.DrawLine(p, 0, 23, width, 23);
    }
    /// <summary>
    /// Null, bool, unparsable, NaN and infinite values become "—". Others keep at most one decimal:
    /// 72.46 gives "72.5" and 80.0 gives "80".
    /// </summary>
    public static string Number(object value) {
        double n;
        return value == null || value is bool || !double.TryParse(Convert.ToString(value,
            CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture,
            out n) || double.IsNaN(n) || double.IsInfinity(n) ? "—" : n.ToString("0.#",
            CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Drops a leading "NVIDIA " (7 characters) in any case.
    /// </summary>
    public static string Name(OcCard c) {
        return c.Name.StartsWith("NVIDIA ", StringComparison.OrdinalIgnoreCase) ? c.Name.Substring(7) : c.Name;
    }
    public static bool WindowsOffset(OcCard card) {
        return OcData.Text(card.Info, "offset_display_units") == "windows_mhz";
    }
    /// <summary>
    /// Falls back to the "_saved" value when the live value is missing or "_readback" is false, and
    /// then appends "*". For example, a saved core_offset of 150 gives "+150*", and a windows_mhz
    /// memory value of 300 gives "+150".
    /// </summary>
    public static string Current(OcCard card, string key) {
        object value = OcData.Get(card.Info, key);
        bool stored = false;
        if (value == null || Equals(OcData.Get(card.Info, key + "_readback"), false)) {
            value = OcData.Get(card.Info, key + "_saved");
            stored = value != null;
        }
        if (key == "memory_offset" && WindowsOffset(card) && Number(value) != "—")
            value = Convert.ToDouble(value, CultureInfo.InvariantCulture) / 2;
        string text = Number(value);
        if (text == "—") return text;
        if ((key == "fan" || key.EndsWith("_lock")) && text == "0") text = "自动";
        if (key.EndsWith("_offset") && !text.StartsWith("-") && text != "0") text = "+" + text;
        return text + (stored ? "*" : "");
    }
    /// <summary>
    /// Shares Current's formatting but has no saved fallback, and it shows power 0 as "default".
    /// </summary>
    static string FormatValue(OcCard card, string key, object raw) {
        if (key == "memory_offset" && WindowsOffset(card) && Number(raw) != "—")
            raw = Convert.ToDouble(raw, CultureInfo.InvariantCulture) / 2;
        string text = Number(raw);
        if (text == "—") return text;
        if ((key == "fan" || key.EndsWith("_lock")) && text == "0") return "自动";
        if (key == "power_w" && text == "0") return "默认";
        return key.EndsWith("_offset") && !text.StartsWith("-") && text != "0" ? "+" + text : text;
    }
    /// <summary>
    /// Prefers "_plan" over "_saved" and returns "" instead of "—" so callers can hide empty plans.
    /// </summary>
    public static string Plan(OcCard card, string key) {
        string value = FormatValue(card, key, OcData.Get(card.Info, key + "_plan") ?? OcData.Get(card.Info, key + "_saved"));
        return value == "—" ? "" : value;
    }
    /// <summary>
    /// Gives a bare number with no "+" sign and no automatic or default word, so the text can go
    /// back into a box and parse; a stored windows_mhz value of 25 gives "12.5".
    /// </summary>
    public static string PlanInput(OcCard card, string key) {
        object raw = OcData.Get(card.Info, key + "_plan") ?? OcData.Get(card.Info, key + "_saved");
        if (key == "memory_offset" && WindowsOffset(card) && Number(raw) != "—")
            raw = Convert.ToDouble(raw, CultureInfo.InvariantCulture) / 2;
        string value = Number(raw);
        return value == "—" ? "" : value;
    }
    // Keep a failed read distinct from a real 0 MHz offset.
    static string ActualOffset(OcCard card, string key) {
        return Equals(OcData.Get(card.Info, key + "_readback"), false)
            ? "—" : FormatValue(card, key, OcData.Get(card.Info, key));
    }
    /// <summary>
    /// Prefix plus planned value plus unit, with the unit left off the automatic and default words;
    /// "" when there is no plan.
    /// </summary>
    static string PlanLine(OcCard card, string key, string prefix, string unit = "") {
        string value = Plan(card, key);
        return value == "" ? "" : prefix + value + (value == "自动" || value == "默认" ? "" : unit);
    }
    static string Unit(string value, string unit) { return value == "—" ? value : value + unit; }
    /// <summary>
    /// Seven rows match reading columns 1–7 of Columns. Column 0 holds the live reading, and column
    /// 1 holds the plan line, except that row 0 holds memory temperature.
    /// </summary>
    public static string[,] Readings(OcCard card) {
        string[,] rows = new string[7, 2];
        rows[0, 0] = Unit(Number(OcData.Get(card.Info, "temperature")), "°");
        rows[0, 1] = Unit(Number(OcData.Get(card.Info, "memory_temperature")), "°");
        rows[1, 0] = Unit(Number(OcData.Get(card.Info, "fan_current")), "%");
        rows[1, 1] = PlanLine(card, "fan", "设 "); rows[2, 0] = Unit(Number(OcData.Get(card.Info, "power_draw_w")), " W");
        rows[2, 1] = PlanLine(card, "power_w", "限 ", " W");
        rows[3, 0] = Number(OcData.Get(card.Info, "core_current"));
        rows[3, 1] = PlanLine(card, "core_lock", "锁 "); rows[4, 0] = ActualOffset(card, "core_offset");
        rows[4, 1] = PlanLine(card, "core_offset", "设 ");
        rows[5, 0] = Number(OcData.Get(card.Info, "memory_current"));
        rows[5, 1] = PlanLine(card, "memory_lock", "锁 "); rows[6, 0] = ActualOffset(card, "memory_offset");
        rows[6, 1] = PlanLine(card, "memory_offset", "设 ");
        return rows;
    }
    /// <summary>
    /// Returns eight cards cycling through three models. Each gets Index i and PCI bus i + 1 in two
    /// hex digits, so i = 7 gives "0000:08:00.0".
    /// </summary>
    public static OcCard[] DemoCards() {
        var models = new[] {
            new OcCard { WorkerId = "demo", WorkerName = "演示矿机", Index = 0, Pci = "0000:01:00.0",
                Name = "NVIDIA CMP 50HX", Info = OcData.Obj("memory_mb", 10240, "temperature", 72, "fan_current", 80,
                    "fan", 80, "power_draw_w", 153,
                    "power_w", 160, "power_min_w", 100, "power_max_w", 225,
                    "core_offset", 150, "core_lock", 0, "memory_offset", 0, "memory_lock", 0) },
            new OcCard { WorkerId = "demo", WorkerName = "演示矿机", Index = 1, Pci = "0000:02:00.0",
                Name = "NVIDIA GeForce RTX 3080", Info = OcData.Obj("memory_mb", 10240, "temperature", 49,
                    "memory_temperature", 56, "fan_current", 80, "fan", 80, "power_draw_w", 158,
                    "power_w", 160, "power_min_w", 100,
                    "power_max_w", 370, "core_offset", 150, "core_lock", 0, "memory_offset", 0,
                    "memory_lock", 810) },
            new OcCard { WorkerId = "demo", WorkerName = "演示矿机", Index = 2, Pci = "0000:08:00.0",
                Name = "NVIDIA GeForce RTX 4070 SUPER", Info = OcData.Obj("memory_mb", 12282, "temperature", 78,
                    "memory_temperature", 62, "fan_current", 80, "fan", 80, "power_draw_w", 160,
                    "power_w", 160, "power_min_w", 100,
                    "power_max_w", 220, "core_offset", 150, "core_lock", 0, "memory_offset", 0,
                    "memory_lock", 810) }
        };
        return Enumerable.Range(0, 8).Select(i => {
            OcCard c = models[i % models.Length].Copy(); c.Index = i;
            c.Pci = "0000:" + (i + 1).ToString("x2") + ":00.0"; return c;
        }).ToArray();
    }
}
/// <summary>
/// Draws a gauge icon 20 px wide. It is centred when there is no text, otherwise placed at x = 6
/// with a 23 px left padding that keeps the text clear of it.
/// </summary>
public sealed class OcGaugeButton : LightButton {
    public OcGaugeButton() { UseVisualStyleBackColor = true; AccessibleRole = AccessibleRole.PushButton; }
    protected override void OnTextChanged(EventArgs e) {
        base.OnTextChanged(e);
        Padding = String.IsNullOrEmpty(Text) ? Padding.Empty : new Padding(23, 0, 2, 0);
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        // Saving and restoring the graphics state keeps the anti-alias setting from reaching later
        // painting.
        var state = e.Graphics.Save(); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        int x = String.IsNullOrEmpty(Text) ? (Width - 20) / 2 : 6, y = (Height - 20) / 2;
        // The icon is drawn in ink when enabled and in the system grey text colour when disabled.
        using (Pen p = new Pen(Enabled ? OcVisual.Ink : SystemColors.GrayText, 1.4f))
        using (SolidBrush b = new SolidBrush(p.Color)) {
            // An 18 px arc sweeping 180° from 180° draws the upper half-dial centred at (x+10,
            // y+13). Three ticks, a needle toward the upper right and a 4 px hub complete it.
            e.Graphics.DrawArc(p, x + 1, y + 4, 18, 18, 180, 180);
            e.Graphics.DrawLine(p, x + 10, y + 4, x + 10, y + 7);
            e.Graphics.DrawLine(p, x + 3, y + 7, x + 5, y + 9);
            e.Graphics.DrawLine(p, x + 17, y + 7, x + 15, y + 9);
            e.Graphics.DrawLine(p, x + 10, y + 14, x + 15, y + 6);
            e.Graphics.FillEllipse(b, x + 8, y + 12, 4, 4);
        }
        e.Graphics.Restore(state);
    }
}
}
