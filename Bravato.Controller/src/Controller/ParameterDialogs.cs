using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Bravato.Controller
{
    /// <summary>
    /// 单机设置: one rig's settings as last reported. Each parameter whose Control is on the form
    /// is shown when the rig's platform takes it, with a label named "lbl" plus the control name
    /// without its prefix; the fan level (cbFanSpeed) is an OS setting. OK builds a "set" command
    /// holding only the fields that were changed; the overclock button opens the editor without
    /// closing.
    /// </summary>
    public sealed class WorkerSettingsDialog : ResourceDialog
    {
        public Dictionary<string, object> Command;

        public WorkerSettingsDialog(Worker w, Action<IWin32Window> overclock) : base("frmBatchSetEx")
        {
            bool linux = OsCompatibility.IsLinux(w);
            Text += " - " + w.Name;
            var fields = new List<Tuple<Control, string, string>>();
            Parameter[] supported = OsCompatibility.Parameters(linux);
            foreach (Parameter p in Commands.Parameters.Where(x => View.Named.ContainsKey(x.Control)).Concat(new Parameter[] { null }))
            {
                string name = p == null ? "cbFanSpeed" : p.Control; Control control = View.Named[name];
                bool shown = p == null ? linux : supported.Any(x => x.Key == p.Key);
                control.Visible = shown;
                Control label; if (View.Named.TryGetValue("lbl" + name.Substring(name.StartsWith("cb") ? 2 : 3), out label)) label.Visible = shown;
                if (!shown) continue;
                if (control is CheckBox) ((CheckBox)control).Checked = J.B(w.Data, p.Status);
                else if (control is ComboBox) ((ComboBox)control).SelectedIndex = Math.Max(-1, Math.Min(((ComboBox)control).Items.Count - 1, J.I(w.Data, "set_fan", -1)));
                else control.Text = J.S(w.Data, p.Status);
                fields.Add(Tuple.Create(control, p == null ? "fan_speed" : p.Key, Value(control)));
            }
            View.Get<Button>("btnHiveOverclock").Click += (s, e) => { if (overclock != null) overclock(this); };
            Ok("BitBtn1", () =>
            {
                var command = new Dictionary<string, object> { { "cmd", "set" } };
                foreach (var field in fields.Where(f => Value(f.Item1) != f.Item3))
                    command[field.Item2] = field.Item2 == "fan_speed" ? (object)((ComboBox)field.Item1).SelectedIndex
                        : OsCompatibility.Parse(supported.First(x => x.Key == field.Item2), Value(field.Item1).Trim(), linux);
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
                var choice = tree.SelectedItem as ParameterChoice; string key = choice == null ? "" : choice.Key;
                Parameter p = Commands.Parameters.FirstOrDefault(x => x.Key == key);
                editor.Visible = key == "hive_oc";
                // Group headings and the overclock entry leave nothing to apply here. The fan
                // speed is an OS level: 0 automatic, 1–5 for 60–100%.
                apply.Enabled = value.Visible = View.Named["Label2"].Visible = p != null || key == "fan_speed";
                value.Items.Clear(); value.Text = "";
                value.DropDownStyle = key == "fan_speed" || p != null && p.Kind == "bool" ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
                if (p != null && p.Kind == "bool") value.Items.AddRange(new object[] { "否", "是" });
                if (key == "fan_speed") value.Items.AddRange(new object[] { "自动", "60%", "70%", "80%", "90%", "100%" });
                value.SelectedIndex = -1;
                View.TextOf("lblHint", choice == null ? "" : choice.Hint);
            };
            tree.SelectedIndexChanged += (s, e) => choose(); choose();
            Ok("Button1", () =>
            {
                var choice = (ParameterChoice)tree.SelectedItem;
                if (value.DropDownStyle == ComboBoxStyle.DropDownList && value.SelectedIndex < 0) throw new ArgumentException("请选择设置值");
                string text = value.Text.Trim();
                Command = new Dictionary<string, object> { { "cmd", "set" }, { choice.Key, choice.Key == "fan_speed" ? (object)value.SelectedIndex
                    : linux ? OsCompatibility.Parse(OsCompatibility.Parameters(true).First(x => x.Key == choice.Key), text, true) : NativeParameters.Value(choice, text) } };
            });
        }
    }
}
