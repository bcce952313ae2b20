using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Bravato.Controller {
/// <summary>
/// Per-rig hashrate samples (at most one a minute, kept 24 hours) and targets, both in H/s, saved
/// in hash-history.json. Enrich turns them back into each rig's current unit.
/// </summary>
public sealed class HashHistory {
 static readonly DateTime Epoch=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc);
 readonly Settings settings;readonly object gate=new object();
 readonly Dictionary<string,List<Tuple<DateTime,double>>> samples=new Dictionary<string,List<Tuple<DateTime,double>>>(StringComparer.OrdinalIgnoreCase);
 readonly Dictionary<string,double> targets=new Dictionary<string,double>(StringComparer.OrdinalIgnoreCase);
 string FileName{get{return Path.Combine(settings.Root,"hash-history.json");}}
 public HashHistory(Settings s){settings=s;if(!File.Exists(FileName))return;var d=J.Map(J.Read(File.ReadAllText(FileName,Encoding.UTF8)));
  foreach(var t in J.Map(J.Get(d,"targets")))targets[t.Key]=Convert.ToDouble(t.Value,CultureInfo.InvariantCulture);
  foreach(var p in J.Map(J.Get(d,"samples")))samples[p.Key]=J.List(p.Value).Select(J.List).Where(x=>x.Length==2).Select(x=>Tuple.Create(Epoch.AddSeconds(Convert.ToDouble(x[0],CultureInfo.InvariantCulture)),Convert.ToDouble(x[1],CultureInfo.InvariantCulture))).ToList();}
 /// <summary>
 /// H/s per unit by its first letter: K, M, G, T, P, E; anything else counts as 1.
 /// </summary>
 public static double Factor(string unit){int power="KMGTPE".IndexOf(char.ToUpperInvariant((unit??"").Trim().FirstOrDefault()));return Math.Pow(1000,power+1);}
 public void Target(Worker w,double value){lock(gate){if(value>0)targets[w.Id]=value*Factor(J.S(w.Data,"unit",""));else targets.Remove(w.Id);}Save();}
 public void Sample(IEnumerable<Worker> workers,DateTime now){int offline=J.I(settings.Snapshot(),"offline_seconds",300);lock(gate)foreach(var w in workers){
  if(!w.Online(now,offline)||J.Get(w.Data,"speed")==null||!J.B(w.Data,"stats_valid",true))continue;
  List<Tuple<DateTime,double>> list;if(!samples.TryGetValue(w.Id,out list))samples[w.Id]=list=new List<Tuple<DateTime,double>>();
  if(list.Count>0&&(now-list[list.Count-1].Item1).TotalSeconds<60)continue;
  list.Add(Tuple.Create(now,J.D(w.Data,"speed",0)*Factor(J.S(w.Data,"unit",""))));list.RemoveAll(x=>(now-x.Item1).TotalHours>24);}}
 /// <summary>
 /// Sets target_speed (when target_hash is on) and avg_speed, the mean of the last 24 hours, in the rig's unit.
 /// </summary>
 public void Enrich(IEnumerable<Worker> workers,DateTime now){bool target=J.B(settings.Snapshot(),"target_hash",false);lock(gate)foreach(var w in workers){
  double factor=Factor(J.S(w.Data,"unit",""));double value;List<Tuple<DateTime,double>> list;
  if(target&&targets.TryGetValue(w.Id,out value))w.Data["target_speed"]=value/factor;
  if(samples.TryGetValue(w.Id,out list)){var day=list.Where(x=>(now-x.Item1).TotalHours<=24).ToArray();if(day.Length>0)w.Data["avg_speed"]=day.Average(x=>x.Item2)/factor;}}}
 public void Save(){lock(gate)J.Atomic(FileName,J.Write(new Dictionary<string,object>{{"targets",targets},{"samples",samples.ToDictionary(p=>p.Key,p=>p.Value.Select(x=>new object[]{(x.Item1-Epoch).TotalSeconds,x.Item2}).ToArray())}}));}
 public void Reset(IEnumerable<string> ids){lock(gate)foreach(var id in ids)samples.Remove(id);}
 /// <summary>
 /// A copy of the rig's samples: UTC time and speed in H/s, oldest first.
 /// </summary>
 public List<Tuple<DateTime,double>> Samples(string id){List<Tuple<DateTime,double>> list;lock(gate)return samples.TryGetValue(id,out list)?list.ToList():new List<Tuple<DateTime,double>>();}
}
/// <summary>
/// Automatic recovery: no_speed_action 1 reboots and 2 restarts the mining software of a running
/// rig after five minutes at zero speed (then waits ten minutes); with auto_task a stopped rig gets
/// its saved task once per client start.
/// </summary>
public sealed class Recovery {
 readonly Settings settings;readonly object gate=new object();
 readonly Dictionary<string,DateTime> zero=new Dictionary<string,DateTime>(StringComparer.OrdinalIgnoreCase),quiet=new Dictionary<string,DateTime>(StringComparer.OrdinalIgnoreCase);
 readonly HashSet<string> tasked=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 public Recovery(Settings s){settings=s;}
 public List<Tuple<string,Dictionary<string,object>,string>> Evaluate(IEnumerable<Worker> workers,DateTime now){
  var cfg=settings.Snapshot();var tasks=J.Map(J.Get(cfg,"worker_tasks"));int action=J.I(cfg,"no_speed_action",0);var result=new List<Tuple<string,Dictionary<string,object>,string>>();
  lock(gate)foreach(var w in workers){
   if(!w.Online(now,J.I(cfg,"offline_seconds",300))||HiveHandoffState.Suspended(cfg,w.Id)){zero.Remove(w.Id);continue;}
   bool running=J.I(w.Data,"running",0)==1;DateTime since,until;
   if(!running&&J.B(cfg,"auto_task",false)&&tasks.ContainsKey(w.Id)&&tasked.Add(w.Id)){result.Add(Tuple.Create(w.Id,J.Clone(J.Map(tasks[w.Id])),w.Name+"：客户端已启动，自动下发当前任务"));continue;}
   if(!running||J.D(w.Data,"speed",0)>0||action<1||action>2){zero.Remove(w.Id);continue;}
   if(!zero.TryGetValue(w.Id,out since)){zero[w.Id]=now;continue;}
   if((now-since).TotalMinutes<5||quiet.TryGetValue(w.Id,out until)&&now<until)continue;
   zero[w.Id]=now;quiet[w.Id]=now.AddMinutes(10);
   result.Add(Tuple.Create(w.Id,new Dictionary<string,object>{{"cmd",action==1?"reboot":"reboot_app"}},w.Name+"：超过5分钟无算力，自动"+(action==1?"重启矿机":"重启挖矿软件")));}
  return result;}
 public void SoftwareStarted(string id){lock(gate){tasked.Remove(id);zero.Remove(id);}}
}
/// <summary>
/// Looks for a newer controller and newer clients at most every six hours (or when forced) and
/// writes one kind-4 notice per version.
/// </summary>
public sealed class UpdateNotifications : IDisposable {
 readonly Settings settings;readonly LogBook logs;readonly Func<Worker[]> workers;readonly Action<bool> refreshCores;readonly CancellationTokenSource cancel=new CancellationTokenSource();
 DateTime next=DateTime.MinValue;int running;
 public UpdateNotifications(Settings s,LogBook l,Func<Worker[]> w,Action<bool> refresh){settings=s;logs=l;workers=w;refreshCores=refresh;}
 public async Task CheckAsync(DateTime now,bool force=false){
  if(!force&&now<next||Interlocked.Exchange(ref running,1)==1)return;
  next=now.AddHours(6);
  try{await Task.Run((Action)Check,cancel.Token);}catch(Exception){next=now.AddMinutes(10);}finally{running=0;}}
 void Check(){var packages=new Packages(settings);var server=packages.List("server",false,cancel.Token).FirstOrDefault();
  if(server!=null&&Packages.ControllerVersion(J.S(server,"ver",""))>Packages.ControllerVersion("5.0.50"))logs.Add("","群控","群控新版本通知：发现群控 "+J.S(server,"ver","")+"，可在“升级群控”中升级",4,false,false,"controller:"+J.S(server,"ver",""));
  foreach(var linux in new[]{false,true}){var rigs=workers().Where(w=>OsCompatibility.IsLinux(w)==linux&&w.Route!="cloud").ToArray();if(rigs.Length==0)continue;
   refreshCores(linux);var latest=packages.List("client",linux,cancel.Token).FirstOrDefault();if(latest==null)continue;
   int old=rigs.Count(w=>Packages.ControllerVersion(J.S(w.Data,"app_ver",""))<Packages.ControllerVersion(J.S(latest,"ver","")));
   if(old>0)logs.Add("","群控",(linux?"Linux":"Windows")+" 客户端新版本通知：发现 "+J.S(latest,"ver","")+"，"+old+" 台矿机可升级",4,false,false,"client:"+linux+":"+J.S(latest,"ver",""));}}
 public void Dispose(){cancel.Cancel();}
}
public static class UpdateProcess {
 /// <summary>
 /// Waits for the controller that launched the update; a process with that id but another start
 /// time is a different program, so there is nothing to wait for.
 /// </summary>
 public static void WaitForExit(int pid,string app,string startedFiletime,int milliseconds){
  Process process;try{process=Process.GetProcessById(pid);}catch(ArgumentException){return;}
  using(process){try{if(process.StartTime.ToUniversalTime().ToFileTimeUtc().ToString(CultureInfo.InvariantCulture)!=startedFiletime)return;}catch(InvalidOperationException){return;}
   if(!process.WaitForExit(milliseconds))throw new TimeoutException("旧版群控未退出，无法替换："+app);}}
}
}
