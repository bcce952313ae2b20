/*
 * Plots up to 24 hours of samples as five line series that the user can switch on and off; each
 * sample holds a total and per-GPU rows. Add appends a sample and trims old ones. OnPaint rescales
 * to the largest visible value, draws the grid, lines and time labels, and records each legend
 * entry's rectangle in legend. OnMouseDown hit-tests those rectangles to flip shown. The selector
 * button opens gpuMenu, which is rebuilt from the GPU ids in the samples each time it opens.
 * Picking a GPU sets gpu, which Value uses to filter rows before it computes any series.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;
namespace Bravato.Client
{
public sealed class RateChart : Control
{
    sealed class Sample { public DateTime Time; public double Total; public List<Dictionary<string,object>> Gpus; }
    readonly List<Sample> samples = new List<Sample>();
    /// <summary>
    /// shown, colors and labels are parallel arrays indexed by series number 0–4, the same index
    /// Value uses to pick a row key.
    /// </summary>
    readonly bool[] shown = {true,true,true,true,true};
    readonly Color[] colors = {
        Color.FromArgb(70,170,70),
        Color.FromArgb(80,165,255),
        Color.FromArgb(255,185,145),
        Color.FromArgb(230,130,145),
        Color.FromArgb(140,190,50)
    };
    readonly string[] labels = {"算力","风扇","功耗","核心温度","显存温度"};
    readonly LightButton selector=new VclSplitButton();
    readonly LightContextMenuStrip gpuMenu = new LightContextMenuStrip();
    /// <summary>
    /// Filled only by OnPaint, so clicks before the first paint hit nothing.
    /// </summary>
    readonly Rectangle[] legend = new Rectangle[5];
    /// <summary>
    /// -1 means all GPUs; any other value keeps only rows whose "i" equals it.
    /// </summary>
    int gpu = -1;
    public int SelectedGpu { get { return gpu; } }
    public int SampleCount { get { return samples.Count; } }
    public double? LatestValue(int series)
    {
        if (series < 0 || series >= shown.Length) throw new ArgumentOutOfRangeException("series");
        // Null when there are no samples, or when the latest sample has no value for this series
        // under the current GPU filter.
        return samples.Count == 0 ? (double?)null : Value(samples[samples.Count - 1], series);
    }
    public RateChart()
    {
        DoubleBuffered=true; BackColor=Color.White;
        selector.Text="全部"; selector.Size=new Size(76,21);
        selector.ContextMenuStrip=gpuMenu;
        selector.Click+=(s,e)=>gpuMenu.Show(selector,new Point(0,selector.Height));
        gpuMenu.Opening+=delegate{ FillGpuMenu(); };
        Controls.Add(selector);
        // Keeps the selector 87 px from the right edge, clamped at 0 on narrow controls.
        Resize+=(s,e)=>selector.Location=new Point(Math.Max(0,Width-87),6);
    }
    void FillGpuMenu()
    {
        gpuMenu.Items.Clear(); AddGpu("全部",-1);
        // Ids come from every stored sample; a row without "i" counts as GPU0.
        foreach(int i in samples.SelectMany(s=>s.Gpus).Select(g=>J.I(g,"i",0)).Distinct().OrderBy(i=>i))
            AddGpu("GPU"+i,i);
    }
    void AddGpu(string title,int id)
    {
        var item=new ToolStripMenuItem(title){Checked=gpu==id};
        item.Click+=(s,e)=>SelectGpu(id); gpuMenu.Items.Add(item);
    }
    public void SelectGpu(int id)
    {
        gpu=id;
        selector.Text=id<0?"全部":"GPU"+id;
        Invalidate();
    }
    public void Add(double value)
    {
        Add(DateTime.Now,value,new List<Dictionary<string,object>>());
    }
    public void Add(DateTime time,double total,IEnumerable<Dictionary<string,object>> rows)
    {
        samples.Add(new Sample{Time=time,Total=total,Gpus=rows.Select(J.Clone).ToList()});
        // Age is measured from the new sample's own time, not the clock. After that, only the
        // newest 86400 samples are kept.
        samples.RemoveAll(s=>s.Time<time.AddHours(-24));
        if(samples.Count>86400) samples.RemoveRange(0,samples.Count-86400);
        Invalidate();
    }
    double? Value(Sample sample,int series)
    {
        var rows=sample.Gpus.Where(g=>gpu<0||J.I(g,"i",0)==gpu).ToArray();
        // With no GPU filter, series 0 uses the stored total instead of summing rows.
        if(series==0 && gpu<0) return sample.Total;
        string key=new[]{"s","f","p","t","mt"}[series];
        var values=rows.Where(g=>J.Get(g,key)!=null).Select(g=>J.D(g,key,0d)).ToArray();
        if(values.Length==0) return null;
        // Series 0 and 2 add across GPUs and the others average. For example, p values of 120 and
        // 150 give 270, while t values of 60 and 70 give 65. Rows lacking the key are skipped, and
        // none at all gives null.
        return series==0||series==2 ? values.Sum() : values.Average();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The margins leave 22 px on the left for value labels and 65 px below for time labels and
        // the legend. Both sizes are clamped to at least 1.
        var g=e.Graphics; var rect=new Rectangle(22,6,Math.Max(1,Width-27),Math.Max(1,Height-71));
        using(var grid=new Pen(Color.FromArgb(235,235,235))) { grid.DashStyle=DashStyle.Dot;
            // With fewer than two samples there is no time span, so only a crosshair and zero
            // labels are drawn.
            if(samples.Count<2) {
                g.DrawLine(grid,rect.Left,rect.Top+rect.Height/2,rect.Right,rect.Top+rect.Height/2);
                g.DrawLine(grid,rect.Left+rect.Width/2,rect.Top,rect.Left+rect.Width/2,rect.Bottom);
            } else {
                for(int i=0;i<=4;i++){ int y=rect.Top+i*rect.Height/4; g.DrawLine(grid,rect.Left,y,rect.Right,y); }
            } }
        using(var small=new Font("宋体",16,FontStyle.Regular,GraphicsUnit.Pixel))
        {
            if(samples.Count<2) {
                TextRenderer.DrawText(g,"0",small,new Point(12,rect.Top+rect.Height/2-9),Color.Black,TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g,"0",small,new Point(rect.Left+rect.Width/2-2,rect.Bottom+2),Color.Black,TextFormatFlags.NoPadding);
            } else {
            // The scale covers every sample and visible series, counts nulls as 0 and adds 5%
            // headroom. A peak of 200 gives 210, and all series hidden gives 1.
            double max=Math.Max(1,samples.SelectMany(s=>Enumerable.Range(0,5).Where(i=>shown[i]).Select(i=>(double)Value(s,i).GetValueOrDefault())).DefaultIfEmpty(0).Max()*1.05);
            for(int i=0;i<=4;i++) TextRenderer.DrawText(g,((max*(4-i)/4)).ToString("0.##"),Font,new Point(1,rect.Top+i*rect.Height/4-7),Color.Black,TextFormatFlags.NoPadding);
            // Clamped to at least one second so equal timestamps do not divide by zero.
            double span=Math.Max(1,(samples.Last().Time-samples[0].Time).TotalSeconds);
            for(int s=0;s<5;s++) if(shown[s]) using(var pen=new Pen(colors[s],1)) {
                PointF? previous=null;
                foreach(var sample in samples) {
                    var value=Value(sample,s);
                    // A missing value breaks the line rather than joining across the gap.
                    if(value==null) { previous=null; continue; }
                    var point=new PointF(rect.Left+(float)((sample.Time-samples[0].Time).TotalSeconds/span*rect.Width),rect.Bottom-(float)(value.Value/max*rect.Height));
                    if(previous!=null) g.DrawLine(pen,previous.Value,point);
                    previous=point;
                }
            }
            TextRenderer.DrawText(g,samples.First().Time.ToString("HH:mm:ss"),Font,new Point(rect.Left,rect.Bottom+2),Color.Black);
            TextRenderer.DrawText(g,samples.Last().Time.ToString("HH:mm:ss"),Font,new Rectangle(rect.Right-70,rect.Bottom+2,70,18),Color.Black,TextFormatFlags.Right);
            }
            int[] widths={85,85,85,119,119};
            // The legend box is 493 + 12 = 505 px wide, centred horizontally and placed 33 px
            // above the bottom edge.
            int width=widths.Sum()+12,left=Math.Max(0,(Width-width)/2),top=Height-33;
            using(var p=new Pen(Color.Silver)) { p.DashStyle=DashStyle.Dot; g.DrawRectangle(p,left,top,width,27); }
            left+=5;
            for(int i=0;i<5;i++)
            {
                legend[i]=new Rectangle(left,top+2,widths[i],23);
                ControlPaint.DrawCheckBox(g,new Rectangle(left,top+7,11,11),shown[i]?ButtonState.Checked:ButtonState.Normal);
                using(var pen=new Pen(colors[i])) g.DrawLine(pen,left+17,top+13,left+33,top+13);
                TextRenderer.DrawText(g,labels[i],small,new Point(left+39,top+3),colors[i],TextFormatFlags.NoPadding);
                left+=widths[i];
            }
        }
    } 
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only the first rectangle containing the click toggles its series.
        for(int i=0;i<legend.Length;i++) if(legend[i].Contains(e.Location))
        { shown[i]=!shown[i]; Invalidate(); break; }
    }
    protected override void Dispose(bool disposing)
    {
        // gpuMenu is not in Controls, so it is disposed here; the selector is a child control and
        // base disposal handles it.
        if(disposing) gpuMenu.Dispose();
        base.Dispose(disposing);
    }
}
}
