/*
 * Shows GPU cards grouped by worker, keeps the user's overclock entries as per-card drafts or one
 * shared all-cards draft, and passes the built command dictionaries to the Submit callback.
 * SetCards brings data in: it copies the cards, matches drafts to them by Identity and keeps the
 * selection valid. RebuildRows then updates or recreates the row controls, and LayoutRows stacks
 * those rows. Without EnableModes, each row opens a settings dialog. After EnableModes, the list
 * shows inline edit rows for each card, or a single row for all cards. Most changes end with
 * Busy(busy), which updates buttons and rows to match the busy flag, the card counts and the
 * selection.
 */
using System; using System.Windows.Forms; using System.Drawing; using System.Linq;using System.Collections.Generic;using System.Diagnostics;using Bravato.Controller;using Bravato.Ui;
namespace Bravato.Overclock {public sealed class HiveOcEditor:UserControl{private Panel toolbar;private bool busy;private bool layingOut;private bool modeSwitch;private bool allMode;public bool Preview;private readonly List<OcCard> cards=new List<OcCard>();private readonly Label count=new Label();private readonly Label status=new Label();private readonly Label legend=new Label();private readonly LightButton refresh=new LightButton();private readonly LightButton close=new LightButton();private readonly LightButton applyMachine=new LightButton{Name="ApplyMachine",Text="应用",Visible=false};private readonly Dictionary<string,OcCardDraft> drafts=new Dictionary<string,OcCardDraft>();private readonly OcAllDraft allDraft=new OcAllDraft();private readonly LightButton single=new LightButton{Name="SingleCardMode",Text="单卡超频",Visible=false};private readonly LightButton copyCard=new LightButton{Name="CopyCardSettings",Text="复制到其他卡",Visible=false};private string selectedCard="";private readonly OcGaugeButton all=new OcGaugeButton();private readonly Panel list=new Panel();private readonly Panel header=new Panel();private readonly List<Button> extraActions=new List<Button>();private readonly ToolTip tips=new ToolTip();private readonly ProgressBar refreshProgress=new ProgressBar{Name="RefreshProgress",Visible=false,Minimum=0,Maximum=100};private readonly Dictionary<string,string> deviceResults=new Dictionary<string,string>();public Action<Dictionary<string,Dictionary<string,object>>> Submit=delegate{};public Action Reload=delegate{};
public string SelectedCardIdentity{get{return selectedCard;}}
public string StatusText{get{return status.Text;}}
public bool IsBusy{get{return busy;}}
/// <summary>
/// Only inline edit rows and the all-cards row count here; focus inside a plain OcGpuRow does not.
/// </summary>
public bool EditingCard{get{return list.Controls.Cast<Control>().Any(r=>(r is OcCardEditRow||r is OcAllRow)&&r.ContainsFocus);}}
public bool AllMode{get{return allMode;}}
/// <summary>
/// Counts plain rows and inline edit rows, so it works in either non-all layout; group labels and
/// the empty-list label are not counted.
/// </summary>
public int VisibleGpuRows{get{return list.Controls.OfType<OcGpuRow>().Count()+list.Controls.OfType<OcCardEditRow>().Count();}}
public bool HasPendingEdits{get{return drafts.Values.Any(d=>d.HasChanges)||allDraft.HasChanges;}}
public int VisibleAllRows{get{return list.Controls.OfType<OcAllRow>().Count();}}
/// <summary>
/// The three hints match the three layouts; ShowAllMode compares the status text with this value to
/// decide whether to replace the hint after a switch.
/// </summary>
public string ModeHint {get{return allMode?"填写统一参数后，点击下方“应用”设置全部显卡。":modeSwitch?"填写各卡参数后，点击下方“应用”一次提交。":"点击行末“设置”设置单卡，或使用“全部设置”。";}}
/// <summary>
/// Results are keyed by worker id, because GroupTitle looks them up by WorkerId; the rebuild
/// refreshes the group labels, and Busy(busy) reapplies the busy state to the rows.
/// </summary>
public void SetDeviceResult(string id,string message){deviceResults[id]=message;RebuildRows();Busy(busy);}
/// <summary>
/// Does not rebuild, so group titles keep their old result text until the next RebuildRows.
/// </summary>
public void ClearDeviceResults(){deviceResults.Clear();}
/// <summary>
/// Integer percent, clamped to 0..100: 3 of 8 gives 300/8 = 37, and a total of 0 shows 0.
/// </summary>
public void ApplyProgress(int completed,int total,int seconds,string message){refreshProgress.Visible=true;refreshProgress.Value=total<=0?0:Math.Max(0,Math.Min(100,completed*100/total));Status("超频设置："+completed+" / "+total+" 台，已用时 "+seconds+" 秒；"+message);}
/// <summary>
/// Cards hands out the results of Copy rather than the stored instances. The constructor builds a
/// four-row table: toolbar, column header, scrolling list that takes the remaining height, and
/// footer.
/// </summary>
public event Action<bool> ModeChanged;public OcCard[] Cards{get{return cards.Select(c=>c.Copy()).ToArray();}}public HiveOcEditor(){AutoScaleMode=AutoScaleMode.None;Font=new Font("微软雅黑",UiDpi.Px(12),FontStyle.Regular,GraphicsUnit.Pixel);BackColor=Color.White;ForeColor=OcVisual.Ink;Size=UiDpi.Size(744,389);var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(UiDpi.Px(8),UiDpi.Px(4),UiDpi.Px(8),UiDpi.Px(4))};
root.RowStyles.Add(new RowStyle(SizeType.Absolute,UiDpi.Px(30)));
root.RowStyles.Add(new RowStyle(SizeType.Absolute,UiDpi.Px(24)));
root.RowStyles.Add(new RowStyle(SizeType.Percent,100));
root.RowStyles.Add(new RowStyle(SizeType.Absolute,UiDpi.Px(38)));Controls.Add(root);
// Toolbar children are placed by hand in ArrangeActions on every resize. With modes enabled, the
// all button switches to all-cards mode; otherwise it opens the dialog for every card
// (OpenSettings(null)). Copy errors go to the status line rather than escaping the click.
toolbar=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};count.Text="NVIDIA 显卡";count.AutoSize=false;count.AutoEllipsis=true;count.Bounds=UiDpi.Rect(1,6,360,19);toolbar.Controls.Add(count);refresh.Text="刷新";refresh.Size=UiDpi.Size(58,26);refresh.UseVisualStyleBackColor=true;refresh.Click+=delegate{Reload();};toolbar.Controls.Add(refresh);all.Text="全部设置";all.Name="AllCardMode";all.Size=UiDpi.Size(104,26);all.AccessibleName="设置全部显卡超频";all.Click+=delegate{if(modeSwitch)ShowAllMode(true);else OpenSettings(null);};toolbar.Controls.Add(all);single.Size=UiDpi.Size(86,26);single.AccessibleName="显示单卡超频";single.Click+=delegate{ShowAllMode(false);};toolbar.Controls.Add(single);copyCard.Size=UiDpi.Size(104,26);copyCard.Click+=delegate{try{CopySelectedCard();}catch(Exception ex){Status(UserText.Error(ex));}};toolbar.Controls.Add(copyCard);toolbar.Resize+=delegate{ArrangeActions();};
root.Controls.Add(toolbar,0,0);
header.Dock=DockStyle.Fill;header.Margin=Padding.Empty;header.BackColor=OcVisual.Header;
// The header is drawn by the row type that matches the current mode, at the list's display width,
// so its columns line up with the rows whether or not the scrollbar is showing.
header.Paint+=delegate(object s,PaintEventArgs e){if(allMode)OcAllRow.DrawHeader(e.Graphics,Font,Math.Max(1,list.DisplayRectangle.Width));else if(modeSwitch)OcCardEditRow.DrawHeader(e.Graphics,Font,Math.Max(1,list.DisplayRectangle.Width));else OcVisual.DrawHeader(e.Graphics,Font,Math.Max(1,list.DisplayRectangle.Width));};
root.Controls.Add(header,0,1);
// Mono shows the scrollbar only after the first layout with a handle, so the rows are laid out
// once more then.
list.Dock=DockStyle.Fill;list.Margin=Padding.Empty;list.AutoScroll=true;list.SizeChanged+=delegate{LayoutRows();};list.HandleCreated+=delegate{list.BeginInvoke((Action)LayoutRows);};root.Controls.Add(list,0,2);var footer=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};
// arrangeFooter reserves 78 px for Close and 73 px for Apply at the right edge. Status loses a
// further 128 px while the progress bar shows. At unit scale with an 700 px footer and both
// buttons visible: right = 549, the progress bar starts at 429, Apply sits at 557 and Close at
// 635.
status.Text="点击行末“设置”设置单卡，或使用“全部设置”。";status.AutoEllipsis=true;status.Bounds=UiDpi.Rect(0,1,620,17);footer.Controls.Add(status);legend.Text="频率 MHz；功耗 W。参数灰字为超频方案，黑字为实际读数。";legend.ForeColor=OcVisual.Muted;legend.Bounds=UiDpi.Rect(0,19,620,17);legend.AutoEllipsis=true;footer.Controls.Add(legend);close.Text="关闭";close.Size=UiDpi.Size(65,25);close.UseVisualStyleBackColor=true;close.Visible=false;footer.Controls.Add(close);footer.Controls.Add(refreshProgress);applyMachine.Size=UiDpi.Size(65,25);applyMachine.AccessibleName="提交全部单卡超频设置";applyMachine.Click+=delegate{try{ApplyEdits();}catch(Exception ex){Status(UserText.Error(ex));}};footer.Controls.Add(applyMachine);Action arrangeFooter=delegate{int right=Math.Max(0,footer.Width-(close.Visible?UiDpi.Px(78):0)-(applyMachine.Visible?UiDpi.Px(73):0));legend.Width=right;status.Width=Math.Max(0,right-(refreshProgress.Visible?UiDpi.Px(128):0));refreshProgress.Bounds=new Rectangle(right-UiDpi.Px(120),UiDpi.Px(3),UiDpi.Px(120),UiDpi.Px(12));close.Location=new Point(footer.Width-UiDpi.Px(65),UiDpi.Px(6));applyMachine.Location=new Point(footer.Width-(close.Visible?UiDpi.Px(143):UiDpi.Px(65)),UiDpi.Px(6));close.BringToFront();};
// Visibility changes alter the width left for the labels, so the footer is arranged again on each
// of them.
applyMachine.VisibleChanged+=delegate{arrangeFooter();};footer.Resize+=delegate{arrangeFooter();};close.VisibleChanged+=delegate{arrangeFooter();};refreshProgress.VisibleChanged+=delegate{arrangeFooter();};
// Starting with an empty card set builds the empty-list placeholder and the initial enabled state
// of the buttons.
root.Controls.Add(footer,0,3);SetCards(new OcCard[0]);}
/// <summary>
/// Lays out right to left with 8 px gaps: the all button at the edge, then Single (only with
/// modes), Refresh, Copy (only in per-card mode), then extra actions in the order they were added.
/// The count label gets what is left, or 0 when crowded.
/// </summary>
void ArrangeActions(){all.Location=new Point(toolbar.Width-UiDpi.Px(104),UiDpi.Px(1));var right=all.Left-UiDpi.Px(8);if(modeSwitch){right-=single.Width;single.Location=new Point(right,UiDpi.Px(1));right-=UiDpi.Px(8);}right-=refresh.Width;refresh.Location=new Point(right,UiDpi.Px(1));right-=UiDpi.Px(8);if(modeSwitch&&!allMode){right-=copyCard.Width;copyCard.Location=new Point(right,UiDpi.Px(1));right-=UiDpi.Px(8);}foreach(var b in extraActions){right-=b.Width;b.Location=new Point(right,UiDpi.Px(1));right-=UiDpi.Px(8);}count.Width=Math.Max(0,right-count.Left);}
/// <summary>
/// More than one selected worker opens in all-cards mode. ModeChanged is raised here even if the
/// mode did not change.
/// </summary>
public void EnableModes(int selectedWorkers){modeSwitch=true;single.Visible=true;all.Text="全部超频";all.AccessibleName="显示全部超频";allMode=selectedWorkers>1;ArrangeActions();UpdateMode();RebuildRows();Busy(busy);if(ModeChanged!=null)ModeChanged(allMode);}
/// <summary>
/// Ignored without modes, while busy, or when the mode is already the requested one. restore is
/// taken before allMode changes, so it compares the status with the old mode's hint. The scroll
/// position resets to the top.
/// </summary>
public void ShowAllMode(bool value){if(!modeSwitch||busy||allMode==value)return;var restore=status.Text==ModeHint;allMode=value;list.AutoScrollPosition=Point.Empty;UpdateMode();RebuildRows();Busy(busy);if(restore)Status(ModeHint);if(ModeChanged!=null)ModeChanged(allMode);}
/// <summary>
/// Apply stays visible in both edit modes once modes are on; Copy appears only in per-card mode.
/// </summary>
void UpdateMode(){single.Selected=!allMode;all.Selected=allMode;applyMachine.Visible=modeSwitch;applyMachine.AccessibleName=allMode?"应用全部显卡超频参数":"提交全部单卡超频设置";copyCard.Visible=modeSwitch&&!allMode;ArrangeActions();legend.Text=allMode?"MHz / W / %；下方为当前方案；每次应用下发全部非空项，留空不下发。":modeSwitch?"MHz / W / %；框内灰字为方案，下方为实际读数；下发填写项，留空不下发。":"频率 MHz；功耗 W。参数灰字为超频方案，黑字为实际读数。";header.Invalidate();}
/// <summary>
/// Adds the "取消超频" action, which restores every card's defaults; nothing is sent in preview.
/// </summary>
public Action ResetOverclock{set{AddAction("取消超频",delegate{if(busy)return;if(Preview){Status("离线预览：未修改显卡参数。");return;}try{value();}catch(Exception ex){Busy(false);Status(ex.Message);}});}}
/// <summary>
/// Each added button lands further left than the previous one, and Busy enables or disables it.
/// </summary>
public void AddAction(string text,Action action){var b=new LightButton{Text=text,Size=UiDpi.Size(76,26)};b.Click+=delegate{action();};extraActions.Add(b);toolbar.Controls.Add(b);ArrangeActions();}
/// <summary>
/// Every call adds another Click handler; the button stays visible from then on.
/// </summary>
public void EnableClose(Action action){close.Visible=true;close.Click+=delegate{action();};}
/// <summary>
/// The label may cut the text with an ellipsis, so the tooltip carries the full processed text.
/// </summary>
public void Status(string text){text=UserText.Delivery(text);status.Text=text;tips.SetToolTip(status,text);}
/// <summary>
/// The bar stays visible while reading, and after reading only if nothing failed; a total of 0
/// shows 100. Success is completed minus failed: 10 completed with 2 failed reports 8 succeeded.
/// </summary>
public void RefreshProgress(int completed,int total,int failed,int seconds,bool reading){refreshProgress.Visible=reading||failed==0;refreshProgress.Value=total<=0?100:Math.Max(0,Math.Min(100,completed*100/total));Status(reading?"正在刷新显卡："+completed+" / "+total+" 台，已用时 "+seconds+" 秒"+(failed>0?"，失败 "+failed+" 台":""):"刷新完成：成功 "+(completed-failed)+" 台，失败 "+failed+" 台，用时 "+seconds+" 秒");}
/// <summary>
/// Copy needs the selected card and at least one other card with the same WorkerId; Apply needs any
/// card; the all button also works with no cards once modes are on.
/// </summary>
public void Busy(bool value){busy=value;foreach(var b in extraActions)b.Enabled=!busy;refresh.Enabled=!busy;single.Enabled=!busy;all.Enabled=!busy&&(modeSwitch||cards.Count>0);applyMachine.Enabled=!busy&&cards.Count>0;var source=cards.FirstOrDefault(c=>c.Identity==selectedCard);copyCard.Enabled=!busy&&source!=null&&cards.Count(c=>c.WorkerId==source.WorkerId)>1;foreach(var r in list.Controls.OfType<OcCardEditRow>())r.SetBusy(busy);foreach(var r in list.Controls.OfType<OcGpuRow>())r.SetBusy(busy);foreach(var r in list.Controls.OfType<OcAllRow>())r.SetBusy(busy);}
/// <summary>
/// Duplicate identities are rejected before any state changes. Existing drafts are refreshed and
/// new ones are created. Drafts for vanished cards are dropped only when they have no changes, so
/// BuildEditedCommands can still name them. The selection falls back to the first card, or to ""
/// when the list is empty.
/// </summary>
public void SetCards(IEnumerable<OcCard> values){var next=values.Select(c=>c.Copy()).ToArray();if(next.Select(c=>c.Identity).Distinct().Count()!=next.Length)throw new ArgumentException("显卡地址重复，请刷新客户端清单");foreach(var c in next){OcCardDraft draft;if(drafts.TryGetValue(c.Identity,out draft))draft.Refresh(c);else drafts[c.Identity]=new OcCardDraft(c);}foreach(var id in drafts.Keys.Where(id=>!next.Any(c=>c.Identity==id)&&!drafts[id].HasChanges).ToArray())drafts.Remove(id);cards.Clear();cards.AddRange(next);count.Text="NVIDIA · "+cards.Count+" 张显卡"+(Preview?" · 演示":"");allDraft.Refresh(cards);if(!cards.Any(c=>c.Identity==selectedCard))selectedCard=cards.Count>0?cards[0].Identity:"";RebuildRows();Busy(busy);}
/// <summary>
/// Two in-place paths keep the existing controls (and their focus and input). All-cards mode with
/// an all row already present just gets the new draft. Per-card mode whose edit rows match the
/// cards' identity order updates drafts, selection and group titles, found by their WorkerId Tag.
/// Otherwise every child is removed and disposed, and the scroll offset is saved as a positive
/// number.
/// </summary>
void RebuildRows(){var existingAll=list.Controls.OfType<OcAllRow>().FirstOrDefault();if(allMode&&cards.Count>0&&existingAll!=null){existingAll.UpdateDraft(allDraft);return;}var singleRows=list.Controls.OfType<OcCardEditRow>().ToArray();if(modeSwitch&&!allMode&&singleRows.Length>0&&singleRows.Select(r=>r.Identity).SequenceEqual(cards.Select(c=>c.Identity))){foreach(var r in singleRows){r.UpdateDraft(drafts[r.Identity]);r.SetSelected(r.Identity==selectedCard);}foreach(var label in list.Controls.OfType<Label>()){if(label.Tag is string){var group=cards.Where(c=>c.WorkerId==(string)label.Tag).ToArray();if(group.Length>0)label.Text=GroupTitle(group);}}return;}var scroll=-list.AutoScrollPosition.Y;list.SuspendLayout();foreach(var old in list.Controls.Cast<Control>().ToArray()){list.Controls.Remove(old);old.Dispose();}
// Worker group labels appear only when the cards span more than one WorkerId. The row counter runs
// across groups, so the striping flag is true for the 2nd, 4th and later card rows.
bool showWorkers=cards.Select(c=>c.WorkerId).Distinct().Count()>1;int row=0;if(allMode&&cards.Count>0){list.Controls.Add(new OcAllRow(allDraft){Margin=Padding.Empty});}else foreach(var group in cards.GroupBy(c=>c.WorkerId)){
// The constructor argument takes row++ before the initializer runs, so the first edit row gets
// TabIndex 1. Plain rows capture the local card so each Edit opens the dialog for its own card.
if(showWorkers)list.Controls.Add(new Label{Tag=group.Key,Text=GroupTitle(group),AutoEllipsis=true,Height=UiDpi.Px(22),Margin=Padding.Empty,Padding=new Padding(UiDpi.Px(7),UiDpi.Px(2),0,0),BackColor=OcVisual.Header,ForeColor=OcVisual.Muted});foreach(var c in group){if(modeSwitch){var cardRow=new OcCardEditRow(drafts[c.Identity],row++%2==1){Margin=Padding.Empty,TabIndex=row};cardRow.LeaveRow=delegate(bool backward){FocusAdjacentRow(cardRow,backward);};cardRow.SelectCard=delegate{SelectCard(cardRow.Identity);};cardRow.SetSelected(cardRow.Identity==selectedCard);list.Controls.Add(cardRow);}else{var card=c;var editable=new OcGpuRow(c,row++%2==1){Margin=Padding.Empty};editable.Edit=delegate{OpenSettings(card);};list.Controls.Add(editable);}}}
// After layout, the saved offset is passed back as a positive point, which moves the view down to
// where it was.
if(cards.Count==0)list.Controls.Add(new Label{Text="暂无 NVIDIA 显卡\n点击刷新获取显卡",Height=UiDpi.Px(allMode?36:125),TextAlign=ContentAlignment.MiddleCenter,ForeColor=OcVisual.Muted});list.ResumeLayout();LayoutRows();list.AutoScrollPosition = new Point(0,scroll);
}
/// <summary>
/// Expects at least one card (First). The result text is appended only when deviceResults has an
/// entry for that worker.
/// </summary>
string GroupTitle(IEnumerable<OcCard> cards){var first=cards.First();return first.WorkerName+"  ·  "+cards.Count()+" 张显卡"+(deviceResults.ContainsKey(first.WorkerId)?"  ·  "+deviceResults[first.WorkerId]:"");}
/// <summary>
/// Ignored while busy; an identity that is no longer listed throws. Busy runs at the end so Copy's
/// enabled state follows the new selection.
/// </summary>
public void SelectCard(string identity){if(busy)return;var card=cards.FirstOrDefault(c=>c.Identity==identity);if(card==null)throw new ArgumentException("显卡已移除，请刷新");selectedCard=identity;foreach(var r in list.Controls.OfType<OcCardEditRow>())r.SetSelected(r.Identity==identity);tips.SetToolTip(copyCard,"复制 "+card.WorkerName+" GPU "+card.Index+" 的非空参数到同机其他卡；随后点击“应用”下发。");
copyCard.AccessibleName="复制 "+card.WorkerName+" GPU "+card.Index+" 的参数到同机其他卡";Busy(busy);}
/// <summary>
/// Draft values line up by index with OcProfile.Fields. Blank values are not copied. Each value a
/// target does not support adds one to skipped. changed counts targets that received at least one
/// value: with three cards on a worker and two filled values, one of which the second target lacks,
/// changed is 2 and skipped is 1.
/// </summary>
public void CopySelectedCard(){if(busy||!modeSwitch||allMode)return;var card=cards.FirstOrDefault(c=>c.Identity==selectedCard);if(card==null)throw new ArgumentException("没有可复制的显卡，请刷新");var values=drafts[card.Identity].Values.ToArray();if(values.All(string.IsNullOrWhiteSpace))throw new ArgumentException("请先填写选中卡的超频参数");int changed=0,skipped=0;foreach(var target in cards.Where(c=>c.WorkerId==card.WorkerId&&c.Identity!=card.Identity)){var any=false;for(var i=0;i<values.Length;i++){if(string.IsNullOrWhiteSpace(values[i]))continue;if(!OcCardDraft.Supported(target,OcProfile.Fields[i].Key)){skipped++;continue;}SetCardValue(target.Identity,OcProfile.Fields[i].Key,values[i]);any=true;}if(any)changed++;}Status("已复制 GPU "+card.Index+" 的非空参数到同机 "+changed+" 张卡，请点击“应用”下发。"+(skipped>0?"已跳过 "+skipped+" 项不支持的参数。":""));}
/// <summary>
/// Moves in the given direction past rows whose FocusField returns false; running off either end
/// focuses Refresh (backward) or Apply (forward).
/// </summary>
void FocusAdjacentRow(OcCardEditRow row,bool backward){var rows=list.Controls.OfType<OcCardEditRow>().ToArray();var direction=backward?-1:1;var index=Array.IndexOf(rows,row)+direction;while(index>=0&&index<rows.Length){if(rows[index].FocusField(backward))return;index+=direction;}if(backward)refresh.Focus();else applyMachine.Focus();}
/// <summary>
/// The key is turned into its index in OcProfile.Fields; the visible edit row, if there is one,
/// shows the new draft at once.
/// </summary>
public void SetCardValue(string identity,string key,string value){OcCardDraft draft;if(!drafts.TryGetValue(identity,out draft))throw new ArgumentException("显卡已移除，请刷新");int i=Array.FindIndex(OcProfile.Fields,f=>f.Key==key);if(i<0)throw new ArgumentException("未知参数");draft.SetValue(i,value);var row=list.Controls.OfType<OcCardEditRow>().FirstOrDefault(r=>r.Identity==identity);if(row!=null)row.UpdateDraft(draft);} 
/// <summary>
/// Expects an identity held in drafts and a key present in OcProfile.Fields; unlike SetCardValue it
/// gives no descriptive error.
/// </summary>
public string CardValue(string identity,string key){return drafts[identity].Values[Array.FindIndex(OcProfile.Fields,f=>f.Key==key)];}
public void SetAllValue(string key,string value){int i=Array.FindIndex(OcProfile.Fields,f=>f.Key==key);if(i<0)throw new ArgumentException("未知参数");allDraft.SetValue(i,value);foreach(var r in list.Controls.OfType<OcAllRow>())r.UpdateDraft(allDraft);}
public string AllValue(string key){return allDraft.Values[Array.FindIndex(OcProfile.Fields,f=>f.Key==key)];}
public Dictionary<string,Dictionary<string,object>> BuildAllCommands(){return allDraft.BuildCommands();}
public void AcceptAllEdits(){allDraft.Accept();}
/// <summary>
/// Changed drafts whose card is gone (kept by SetCards) stop the build with a message. Each worker
/// gets one command, with card values keyed by Pci. The command is passed through Parse and
/// ToCommand, then marked with _oc_scope = single. If no card has any values, it throws.
/// </summary>
public Dictionary<string,Dictionary<string,object>> BuildEditedCommands(){var current=new HashSet<string>(cards.Select(c=>c.Identity));foreach(var d in drafts.Values.Where(d=>d.HasChanges))if(!current.Contains(d.Card.Identity))throw new ArgumentException(d.Card.WorkerName+" · GPU "+d.Card.Index+" 已移除或换槽，请关闭后重新打开超频设置");var output=new Dictionary<string,Dictionary<string,object>>();foreach(var machine in cards.GroupBy(c=>c.WorkerId)){var profile=new OcProfile{All=false};foreach(var c in machine){var values=drafts[c.Identity].BuildValues();if(values.Count>0)profile.Cards.Add(c.Pci,values);}if(profile.Cards.Count>0){var cmd=OcProfile.Parse(profile.ToCommand()).ToCommand();cmd["_oc_scope"]="single";output.Add(machine.Key,cmd);}}if(output.Count==0)throw new ArgumentException("请至少填写一项参数；留空不下发，0 恢复默认。");return output;}
/// <summary>
/// Without modes it returns silently; while busy it throws. Commands are built before the Preview
/// check, so preview still validates.
/// </summary>
public void ApplyEdits(){if(!modeSwitch)return;if(busy)throw new InvalidOperationException("上一项操作仍在执行，请稍后重试");var cmds=allMode?BuildAllCommands():BuildEditedCommands();
// Only the all-cards draft is frozen here; per-card drafts are accepted separately through
// AcceptEdits by worker.
if(Preview){Status("离线预览：整机参数校验通过，未下发。");return;}if(allMode)allDraft.Freeze();Status("正在设置 "+cmds.Count+" 台矿机，完成后刷新各卡读数。");Submit(cmds);}
/// <summary>
/// Only drafts whose card's WorkerId is in the set are accepted; other workers keep their pending
/// changes.
/// </summary>
public void AcceptEdits(IEnumerable<string> workers){var ids=new HashSet<string>(workers);foreach(var d in drafts.Values.Where(d=>ids.Contains(d.Card.WorkerId)))d.Accept();}
/// <summary>
/// The layingOut flag blocks re-entry while SetBounds and ResumeLayout run. The first pass gives
/// each row width 1 so the rows alone cannot force a horizontal scrollbar, and sets
/// AutoScrollMinSize to the summed row height.
/// </summary>
void LayoutRows(){if(layingOut)return;layingOut=true;try{var height=list.Controls.Cast<Control>().Sum(c=>c.Height);var y=list.AutoScrollPosition.Y;list.SuspendLayout();foreach(Control c in list.Controls){c.Margin=Padding.Empty;c.SetBounds(0,y,1,c.Height);y+=c.Height;}list.AutoScrollMinSize=new Size(0,height);
// The second pass sizes rows to the width beside the scrollbar once it settles (Mono counts the
// scrollbar inside ClientSize, so DisplayRectangle gives that width). Y starts at
// AutoScrollPosition.Y, which is zero or negative, because child coordinates are relative to the
// scrolled view.
list.ResumeLayout(true);var width=Math.Max(1,list.DisplayRectangle.Width-1);y=list.AutoScrollPosition.Y;foreach(Control c in list.Controls){c.SetBounds(0,y,width,c.Height);y+=c.Height;}header.Invalidate();}finally{layingOut=false;}}
/// <summary>
/// A null card targets every card and marks the dialog as covering all cards; otherwise only the
/// matching copy. No target throws.
/// </summary>
public HiveOcSettingsDialog CreateSettingsDialog(OcCard card=null){var targets=card==null?Cards:Cards.Where(c=>c.Identity==card.Identity).ToArray();if(targets.Length==0)throw new ArgumentException("没有可设置的显卡，请刷新列表");return new HiveOcSettingsDialog(this,targets,card==null);}
void OpenSettings(OcCard card){
// Only an OK result is applied; any error is shown both in the status line and in a message box.
if(busy)return;try{using(var dialog=CreateSettingsDialog(card))if(dialog.ShowDialog(FindForm())==DialogResult.OK)ApplyDialog(dialog);}catch(Exception ex){Status(UserText.Error(ex));LightMessageBox.Show(FindForm(),UserText.Error(ex),"超频设置",MessageBoxButtons.OK,MessageBoxIcon.Information,MessageBoxDefaultButton.Button1);}}
/// <summary>
/// Matches by Identity, so a card that disappeared or changed slot since the dialog opened stops
/// the submit.
/// </summary>
public void ValidateTargets(IEnumerable<OcCard> targets){var ids=new HashSet<string>(cards.Select(c=>c.Identity));foreach(var card in targets)if(!ids.Contains(card.Identity))throw new ArgumentException("显卡已移除或换槽，请刷新后重新设置："+card.Pci);}
/// <summary>
/// Commands the dialog already prepared take priority. Targets are validated before the Preview
/// check, and busy is checked after it, so preview never fails on busy.
/// </summary>
public void ApplyDialog(HiveOcSettingsDialog dialog){ValidateTargets(dialog.Targets);var cmds=dialog.PreparedCommands??dialog.BuildCommands();
if(Preview){Status("离线预览：参数校验通过，未下发。");return;}if(busy)throw new InvalidOperationException("上一项操作仍在执行，请稍后重试");Status("正在设置 "+dialog.Targets.Length+" 张显卡，完成后会显示结果。");Submit(cmds);}
/// <summary>
/// A card is included if the profile covers all cards or lists its Pci. Its values start from the
/// defaults and are overridden by that card's own entries. Each value is written into the stored
/// card's Info as key_plan, except where the key's _target_source reads 内核参数. The all-cards draft
/// and the rows are then refreshed.
/// </summary>
public void LoadProfile(Dictionary<string,object> command){var profile=OcProfile.Parse(command);foreach(var card in cards){if(!profile.All&&!profile.Cards.ContainsKey(card.Pci))continue;var values=new Dictionary<string,int>(profile.Defaults);Dictionary<string,int> custom;if(profile.Cards.TryGetValue(card.Pci,out custom))foreach(var pair in custom)values[pair.Key]=pair.Value;foreach(var item in values)if(OcData.Text(card.Info,item.Key+"_target_source")!="内核参数")card.Info[item.Key+"_plan"]=item.Value;}allDraft.Refresh(cards);RebuildRows();Busy(busy);
}
/// <summary>
/// The ToolTip is not a child control, so it is disposed here explicitly.
/// </summary>
protected override void Dispose(bool disposing){if(disposing)tips.Dispose();base.Dispose(disposing);}}}
