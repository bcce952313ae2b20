/*
 * Two WinForms dialogs that manage the saved flight sheets on one worker. The library dialog loads
 * a snapshot through FlightSheetService on a background task. It draws each "saved" entry as a
 * grid row whose Tag holds that entry, submits actions through Manage, and redraws from the data
 * each call returns. A shared busy flag locks the buttons, grid and checkbox while a call runs,
 * and one CancellationTokenSource, cancelled on close or dispose, aborts pending calls. The
 * settings dialog edits one entry's request and returns a Value dictionary, which the library
 * dialog submits as "saved_update".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bravato.Ui;
namespace Bravato.Controller {
 public sealed class OsFlightLibraryDialog:LightForm{
  readonly Settings settings;readonly Worker worker;readonly Fleet fleet;readonly LogBook logs;readonly string actor;readonly bool preview;readonly Func<string,bool>can;
  readonly LightDataGridView grid=new LightDataGridView();readonly Label state=new Label();readonly Label status=new Label();readonly CheckBox ack=new CheckBox{Text="我确认使用所选第三方核心，并允许切换当前挖矿任务。"};
  readonly List<Button>buttons=new List<Button>();readonly CancellationTokenSource cancel=new CancellationTokenSource();bool busy;Dictionary<string,object>snapshot=new Dictionary<string,object>();
  public OsFlightLibraryDialog(Settings s,Worker w,Fleet f=null,LogBook l=null,string operatorName="群控",Func<string,bool>authorized=null,bool offline=false){
   // When no authorization callback is given, every permission check passes. With offline set,
   // RefreshLibrary and Action return at once, so data only arrives through Preview.
   settings=s;worker=w;fleet=f;logs=l;actor=operatorName;can=authorized??new Func<string,bool>(a=>true);preview=offline;
   Text="已保存飞行表 - "+w.Name;Font=LightStyle.DefaultFont();AutoScaleMode=AutoScaleMode.None;ClientSize=new Size(UiDpi.Px(800),UiDpi.Px(450));FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;ShowInTaskbar=false;StartPosition=FormStartPosition.CenterParent;
   Add(new Label{Text=w.Name+"  /  "+OsWeb.Host(w),TextAlign=ContentAlignment.MiddleLeft},14,12,535,27);Button("刷新",678,12,()=>RefreshLibrary(),100);
   grid.Name="savedFlights";grid.ReadOnly=true;grid.MultiSelect=false;grid.AllowUserToAddRows=grid.AllowUserToDeleteRows=grid.AllowUserToResizeRows=false;grid.RowHeadersVisible=false;grid.RowTemplate.Height=UiDpi.Px(27);grid.ColumnHeadersHeight=UiDpi.Px(27);grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.BackgroundColor=Color.White;
   // Column order matters: Display fills cells by position, and column 2 (wallet) takes the spare
   // width and carries the full wallet as a tooltip.
   var headers=new[]{"名称","核心 / 币种","钱包","状态","开机挖矿"};var widths=new[]{165,190,200,110,100};for(int i=0;i<headers.Length;i++)grid.Columns.Add(new DataGridViewTextBoxColumn{HeaderText=headers[i],Width=UiDpi.Px(widths[i]),SortMode=DataGridViewColumnSortMode.NotSortable});grid.Columns[2].AutoSizeMode=DataGridViewAutoSizeColumnMode.Fill;
   Add(grid,14,53,772,220);state.AutoEllipsis=true;state.TextAlign=ContentAlignment.MiddleLeft;Add(state,14,282,772,28);
   Add(ack,14,318,772,26);
   Button("开始挖矿",14,359,()=>Action("saved_start"));Button("停止任务",124,359,()=>Action("stop"));Button("重启任务",234,359,()=>Action("restart"));Button("恢复普通核心",344,359,()=>Action("restore"),116);
   Button("修改设置",470,359,()=>Edit());Button("开机挖矿",580,359,()=>Action("saved_autostart"));Button("删除",690,359,()=>Action("saved_delete"),96);
   status.AutoEllipsis=true;status.TextAlign=ContentAlignment.MiddleLeft;Add(status,14,405,772,28);status.Text="读取所选矿机上的飞行表与核心。";
   // Cancelling on close makes any in-flight background call end with OperationCanceledException,
   // which both async handlers swallow.
   Shown+=(sender,e)=>{if(!preview)RefreshLibrary();};FormClosing+=(sender,e)=>cancel.Cancel();
  }
  /// <summary>
  /// Prefers the fleet's current copy of this worker by id, so transports use its latest details,
  /// and falls back to the instance passed in.
  /// </summary>
  Worker Current(){if(fleet!=null){var found=fleet.Find(worker.Id);if(found!=null)return found;}return worker;}
  void Add(Control c,int x,int y,int width,int height){c.SetBounds(UiDpi.Px(x),UiDpi.Px(y),UiDpi.Px(width),UiDpi.Px(height));Controls.Add(c);}
  /// <summary>
  /// Each button is kept in buttons so Busy can toggle them all; the height is a fixed 28 design
  /// units, scaled by Add.
  /// </summary>
  void Button(string text,int x,int y,Action click,int width=100){var b=new LightButton{Text=text};Add(b,x,y,width,28);buttons.Add(b);b.Click+=(sender,e)=>click();}
  Dictionary<string,object>Selected(){return grid.CurrentRow==null?null:grid.CurrentRow.Tag as Dictionary<string,object>;}
  void Busy(bool value){busy=value;foreach(var b in buttons)b.Enabled=!value;grid.Enabled=ack.Enabled=!value;}
  void Display(Dictionary<string,object>data){
   // The selected entry's id is read before the rows are cleared, so the same sheet is reselected
   // after a refresh or action.
   string current=Selected()==null?"":J.S(Selected(),"id","");snapshot=data;grid.Rows.Clear();
   foreach(var entry in J.List(J.Get(data,"saved")).Select(J.Map)){
    var request=J.Map(J.Get(entry,"request"));var source=J.Map(J.Get(request,"source"));
    // Status precedence: protected shows in use, otherwise available shows usable, otherwise file
    // missing. The name falls back to the miner, and a missing auto_start counts as on.
    int r=grid.Rows.Add(J.S(source,"name",J.S(request,"miner","")),J.S(request,"miner","")+" / "+J.S(request,"coin",J.S(source,"coin","")),J.S(request,"wallet",""),
     J.B(entry,"protected",false)?"使用中":J.B(entry,"available",false)?"可用":"文件缺失",J.B(request,"auto_start",true)?"开启":"关闭");
    grid.Rows[r].Tag=entry;grid.Rows[r].Cells[2].ToolTipText=J.S(request,"wallet","");if(J.S(entry,"id","")==current)grid.CurrentCell=grid.Rows[r].Cells[0];}
   var statusObject=J.Map(J.Get(data,"state"));state.Text="当前任务："+(J.B(statusObject,"selected",false)?"自定义飞行表":"普通核心")+"  /  "+Phase(J.S(statusObject,"phase",""))+"  "+UserText.Text(J.S(statusObject,"message",""));
   status.Text=preview?"离线演示数据，未连接实体矿机。":"共 "+grid.Rows.Count+" 个飞行表"+(J.B(data,"system_auto_start",false)?"":"；系统自动开挖总开关未开启");
  }
  /// <summary>
  /// Known phase codes map to labels, an empty phase means none selected, and unknown codes are
  /// shown as received.
  /// </summary>
  static string Phase(string value){switch(value){case"running":return"运行中";case"starting":return"正在启动";case"ready":return"准备就绪";case"preparing":return"正在准备";case"cleaning":return"正在停止";case"stopped":return"已停止";case"failed":return"失败";case"cleanup_error":return"清理失败";default:return value==""?"未选择":value;}
  }
  public void Preview(Dictionary<string,object>data)=>Display(data);
  /// <summary>
  /// Skipped while busy or offline. The service call runs on Task.Run to keep the UI thread free,
  /// and IsDisposed is checked after the await because the form may have closed meanwhile. The
  /// finally block still runs after the cancellation return.
  /// </summary>
  async void RefreshLibrary(){if(busy||preview)return;Busy(true);status.Text="正在读取…";try{
      var api=new FlightSheetService(new FlightTransport(settings,Current()),1200,720);var data=await Task.Run(()=>api.Library(cancel.Token));if(!IsDisposed)Display(data);
  }catch(OperationCanceledException){return;}catch(Exception ex){if(!IsDisposed)status.Text=UserText.Error(ex);}finally{if(!IsDisposed)Busy(false);}}
  /// <summary>
  /// Needs a selection, an idle form and actStartBatch; on OK the edited values are sent nested
  /// under a "settings" key.
  /// </summary>
  void Edit(){var entry=Selected();if(entry==null||busy||!can("actStartBatch"))return;using(var dialog=new OsSavedFlightSettingsDialog(entry))if(dialog.ShowDialog(this)==DialogResult.OK)Action("saved_update",FlightSheetService.Obj("settings",dialog.Value));}
  async void Action(string action,Dictionary<string,object>options=null){if(busy||preview)return;
   // stop needs actStopBatch, restart needs actStartAll, and every other action, including
   // restore, update and delete, needs actStartBatch.
   string permission=action=="stop"?"actStopBatch":(action=="restart"?"actStartAll":"actStartBatch");
   if(!can(permission))return;
   // saved_ actions need a selected row. Every action except stop and restore also needs the
   // acknowledgement box, including saved_update sent from Edit.
   var entry=Selected();if(action.StartsWith("saved_")&&entry==null){status.Text="请先选择飞行表。";return;}if(action!="stop"&&action!="restore"&&!ack.Checked){status.Text="请先勾选第三方核心确认选项。";return;}
   options=options??new Dictionary<string,object>();string question="";if(action=="saved_delete"){question="删除所选飞行表及已下载的核心文件？此操作无法撤销。";options["confirmed"]=true;}
   if(action=="saved_start")question="启动所选飞行表并替换当前挖矿任务？";if(action=="restart")question="重启当前自定义挖矿任务？";if(action=="stop")question="停止当前自定义挖矿任务？";if(action=="restore")question="停止自定义任务并恢复之前的普通核心任务？";
   // Inverts the entry's current auto_start, where a missing flag counts as true, so an entry
   // without it is switched off. entry is non-null here because of the saved_ check above.
   if(action=="saved_autostart"){bool start=!J.B(J.Map(J.Get(entry,"request")),"auto_start",true);options["auto_start"]=start;string action2=start?"开启":"关闭";question=action2+"所选飞行表的开机挖矿？";}
   // The prompt defaults to No. Actions with no question, such as saved_update, run without
   // asking.
   if(question!=""&&LightMessageBox.Show(this,(worker.Name+"\r\n"+question),Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
   // The checkbox state is read before Busy disables the controls.
   bool acknowledged=ack.Checked;Busy(true);status.Text="正在提交…";try{
    // The progress callback fires off the UI thread, so status updates are posted back with
    // BeginInvoke, and only while the form still has a live handle.
    var api=new FlightSheetService(new FlightTransport(settings,Current()),1200,720);var data=await Task.Run(()=>api.Manage(action,entry,options,acknowledged,progressMessage=>{if(!IsDisposed&&IsHandleCreated)BeginInvoke((Action)(()=>status.Text=UserText.Text(progressMessage)));},cancel.Token));
    if(IsDisposed)return;Display(data);
    var completionMessage="操作成功："+UserText.Text(J.S(J.Map(J.Get(data,"operation")),"message","已完成"));
    status.Text=UserText.Text(completionMessage);
    // The same success text goes to the fleet and to the log book at level 2; failures are logged
    // at level 3 below.
    if(fleet!=null)fleet.FlightDelivery(worker.Id,completionMessage);
    if(logs!=null)logs.Add(worker.Id,actor,"飞行表："+completionMessage,2,true,false,"");
   }
   catch(OperationCanceledException){return;}catch(Exception ex){if(!IsDisposed){status.Text=UserText.Error(ex);if(logs!=null)logs.Add(worker.Id,actor,"飞行表操作失败："+UserText.Error(ex),3,true,false,"");}}finally{if(!IsDisposed)Busy(false);}}
  /// <summary>
  /// Cancelling here also covers disposal without a FormClosing event.
  /// </summary>
  protected override void Dispose(bool disposing){if(disposing)cancel.Cancel();base.Dispose(disposing);}
 }
 /// <summary>
 /// Value stays null unless OK passes validation.
 /// </summary>
 public sealed class OsSavedFlightSettingsDialog:LightForm{public Dictionary<string,object>Value;
  readonly TextBox[]fields=new TextBox[6];readonly CheckBox auto=new CheckBox{Text="开机自动挖矿"};readonly ComboBox execution=new LightComboBox{DropDownStyle=ComboBoxStyle.DropDownList};readonly ComboBox mode=new LightComboBox{DropDownStyle=ComboBoxStyle.DropDownList};
  readonly NumericUpDown seconds=new NumericUpDown{Minimum=10,Maximum=600};
  public OsSavedFlightSettingsDialog(Dictionary<string,object>entry){Text="飞行表设置";Font=LightStyle.DefaultFont();AutoScaleMode=AutoScaleMode.None;ClientSize=new Size(UiDpi.Px(530),UiDpi.Px(420));FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=MinimizeBox=false;ShowInTaskbar=false;StartPosition=FormStartPosition.CenterParent;var request=J.Map(J.Get(entry,"request"));var source=J.Map(J.Get(request,"source"));
   // Only five values are read, and each prefers the source field over the request field. The
   // sixth label, run mode, gets a combo box instead of a text box.
   string[]labels={"名称","钱包地址","矿池","算法","额外参数","运行方式"};string[]values={J.S(source,"name",""),J.S(request,"wallet",""),J.S(source,"pool",J.S(request,"pool","")),J.S(source,"algo",J.S(request,"algo","")),J.S(source,"extra",J.S(request,"extra",""))};
   // A request mode of "mining" selects continuous mining and anything else selects the timed
   // test. seconds is clamped to 10–600 first, because NumericUpDown throws on values outside its
   // range; for example, a stored 5 becomes 10, and a missing value becomes 120.
   for(int i=0;i<6;i++){Add(new Label{Text=labels[i],TextAlign=ContentAlignment.MiddleLeft},14,14+i*41,74,27);if(i<5){fields[i]=new LightTextBox{Text=values[i]};Add(fields[i],94,14+i*41,420,27);}else{mode.Items.AddRange(new object[]{"持续挖矿","限时测试"});mode.SelectedIndex=J.S(request,"mode","")=="mining"?0:1;Add(mode,94,219,150,27);seconds.Value=Math.Max(10,Math.Min(600,J.I(request,"seconds",120)));Add(seconds,262,219,78,27);Add(new Label{Text="秒（仅限时测试）",TextAlign=ContentAlignment.MiddleLeft},348,219,166,27);}}
   // The native option is preselected only when the request already says hive_native.
   execution.Items.AddRange(new object[]{"隔离运行","HiveOS 原生运行（宿主机权限）"});execution.SelectedIndex=J.S(request,"execution","")=="hive_native"?1:0;Add(new Label{Text="执行环境",TextAlign=ContentAlignment.MiddleLeft},14,260,74,27);Add(execution,94,260,420,27);auto.Checked=J.B(request,"auto_start",true);Add(auto,94,300,280,26);
   Add(new Label{Text="矿工名沿用矿机设置，保存后下次启动生效。",ForeColor=Color.DimGray},14,342,500,25);
   var ok=new LightButton{Text="确定"};var cancel=new LightButton{Text="取消",DialogResult=DialogResult.Cancel};Add(ok,318,378,94,28);Add(cancel,422,378,94,28);AcceptButton=ok;CancelButton=cancel;
   // The wallet is checked before trimming, so any whitespace, even leading or trailing, rejects
   // it and leaves the dialog open.
   ok.Click+=(s,e)=>{if(string.IsNullOrWhiteSpace(fields[1].Text)||fields[1].Text.Any(char.IsWhiteSpace)){LightMessageBox.Show(this,"请填写有效的钱包地址。","",MessageBoxButtons.OK,MessageBoxIcon.None,MessageBoxDefaultButton.Button1);return;}
    // extra is kept untrimmed, and the timed-test mode sends an empty string. The execution key is
    // added only when native is chosen now or was stored before, so leaving native sends ""
    // explicitly while other entries omit the key.
    Value=FlightSheetService.Obj("name",fields[0].Text.Trim(),"wallet",fields[1].Text.Trim(),"pool",fields[2].Text.Trim(),"algo",fields[3].Text.Trim(),"extra",fields[4].Text,
     "mode",mode.SelectedIndex==0?"mining":"","seconds",(int)seconds.Value,"auto_start",auto.Checked);if(execution.SelectedIndex==1||J.S(request,"execution","")=="hive_native")Value["execution"]=execution.SelectedIndex==1?"hive_native":"";DialogResult=DialogResult.OK;};
  }
  /// <summary>
  /// Design coordinates are scaled through UiDpi before placement, as in the library dialog.
  /// </summary>
  void Add(Control c,int x,int y,int width,int height){c.SetBounds(UiDpi.Px(x),UiDpi.Px(y),UiDpi.Px(width),UiDpi.Px(height));Controls.Add(c);}}
}
