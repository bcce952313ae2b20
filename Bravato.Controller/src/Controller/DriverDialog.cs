/*
 * Lets the user pick a driver version and install it on the selected workers. Linux targets use an
 * OS session, and other targets go through the network with a package the controller stages first.
 * When the dialog is shown, LoadVersions fills choices on a background thread, and picking an
 * entry runs Describe. OK runs Install, which handles the workers one at a time and records each
 * result in the log book. The busy flag and the cancellation source are shared by these steps and
 * by the closing handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bravato.Ui;
using Bravato.Controller.ProtocolCore;

namespace Bravato.Controller {
    public sealed class DriverDialog : ResourceDialog {
        /// <summary>
        /// workers is a new array built from Copy() of each target, so the caller's array is not
        /// the one held here.
        /// </summary>
        private readonly Settings settings; private readonly Worker[] workers; private readonly Network network; private readonly LogBook logs;
        private readonly ComboBox versions; private readonly TextBox log; private readonly Button ok, close;
        /// <summary>
        /// Entry i in the versions combo is shown for choices[i], because items are added from
        /// choices in the same order. busy blocks Describe and a second Install while an install
        /// runs.
        /// </summary>
        private readonly CancellationTokenSource cancel=new CancellationTokenSource(); private readonly List<Dictionary<string,object>> choices=new List<Dictionary<string,object>>(); private bool busy;
        /// <summary>
        /// If the user closes while busy and does not answer Yes, closing is cancelled. Otherwise
        /// the token is cancelled, which stops any worker not yet started and silences Write.
        /// </summary>
        public DriverDialog(Settings s,Worker[] targets,Network n,LogBook book):base("frmUpdate"){ settings=s; workers=targets.Select(w=>w.Copy()).ToArray(); network=n; logs=book; Text="升级驱动"; versions=View.Get<ComboBox>("cbVer"); log=View.Get<TextBox>("mmoLog"); ok=View.Get<Button>("btnOK"); close=View.Get<Button>("Button2"); log.ReadOnly=true;log.WordWrap=false;log.ScrollBars=ScrollBars.Both; ok.DialogResult=DialogResult.None;ok.Enabled=false;ok.Text="确定"; versions.DropDownStyle=ComboBoxStyle.DropDownList;versions.DropDownWidth=450; versions.SelectedIndexChanged+=(a,b)=>Describe(); ok.Click+=async (a,b)=>await Install(); Shown+=async delegate{await LoadVersions();}; FormClosing+=(a,b)=>{if(busy&&LightMessageBox.Show(this,"关闭后，已下发的安装仍会在矿机继续执行；尚未下发的设备将取消。关闭窗口？",Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes){b.Cancel=true;return;} cancel.Cancel();}; }
        /// <summary>
        /// Called from background tasks, so it reposts itself to the UI thread. An
        /// InvalidOperationException from BeginInvoke, such as when the handle is gone, is
        /// swallowed. A newline is added only before the second and later entries.
        /// </summary>
        private void Write(string value){if(IsDisposed||cancel.IsCancellationRequested)return; if(InvokeRequired){try{BeginInvoke((Action)(()=>Write(value)));}catch(InvalidOperationException){}return;} log.AppendText((log.TextLength>0?Environment.NewLine:"")+value);}
        /// <summary>
        /// Shows the row's desc when it is non-empty, otherwise its log entries one per line.
        /// Skipped while busy so a running install's log is not overwritten.
        /// </summary>
        private void Describe(){if(busy||versions.SelectedIndex<0)return; var row=choices[versions.SelectedIndex];log.Text="已勾选 "+workers.Length+" 台矿机："+string.Join("、",workers.Select(w=>w.Name))+Environment.NewLine+Environment.NewLine+(J.S(row,"desc","")!=""?J.S(row,"desc",""):string.Join(Environment.NewLine,J.List(J.Get(row,"log")).Select(Convert.ToString)))+Environment.NewLine+Environment.NewLine+"点击确定后停止挖矿并安装，原任务、钱包和设置保留。Linux 驱动验证成功后恢复原挖矿状态；Windows 安装完成后请核对是否需要重启。";ok.Enabled=true;}
        /// <summary>
        /// Only the first worker's session is queried for the Linux catalog. A failing source is
        /// written to the log and skipped, but cancellation is rethrown. Each label is looked up by
        /// version and defaults to the version followed by " · NVIDIA".
        /// </summary>
        private async Task LoadVersions(){log.Text="正在获取驱动版本列表…";try{bool linux=Packages.LinuxTargets(workers); var errors=new List<string>(); await Task.Run(()=>{ if(!linux){choices.AddRange(new Packages(settings).List("driver",false,cancel.Token));return;} var session=new OsSession(settings,workers[0]); foreach(var source in new[]{"nvidia"}){ Dictionary<string,object> catalog; try{ catalog=LinuxDrivers.Catalog(session,source,cancel.Token,Write);}catch(OperationCanceledException){throw;}catch(Exception ex){string line=(source=="hive"?"HiveOS":"NVIDIA")+"："+UserText.Error(ex);errors.Add(line);Write(line);continue;} foreach(string version in J.List(J.Get(catalog,"versions")).Select(Convert.ToString)) choices.Add(new Dictionary<string,object>{{"ver",version},{"name",J.S(J.Map(J.Get(catalog,"labels")),version,version+" · NVIDIA")},{"source",source},{"desc","优先由群控下载并局域网分发；群控不可用时查找局域网缓存，最后从网络下载。安装前确认核心已退出，校验驱动包后交给 HiveOS 工具安装。"}});}}); if(IsDisposed||cancel.IsCancellationRequested)return;
            // Returns before touching controls if the dialog closed meanwhile. Setting index 0
            // raises SelectedIndexChanged, which runs Describe.
            versions.Items.AddRange(choices.Select(p=>(object)J.S(p,"name",J.S(p,"ver",""))).ToArray()); if(choices.Count>0)versions.SelectedIndex=0;else log.Text=linux?"未获取到可用的 Linux 驱动版本。"+Environment.NewLine+string.Join(Environment.NewLine,errors):"暂无可用 Windows 驱动包，请在平台添加适用的安装包后重新打开。";}catch(Exception ex){Write("获取失败："+UserText.Error(ex));}}
        /// <summary>
        /// The chosen row is cloned before use. Staging progress is written at most every two
        /// seconds, plus when a equals b. Each worker gets its own operation id, logged first as
        /// pending. Cancellation marks that worker unconfirmed and ends the loop, so no summary is
        /// written. Other errors count as failed and the loop moves on. An error during staging is
        /// reported as not started.
        /// </summary>
        private async Task Install(){if(busy||versions.SelectedIndex<0) return;var selected=J.Clone(choices[versions.SelectedIndex]);if(LightMessageBox.Show(this,"对勾选的 "+workers.Length+" 台矿机安装 "+J.S(selected,"name",J.S(selected,"ver",""))+"？\n将先停止挖矿；Linux 驱动验证成功后恢复原挖矿状态。"+(J.B(selected,"reboot",false)?"\n此安装包要求重启矿机。":""),Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;busy=true;ok.Enabled=false;versions.Enabled=false;close.Text="关闭";log.Clear();int success=0,failed=0;try{await Task.Run(()=>{ if(!Packages.LinuxTargets(workers)){Write("群控正在准备驱动安装包，下载完成后从局域网下发");var next=DateTime.UtcNow;new Packages(settings).Stage("driver",selected,cancel.Token,(long a,long b)=>{if(DateTime.UtcNow>=next||a==b){next=DateTime.UtcNow.AddSeconds(2);Write("群控下载驱动"+CoreTransferProgress.Size(a,b));}});}foreach(Worker worker in workers){cancel.Token.ThrowIfCancellationRequested();string operation=Guid.NewGuid().ToString("N");Action<string>reporter=msg=>{Write(worker.Name+"："+msg);logs.Operation(operation,worker.Id,network.Operator,worker.Name+"："+msg,"pending","");};try{reporter("正在准备安装驱动"); if(OsCompatibility.IsLinux(worker))LinuxDrivers.Install(new OsSession(settings,worker),J.S(selected,"ver",""),J.S(selected,"source",""),cancel.Token,reporter);else network.InstallDriver(worker,selected,cancel.Token,reporter);success++;Write(worker.Name+"：驱动安装成功");logs.Operation(operation,worker.Id,network.Operator,worker.Name+"：驱动安装成功","succeeded","");}catch(OperationCanceledException){logs.Operation(operation,worker.Id,network.Operator,worker.Name+"：已关闭结果跟踪，请在矿机核对安装状态","unconfirmed","");throw;}catch(Exception ex){failed++;string message=UserText.Error(ex);Write(worker.Name+"："+message);logs.Operation(operation,worker.Id,network.Operator,worker.Name+"：驱动安装未完成："+message,"failed","");}}});Write("完成：成功 "+success+" 台，失败 "+failed+" 台。");}catch(OperationCanceledException){}catch(Exception ex){Write("安装未开始："+UserText.Error(ex));}finally{busy=false;if(!IsDisposed){versions.Enabled=true;ok.Enabled=choices.Count>0;}}}
    }
}
