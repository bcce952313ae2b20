using System;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller
{
    /// <summary>
    /// 算力历史：the rig's current, target and daily figures, its recorded hashrate samples as a
    /// chart, and its GPUs.
    /// </summary>
    public sealed class HistoryDialog : LightForm
    {
        public HistoryDialog(HashHistory history, Worker w)
        {
            Text = "算力历史 - " + w.Name; AutoScaleMode = AutoScaleMode.None; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent; MinimizeBox = false; ClientSize = UiDpi.Size(560, 420);
            // The same texts as the grid's hashrate columns 8, 9, 11 and 12.
            string[] names = { "当前", "目标", "日均", "日均差" }; int[] columns = { 8, 9, 11, 12 };
            var summary = new Label { Dock = DockStyle.Top, Height = UiDpi.Px(30), Padding = new Padding(UiDpi.Px(10), 0, 0, 0), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, UseMnemonic = false,
                Text = string.Join("    ", columns.Select((c, i) => names[i] + "：" + FleetGrid.Value(w, c))) };
            var chart = new RateChart { Dock = DockStyle.Fill };
            // The chart keeps the latest 180 samples.
            var samples = history.Samples(w.Id);
            foreach (var sample in samples.Skip(Math.Max(0, samples.Count - 180))) chart.Add(sample.Item2);
            var gpus = new GpuGrid { Dock = DockStyle.Bottom, Unit = J.S(w.Data, "unit", "H/s") };
            gpus.Rows.AddRange(J.List(J.Get(w.Data, "gpu")).Select(J.Map));
            gpus.Height = UiDpi.Px(30) + gpus.Rows.Count * 22;
            Controls.Add(chart); Controls.Add(gpus); Controls.Add(summary);
        }
    }
}
