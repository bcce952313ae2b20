using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller {
/// <summary>
/// Direct access to a Linux rig's own web API (port 9999 by default) with a password kept
/// DPAPI-protected under "os_web" in the settings. Rigs reached through the controller session or
/// the portal need no password; their connection names the route instead.
/// </summary>
public static class OsWeb {
 public static readonly SemaphoreSlim SemaphoreSlim=new SemaphoreSlim(4);
 public static Dictionary<string,object> Connection(Settings settings,Worker worker){
  var saved=J.Map(J.Get(J.Map(J.Get(settings.Snapshot(),"os_web")),worker.Id));
  var connection=new Dictionary<string,object>{{"password_dpapi",J.S(saved,"password_dpapi","")},{"port",J.I(saved,"port",9999)}};
  if(ControllerSession.Supported(worker)||worker.Route=="cloud"){connection["password_dpapi"]=worker.Route;connection["route"]=worker.Address+":"+worker.Port;}
  return connection;}
 public static Uri Address(Worker worker,int port){return new UriBuilder("http",worker.Address,port,"/").Uri;}
 public static string Host(Worker worker){return worker.Route=="cloud"?"网页群控":worker.Address;}
 /// <summary>
 /// Asks once for the web password of the given rigs and saves it for each; false when cancelled.
 /// </summary>
 public static bool Configure(IWin32Window owner,Settings settings,Worker[] workers){
  using(var form=new ResourceDialog("frmInput")){form.Text="矿机网页密码";form.View.TextOf("lblHint",string.Join("、",workers.Select(w=>w.Name))+" 的网页登录密码：");
   var box=form.View.Get<TextBox>("edtName");box.Text="";box.UseSystemPasswordChar=true;form.Ok("btnOK",()=>{if(box.Text=="")throw new ArgumentException("请填写矿机网页密码");});
   if(form.ShowDialog(owner)!=DialogResult.OK)return false;var secret=Secrets.Protect(box.Text);
   settings.Update(d=>{var all=J.Map(J.Get(d,"os_web"));foreach(var w in workers)all[w.Id]=new Dictionary<string,object>{{"password_dpapi",secret},{"port",9999}};d["os_web"]=all;});return true;}}
 public static void OpenPage(IWin32Window owner,Settings settings,Worker worker){
  try{Process.Start(Address(worker,J.I(Connection(settings,worker),"port",9999)).AbsoluteUri);}catch(Exception x){LightMessageBox.Show(owner,UserText.Error(x),"打开矿机网页");}}
 /// <summary>
 /// The rig's status with its overclock details, checked to be the same OS rig.
 /// </summary>
 public static Dictionary<string,object> Read(Settings settings,Worker worker,CancellationToken token){return J.Map(J.Get(new OsSession(settings,worker).Status(token),"status"));}
}
public static class OsLinux { public static readonly List<OsBatch> Batches=new List<OsBatch>(); }
public static class MessageFlow {
 /// <summary>
 /// Only a named action for a client version on a port, sent to several rigs behind one address,
 /// is run as a batch.
 /// </summary>
 public static bool BatchControl(string action,int count,string version,int port){return action!=""&&version!=""&&port>0&&count>1;}
}
/// <summary>
/// Lets one group of a batched action run at a time; groups asking meanwhile wait and are handed
/// to the running group when it completes. Callers hold the lock on the list.
/// </summary>
public sealed class OsBatch {
 List<OsBatch> all;string key,running;Func<string,bool> alive;readonly List<string[]> queue=new List<string[]>();
 public string[] Waiting=new string[0];public bool Starts=true;
 public static OsBatch Request(List<OsBatch> all,string[] ids,string action,string version,int port,Func<string,bool> alive){
  if(!MessageFlow.BatchControl(action,ids.Length,version,port))return new OsBatch();
  string key=action+"|"+version+"|"+port;var batch=all.FirstOrDefault(b=>b.key==key);
  if(batch!=null){batch.queue.Add(ids);return new OsBatch{Waiting=ids,Starts=false};}
  batch=new OsBatch{all=all,key=key,running=ids[0],alive=alive};all.Add(batch);return batch;}
 public bool Contains(string id){return running==id||queue.Any(g=>g[0]==id);}
 /// <summary>
 /// Ends the batch and returns the first ids of the waiting groups whose rigs still exist.
 /// </summary>
 public IEnumerable<string> Complete(string id){string[] next;lock(all){all.Remove(this);next=queue.Where(g=>alive(g[0])).Select(g=>g[0]).ToArray();queue.Clear();}return next;}
}
/// <summary>
/// Per-rig HiveOS hand-off state under "hive_handoff" in the settings: pending, returned,
/// unconfirmed, reclaiming, reclaim_unconfirmed, uninstalling, uninstalled and the like, with the
/// time it was set.
/// </summary>
public static class HiveHandoffState {
 static readonly string[] Running={"pending","reclaiming","uninstalling"};
 static string State(Dictionary<string,object> cfg,string id){return J.S(Read(cfg,id),"state","");}
 public static Dictionary<string,object> Read(Dictionary<string,object> cfg,string id){return J.Clone(J.Map(J.Get(J.Map(J.Get(cfg,"hive_handoff")),id)));}
 public static bool Busy(Dictionary<string,object> cfg,string id){return Running.Contains(State(cfg,id));}
 /// <summary>
 /// Any recorded state pauses automatic tasks and recovery until the rig is taken back.
 /// </summary>
 public static bool Suspended(Dictionary<string,object> cfg,string id){return State(cfg,id)!="";}
 public static void Set(Settings settings,string id,string state){Restore(settings,id,new Dictionary<string,object>{{"state",state},{"at",DateTime.UtcNow.ToString("o")}});}
 /// <summary>
 /// Puts back a record from Read; an empty one clears the rig's state.
 /// </summary>
 public static void Restore(Settings settings,string id,Dictionary<string,object> value){settings.Update(d=>{var all=J.Map(J.Get(d,"hive_handoff"));if(value.Count==0)all.Remove(id);else all[id]=value;d["hive_handoff"]=all;});}
 public static bool Supported(Dictionary<string,object> root){return J.Get(root,"bridge_selected") is bool;}
 /// <summary>
 /// The rig reports HiveOS in charge again: not changing, bridge off and cloud sync not paused.
 /// </summary>
 public static bool Returned(Dictionary<string,object> root){return Supported(root)&&J.Get(root,"changing") is bool&&!J.B(root,"changing",false)&&!J.B(root,"bridge_selected",false)&&!J.B(root,"cloud_paused",false);}
 public static bool HelloCompleted(Dictionary<string,object> root){return !root.ContainsKey("hive_handoff")||J.S(J.Map(J.Get(root,"hive_handoff")),"phase","")=="completed";}
 /// <summary>
 /// Settles a state recorded before the poll started from what the rig now reports: a returned
 /// rig is marked returned, and a rig Bravato manages again is cleared.
 /// </summary>
 public static void Observe(Settings settings,string id,Dictionary<string,object> root,DateTime before){
  var record=Read(settings.Snapshot(),id);string state=J.S(record,"state","");DateTime at;
  if(state==""||state.StartsWith("uninstall")||Running.Contains(state)||!DateTime.TryParse(J.S(record,"at",""),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out at)||at.ToUniversalTime()>=before)return;
  if(HiveReclaimService.Reclaimed(root))Restore(settings,id,new Dictionary<string,object>());else if(Returned(root)&&state!="returned")Set(settings,id,"returned");}
}
public static class HiveBatch {
 /// <summary>
 /// Runs the rigs one after another, each id once; a rig that throws or is reached after
 /// cancellation is recorded as failed and the others go on.
 /// </summary>
 public static async Task<HiveHandoffResult[]> RunAsync(IEnumerable<string> ids,CancellationToken token,Func<string,Task<HiveHandoffResult>> one,Func<string,string,string,HiveHandoffResult> record){
  var results=new List<HiveHandoffResult>();
  foreach(var id in ids.Distinct(StringComparer.OrdinalIgnoreCase)){
   if(token.IsCancellationRequested){results.Add(record(id,"failed","已取消，未执行"));continue;}
   try{results.Add(await one(id).ConfigureAwait(false));}catch(Exception x){results.Add(record(id,"failed","失败："+UserText.Error(x)));}}
  return results.ToArray();}
}
public sealed class HiveHandoffTransport : IHiveHandoffTransport {
 readonly OsSession session;readonly bool reboot;
 public HiveHandoffTransport(Settings settings,Worker worker,bool restart){session=new OsSession(settings,worker);reboot=restart;}
 public Dictionary<string,object> Status(CancellationToken token){return session.Status(token);}
 public void StopFlight(CancellationToken token){session.Post("api/custom-debug",new Dictionary<string,object>{{"action","stop"},{"acknowledged",true}},token);}
 public void Submit(CancellationToken token){session.ReturnToHive(token,reboot);}
}
}
namespace Bravato.Controller.ProtocolCore { }
