using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Bravato.Controller
{
    /// <summary>
    /// 单机设置: one rig's settings as last reported. OK builds a "set" command holding only the
    /// fields that were changed; the overclock button opens the editor without closing.
    /// </summary>
    public sealed class WorkerSettingsDialog : ResourceDialog
    {
        /// <summary>
        /// Control name and parameter key. Each edit or combo has a label named "lbl" plus the
        /// control name without its prefix.
        /// </summary>
        static readonly string[][] Fields = {
            new[] { "edtWorker", "worker" }, new[] { "edtRebootInterval", "reboot_interval2" }, new[] { "edtRebootSpeed", "reboot_speed" },
            new[] { "cbAutoDetectServer", "auto_detect_server" }, new[] { "edtServer", "server" }, new[] { "edtQkUserName", "qk_user" },
            new[] { "cbUseComputerName", "usecomputer" }, new[] { "cbAutoRun", "autorun" }, new[] { "cbAutoStart", "autostart" },
            new[] { "edtWaitTime", "wait" }, new[] { "edtAdvParams", "adv_params" }, new[] { "cbFanSpeed", "fan_speed" } };
        public Dictionary<string, object> Command;

        public WorkerSettingsDialog(Worker w, Action<IWin32Window> overclock) : base("frmBatchSetEx")
        {
            bool linux = OsCompatibility.IsLinux(w);
            Text += " - " + w.Name;
            var shown = new List<Tuple<Control, Parameter, string>>();
            foreach (string[] field in Fields)
            {
                Control control = View.Named[field[0]];
                // Fields the rig's platform does not take are hidden; the fan speed is an OS setting.
                Parameter p = OsCompatibility.Parameters(linux).FirstOrDefault(x => x.Key == field[1] && (x.Key != "fan_speed" || linux));
                control.Visible = p != null;
                Control label; if (View.Named.TryGetValue("lbl" + field[0].Substring(field[0].StartsWith("edt") ? 3 : 2), out label)) label.Visible = p != null;
                if (p == null) continue;
                string value = J.S(w.Data, p.Status);
                if (control is CheckBox) { ((CheckBox)control).Checked = J.B(w.Data, p.Status); value = Value(control); }
                else if (control is ComboBox) ((ComboBox)control).SelectedIndex = Math.Max(-1, Math.Min(((ComboBox)control).Items.Count - 1, J.I(w.Data, p.Status, -1)));
                else control.Text = value;
                shown.Add(Tuple.Create(control, p, Value(control)));
            }
            View.Get<Button>("btnHiveOverclock").Click += (s, e) => { if (overclock != null) overclock(this); };
            Ok("BitBtn1", () =>
            {
                var command = new Dictionary<string, object> { { "cmd", "set" } };
                foreach (var field in shown.Where(f => Value(f.Item1) != f.Item3))
                    command[field.Item2.Key] = OsCompatibility.Parse(field.Item2, Value(field.Item1).Trim(), linux);
                Command = command;
            });
        }

        /// <summary>
        /// A check box reads "1" or "0" and a drop-down list its index.
        /// </summary>
        static string Value(Control c)
        {
            return c is CheckBox ? (((CheckBox)c).Checked ? "1" : "0") : c is ComboBox ? ((ComboBox)c).SelectedIndex.ToString() : c.Text;
        }
    }

    /// <summary>
    /// 一键设置: one parameter chosen from the native tree and its value, sent as "set" to the
    /// checked rigs. The overclock choice opens the overclock editor instead.
    /// </summary>
    public sealed class BatchParameterDialog : ResourceDialog
    {
        public Dictionary<string, object> Command;

        public BatchParameterDialog(Action<IWin32Window> overclock, bool linux = false, Worker[] workers = null) : base("frmBatchSet")
        {
            if (workers != null) Text += "（" + workers.Length + " 台矿机）";
            var tree = View.Get<OriginalParameterTree>("cbbParams"); var value = View.Get<ComboBox>("parameterChoice");
            Button editor = View.Get<Button>("btnHiveOverclock"), apply = View.Get<Button>("Button1");
            tree.Configure(linux ? NativeParameters.LinuxGroups() : NativeParameters.Groups());
            editor.Click += (s, e) => { if (overclock != null) overclock(this); };
            Action choose = () =>
            {
                var choice = tree.SelectedItem as ParameterChoice;
                Parameter p = choice == null ? null : Commands.Parameters.FirstOrDefault(x => x.Key == choice.Key);
                editor.Visible = choice != null && choice.Key == "hive_oc";
                // Group headings and the overclock entry leave nothing to apply here.
                apply.Enabled = value.Visible = View.Named["Label2"].Visible = p != null;
                value.Items.Clear(); value.Text = "";
                bool list = p != null && (p.Kind == "bool" || p.Key == "fan_speed");
                value.DropDownStyle = list ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
                if (p != null && p.Kind == "bool") value.Items.AddRange(new object[] { "否", "是" });
                if (p != null && p.Key == "fan_speed") value.Items.AddRange(new object[] { "自动", "60%", "70%", "80%", "90%", "100%" });
                value.SelectedIndex = -1;
                View.TextOf("lblHint", choice == null ? "" : choice.Hint);
            };
            tree.SelectedIndexChanged += (s, e) => choose(); choose();
            Ok("Button1", () =>
            {
                var choice = (ParameterChoice)tree.SelectedItem;
                Parameter p = Commands.Parameters.First(x => x.Key == choice.Key);
                if (value.DropDownStyle == ComboBoxStyle.DropDownList && value.SelectedIndex < 0) throw new ArgumentException("请选择设置值");
                // The fan speed is sent as its level, 0 for automatic.
                string text = p.Key == "fan_speed" ? value.SelectedIndex.ToString() : value.Text.Trim();
                Command = new Dictionary<string, object> { { "cmd", "set" }, { p.Key, linux ? OsCompatibility.Parse(p, text, true) : NativeParameters.Value(choice, text) } };
            });
        }
    }
}
