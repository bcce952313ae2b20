/*
 * Shows the current graphics cards as a scrollable list of rows, grouped under a worker heading
 * only when the cards come from more than one worker. Card data arrives through SetCards or
 * LoadProfile, and the list holds its own copies of it. Edits go through a settings dialog, for
 * one card or for all of them. Its commands are checked against the current cards and then handed
 * to the host's Submit callback, unless Preview is set. The host drives Busy, which locks the
 * buttons and every row while an operation runs.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Globalization; using System.IO; using System.Linq; using System.Reflection; using System.Windows.Forms; using Bravato.Ui;
namespace Bravato.Overclock {
public sealed class HiveOcEditor:UserControl {
 readonly List<OcCard> cards=new List<OcCard>();
 readonly Label count=new Label(),status=new Label(),legend=new Label();
 readonly Button refresh=new LightButton(),close=new LightButton(),reset=new LightButton();
 readonly OcGaugeButton all=new OcGaugeButton();
 readonly Panel list=new Panel(),header=new Panel();
 readonly ToolTip tips=new ToolTip();
 bool busy,layingOut; public bool Preview;
 /// <summary>
 /// Each read returns fresh copies, so callers and dialogs can change what they get without
 /// touching the cards held here.
 /// </summary>
 public OcCard[] Cards{get{return Enumerable.ToArray(Enumerable.Select(cards,c=>c.Copy()));}}
 public Action<Dictionary<string,Dictionary<string,object>>> Submit=delegate{};
 public Action Reload=delegate{};
 public Action ResetOverclock=delegate{};
 public HiveOcEditor(){
  AutoScaleMode=AutoScaleMode.None;
  Font=OriginalTypography.Form("frmOverClockSet");BackColor=Color.White;ForeColor=OcVisual.Ink;Size=new Size(744,389);
  TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(8,4,8,4)};
  layout.RowStyles.Add(new RowStyle(SizeType.Absolute,30));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,24));layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,38));Controls.Add(layout);
  Panel toolbar=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};
  count.Text="NVIDIA 显卡";count.AutoSize=true;count.Location=new Point(1,6);toolbar.Controls.Add(count);
  refresh.Text="刷新";refresh.Size=new Size(58,26);refresh.UseVisualStyleBackColor=true;refresh.Click+=delegate{Reload();};toolbar.Controls.Add(refresh);
  all.Text="统一超频";all.Size=new Size(104,26);all.AccessibleName="统一超频";all.Click+=delegate{OpenSettings(null);};toolbar.Controls.Add(all);
  reset.Text="取消超频";reset.Name="ResetOverclock";reset.Size=new Size(86,26);reset.AccessibleName="取消超频，恢复所有显卡默认参数";tips.SetToolTip(reset,"恢复所有显卡的默认频率、功耗和自动风扇，并关闭自动应用超频。");
  // Any exception from the reset callback clears the busy state and is shown in the status line
  // instead of being thrown.
  reset.Click+=delegate{if(busy)return;if(Preview){Status("离线预览：未修改显卡参数。");return;}try{ResetOverclock();}catch(Exception ex){Busy(false);Status(ex.Message);}};toolbar.Controls.Add(reset);
  // Buttons are placed from the right edge, so they stay right-aligned at any toolbar width.
  toolbar.Resize+=delegate{all.Location=new Point(toolbar.Width-104,1);refresh.Location=new Point(toolbar.Width-170,1);reset.Location=new Point(toolbar.Width-264,1);};
  layout.Controls.Add(toolbar,0,0);
  header.Dock=DockStyle.Fill;header.Margin=Padding.Empty;header.BackColor=OcVisual.Header;header.Paint+=delegate(object s,PaintEventArgs e){OcVisual.DrawHeader(e.Graphics,Font,Math.Max(1,list.ClientSize.Width));};layout.Controls.Add(header,0,1);
  list.Dock=DockStyle.Fill;list.Margin=Padding.Empty;list.AutoScroll=true;list.SizeChanged+=delegate{LayoutRows();};layout.Controls.Add(list,0,2);
  Panel footer=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};status.Text="使用“单卡超频”调整单张显卡，或使用“统一超频”。";status.AutoEllipsis=true;status.SetBounds(0,1,620,17);footer.Controls.Add(status);
  legend.Text="频率 MHz；功耗 W。参数灰字为超频方案，黑字为实际读数。";legend.ForeColor=OcVisual.Muted;legend.SetBounds(0,19,620,17);legend.AutoEllipsis=true;footer.Controls.Add(legend);
  close.Text="关闭";close.Size=new Size(65,25);close.UseVisualStyleBackColor=true;close.Visible=false;footer.Controls.Add(close);
  // When the close button is shown, 78 pixels are kept free for it, and status and legend shrink
  // to fit.
  footer.Resize+=delegate{int w=Math.Max(0,footer.Width-(close.Visible?78:0));status.Width=legend.Width=w;close.Location=new Point(footer.Width-65,6);};
  layout.Controls.Add(footer,0,3);
  SetCards(new OcCard[0]);
 }
 public void EnableClose(Action action){close.Visible=true;close.Click+=delegate{action();};}
 public void Status(string text){status.Text=text;tips.SetToolTip(status,text);}
 /// <summary>
 /// Both overclock buttons also need at least one card, so an empty list leaves only refresh
 /// enabled.
 /// </summary>
 public void Busy(bool value){busy=value;refresh.Enabled=!busy;all.Enabled=reset.Enabled=!busy&&cards.Count>0;foreach(OcGpuRow row in list.Controls.OfType<OcGpuRow>())row.SetBusy(busy);}
 public void SetCards(IEnumerable<OcCard> values){
  OcCard[] copy=Enumerable.ToArray(Enumerable.Select(values,c=>c.Copy()));
  // Duplicates are checked before the list is cleared, so a rejected set leaves the shown cards in
  // place.
  if(Enumerable.Count(Enumerable.Distinct(Enumerable.Select(copy,c=>c.Identity)))!=copy.Length)throw new ArgumentException("显卡地址重复，请刷新客户端清单");
  // Busy is called again with its own value to update the button states for the new card count.
  cards.Clear();cards.AddRange(copy);count.Text="NVIDIA · "+cards.Count+" 张显卡"+(Preview?" · 演示":"");RebuildRows();Busy(busy);
 }
 void RebuildRows(){
  // AutoScrollPosition reports a negative offset, so it is negated here to keep the old position
  // and restore it after the rebuild.
  int scroll=-list.AutoScrollPosition.Y;
  list.SuspendLayout();
  // Old rows are disposed as well as removed, because they are rebuilt from scratch on every call.
  foreach(Control c in list.Controls.Cast<Control>().ToArray()){list.Controls.Remove(c);c.Dispose();}
  bool multi=Enumerable.Count(Enumerable.Distinct(Enumerable.Select(cards,c=>c.WorkerId)))>1;
  int n=0;
  foreach(IGrouping<string,OcCard> group in Enumerable.GroupBy(cards,c=>c.WorkerId)){
   if(multi)list.Controls.Add(new Label{Text=Enumerable.First(group).WorkerName+"  ·  "+Enumerable.Count(group)+" 张显卡",Height=22,Margin=Padding.Empty,Padding=new Padding(7,2,0,0),BackColor=OcVisual.Header,ForeColor=OcVisual.Muted});
   // The counter n runs across all groups, so row shading alternates through the whole list. The
   // loop copy `target` gives each row's Edit delegate its own card.
   foreach(OcCard c in group){OcCard target=c;OcGpuRow row=new OcGpuRow(c,((n++%2)==1)){Margin=Padding.Empty};row.Edit=delegate{OpenSettings(target);};list.Controls.Add(row);}
  }
  if(cards.Count==0)list.Controls.Add(new Label{Text="暂无 NVIDIA 显卡\n点击刷新获取显卡",Height=125,TextAlign=ContentAlignment.MiddleCenter,ForeColor=OcVisual.Muted});
  list.ResumeLayout();
  LayoutRows();
  list.AutoScrollPosition=new Point(0,scroll);
 }
 void LayoutRows(){
  // The flag stops re-entry, because resizing children here can raise list.SizeChanged, which
  // calls this method again.
  if(layingOut)return;
  layingOut=true;
  try{
   int total=Enumerable.Sum(Enumerable.Cast<Control>(list.Controls),c=>c.Height);
   int y;
   Point scroll=list.AutoScrollPosition;
   y=scroll.Y;
   list.SuspendLayout();
   // First pass: the rows are stacked at width 1 and the scroll size is set, so layout can decide
   // whether a vertical scrollbar is needed.
   foreach(Control c in list.Controls){c.Margin=Padding.Empty;c.SetBounds(0,y,1,c.Height);y+=c.Height;}
   list.AutoScrollMinSize=new Size(0,total);
   list.ResumeLayout(true);
   // Second pass: the client width now accounts for any scrollbar, so the rows are stretched to
   // it. The top is read again in case the scroll position was clamped.
   int w=Math.Max(1,list.ClientSize.Width-1);y=list.AutoScrollPosition.Y;
   foreach(Control c in list.Controls){c.SetBounds(0,y,w,c.Height);y+=c.Height;}
   header.Invalidate();
  } finally {
  layingOut=false;}
 }
 public HiveOcSettingsDialog CreateSettingsDialog(OcCard card=null){
  // A null card means all cards. Otherwise the matching copy is found by Identity, and a card that
  // has since left the list gives an empty array.
  OcCard[] targets=card==null?Cards:Enumerable.ToArray(Enumerable.Where(Cards,c=>c.Identity==card.Identity));
  if(targets.Length==0)throw new ArgumentException("没有可设置的显卡，请刷新列表");
  return new HiveOcSettingsDialog(this,targets,card==null);
 }
 void OpenSettings(OcCard card){if(busy)return;try{using(HiveOcSettingsDialog dialog=CreateSettingsDialog(card)){if(dialog.ShowDialog(FindForm())==DialogResult.OK){ApplyDialog(dialog);}}}catch(Exception ex){Status(ex.Message);LightMessageBox.Show(FindForm(),ex.Message,"超频设置",MessageBoxButtons.OK,MessageBoxIcon.Asterisk,MessageBoxDefaultButton.Button1);}}
 public void ValidateTargets(IEnumerable<OcCard> targets){
  HashSet<string> current=new HashSet<string>(Enumerable.Select(cards,c=>c.Identity));
  foreach(OcCard target in targets)if(!current.Contains(target.Identity))throw new ArgumentException("显卡已移除或换槽，请刷新后重新设置："+target.Pci);
 }
 /// <summary>
 /// The targets are checked again, because the list may have been refreshed while the dialog was
 /// open.
 /// </summary>
 public void ApplyDialog(HiveOcSettingsDialog dialog){
  ValidateTargets(dialog.Targets);
  // Commands the dialog has already prepared take priority, so they are not built a second time.
  Dictionary<string,Dictionary<string,object>> commands=dialog.PreparedCommands??dialog.BuildCommands();
  // Preview stops only after validation and the command build, so offline use still reports input
  // errors.
  if(Preview){Status("离线预览：参数校验通过，未下发。");return;}
  if(busy)throw new InvalidOperationException("上一项操作仍在执行，请稍后重试");
   Submit(commands);Status("已提交 "+dialog.Targets.Length+" 张显卡的设置，等待客户端回报。");
 }
 public void LoadProfile(Dictionary<string,object> command){
  OcProfile profile=OcProfile.Parse(command);
  foreach(OcCard card in cards){
   // Profile entries are matched by Pci, not by Identity. A card is skipped unless the profile
   // applies to all cards or names its Pci.
   if(!profile.All&&!profile.Cards.ContainsKey(card.Pci))continue;
   Dictionary<string,int> values=new Dictionary<string,int>(profile.Defaults);
   // Per-card values override the defaults key by key. For example, defaults {a:100} with a card
   // entry {a:150, b:500} give {a:150, b:500}.
   Dictionary<string,int> source;if(profile.Cards.TryGetValue(card.Pci,out source))foreach(KeyValuePair<string,int> item in source)values[item.Key]=item.Value;
   // A planned value is written as key+"_plan", except where the card reports a particular target
   // source for that key, which leaves the plan unchanged.
   foreach(KeyValuePair<string,int> item in values){if(OcData.Text(card.Info,item.Key+"_target_source")!="内核参数")card.Info[item.Key+"_plan"]=item.Value;}
  }
  RebuildRows();
  Busy(busy);
 }
 protected override void Dispose(bool disposing){if(disposing)tips.Dispose();base.Dispose(disposing);}
}
}
