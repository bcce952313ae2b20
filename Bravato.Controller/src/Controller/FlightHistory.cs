/*
 * Keeps a platform-tagged history of submitted task bodies in the settings and lets the user
 * choose one in a modal dialog. Remember writes through Settings.Update, putting the newest entry
 * first and dropping exact duplicates. Rows reads a snapshot filtered by the Linux flag, falling
 * back to the last saved task or flight sheet when that history is empty. Pick lists those rows
 * with a detail pane and returns a clone of the chosen row, or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Bravato.Ui;

namespace Bravato.Controller {
    public static class FlightHistory {
        // 先比较规范化后的 JSON；拿到完整列表后再用 Take(50)，
        // 否则重复记录可能挤掉仍然有用的旧飞行表。
        public static void Remember(Settings settings, bool linux, string kind, Dictionary<string, object> body) {
            var copy = J.Clone(body);
            var json = J.Write(copy);
            settings.Update(d => {
                // An old record is dropped only when its linux flag, kind and serialised body all
                // match the new one, so resubmitting the same body moves it to the front instead
                // of adding a copy.
                var all = J.List(J.Get(d, "flight_history")).Select(J.Map).Where(r => J.B(r, "linux", false) != linux || J.S(r, "kind", "") != kind || J.Write(J.Get(r, "body")) != json).ToList();
                all.Insert(0, new Dictionary<string, object>{{"linux", linux}, {"kind", kind}, {"body", copy}, {"at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}});
                // With 50 stored entries, a new distinct body gives 51 and the oldest is cut; an
                // identical body gives 50 and nothing is lost.
                d["flight_history"] = all.Take(50).ToArray();
            });
        }

        public static Dictionary<string, object>[] Rows(Settings s, bool linux) {
            var root = s.Snapshot();
            var rows = J.List(J.Get(root, "flight_history")).Select(J.Map).Where(r => J.B(r, "linux", false) == linux).ToList();
            // Fallback rows are built only when this platform has no history, and they carry no
            // "linux" key.
            if (rows.Count == 0) {
                var last = J.Map(J.Get(root, linux ? "last_task_linux" : "last_task"));
                // The "at" value here is a label shown in place of a timestamp.
                if (last.Count > 0) rows.Add(new Dictionary<string, object>{{"kind", "mining"}, {"body", last}, {"at", "上次切换"}});
                last = J.Map(J.Get(root, "last_flight_sheet"));
                // The flight-sheet fallback applies only on Linux and only when its saved json is
                // non-empty.
                if (linux && J.S(last, "json", "") != "") rows.Add(new Dictionary<string, object>{{"kind", "hive"}, {"body", last}, {"at", "上次飞行表"}});
            }
            return rows.ToArray();
        }
        public static Dictionary<string, object> Pick(IWin32Window owner, Settings s, bool linux) {
            var rows = Rows(s, linux);
            using (var dlg = new LightForm()) {
                dlg.Text = "历史飞行表";
                dlg.ClientSize = new Size(UiDpi.Px(660), UiDpi.Px(330));
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ShowInTaskbar = false;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.Font = LightStyle.DefaultFont();
                var list = new LightComboBox{DropDownStyle=ComboBoxStyle.DropDownList, Dock=DockStyle.Top};
                // Items are added in row order, so SelectedIndex indexes rows directly in the
                // handler below.
                foreach(var r in rows){var b=J.Map(J.Get(r,"body"));list.Items.Add((J.S(r,"kind","")=="hive"?"HiveOS 飞行表":J.S(b,"bill","").ToUpperInvariant()+" · "+J.S(b,"corename","") )+" · "+J.S(r,"at",""));}
                var detail=new LightTextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical};
                var bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=UiDpi.Px(42),FlowDirection=FlowDirection.RightToLeft}; var cancel=new LightButton{Text="取消",DialogResult=DialogResult.Cancel}; var ok=new LightButton{Text="填入",Enabled=rows.Length>0,DialogResult=DialogResult.OK}; bar.Controls.Add(cancel);bar.Controls.Add(ok);
                // The Fill control is added first because later-added docked controls claim their
                // edges first, leaving detail the remaining space.
                dlg.Controls.Add(detail);dlg.Controls.Add(list);dlg.Controls.Add(bar);dlg.AcceptButton=ok;dlg.CancelButton=cancel;
                list.SelectedIndexChanged+=delegate{var r=rows[list.SelectedIndex];var b=J.Map(J.Get(r,"body"));detail.Text=(J.S(r,"kind","")=="hive"?"HiveOS 飞行表，填入后需重新读取并确认。\r\n执行环境："+(J.S(b,"execution","")=="hive_native"?"HiveOS 原生运行":"隔离运行"):"币种："+J.S(b,"bill","")+"\r\n核心："+J.S(b,"corename","")+"\r\n矿池："+J.S(b,"pool_name","")+"\r\n地址："+J.S(b,"pool_server","")+"\r\n附加参数："+J.S(b,"params",""))+"\r\n钱包："+J.S(b,"wallet","")+"\r\n\r\n填入只恢复表单内容，确认后才会下发。";};
                // Setting SelectedIndex raises the handler, which fills the detail pane for the
                // first row.
                if(rows.Length>0)list.SelectedIndex=0;else detail.Text="暂无历史飞行表；提交一键切换后自动保存。";
                return dlg.ShowDialog(owner)==DialogResult.OK && list.SelectedIndex>=0 ? J.Clone(rows[list.SelectedIndex]) : null;
            }
        }
    }
}
