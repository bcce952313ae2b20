/*
 * Validates flight-sheet requests, drives them on a miner through the OS client's custom-debug
 * endpoint, and condenses per-miner speed reports into hashrate summary lines. FlightTransport
 * wraps an OsSession and checks the protocol and schema flags. FlightSheetService checks a
 * FlightSelection, asks the miner to inspect the JSON, then sends stop, prepare, autostart or
 * start commands as needed. Each command goes through Operate, which posts once and then polls
 * Read until the returned operation id stops pending. HashrateSummary is independent: it
 * normalises report units to base rates and sums them per coin, algorithm and unit family.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Bravato.Controller {
 /// <summary>
 /// Every Status and Read result is checked for a version flag before it is returned, so callers
 /// never act on a reply in an older format.
 /// </summary>
 public sealed class FlightTransport : IFlightTransport {
  readonly OsSession session; readonly Settings settings; readonly string identity;
  public FlightTransport(Settings settings, Worker worker){this.settings=settings;this.identity=worker.Id;this.session=new OsSession(settings, worker);}
  public Dictionary<string, object> Status(CancellationToken token){
   var st=J.Map(J.Get(session.Status(token), "status"));
   // A missing custom_protocol reads as 0, so a client that omits the field is rejected the same
   // way as an old one.
   if(J.I(st, "custom_protocol", 0)!=1) throw new System.IO.IOException("请先升级到支持飞行表接口的 OS 客户端（1.6.28 或更新版本）"); return st;
  }
  public Dictionary<string, object> Read(CancellationToken token){ var value=session.Get("api/custom-debug", token); if(J.I(value, "schema", 0)!=1) throw new System.IO.IOException("矿机飞行表接口版本不兼容"); return value; }
  /// <summary>
  /// A stop command is allowed through even while the HiveOS handoff for this worker is busy, so a
  /// running custom task can still be halted; every other action is refused until the handoff ends.
  /// </summary>
  public Dictionary<string, object> Post(Dictionary<string, object> body, CancellationToken token){ if(J.S(body,"action","")!="stop" && HiveHandoffState.Busy(settings.Snapshot(),identity)) throw new System.IO.IOException("正在交还 HiveOS，请等待完成后再操作飞行表"); return session.Post("api/custom-debug", body, token); }
 }

 /// <summary>
 /// Holds the user's choice for Switch; Validate must pass before any of it is sent to the miner.
 /// </summary>
 public sealed class FlightSelection{
  public string Json; public string Execution=""; public string Wallet; public int Index; public bool AutoStart; public bool Acknowledged; public Dictionary<string,object> Profile;
  public void Validate(){
   ValidateJson(Json); if(!Acknowledged) throw new System.ArgumentException("请先确认第三方核心及切换当前任务");
   if(Execution!="" && Execution!="sandbox" && Execution!="hive_native") throw new System.ArgumentException("不支持的飞行表执行环境");
   // Index must be 0 to 15, matching the limit of 16 profiles that Inspect accepts.
   if(Index<0||Index>=16||Profile==null||J.S(Profile,"miner","")=="") throw new System.ArgumentException("请先读取并选择飞行表");
   // The wallet must be non-empty and at most 512 UTF-8 bytes, with no whitespace, control
   // characters or any of the listed quote, brace, dollar, percent, backtick or backslash
   // characters.
   if(string.IsNullOrWhiteSpace(Wallet)||System.Text.Encoding.UTF8.GetByteCount(Wallet)>512||Wallet.Any(c=>char.IsWhiteSpace(c)||char.IsControl(c)||"%$`\\\"'{}".IndexOf(c)>=0))throw new System.ArgumentException("请填写有效的钱包地址");
   // Serialises the same prepare body that Switch sends and rejects it above 98304 bytes; JSON
   // near the 64 KiB limit can exceed this once it is escaped inside the body.
   if(System.Text.Encoding.UTF8.GetByteCount(J.Write(FlightSheetService.Obj("action","prepare","acknowledged",true,"json",Json,"index",Index,"wallet",Wallet,"mode","mining","seconds",120,"auto_start",AutoStart)))>98304)throw new System.ArgumentException("飞行表请求超过 96 KiB，请拆分为较小的导出文件");
  }
  /// <summary>
  /// The limit counts UTF-8 bytes rather than characters, so 65536 is measured after encoding; an
  /// embedded NUL character is rejected outright.
  /// </summary>
  public static void ValidateJson(string json){ if(string.IsNullOrWhiteSpace(json)||System.Text.Encoding.UTF8.GetByteCount(json)>65536||json.IndexOf('\0')>=0)throw new System.ArgumentException("请导入不超过 64 KiB 的 HiveOS 飞行表 JSON"); }
 }

 public sealed class FlightSheetService{
  readonly IFlightTransport transport; readonly TimeSpan timeout; readonly int pollMilliseconds;
  /// <summary>
  /// With the defaults, Operate polls every 1.2 seconds and gives up after 720 seconds (12
  /// minutes).
  /// </summary>
  public FlightSheetService(IFlightTransport api,int poll=1200,int timeoutSeconds=720){transport=api;pollMilliseconds=poll;timeout=TimeSpan.FromSeconds(timeoutSeconds);}
  /// <summary>
  /// Status is called only for its version check; its result is discarded and the library comes
  /// from Read.
  /// </summary>
  public Dictionary<string,object> Library(CancellationToken token){transport.Status(token);var d=transport.Read(token);if(J.S(d,"library_error","")!="")throw new System.IO.IOException(J.S(d,"library_error",""));return d;}
  public Dictionary<string,object> Manage(string action,Dictionary<string,object> selected,Dictionary<string,object> options,bool acknowledged,Action<string> progress,CancellationToken token){
   if(!(new[]{"saved_start","saved_update","saved_delete","saved_autostart","stop","restart","restore"}).Contains(action))throw new System.ArgumentException("不支持的飞行表操作");
   // Only stop and restore may run without the third-party core acknowledgement.
   if(action!="stop"&&action!="restore"&&!acknowledged)throw new System.ArgumentException("请先确认使用第三方核心");
   // Stop skips EnsureIdle, so it can be sent while another operation is still pending; every
   // other action needs an idle miner.
   var snapshot=Library(token);if(action!="stop")EnsureIdle(snapshot);
   var command=Obj("action",action,"acknowledged",acknowledged);
   if(action.StartsWith("saved_")){
    if(selected==null||J.S(selected,"id","")==""||J.S(selected,"revision","")=="")throw new System.ArgumentException("请先选择已保存的飞行表");
    // The entry must match both id and revision in the fresh snapshot; a changed revision means
    // the saved sheet was altered after the user chose it.
    var entry=J.List(J.Get(snapshot,"saved")).Select(J.Map).FirstOrDefault(e=>J.S(e,"id","")==J.S(selected,"id","")&&J.S(e,"revision","")==J.S(selected,"revision",""));
    if(entry==null)throw new System.IO.IOException("飞行表已发生变化，请刷新后重新选择");
    if((action=="saved_delete"||action=="saved_update")&&J.B(entry,"protected",false))throw new System.IO.IOException("请先停止该飞行表，再修改或删除");
    if(action=="saved_start"&&!J.B(entry,"available",false))throw new System.IO.IOException("核心文件不可用，请重新导入飞行表");
    command["id"]=J.S(entry,"id","");command["revision"]=J.S(entry,"revision","");
    if(action=="saved_delete"){if(!J.B(options,"confirmed",false))throw new System.ArgumentException("请再次确认删除");command["confirmed"]=true;}
    if(action=="saved_update")command["settings"]=J.Map(J.Get(options,"settings"));
    // A missing auto_start key is an error rather than false, so the user has to pick one of the
    // two values.
    if(action=="saved_autostart"){if(!options.ContainsKey("auto_start"))throw new System.ArgumentException("请选择开机挖矿选项");command["auto_start"]=J.B(options,"auto_start",false);}
   }
   return Operate(command,progress,token);
  }
  /// <summary>
  /// Returns between 1 and 16 profiles, each naming a miner; any other result is treated as a
  /// failed inspection.
  /// </summary>
  public Dictionary<string,object>[] Inspect(string json,bool acknowledged,CancellationToken token){
   FlightSelection.ValidateJson(json);if(!acknowledged)throw new System.ArgumentException("请先勾选第三方核心确认选项");transport.Status(token);
   var result=transport.Post(Obj("action","inspect","acknowledged",true,"json",json),token);
   var profiles=J.List(J.Get(result,"profiles")).Select(J.Map).ToArray();
   if(profiles.Length==0||profiles.Length>16||profiles.Any(p=>J.S(p,"miner","")==""))throw new System.IO.IOException("矿机没有返回可用飞行表");
   return profiles;
  }
  public string Switch(FlightSelection selection,Action<string> progress,CancellationToken token){
   selection.Validate();progress("核对矿机和飞行表…");var profiles=Inspect(selection.Json,true,token);
   // Canonical comparison ignores key order, so only a real change in the profile at this index
   // blocks the switch.
   if(selection.Index>=profiles.Length||Canonical(profiles[selection.Index])!=Canonical(selection.Profile))throw new System.IO.IOException("飞行表内容已变化，请重新读取后再切换");
   var state=transport.Read(token);EnsureIdle(state);
   if(selection.Execution=="hive_native" && !J.List(J.Get(state,"execution_modes")).Any(v=>Convert.ToString(v)=="hive_native"))throw new System.IO.IOException("HiveOS 原生运行需要 OS 客户端 1.7.19 或更新版本，请先升级矿工");
   // An available saved entry with the same wallet, mining mode, execution kind and source profile
   // is reused instead of downloading the core again.
   var saved=Matching(state,selection);
   if(saved==null){
    var phase=J.S(J.Map(J.Get(state,"state")),"phase","");
    // These phases mean a custom task is active or still cleaning up, so it is stopped before
    // prepare is sent.
    if(phase=="starting"||phase=="running"||phase=="cleaning"||phase=="cleanup_error"){progress("停止当前自定义任务…");state=Operate(Obj("action","stop","acknowledged",true),progress,token);}
    progress("下载并检查核心…");
    var prepare=Obj("action","prepare","acknowledged",true,"json",selection.Json,"index",selection.Index,"wallet",selection.Wallet,"mode","mining","seconds",120,"auto_start",selection.AutoStart);
    if(selection.Execution=="hive_native")prepare["execution"]=selection.Execution;
    state=Operate(prepare,progress,token);
    var currentState=J.Map(J.Get(state,"state"));saved=Matching(state,selection);
    // After prepare, the miner must report phase ready, and the saved entry that matches must be
    // the state's current session.
    if(J.S(currentState,"phase","")!="ready"||saved==null||J.S(saved,"id","")!=J.S(currentState,"session",""))throw new System.IO.IOException("下载操作未得到匹配的可用核心，未启动飞行表");
   }
   token.ThrowIfCancellationRequested();
   var request=J.Map(J.Get(saved,"request"));
   // A saved request without auto_start counts as true, so an update is sent only when the user
   // asked for false or the stored value differs.
   if(J.B(request,"auto_start",true)!=selection.AutoStart){
    progress("保存开机挖矿选项…");state=Operate(Saved("saved_autostart",saved,"auto_start",selection.AutoStart),progress,token);
    saved=Matching(state,selection);if(saved==null||J.B(J.Map(J.Get(saved,"request")),"auto_start",true)!=selection.AutoStart)throw new System.IO.IOException("开机挖矿选项未得到确认，未继续切换");
   }
   var current=J.Map(J.Get(state,"state"));
   // True only when this saved entry is the selected session and its phase is already running.
   bool selectedSandbox=J.B(current,"selected",false)&&J.S(current,"session","")==J.S(saved,"id","")&&J.S(current,"phase","")=="running";
   bool isCurrentSaved=J.B(saved,"current",false);
   // The start command is sent unless the entry is both marked current and already running, which
   // avoids restarting a task that is already live.
   if(!isCurrentSaved||!selectedSandbox){
    progress("启动已保存的飞行表…");state=Operate(Saved("saved_start",saved),progress,token);
    current=J.Map(J.Get(state,"state"));
   }
   // Whichever path was taken, the final state must show this entry selected and running, or the
   // switch is reported as unconfirmed.
   if(J.S(current,"session","")!=J.S(saved,"id","")||!J.B(current,"selected",false)||J.S(current,"phase","")!="running")throw new System.IO.IOException("未确认飞行表启动："+J.S(current,"message",J.S(current,"phase","")));
   // The presence of a total in stats is the only sign used to tell whether hashrate has appeared
   // yet.
   string hashrate=J.Map(J.Get(state,"stats")).ContainsKey("total")?"切换成功，设备已有算力":"切换成功，核心已启动，暂未产生算力";
   if(selection.AutoStart&&!J.B(state,"system_auto_start",false))hashrate+="；系统自动开挖总开关未开启";
   return hashrate;
  }
  /// <summary>
  /// Posts the command once, then polls Read until that operation id is no longer pending. The
  /// answer from the last Read is returned, so callers get the miner's full state at completion.
  /// </summary>
  Dictionary<string,object> Operate(Dictionary<string,object> command,Action<string> progress,CancellationToken token){
   token.ThrowIfCancellationRequested();var first=transport.Post(command,token);var operationId=J.S(first,"id","");
   if(operationId=="")throw new System.IO.IOException("矿机未返回操作编号，执行结果未确认");
   var deadline=DateTime.UtcNow+timeout;var lastMessage="";
   while(true){
    token.ThrowIfCancellationRequested();var answer=transport.Read(token);var operation=J.Map(J.Get(answer,"operation"));
    // A different id in the polled operation means another request replaced this one, so its
    // result can no longer be confirmed.
    if(J.S(operation,"id","")!=operationId)throw new System.IO.IOException("矿机操作已被其他请求替换，请刷新后核对状态");
    // Both pending and error must be present; otherwise a missing pending would read as finished
    // and a missing error as success.
    if(!operation.ContainsKey("pending")||!operation.ContainsKey("error"))throw new System.IO.IOException("矿机执行回执不完整，未确认结果");
    if(!J.B(operation,"pending",false)){
     if(J.B(operation,"error",false))throw new System.IO.IOException(J.S(operation,"message","矿机执行失败"));
     return answer;
    }
    string phase=J.S(J.Map(J.Get(answer,"state")),"phase","");
    string message=phase=="preparing"?"正在下载并检查核心…":phase=="starting"?"正在启动核心…":phase=="cleaning"?"正在停止当前自定义任务…":"矿机正在执行，请稍候…";
    // Progress is reported only when the message changes, not on every poll.
    if(message!=lastMessage){progress(message);lastMessage=message;}
    if(DateTime.UtcNow>=deadline)throw new System.IO.IOException("等待执行结果超时；矿机操作可能仍在进行，请查看矿机状态");
    // WaitOne returns true only when the token is cancelled, so a normal poll interval falls
    // through to the next loop pass.
    if(token.WaitHandle.WaitOne(pollMilliseconds))token.ThrowIfCancellationRequested();
   }
  }
  /// <summary>
  /// Also rejects a snapshot that carries a library error, which Library alone would not catch for
  /// snapshots taken later in Switch.
  /// </summary>
  static void EnsureIdle(Dictionary<string,object> snapshot){if(J.S(snapshot,"library_error","")!="")throw new System.IO.IOException(J.S(snapshot,"library_error",""));if(J.B(J.Map(J.Get(snapshot,"operation")),"pending",false))throw new System.IO.IOException("矿机正在处理另一项飞行表操作，请完成后再切换");}
  static Dictionary<string,object> Matching(Dictionary<string,object> snapshot,FlightSelection selected){
   return J.List(J.Get(snapshot,"saved")).Select(J.Map).FirstOrDefault(e=>{var r=J.Map(J.Get(e,"request"));return J.B(e,"available",false)&&J.S(e,"id","")!=""&&J.S(e,"revision","")!=""&&J.S(r,"mode","")=="mining"&&(J.S(r,"execution","")=="hive_native")==(selected.Execution=="hive_native")&&J.S(r,"wallet","")==selected.Wallet&&J.Get(r,"source")!=null&&Canonical(J.Get(r,"source"))==Canonical(selected.Profile);});
  }
  /// <summary>
  /// The extra arguments are key/value pairs appended after the id and revision copied from the
  /// entry.
  /// </summary>
  static Dictionary<string,object> Saved(string action,Dictionary<string,object> entry,params object[] extra){var m=Obj("action",action,"acknowledged",true,"id",J.S(entry,"id",""),"revision",J.S(entry,"revision",""));for(int i=0;i<extra.Length;i+=2)m[(string)extra[i]]=extra[i+1];return m;}
  /// <summary>
  /// Arguments alternate key and value; each key must be a string, and a repeated key keeps its
  /// last value.
  /// </summary>
  public static Dictionary<string,object> Obj(params object[] pairs){var m=new Dictionary<string,object>();for(int i=0;i<pairs.Length;i+=2)m[(string)pairs[i]]=pairs[i+1];return m;}
  /// <summary>
  /// Object keys are sorted by ordinal order before joining, so maps that differ only in key order
  /// give the same string. Lists are compared in order, and only object[] is treated as a list; any
  /// other value goes straight to J.Write.
  /// </summary>
  public static string Canonical(object value){var map=value as Dictionary<string,object>;if(map!=null)return "{"+string.Join(",",map.OrderBy(k=>k.Key,StringComparer.Ordinal).Select(k=>J.Write(k.Key)+":"+Canonical(k.Value)))+"}";var list=value as object[];if(list!=null)return "["+string.Join(",",list.Select(Canonical))+"]";return J.Write(value);}
 }

 public static class HashrateSummary{
  static readonly string[] Prefixes={"","k","M","G","T","P","E"};
  /// <summary>
  /// Accepts an optional prefix letter, then h, hash or sol, then an optional /s, in any case; for
  /// example "MH/s" gives prefix M and family H/s.
  /// </summary>
  static readonly System.Text.RegularExpressions.Regex UnitPattern=new System.Text.RegularExpressions.Regex("^([kmgtpe]?)(h|hash|sol)(?:/s)?$",System.Text.RegularExpressions.RegexOptions.CultureInvariant|System.Text.RegularExpressions.RegexOptions.IgnoreCase);
  sealed class Rate{public string Coin,Algorithm,Family,Unit;public double Value;public int Scale;}
  public static string[] Totals(IEnumerable<Dictionary<string,object>> reports){
   var rates=new List<Rate>();double speed;int match;string unit,family;System.Text.RegularExpressions.Match m;int scale;double value;
   foreach(var report in reports){
    // Reports that are not running, fail TelemetryDisplay.Valid, or have a non-numeric or negative
    // speed are skipped.
    if(!J.B(report,"running",false)||!TelemetryDisplay.Valid(report)||!OsTelemetry.Number(J.Get(report,"speed"),out speed)||speed<0)continue;
    // All whitespace is removed, so "MH / s" is read as "MH/s".
    unit=System.Text.RegularExpressions.Regex.Replace(J.S(report,"unit","").Trim(),@"\s+","");
    m=UnitPattern.Match(unit);
    // The scale is the prefix's index in Prefixes, so an empty prefix is 0 and k is 1.
    scale=m.Success?Array.FindIndex(Prefixes,p=>p.Equals(m.Groups[1].Value,StringComparison.OrdinalIgnoreCase)):0;
    // An unrecognised unit becomes its own lowercase family, so it is only ever summed with the
    // same unit text.
    family=m.Success?(m.Groups[2].Value.Equals("sol",StringComparison.OrdinalIgnoreCase)?"Sol/s":"H/s"):unit.ToLowerInvariant();
    // Converts to base units; for example 2.5 with scale 2 (M) becomes 2,500,000.
    value=speed*Math.Pow(1000,scale);
    if(double.IsNaN(value)||double.IsInfinity(value))continue;
    // The coin comes from bill or else coin, and the algorithm from algorithm or else algo; Scale
    // -1 marks a unit that will not be rescaled.
    rates.Add(new Rate{Coin=(J.S(report,"bill","")==""?J.S(report,"coin",""):J.S(report,"bill","")).Trim().ToUpperInvariant(),Algorithm=(J.S(report,"algorithm","")==""?J.S(report,"algo",""):J.S(report,"algorithm","")).Trim().ToLowerInvariant(),Family=family,Unit=m.Success?family:(unit==""?"单位未上报":unit),Value=value,Scale=m.Success?scale:-1});
   }
   var unnamedAlgorithms=new Dictionary<string,int>();
   foreach(var coinGroup in rates.GroupBy(r=>r.Coin)){
    var algorithms=coinGroup.Where(r=>r.Algorithm!="").Select(r=>r.Algorithm).Distinct().ToArray();
    // When a named coin reports exactly one named algorithm, its blank-algorithm rates take that
    // name so they are summed together.
    if(coinGroup.Key!=""&&algorithms.Length==1)foreach(var r in coinGroup.Where(r=>r.Algorithm==""))r.Algorithm=algorithms[0];
    // Counts distinct algorithms per coin after that fill; a count above 1 makes the coin's lines
    // show the algorithm too.
    unnamedAlgorithms[coinGroup.Key]=coinGroup.Select(r=>r.Algorithm).Distinct().Count();
   }
   var lines=new List<string>();
   foreach(var item in rates.GroupBy(r=>Tuple.Create(r.Coin,r.Algorithm,r.Family)).OrderBy(g=>g.Key.Item1,StringComparer.Ordinal).ThenBy(g=>g.Key.Item2,StringComparer.Ordinal).ThenBy(g=>g.Key.Item3,StringComparer.Ordinal)){
    var first=item.First();
    double total=item.Sum(r=>r.Value);
    if(double.IsInfinity(total)||double.IsNaN(total))continue;
    match=first.Scale<0?-1:0;
    if(match>=0){
     // A zero total keeps the largest prefix any report used, so 0 MH/s stays in MH/s rather than
     // dropping to H/s.
     if(total==0)match=item.Max(r=>r.Scale);
     else while(match<Prefixes.Length-1&&total/Math.Pow(1000,match)>=1000)match++;
    }
    string scaledUnit=match<0?first.Unit:Prefixes[match]+first.Unit;
    double displayTotal=match<0?total:total/Math.Pow(1000,match);
    // Values between 0 and 0.01 use scientific notation so they do not round to 0.
    string amount=displayTotal>0&&displayTotal<0.01?displayTotal.ToString("0.###E+0",System.Globalization.CultureInfo.InvariantCulture):displayTotal.ToString("0.##",System.Globalization.CultureInfo.InvariantCulture);
    // With no coin, the algorithm is used as the name, and a placeholder is used when both are
    // blank.
    string name=first.Coin!=""?first.Coin:(first.Algorithm!=""?first.Algorithm:"未标注币种");
    if(first.Coin!=""&&unnamedAlgorithms[first.Coin]>1)name+=" / "+(first.Algorithm==""?"算法未上报":first.Algorithm);
    lines.Add(name+" "+amount+" "+scaledUnit);
   }
   return lines.ToArray();
  }
 }
}
