/*
 * Keeps the controller's in-memory registry of mining workers, keyed case-insensitively by device
 * identity, and persists it to JSON files under the settings root. Workers arrive through three
 * paths: LAN or relay status reports handled by Receive, cloud portal rows handled by MergePortal,
 * and Linux OS snapshots handled by MergeOsSnapshot. Commands marked with MarkSent leave a pending
 * state behind. Later reports, OS details and log lines resolve that state into the per-worker
 * Delivery text. Every mutation happens under one shared lock and increments Revision. Removed ids
 * are remembered with a timestamp so that stale portal rows cannot bring them back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Net.WebSockets;
using System.Threading;
namespace Bravato.Controller {
 public sealed class Fleet{
  /// <summary>
  /// Records read once from the settings snapshot and applied only to workers first created by
  /// Receive.
  /// </summary>
  readonly Dictionary<string,object>[] legacyMachines;
  /// <summary>
  /// Maps a removed id to epoch seconds; a portal row revives that id only if its seen time is
  /// later.
  /// </summary>
  readonly Dictionary<string,double> removed=new Dictionary<string,double>(StringComparer.OrdinalIgnoreCase);
  string RemovedPath{get{return Path.Combine(settings.Root,"removed-workers.json");}}
  static double Epoch(DateTime time){return (time-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;}
  void SaveRemoved(){J.Atomic(RemovedPath,J.Write(removed));}
  /// <summary>
  /// Entries are restored only when the id is 1 to 128 characters and the value parses, with
  /// invariant culture, as a positive number; any other entry is silently dropped.
  /// </summary>
  void RestoreRemoved(){if(File.Exists(RemovedPath)){double t;foreach(var pair in J.Map(J.Read(File.ReadAllText(RemovedPath,Encoding.UTF8))))if(pair.Key.Length>0&&pair.Key.Length<=128&&double.TryParse(Convert.ToString(pair.Value,System.Globalization.CultureInfo.InvariantCulture),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out t)&&t>0)removed[pair.Key]=t;}}
  /// <summary>
  /// The gate guards workers and removed. Revision is bumped after each change, so readers can
  /// compare it to detect updates.
  /// </summary>
  readonly object gate=new object();readonly Dictionary<string,Worker> workers=new Dictionary<string,Worker>(StringComparer.OrdinalIgnoreCase);readonly Settings settings;public long Revision;
  /// <summary>
  /// Starts as an empty delegate, so it can be invoked without a null check; its arguments are
  /// worker id, text and a level (2 or 3 here).
  /// </summary>
  public Action<string,string,int> Notice=delegate{};
  public event Action<Worker,Dictionary<string,object>> Reported; public event Action<Worker,string,int> LogReceived;
  /// <summary>
  /// Handlers receive worker.Copy() and J.Clone(report) rather than the live objects. Callers
  /// invoke this while holding the gate.
  /// </summary>
  void ReportOperation(Worker worker,Dictionary<string,object> report){var reported=Reported;if(reported!=null)reported(worker.Copy(),J.Clone(report));}
  /// <summary>
  /// Loaded workers get Seen set to MinValue, so each one counts as offline until a fresh report
  /// arrives. Stored data is normalized without overwriting existing aliases, and entries with an
  /// empty id are skipped.
  /// </summary>
  public Fleet(Settings s){settings=s;LegacyMigration.RepairIdentities(s);legacyMachines=J.List(J.Get(s.Snapshot(),"legacy_machine_records")).Select(J.Map).ToArray();RestoreRemoved();var path=Path.Combine(s.Root,"workers.json");if(File.Exists(path))foreach(var item in J.List(J.Read(File.ReadAllText(path,Encoding.UTF8)))){var d=J.Map(item);if(J.S(d,"id","")=="")continue;workers[J.S(d,"id","")]=new Worker{Id=J.S(d,"id",""),Address=J.S(d,"address",""),Port=J.I(d,"port",0),ManualGpuCount=J.I(d,"man_gpu_count",-1),Group=J.S(d,"group",""),Note=J.S(d,"note",""),Route=J.S(d,"route","lan"),Data=Normalize(J.Map(J.Get(d,"data")),false),Seen=DateTime.MinValue};}}
  /// <summary>
  /// Tries pcid, then pcid1, then pcid2. A result that is empty, longer than 128 characters or
  /// contains control characters throws.
  /// </summary>
  public static string Identity(Dictionary<string,object> d){string id=J.S(d,"pcid",J.S(d,"pcid1",J.S(d,"pcid2",""))).Trim();if(id.Length<1||id.Length>128||id.Any(char.IsControl))throw new InvalidDataException("设备标识无效");return id;}
  /// <summary>
  /// The local named existed is true when the id was not found. The local named offline holds the
  /// result of Online, so it is true when the worker was online. A relay report is ignored while
  /// the worker is online over a non-relay route. A stopped report or stats_valid false strips the
  /// statistics. gpu_count is removed when only split counts arrived, so that Normalize recomputes
  /// it instead of keeping the merged old value.
  /// </summary>
  public Worker Receive(Dictionary<string,object> d,IPEndPoint source,bool relay=false){if(J.S(d,"cmd","")!="broadcast")throw new InvalidDataException("需要状态报文");string id=Identity(d);if(J.S(d,"worker","").Length>128||J.List(J.Get(d,"gpu")).Length>64)throw new InvalidDataException("状态字段超限");Worker w;bool existed;bool offline;lock(gate){if(removed.Remove(id))SaveRemoved();existed=!workers.TryGetValue(id,out w);if(existed){if(workers.Count>=J.I(settings.Snapshot(),"max_devices",10000))throw new InvalidDataException("设备数量达到上限");w=new Worker{Id=id};LegacyMigration.ApplyMachineMetadata(w,legacyMachines);workers[id]=w;}offline=w.Online(DateTime.UtcNow,J.I(settings.Snapshot(),"offline_seconds",0));if(!relay||w.Route=="relay"||!offline){w.Route=relay?"relay":"lan";w.Address=source.Address.ToString();w.Port=source.Port;var data=OsTelemetry.Merge(w.Data,Normalize(d), false);var stoppedReport=J.Get(d,"running")!=null&&J.I(d,"running",0)==0;var invalidStats=J.Get(d,"stats_valid")!=null&&!J.B(d,"stats_valid",false);if(stoppedReport||invalidStats){foreach(string key in new[]{"speed","power","shares","rejected","invalid","pool_ping","delay"})data.Remove(key);data["stats_valid"]=false;if(J.Get(d,"gpu")==null)data["gpu"]=new object[0];}else if(J.Get(d,"speed")!=null&&J.Get(d,"stats_valid")==null)data["stats_valid"]=true;if(J.Get(d,"gpu_count")==null&&(J.Get(d,"gpu_n_count")!=null||J.Get(d,"gpu_a_count")!=null))data.Remove("gpu_count");if(J.B(d,"os",false)&&J.I(d,"_",0)==6&&!d.ContainsKey("24hHash")){foreach(string key in new[]{"24hHash","24hHashDiff","pool_daily_source","pool_daily_status","pool_daily_at"})data.Remove(key);}w.Data=Normalize(data,false);w.Seen=DateTime.UtcNow;if(d.ContainsKey("oc_gpus"))w.OcSeen=w.Seen;if(!offline)w.OnlineSince=w.Seen;var oc=J.Map(J.Get(d,"oc_result"));if(w.Command=="overclock_v2"&&w.PendingOcId!=""&&J.S(oc,"request_id","")==w.PendingOcId){string state=J.S(oc,"state","");if(state=="verified"||state=="accepted"||state=="failed"){w.Delivery=(state=="verified"?"超频已读回核对":state=="accepted"?"锁频接口已接受，目标未独立读回":"超频失败")+"："+J.S(oc,"message","");w.PendingOcId="";}}if(w.Command=="start_update"&&J.S(d,"update_state","")!="")w.Delivery=FleetGrid.UpdateText(d);if(J.Get(d,"running")!=null&&(w.Command=="stop"||w.Command=="stop_batch")&&J.I(d,"running",0)==0)w.Delivery="已回报停止";if(J.Get(d,"running")!=null&&(w.Command=="start"||w.Command=="start_batch")){var transfer=CoreTransferProgress.Read(J.S(w.Data,"core_transfer",""));var preparationRequired=w.PendingTask!=null&&Packages.Hash(J.S(w.PendingTask,"core_request",""))&&(transfer==null||transfer.Id!=J.S(w.PendingTask,"core_request","")||transfer.Phase!="ready");if(preparationRequired)w.Delivery=transfer==null?"正在准备核心":transfer.Phase=="failed"?"核心准备失败，请查看客户端日志":transfer.Message.TrimStart('：');else if(J.I(d,"running",0)==1&&(w.PendingTask==null||TaskMatches(w.PendingTask,w.Data))){bool confirmed=w.PendingTask!=null;if(confirmed||w.Delivery!="已确认切换并运行")w.Delivery=confirmed?"已确认切换并运行":"已回报运行";if(confirmed){w.PendingTask=null;Notice(w.Id,w.Name+"：已确认切换并运行",2);}}else if(J.S(d,"agent_error","")!="")w.Delivery="切换失败："+J.S(d,"agent_error","");else if(J.S(d,"startup_phase","")!=""&&J.I(d,"running",0)==0)w.Delivery=OsCompatibility.RuntimeText(d);}
// Revision and the notice happen even when a relay report was ignored. The notice fires for new
// ids and for workers that were not online.
ReportOperation(w,d);}Revision++;if(existed||!offline)Notice(w.Id,"矿机上线：" + w.Name,2);return w.Copy();}}
  /// <summary>
  /// Returns copies sorted by Name and then Id, so callers can read them without holding the lock.
  /// </summary>
  public List<Worker> Snapshot(){lock(gate)return workers.Values.Select(w=>w.Copy()).OrderBy(w=>w.Name,StringComparer.OrdinalIgnoreCase).ThenBy(w=>w.Id).ToList();}
  /// <summary>
  /// Legacy names are copied onto canonical keys; with overwriteAliases false, an existing
  /// canonical value wins. Example: gpu_n_count 4 and gpu_a_count 2 with no gpu_count gives
  /// gpu_count 6. os_ver "22" with os true gives os_name "Linux 22".
  /// </summary>
  public static Dictionary<string,object> Normalize(Dictionary<string,object> source, bool overwriteAliases=true){var d=J.Clone(source);if(J.Get(d,"gpu_count")==null&&(J.Get(d,"gpu_n_count")!=null||J.Get(d,"gpu_a_count")!=null))d["gpu_count"]=J.I(d,"gpu_n_count",0)+J.I(d,"gpu_a_count",0);if(J.Get(d,"os_name")==null&&J.Get(d,"os_ver")!=null)d["os_name"]=(J.B(d,"os",false)?"Linux ":"Windows ")+J.S(d,"os_ver","");foreach(var pair in new[]{new[]{"cpu","cpu_model"},new[]{"driver","drv_ver"},new[]{"cuda","cuda_ver"},new[]{"disk_total","disk_size"},new[]{"disk_free","freespace"},new[]{"memory","phys_size"},new[]{"set_vmem","vmem_size"},new[]{"set_reboot","set_interval2"},new[]{"set_auto_detect","auto_detect_server"},new[]{"reboot_count","os_reboot_time"},new[]{"restart_count","core_err_time"},new[]{"pool_ping","delay"}})if(J.Get(d,pair[1])!=null&&(overwriteAliases||J.Get(d,pair[0])==null))d[pair[0]]=J.Get(d,pair[1]);return d;}
  public Worker Find(string id){Worker w;lock(gate)return workers.TryGetValue(id,out w)?w.Copy():null;}
  /// <summary>
  /// Clears daily and average hash keys; Revision and Save run even when no id matched.
  /// </summary>
  public void ResetHashStatistics(IEnumerable<string> ids){lock(gate){foreach(string id in ids)if(workers.TryGetValue(id,out var worker))foreach(string key in new[]{"24hHash","24hHashDiff","pool_daily_source","pool_daily_status","pool_daily_at","avg_speed","avg_diff"})worker.Data.Remove(key);Revision++;Save();}}
  /// <summary>
  /// Cloud rows never override a worker that is online over LAN, or over relay when keepRelay is
  /// set. Reaching max_devices stops the loop, so the remaining rows are dropped. Seen comes from
  /// the row's epoch seconds, and OnlineSince is set only on an offline-to-online transition.
  /// Nothing is saved here.
  /// </summary>
  public void MergePortal(IEnumerable<Dictionary<string,object>> rows, bool keepRelay=true){lock(gate){foreach(var row in rows){string id=J.S(row,"id","");if(id==""||id.Length>128)continue;double stale;if(removed.TryGetValue(id,out stale)){if(J.D(row,"seen",0)<=stale)continue;removed.Remove(id);SaveRemoved();}var now=DateTime.UtcNow;Worker w;if(workers.TryGetValue(id,out w)&&w.Route!="cloud"&&(w.Route=="lan"||keepRelay)&&w.Online(now,J.I(settings.Snapshot(),"offline_seconds",0)))continue;if(w==null){if(workers.Count>=J.I(settings.Snapshot(),"max_devices",10000))break;w=new Worker{Id=id};workers[id]=w;}var wasOnline=w.Online(now,J.I(settings.Snapshot(),"offline_seconds",0));var data=J.Map(J.Get(row,"data"));var status=J.Map(J.Get(data,"status"));if(status.Count==0)status=data;w.Data=Normalize(status);if(data.ContainsKey("bridge_selected"))w.Data["bridge_selected"]=data["bridge_selected"];w.Route="cloud";w.Address=J.S(status,"ip","0.0.0.0");w.Port=0;w.Group=J.S(row,"group","");w.Note=J.S(row,"note","");w.Seen=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(J.D(row,"seen",0));if(!wasOnline&&w.Online(now,J.I(settings.Snapshot(),"offline_seconds",0)))w.OnlineSince=now;if(J.Get(w.Data,"pcid")==null)w.Data["pcid"]=id;if(w.Data.ContainsKey("oc_gpus"))w.OcSeen=now;OcReceipt(w,w.Data);ReportOperation(w,w.Data);Revision++;}}}
  /// <summary>
  /// Only the terminal states verified, accepted and failed close the pending overclock; any other
  /// state keeps PendingOcId so that a later report can settle it.
  /// </summary>
  static void OcReceipt(Worker w,Dictionary<string,object> data){var oc=J.Map(J.Get(data,"oc_result"));if(w.Command=="overclock_v2"&&w.PendingOcId!=""&&J.S(oc,"request_id","")==w.PendingOcId){string state=J.S(oc,"state","");if(new[]{"verified","accepted","failed"}.Contains(state)){w.Delivery=(state=="failed"?"超频失败：":state=="accepted"?"锁频接口已接受，目标未独立读回：":"超频已读回核对：")+J.S(oc,"message","");w.PendingOcId="";}}}
  /// <summary>
  /// An empty request never matches, so a worker with no pending overclock is left untouched.
  /// </summary>
  public void OcSendFailed(string id,string request,string message){lock(gate)if(request!=""&&workers.TryGetValue(id,out var w)&&w.PendingOcId==request){w.PendingOcId="";w.Delivery="超频下发失败："+message;Revision++;}}
  /// <summary>
  /// Revision changes only when the text actually changes, which avoids needless updates when the
  /// same wait message repeats.
  /// </summary>
  public void OcWaiting(string id,string request,string message){lock(gate)if(workers.TryGetValue(id,out var w)&&w.PendingOcId==request&&w.Delivery!=message){w.Delivery=message;Revision++;}}
  public void MergeOsDetails(string id,Dictionary<string,object> status){MergeOverclockDetails(id,status,true);}
  /// <summary>
  /// Throws unless the worker exists, its platform matches linux, and both the status identity and
  /// its os flag agree. The four oc keys are always overwritten from status, while oc_schema is
  /// copied only when present. Only oc_result is reported onward.
  /// </summary>
  public void MergeOverclockDetails(string id,Dictionary<string,object> status, bool linux){lock(gate){Worker w;if(!workers.TryGetValue(id,out w)||OsCompatibility.IsLinux(w)!=linux||Identity(status)!=id||J.B(status,"os",false)!=linux)throw new InvalidDataException("OS 明细身份不符");foreach(string key in new[]{"oc_gpus","oc_result","oc_error","clock_sync"})w.Data[key]=J.Get(status,key);if(status.ContainsKey("oc_schema"))w.Data["oc_schema"]=J.Get(status,"oc_schema");w.OcSeen=DateTime.UtcNow;w.Data["oc_details_at"]=DateTime.UtcNow.ToString("o");var oc=J.Map(J.Get(status,"oc_result"));if(w.Command=="overclock_v2"&&w.PendingOcId!=""&&J.S(oc,"request_id","")==w.PendingOcId){string state=J.S(oc,"state","");if(new[]{"verified","accepted","failed"}.Contains(state)){w.Delivery=(state=="failed"?"超频失败：":state=="accepted"?"锁频接口已接受，目标未独立读回：":"超频已读回核对：")+J.S(oc,"message","");w.PendingOcId="";}}ReportOperation(w,new Dictionary<string,object>{{"oc_result",J.Get(status,"oc_result")}});Revision++;}}
  /// <summary>
  /// observedNativeSeen is the worker's Seen as read before the snapshot was fetched; it decides
  /// whether a newer native report outranks this snapshot.
  /// </summary>
  public void MergeOsSnapshot(string id,Dictionary<string,object> root,DateTime? observedNativeSeen=null){
   var data=J.Map(J.Get(root,"status"));lock(gate){
    Worker w;if(!workers.TryGetValue(id,out w)||!OsCompatibility.IsLinux(w)||Identity(data)!=id||!J.B(data,"os",false))throw new InvalidDataException("OS 明细身份不符");
    // A native report arrived after the snapshot was taken, so the native data is treated as
    // fresher.
    if(observedNativeSeen.HasValue&&w.Seen>observedNativeSeen.Value){
     // If any task-defining field disagrees, the snapshot is stale and discarded whole; the
     // details timestamp and error are not refreshed.
     if(new[] {"core_name","wallet","bill","running","custom_task","task_active"}.Any(k=>J.S(w.Data,k,"")!=J.S(data,k,"")))return;
     // Only these progress keys are synced, and they are removed when the snapshot lacks them.
     foreach(string key in new[]{"custom_id","custom_phase","update_message"})if(data.ContainsKey(key))w.Data[key]=data[key];else w.Data.Remove(key);
    }else{
     // Full merge path. Afterwards os_details_at is stamped in local time, unlike the UTC stamps
     // used elsewhere.
     w.Data=Normalize(OsTelemetry.Merge(w.Data,Normalize(data), true),false);ReportOperation(w,data);
    }w.Data["os_details_at"]=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");w.Data["os_details_error"]="";
    // Replaced on each snapshot, so meta keys absent from this root disappear.
    w.Data["os_web_meta"]=new Dictionary<string,object>();
    var meta=J.Map(w.Data["os_web_meta"]);
   foreach(string key in new[]{"controller_connection","update","watchdog","watchdog_state","watchdog_error","cache_cleanup","bridge_selected","enabled","cloud_paused","mining_operation"}) if(root.ContainsKey(key))meta[key]=root[key];
   // Runs while the gate is still held; the Monitor lock is reentrant. It validates again and
   // bumps Revision a second time.
   MergeOsDetails(id,data);Revision++;
  }}
  /// <summary>
  /// Writes only on a change, so a repeated error does not bump Revision.
  /// </summary>
  public void OsDetailsError(string id,string message){lock(gate)if(workers.TryGetValue(id,out var w)&&J.S(w.Data,"os_details_error","")!=message){w.Data["os_details_error"]=message;Revision++;}}
  /// <summary>
  /// A log counts only for a known worker: relay logs need a relay route; LAN logs need a lan route
  /// and the same source IP, with the port ignored.
  /// </summary>
  public bool OwnsLog(Dictionary<string,object> d,IPEndPoint source,bool relay){string id=null;try{id=Identity(d);}catch{return false;}lock(gate)return workers.TryGetValue(id,out var w)&&(relay?w.Route=="relay":w.Route=="lan"&&w.Address==source.Address.ToString());}
  public void Metadata(IEnumerable<string> ids,string key,string value){
   // Checked before locking, so an invalid value changes no worker.
   if(value.Length>1000||value.Any(c=>c=='\0'))throw new ArgumentException("内容过长或包含无效字符");
   // For man_gpu_count the value is the same for every id, so a parse failure throws at the first
   // matching worker before any change.
   lock(gate){foreach(string id in ids)if(workers.TryGetValue(id,out var w)){if(key=="group")w.Group=value;else if(key=="note")w.Note=value;else if(key=="man_gpu_count"){int n;if(!int.TryParse(value,out n)||n<0||n>64)throw new ArgumentException("显卡数须为 0–64");w.ManualGpuCount=n;}else throw new ArgumentException("字段无效");}Revision++;Save();
  }}
  /// <summary>
  /// overclock_v2 never stores a PendingTask; it records a scope label and a log time instead.
  /// Setting the waiting text and clearing CommandTimedOut arms CheckCommandTimeouts.
  /// </summary>
  public void MarkSent(string id,string cmd,string requestId="",Dictionary<string,object> task=null){lock(gate){if(workers.TryGetValue(id,out var w)){w.Command=cmd;w.PendingOcId=requestId;if(cmd=="overclock_v2"){w.OcScope=task==null?"":OcMessages.Label(task);w.OcLogAt=DateTime.UtcNow;}w.PendingTask=task==null||cmd=="overclock_v2"?null:J.Clone(task);w.CommandAt=DateTime.UtcNow;w.CommandTimedOut=false;w.Delivery="已发送，等待回报";Revision++;}}}
  /// <summary>
  /// Only keys present in the task are compared; wallet is compared case-sensitively, the others
  /// ignore case. Core versions are compared only when both are positive: corever 3 against
  /// core_ver 0 passes. A status with custom_task true never matches.
  /// </summary>
  static bool TaskMatches(Dictionary<string,object> task, Dictionary<string,object> status){foreach(var pair in new[]{new[]{"bill","bill"},new[]{"corename","core_name"},new[]{"wallet","wallet"},new[]{"pool_server","pool1_server"},new[]{"backup_pool_server","backup_pool_server"}})if(task.ContainsKey(pair[0])&&!string.Equals(J.S(task,pair[0],""),J.S(status,pair[1],""),pair[0]=="wallet"?StringComparison.Ordinal:StringComparison.OrdinalIgnoreCase))return false;if(J.I(task,"corever",0)>0&&J.I(status,"core_ver",0)>0&&J.I(task,"corever",0)!=J.I(status,"core_ver",0))return false;if(task.ContainsKey("params")&&status.ContainsKey("set_params")&&J.S(task,"params","")!=J.S(status,"set_params",""))return false;return !J.B(status,"custom_task",false);}
  /// <summary>
  /// A switch still waiting for its first report two minutes after sending is marked timed out once.
  /// </summary>
  public void CheckCommandTimeouts(DateTime now){lock(gate)foreach(var w in workers.Values)if(!w.CommandTimedOut&&w.PendingTask!=null&&w.Delivery=="已发送，等待回报"&&(now-w.CommandAt).TotalMinutes>=2){w.CommandTimedOut=true;w.Delivery="尚未确认切换，请查看客户端日志";Notice(w.Id,w.Name+"：一键切换两分钟内未收到目标任务回报，请查看客户端日志",3);Revision++;}}
  /// <summary>
  /// Single slot shared by every RunIsolated caller.
  /// </summary>
  readonly SemaphoreSlim isolated=new SemaphoreSlim(1);
  /// <summary>
  /// Runs one action at a time; with wait false a busy slot is refused instead of awaited.
  /// </summary>
  public void RunIsolated(Action action,bool wait,CancellationToken token){if(!isolated.Wait(wait?Timeout.Infinite:0,token))throw new InvalidOperationException("另一项设备操作正在执行，请稍后重试");try{action();}finally{isolated.Release();}}
  /// <summary>
  /// Clears any pending overclock, so a later oc_result cannot overwrite this message.
  /// </summary>
  public void FlightDelivery(string id,string message){lock(gate)if(workers.TryGetValue(id,out var w)){w.Command="flight_sheet";w.PendingOcId="";w.Delivery=message;Revision++;}}
  public void ObserveLog(string id,string message,DateTime? observedAt=null,int kind=2){
   lock(gate){
    if(!workers.TryGetValue(id,out var w))return;
    // Repeats of the same message within 10 seconds count once: at t and t+4s the counter rises
    // once, and at t+12s it rises again. The count is clamped at zero, stops at int.MaxValue, and
    // is written to both alias keys.
    if(message=="超过10分钟无算力刷新"||message=="超过5分钟无算力刷新"||message=="可能超频过度导致显卡崩溃，自动重启矿机"){var moment=observedAt??DateTime.UtcNow;if(w.LastRebootMessage!=message||(moment-w.LastRebootNotice).TotalSeconds>=10){int count=Math.Max(0,J.I(w.Data,"reboot_count",0));if(count<int.MaxValue)count++;w.Data["reboot_count"]=w.Data["os_reboot_time"]=count;w.LastRebootMessage=message;w.LastRebootNotice=moment;Revision++;}}
    // A stop confirmed through the log clears the statistics just as a stopped status report does.
    if((w.Command=="stop"||w.Command=="stop_batch")&&(message=="停止挖矿"||message=="停止挖矿：核心已退出")){w.Delivery="已回报停止";w.Data["running"]=0;w.Data["stats_valid"]=false;w.Data["gpu"]=new object[0];foreach(string key in new[]{"speed","power","shares","rejected","invalid"})w.Data.Remove(key);Revision++;}
    // Setting CommandTimedOut keeps CheckCommandTimeouts from later overwriting this failure text.
    if((w.Command=="start"||w.Command=="start_batch")&&(message.Contains("内核")||message.Contains("核心")||message.Contains("挖矿"))&&(kind==3||message.Contains("失败")||message.Contains("无效")||message.Contains("错误"))){w.Delivery="切换失败："+message;w.CommandTimedOut=true;Revision++;}
    // Invoked inside the gate with a copy of the worker.
    var handler=LogReceived;if(handler!=null)handler(w.Copy(),message,kind);
 }}
  /// <summary>
  /// The tombstone is one second past the later of now and last seen; with now 1000 and seen 1005
  /// it stores 1006, so portal rows seen at 1006 or earlier stay ignored.
  /// </summary>
  public void Remove(IEnumerable<string> ids){lock(gate){foreach(string id in ids)if(workers.TryGetValue(id,out var w)){removed[id]=Math.Max(Epoch(DateTime.UtcNow),Epoch(w.Seen))+1;workers.Remove(id);}SaveRemoved();Revision++;Save();}}
  public void Save(){lock(gate)J.Atomic(Path.Combine(settings.Root,"workers.json"),J.Write(workers.Values.Select(w=>w.ToJson()).ToArray()));}
  }
}
