/*
 * Supplies the data and small dialogs behind parameter, tree and help-link pickers.
 * NativeParameters lists the grouped parameter choices for Linux and Windows clients and turns
 * entered text into a typed value. OriginalResourceTrees rebuilds TreeNode hierarchies from binary
 * node data stored in a form definition. OriginalSelector is a popup form whose scroll panel is
 * filled with headings and link choices, sized by FitRows and closed on deactivation or Escape.
 * OriginalTutorials attaches help-page links to specific named controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller {
public static class NativeParameters {
    /// <summary>
    /// Group set for Linux clients; unlike Groups it adds fan_speed, autorun and vmem_size and has
    /// no system-settings group.
    /// </summary>
    public static Tuple<string, ParameterChoice[]>[] LinuxGroups() {
        return new[] {
            Tuple.Create("自动重启", new[] {
                new ParameterChoice("定时重启电脑", "reboot_interval2", "0 表示关闭，单位：小时", false),
                new ParameterChoice("总算力低于重启", "reboot_speed", "使用当前核心的算力单位；0 表示关闭", false)
            }),
            Tuple.Create("群控设置", new[] {
                new ParameterChoice("自动查找群控", "auto_detect_server", "", false),
                new ParameterChoice("内网群控", "server", "IPv4 地址，可带端口；留空清除指定地址", false),
                new ParameterChoice("跨网群控账号", "qk_user", "六位账号；0 表示关闭", false)
            }),
            Tuple.Create("超频设置", new[] {
                new ParameterChoice("显卡超频（六项设置）", "hive_oc", "核心 / 显存 / 功耗 / 风扇；支持自动温控", false),
                new ParameterChoice("风扇转速", "fan_speed", "自动控制或固定转速；保留核心、显存和功耗设置", false)
            }),
            Tuple.Create("其他设置", new[] {
                new ParameterChoice("计算机名作为矿工名", "usecomputer", "", false),
                new ParameterChoice("开机运行客户端", "autorun", "不停止当前客户端", false),
                new ParameterChoice("自动开始挖矿", "autostart", "下次开机生效", false),
                new ParameterChoice("等待时间", "wait", "0–180 秒；下次开机生效", false),
                new ParameterChoice("虚拟内存", "vmem_size", "0–256 GB；0 清理客户端附加交换文件，保留原交换分区", false)
            })
        };
    }
    /// <summary>
    /// Group set for Windows clients. Only the firewall and automatic-update entries are marked
    /// inverted, so their stored value is the negation of what the user picks.
    /// </summary>
    public static Tuple<string, ParameterChoice[]>[] Groups() {
        return new[] {
            Tuple.Create("自动重启", new[] {
                new ParameterChoice("定时重启电脑", "reboot_interval2", "0表示不重启，单位：小时", false),
                new ParameterChoice("总算力低于重启", "reboot_speed", "低于设定的算力重启", false)
            }),
            Tuple.Create("群控设置", new[] {
                new ParameterChoice("自动查找群控", "auto_detect_server", "", false),
                new ParameterChoice("内网群控", "server", "运行群控电脑的IP地址或者计算机名", false),
                new ParameterChoice("跨网群控账号", "qk_user", "支持跨网异地群控", false)
            }),
            Tuple.Create("超频设置", new[] {
                new ParameterChoice("显卡超频（六项设置）", "hive_oc", "核心 / 显存 / 功耗 / 风扇", false)
            }),
            Tuple.Create("其他设置", new[] {
                new ParameterChoice("计算机名作为矿工名", "usecomputer", "使用计算机名作为矿工名", false),
                new ParameterChoice("自动开始挖矿", "autostart", "开机后自动开始挖矿", false),
                new ParameterChoice("等待时间", "wait", "自动开始挖矿的等待时间", false)
            }),
            Tuple.Create("系统设置", new[] {
                new ParameterChoice("禁用Win10防火墙", "firewall", "避免自动查找群控失败", true),
                new ParameterChoice("禁用Win10自动更新", "au", "避免Windows自动更新", true),
                new ParameterChoice("蓝屏时自动重启", "crash_reboot", "避免蓝屏时一直处于等待状态", false)
            })
        };
    }

    /// <summary>
    /// Looks up the parameter by key, and First throws if no parameter has that key. The text is
    /// parsed with the Windows rules. For an inverted choice the parsed value is cast to bool and
    /// negated, which throws if parsing gave a non-bool.
    /// </summary>
    public static object Value(ParameterChoice choice, string text) {
        Parameter p = Commands.Parameters.First(x => x.Key == choice.Key);
        object value = OsCompatibility.ParseWindows(p, text);
        return choice.Invert ? !(bool)value : value;
    }
}
/// Reads treeview entries from the embedded DFM bytes.
public static class OriginalResourceTrees {
    /// <summary>
    /// Depth-first search of the definition tree for the first node whose "name" equals the given
    /// name, checking the node itself before its children; returns null if nothing matches.
    /// </summary>
    private static Dictionary<string, object> Find(Dictionary<string, object> node, string name) {
        if (J.S(node, "name", "") == name) return node;
        foreach (object child in J.List(J.Get(node, "children"))) {
            var found = Find(J.Map(child), name);
            if (found != null) return found;
        }
        return null;
    }
    /// <summary>
    /// Pulls the "Items.NodeData" hex string from the named control and decodes it two characters
    /// per byte, so an odd trailing character is dropped. The first byte must be 3 and the next
    /// four bytes give the top-level node count; records begin at offset 5.
    /// </summary>
    public static TreeNode[] Read(string form, string name) {
        var definition = Find(DfmView.Definition(form), name);
        var props = J.Map(J.Get(definition, "props"));
        var item = J.Map(J.Get(props, "Items.NodeData"));
        string hex = J.S(item, "binary", "");
        byte[] data = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        if (data.Length < 5 || data[0] != 3) throw new InvalidDataException("不支持的原版树资源");
        int count = BitConverter.ToInt32(data, 1), offset = 5;
        return ReadNodes(data, ref offset, count);
    }
    /// <summary>
    /// Each record starts with an int32 that is its length minus those four bytes, holds the child
    /// count at +28, a one-byte character count at +33 and UTF-16 text from +34. Children follow
    /// their parent's record directly, so the shared offset is advanced before recursing. Example:
    /// a character count of 5 means 10 text bytes, so the record length must be at least 44.
    /// </summary>
    private static TreeNode[] ReadNodes(byte[] data, ref int offset, int count) {
        // Caps the count at 1000 so corrupt data cannot request a huge loop.
        if (count < 0 || count > 1000) throw new InvalidDataException("树资源节点数无效");
        var nodes = new List<TreeNode>();
        for (int i = 0; i < count; i++) {
            if (offset + 34 > data.Length) throw new InvalidDataException("树资源不完整");
            int length = BitConverter.ToInt32(data, offset) + 4;
            int childCount = BitConverter.ToInt32(data, offset + 28);
            int textLength = data[offset + 33];
            if (length < 34 || offset + length > data.Length || 34 + textLength * 2 > length) throw new InvalidDataException("树资源节点无效");
            string text = System.Text.Encoding.Unicode.GetString(data, offset + 34, textLength * 2);
            offset += length;
            var node = new TreeNode(text);
            node.Nodes.AddRange(ReadNodes(data, ref offset, childCount));
            nodes.Add(node);
        }
        return nodes.ToArray();
    }
    /// <summary>
    /// Pre-order walk: each node is yielded before all of its descendants.
    /// </summary>
    public static IEnumerable<TreeNode> All(TreeNodeCollection nodes) {
        foreach (TreeNode node in nodes) {
            yield return node;
            foreach (TreeNode child in All(node.Nodes)) yield return child;
        }
    }
}
/// <summary>
/// Popup picker whose content area is the "ScrollBox1" panel. Callers fill it with Heading and
/// Choice, then size it with FitRows and show it with one of the Open methods.
/// </summary>
public sealed class OriginalSelector : ResourceDialog {
    public readonly Panel Area;
    public bool DismissOnDeactivate;
    private bool displayed;
    public OriginalSelector(string resource) : base(resource) {
        DismissOnDeactivate = true;
        Area = View.Get<Panel>("ScrollBox1");
        // Above 125% scaling the font is rebuilt in pixel units so that text scales together with
        // the layout.
        if (UiDpi.Factor > 1.25f) { Font = new Font(Font.FontFamily, UiDpi.Px((int)Font.Size), Font.Style, GraphicsUnit.Pixel); View.Font = Font; }
        StartPosition = FormStartPosition.Manual; KeyPreview = true;
        // The displayed flag stops a Deactivate that fires before the form is first shown from
        // closing it immediately.
        Shown += delegate { displayed = true; };
        Deactivate += delegate { if (DismissOnDeactivate && displayed && !IsDisposed) Close(); };
        KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); } };
    }
    /// <summary>
    /// Keeps the popup inside the work area. Example: with a 0–1920 work area, width 300 and left
    /// 1800, x is clamped to 1620. If the popup does not fit below the anchor, it is placed above
    /// the anchor's top, but never above work.Top.
    /// </summary>
    public static Rectangle DropBounds(Rectangle anchor, Size size, Rectangle work, int left) {
        int x = Math.Max(work.Left, Math.Min(left, work.Right - size.Width));
        int y = anchor.Bottom;
        if (y + size.Height > work.Bottom) y = Math.Max(work.Top, anchor.Top - size.Height);
        return new Rectangle(x, Math.Max(work.Top, y), Math.Min(size.Width, work.Width), Math.Min(size.Height, work.Height));
    }
    public void Open(Form owner, Control anchor) {
        Rectangle anchorScreen = anchor.Parent.RectangleToScreen(anchor.Bounds);
        Rectangle work = Screen.FromControl(anchor).WorkingArea;
        Bounds = DropBounds(anchorScreen, Size, work, anchorScreen.Left);
        Show(owner);
    }
    public void OpenCentered(Form owner) {
        Size = new Size(UiDpi.NativePx(550), UiDpi.NativePx(400));
        StartPosition = FormStartPosition.CenterScreen;
        Show(owner);
    }
    /// <summary>
    /// Deactivate-dismissal is turned off because a modal dialog must close itself. The dialog is
    /// centred on the owner and clamped to the screen's work area.
    /// </summary>
    public void OpenModal(Form owner) {
        DismissOnDeactivate = false;
        Rectangle work = Screen.FromControl(owner).WorkingArea;
        Size = new Size(Math.Min(UiDpi.NativePx(550), work.Width), Math.Min(UiDpi.NativePx(400), work.Height));
        StartPosition = FormStartPosition.Manual;
        Location = new Point(
            Math.Max(work.Left, Math.Min(owner.Left + (owner.Width - Width) / 2, work.Right - Width)),
            Math.Max(work.Top, Math.Min(owner.Top + (owner.Height - Height) / 2, work.Bottom - Height)));
        ShowDialog(owner);
    }
    /// <summary>
    /// Disposes every child control and resets the scroll state so the panel can be refilled.
    /// </summary>
    public void ClearChoices() {
        foreach (var c in Area.Controls.Cast<Control>().ToArray()) c.Dispose();
        Area.AutoScrollPosition = Point.Empty; Area.AutoScrollMinSize = Size.Empty;
    }
    public Label Heading(string text, int y) {
        var label = new VclLabel { Text = text, ForeColor = Color.Gray, Font = Font, Bounds = new Rectangle(Bravato.Ui.UiDpi.NativePx(5), Bravato.Ui.UiDpi.NativePx(y), Math.Max(100, Area.ClientSize.Width - 10), Bravato.Ui.UiDpi.NativePx(17)) };
        Area.Controls.Add(label);
        // The resize handler outlives a label disposed by ClearChoices, hence the IsDisposed
        // check.
        Area.SizeChanged += delegate { if (!label.IsDisposed) label.Width = Math.Max(100, Area.ClientSize.Width - 10); };
        return label;
    }
    /// <summary>
    /// The data argument goes into Tag. The colour in effect on mouse enter is remembered and
    /// restored on leave, so a colour set by a caller survives hovering.
    /// </summary>
    public LinkLabel Choice(string text, int x, int y, Action choose, object data) {
        var link = new LinkLabel { Text = text, Font = Font, AutoSize = true, Location = new Point(Bravato.Ui.UiDpi.NativePx(x), Bravato.Ui.UiDpi.NativePx(y)), LinkColor = Color.Black, ActiveLinkColor = Color.Blue, VisitedLinkColor = Color.Black, LinkBehavior = LinkBehavior.NeverUnderline, UseMnemonic = false, Tag = data, Margin = Padding.Empty, TabStop = true };
        Color resting = link.LinkColor;
        link.MouseEnter += delegate { resting = link.LinkColor; link.LinkColor = Color.Blue; };
        link.MouseLeave += delegate { link.LinkColor = resting; };
        link.LinkClicked += delegate { choose(); };
        Area.Controls.Add(link);
        return link;
    }

    /// <summary>
    /// Width is the widest link's right edge plus 20, or minWidth if that is larger or if there are
    /// no links. Rows are 25 native units tall. For example, 4 rows give a height of 170 units,
    /// capped at maxHeight, with a scroll extent of 108.
    /// </summary>
    public void FitRows(int rows, int maxHeight, int minWidth) {
        int content = Area.Controls.OfType<LinkLabel>().Select(c => c.Right + 20).DefaultIfEmpty(Bravato.Ui.UiDpi.NativePx(minWidth)).Max();
        ClientSize = new Size(Math.Max(Bravato.Ui.UiDpi.NativePx(minWidth), content), ClientSize.Height);
        Height = Math.Min(maxHeight, Bravato.Ui.UiDpi.NativePx(rows * 25 + 70));
        Area.AutoScrollMinSize = new Size(0, Bravato.Ui.UiDpi.NativePx(rows * 25 + 8));
    }
}
public static class OriginalTutorials {
    /// <summary>
    /// Returns an empty string for any resource/control pair that has no help page.
    /// </summary>
    public static string Url(string resource, string control) {
        if (resource == "frmServerSet" && control == "lblKwqkHelp") return "https://docs.example/guide.html#controller";
        if (resource == "frmServerSet" && control == "lblMailNotify") return "https://docs.example/mail.html";
        if (resource == "frmBatchSet" && control == "Label15") return "https://docs.example/guide.html#parameters";
        if (resource == "frmBatchSet" && control == "lbl16") return "https://docs.example/guide.html#pool";
        if (resource == "frmBatchSetEx" && control == "Label9") return "https://docs.example/guide.html#parameters";
        if (resource == "frmSelCore" && control == "lblHowToChoose") return "https://docs.example/guide.html#mining";
        return "";
    }
    /// <summary>
    /// Only controls with a mapped URL get a hand cursor and a click handler. A failure to launch
    /// the URL is reported in a message box instead of being thrown.
    /// </summary>
    public static void Bind(DfmView view) {
        foreach (var pair in view.Named) {
            string url = Url(view.Name, pair.Key);
            if (url == "") continue;
            pair.Value.Cursor = Cursors.Hand;
            pair.Value.Click += delegate {
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Exception ex) { LightMessageBox.Show(view.FindForm(), UserText.Error(ex), "", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1); }
            };
        }
    }
}
}
