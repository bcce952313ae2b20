// Stand-in for a Linux mining-OS rig running the OS client agent (another program on the rig, not in
// this repository). It reports its status to the Controller over UDP as such a rig does, answers the
// controller_session handshake, serves the agent API behind POST /api/controller
// (DALNEZO-Controller <token>) and the rig's own web API and page (DALNEZO base64(password)), and
// keeps its mining, flight sheet, overclock and HiveOS hand-off state in memory between requests.
// Its driver tool (api/system-tools) reads the driver catalogue that the Controller's request names
// and installs a version of it: downloads and checks the package, runs it (the installer stand-in
// records its arguments) and reports the new version. It mines nothing: "running" is a flag its
// reports carry.
// Options: --pcid, --worker, --version (1.7.10 and later use the controller session), --controller
// host:port (9169), --udp (own UDP port), --api (controller session HTTP port), --web (9999),
// --password, --gpus (2), --interval (seconds between reports, 2).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Bravato.Stubs {
/// <summary>
/// Holds all rig state behind one lock, gate, which the UDP loop, both HTTP handlers, the report
/// thread and the driver thread take before they touch it. Run starts the two HTTP servers and the
/// report thread, then blocks on datagrams. An imserver packet records the Controller's HTTP
/// address, which Releases needs later. A controller_session_request issues a token that Controller
/// then accepts on /api/controller. Both HTTP paths end in Api, whose routes change the mining,
/// flight-sheet, hand-off and update state that Status reports. A driver job runs on its own thread
/// and takes the lock only around each step.
/// </summary>
sealed class OsRig {
 readonly object gate=new object();readonly Dictionary<string,string> o;readonly string pcid,password;string version;
 readonly UdpClient udp;readonly IPEndPoint controller;readonly HashSet<string> tokens=new HashSet<string>();
 int running,taskActive;bool bridge=true,cloudPaused,gone,customTask;DateTime changedUntil,uninstallAt;
 string core="lolminer",bill="ETC",wallet="",coreTransfer="",lastTask="",driver="535.104.05",controllerHttp="";int ocTemp;
 Dictionary<string,object> handoff,reclaim,operation,update,ocResult,catalog,flightOp=Json.Obj("id","","pending",false,"error",false,"message",""),flight=Json.Obj("phase","","session","","selected",false,"message","");
 readonly Dictionary<string,object> settings=new Dictionary<string,object>();readonly List<Dictionary<string,object>> saved=new List<Dictionary<string,object>>(),gpus=new List<Dictionary<string,object>>();
 readonly List<string> minerLog=new List<string>(),agentLog=new List<string>();
 public OsRig(Dictionary<string,string> options){o=options;pcid=o.Opt("pcid","os-rig-1");version=o.Opt("version","1.7.20");password=o.Opt("password","");
  var c=o.Opt("controller","127.0.0.1:9169").Split(':');controller=new IPEndPoint(IPAddress.Parse(c[0]),int.Parse(c[1]));
  udp=new UdpClient(new IPEndPoint(IPAddress.Loopback,o.Opt("udp",0)));settings["set_autostart"]=true;
  for(int i=0;i<o.Opt("gpus",2);i++)gpus.Add(Json.Obj("i",i,"pci","0000:0"+(i+1)+":00.0","name","NVIDIA GeForce RTX 3060 Ti","core_offset",0,"core_lock",0,"memory_offset",0,"memory_lock",0,"power_w",200,"fan",60));
  Agent("OS 客户端 "+version+" 已启动");minerLog.Add("等待挖矿任务");}
 bool Changing{get{return DateTime.UtcNow<changedUntil;}}
 void Agent(string line){agentLog.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ")+line);Program.Log(pcid+": "+line);}
 public void Run(){
  Http.Serve(o.Opt("api",0),null,r=>Controller(r));Http.Serve(o.Opt("web",9999),null,r=>Web(r));
  new Thread(()=>{while(true){lock(gate)if(!gone)Report();Thread.Sleep(o.Opt("interval",2)*1000);}}){IsBackground=true}.Start();
  while(true){IPEndPoint from=null;byte[] bytes=udp.Receive(ref from);try{Command(Wire.Decode(bytes),from);}catch(Exception x){Program.Log(pcid+": "+x.Message);}}}
 void Report(){var d=Status();d["cmd"]="broadcast";var b=Wire.Encode(d);udp.Send(b,b.Length,controller);}
 Dictionary<string,object> Status(){
  if(running==1)minerLog.Add(DateTime.Now.ToString("HH:mm:ss ")+core+": GPU0 "+Speed(0)+" MH/s, GPU1 accepted "+minerLog.Count);
  var d=Json.Obj("os",true,"pcid",pcid,"worker",o.Opt("worker",pcid),"app_ver",version,"light_client_ver",version,"ver",4,"_",6,"controller_session_schema",Version.Parse(version)>=new Version(1,7,10)?1:0,
   "custom_protocol",1,"oc_schema",2,"oc_gpus",gpus.Select(g=>new Dictionary<string,object>(g)).ToArray(),"oc_result",ocResult,"oc_temp",ocTemp,"running",running,"task_active",taskActive,
   "core_name",core,"core_ver",188,"bill",bill,"unit","MH/s","wallet",wallet,"custom_task",customTask,"custom_phase",flight.S("phase"),"custom_id",flight.S("session"),"os_name","Linux HiveOS 0.6-222",
   "computer_name",o.Opt("worker",pcid),"drv_ver",driver,"ip","127.0.0.1","mac","02:00:00:00:00:01","gpu_count",gpus.Count,"gpu_n_count",gpus.Count,"http_port",o.Opt("web",9999),"core_transfer",coreTransfer,
   "gpu",gpus.Select(g=>(object)Json.Obj("i",g["i"],"s",running==1?Speed((int)g["i"]):0,"t",55,"f",g["fan"],"p",g["power_w"])).ToArray());
  if(running==1)d["speed"]=gpus.Sum(g=>Speed((int)g["i"]));foreach(var s in settings)d[s.Key]=s.Value;return d;}
 double Speed(int i){return 60.5+gpus[i].I("memory_offset")/100.0;}
 /// <summary>Datagrams from the Controller: the session handshake and the rig commands.</summary>
 void Command(Dictionary<string,object> d,IPEndPoint from){lock(gate){
  string cmd=d.S("cmd");if(cmd=="imserver"){controllerHttp=from.Address+":"+d.I("httpport");return;}if(d.S("pcid")!=pcid)return;Agent("收到群控命令 "+cmd);
  if(cmd=="controller_session_request"){var token=string.Concat(Guid.NewGuid().ToString("N"),Guid.NewGuid().ToString("N"));tokens.Add(token);
   var b=Wire.Encode(Json.Obj("cmd","controller_session","pcid",pcid,"nonce",d.S("nonce"),"token",token,"port",o.Opt("api",0),"expires_seconds",120));udp.Send(b,b.Length,from);return;}
  if(cmd=="start"||cmd=="start_batch"){if(cmd=="start_batch"){core=d.S("corename",core);bill=d.S("bill",bill);wallet=d.S("wallet",wallet);}if(d.S("core_request")!="")coreTransfer=d.S("core_request")+"|ready|0|0|0";Mine(true);}
  else if(cmd=="stop"||cmd=="stop_batch")Mine(false);
  else if(cmd=="overclock_v2")Overclock(d);
  else if(cmd=="set")foreach(var p in d.Where(p=>!new[]{"cmd","qkver","pcid","delay","sdelay"}.Contains(p.Key)))settings["set_"+p.Key]=p.Value;
  Report();}}
 void Mine(bool on){running=taskActive=on?1:0;if(on){customTask=false;flight["phase"]="";flight["selected"]=false;}lastTask=on?core:lastTask;Agent(on?"开始挖矿："+core+" "+bill:"已停止挖矿");minerLog.Add(on?core+" started":core+" exited");}
 void Overclock(Dictionary<string,object> d){
  var defaults=d.M("defaults");foreach(var g in gpus){var card=d.L("cards").FirstOrDefault(c=>c.S("pci").Equals(g.S("pci"),StringComparison.OrdinalIgnoreCase));
   foreach(var v in (d.B("all")?defaults:new Dictionary<string,object>()).Concat(card==null?new Dictionary<string,object>():card.M("values")))g[v.Key]=Convert.ToInt32(v.Value);}
  var fan=d.M("autofan");if(fan.Count>0){ocTemp=fan.I("target");if(fan.ContainsKey("min_fan"))foreach(var g in gpus)g["fan"]=fan.I("min_fan");}
  ocResult=Json.Obj("request_id",d.S("request_id"),"state","verified","message","设置已应用并读回核对");Agent("超频已应用："+Json.Write(gpus));}
 Tuple<int,string> Controller(Http r){lock(gate){
  string a;if(r.Path!="/api/controller"||!r.Headers.TryGetValue("Authorization",out a)||!a.StartsWith("DALNEZO-Controller ")||!tokens.Contains(a.Substring(19)))return Tuple.Create(401,"{\"error\":\"unauthorized\"}");
  var q=Json.Read(r.Body);if(q.S("device")!=pcid)return Tuple.Create(409,"设备不符");var reply=Api(q.S("method"),q.S("path").TrimStart('/'),q.M("body"));
  return Tuple.Create(200,reply as string==null?Json.Write(reply):Json.Write(Json.Obj("text",reply)));}}
 Tuple<int,string> Web(Http r){lock(gate){
  if(!r.Path.StartsWith("/api/"))return Tuple.Create(200,"<html><head><meta charset=\"utf-8\"><title>"+pcid+"</title></head><body><h1>OS 矿机 "+pcid+"</h1><p>"+(running==1?"正在挖矿 "+core:"已停止")+"</p></body></html>");
  string a;if(!r.Headers.TryGetValue("Authorization",out a)||a!="DALNEZO "+Convert.ToBase64String(Encoding.UTF8.GetBytes(password))){Agent("网页密码错误，已拒绝");return Tuple.Create(401,"unauthorized");}
  var reply=Api(r.Method,r.Path.TrimStart('/'),r.Method=="POST"?Json.Read(r.Body):null);return Tuple.Create(200,reply as string??Json.Write(reply));}}
 /// <summary>The agent API, reached either way; a string is a plain-text answer.</summary>
 object Api(string method,string path,Dictionary<string,object> body){
  string route=path.Split('?')[0];var r=new Http{Path=path};string id=Guid.NewGuid().ToString("N");
  if(route=="api/status"){if(uninstallAt!=DateTime.MinValue&&DateTime.UtcNow>uninstallAt)gone=true;
   var root=Json.Obj("status",Status(),"version",version,"bridge_selected",bridge,"changing",Changing,"cloud_paused",cloudPaused,"hive_handoff_reboot",true,"hive_reclaim_resume",true,
    "settings",Json.Obj("hive_mode","bridge"),"controller_connection",Json.Obj("connected",true,"peer",controller.ToString()),"update",update,"overclock_operation",Json.Obj("id",ocResult.S("request_id"),"pending",false));
   if(handoff!=null)root["hive_handoff"]=handoff;if(reclaim!=null)root["hive_reclaim"]=reclaim;
   if(r.Query("logs")=="1"){root["miner_log"]=string.Join("\n",minerLog);root["log"]=string.Join("\n",agentLog);}return root;}
  if(route=="api/logs"){var q=r.Query("q")??"";return string.Join("\n",(r.Query("kind")=="agent"?agentLog:minerLog).Where(l=>l.Contains(q)))+"\n";}
  if(route=="api/custom-debug")return method=="GET"?Flight():FlightAction(body,id);
  if(route=="api/system-tools"&&method=="GET"){if(operation!=null&&operation.S("action")=="uninstall"&&DateTime.UtcNow>uninstallAt){operation["phase"]="completed";operation["message"]="客户端已卸载";}
   return Json.Obj("info",Json.Obj("driver_tool",true,"driver_resume_schema",1),"operation",operation,"catalog",catalog);}
  if(route=="api/system-tools"&&(body.S("action")=="driver-list"||body.S("action")=="driver-install")){if(operation!=null&&new[]{"queued","running"}.Contains(operation.S("phase")))throw new InvalidOperationException("正在执行其他系统任务");
   var job=operation=Json.Obj("id",id,"action",body.S("action"),"phase","queued","message","");new Thread(()=>Driver(job,body)){IsBackground=true}.Start();return job;}
  if(route=="api/system-tools"&&body.S("action")=="uninstall"){if(bridge||Changing)throw new InvalidOperationException("请先交还 HiveOS");
   uninstallAt=DateTime.UtcNow.AddSeconds(1);operation=Json.Obj("id",id,"action","uninstall","phase","queued","message","正在卸载客户端");Agent("开始卸载客户端");return operation;}
  if(route=="api/action"&&body.S("action")=="deactivate"){if(customTask)throw new InvalidOperationException("请先停止飞行表");Mine(false);lastTask=core;bridge=false;cloudPaused=false;changedUntil=DateTime.UtcNow.AddSeconds(1);
   bool reboot=body.B("reboot");handoff=Json.Obj("phase","completed","reboot",reboot?"scheduled":"none","message",reboot?"已交还hive，hello 已完成，10 秒后重启矿机":"已交还hive，hello 执行成功");Agent("已交还 HiveOS");return Json.Obj("message","已交还 HiveOS");}
  if(route=="api/action"&&body.S("action")=="activate"){bridge=true;changedUntil=DateTime.UtcNow.AddSeconds(1);handoff=null;bool resume=lastTask!="";if(resume)Mine(true);
   reclaim=Json.Obj("id",id,"phase","completed","mining",resume?"running":"no_task","message",resume?"已接管，已恢复上次挖矿任务":"已接管，没有保存的挖矿任务");Agent("已接管 HiveOS");return Json.Obj("message","已接管");}
  if(route=="api/updates"&&method=="POST"){version=body.S("version");update=Json.Obj("id",id,"target",version,"phase","completed","progress",100,"message","升级完成");Agent("客户端已升级到 "+version);return Json.Obj("id",id,"target",version);}
  if(route=="api/updates")return Json.Obj("installed",version,"releases",new object[0]);
  if(route=="api/overclock"&&method=="POST"){body["request_id"]=id;Overclock(body);return Json.Obj("id",id,"message","超频已提交");}
  throw new InvalidOperationException("不支持的接口："+method+" "+path);}
 /// <summary>
 /// The driver tool's job: reads the catalogue that the source names; to install, stops mining,
 /// downloads the version's package, checks its SHA-256, runs it, and resumes mining when asked.
 /// </summary>
 void Driver(Dictionary<string,object> job,Dictionary<string,object> b){
  Action<string,string> step=(phase,message)=>{lock(gate){job["phase"]=phase;job["message"]=message;}Agent(message);};
  try{step("running","正在读取驱动列表");var releases=Releases(b.S("source"));
   lock(gate)catalog=Json.Obj("versions",releases.Select(r=>r.S("ver")).ToArray(),"labels",releases.ToDictionary(r=>r.S("ver"),r=>(object)r.S("name")));
   if(b.S("action")=="driver-list"){step("completed","驱动列表已读取："+releases.Length+" 个版本");return;}
   var release=releases.FirstOrDefault(r=>r.S("ver")==b.S("version"));if(release==null)throw new InvalidOperationException("驱动列表中没有 "+b.S("version"));
   bool was;lock(gate){was=running==1;if(was)Mine(false);}step("running","正在下载驱动 "+release.S("name"));
   byte[] package;using(var web=new WebClient{Proxy=null})package=web.DownloadData(release.S("url"));
   using(var h=System.Security.Cryptography.SHA256.Create())if(BitConverter.ToString(h.ComputeHash(package)).Replace("-","")!=release.S("sha256").ToUpperInvariant())throw new InvalidDataException("驱动包校验失败，未安装");
   step("running","正在安装驱动 "+release.S("ver"));var file=Path.Combine(Path.GetTempPath(),pcid+"-"+release.S("ver")+".run");File.WriteAllBytes(file,package);
   try{using(var p=Process.Start(new ProcessStartInfo("sh","\""+file+"\" --silent"){UseShellExecute=false})){p.WaitForExit();if(p.ExitCode!=0)throw new InvalidOperationException("驱动安装程序退出码 "+p.ExitCode);}}finally{File.Delete(file);}
   bool resume=was&&b.B("resume_mining");lock(gate){driver=release.S("ver");if(resume)Mine(true);}
   step("completed","驱动 "+driver+" 已安装"+(resume?"，已恢复挖矿":""));}
  catch(Exception x){step("failed",x.Message);}}
 /// <summary>The Linux releases of the catalogue that the source names: "nvidia" is the Controller's shared feed of the cloud's os/drivers.json, at the HTTP port of its hello.</summary>
 Dictionary<string,object>[] Releases(string source){
  if(source!="nvidia")throw new InvalidOperationException("不支持的驱动来源："+source);
  string at;lock(gate)at=controllerHttp;if(at=="")throw new InvalidOperationException("尚未收到群控的下载端口");
  string envelope;using(var web=new WebClient{Proxy=null,Encoding=Encoding.UTF8})envelope=web.DownloadString("http://"+at+"/shared-feed?name=drivers-linux");
  return Json.Read(Encoding.UTF8.GetString(Convert.FromBase64String(Json.Read(envelope).S("payload")))).L("releases").Where(r=>r.I("os")==1&&r.S("ext")=="run").ToArray();}
 Dictionary<string,object> Flight(){return Json.Obj("schema",1,"saved",saved.ToArray(),"state",flight,"operation",flightOp,"stats",running==1&&customTask?Json.Obj("total",Status()["speed"]):Json.Obj(),
  "system_auto_start",settings.B("set_autostart"),"execution_modes",new object[]{"sandbox","hive_native"});}
 /// <summary>Flight-sheet actions finish at once; the operation record tells the outcome.</summary>
 Dictionary<string,object> FlightAction(Dictionary<string,object> b,string id){
  string action=b.S("action");var entry=saved.FirstOrDefault(e=>e.S("id")==b.S("id",flight.S("session")));
  if(action=="inspect")return Json.Obj("profiles",Profiles(b.S("json")));
  if(action=="prepare"){var p=Profiles(b.S("json"))[b.I("index")];entry=Json.Obj("id",id,"revision","1","available",true,"protected",false,"current",false,"name",p.S("name"),
    "request",Json.Obj("mode",b.S("mode"),"execution",b.S("execution"),"wallet",b.S("wallet"),"source",p,"auto_start",b.B("auto_start")));saved.Add(entry);flight=Json.Obj("phase","ready","session",id,"selected",false,"message","核心已保存");}
  else if(action=="saved_start"||action=="restart"){Mine(false);var p=entry.M("request").M("source");core=p.S("miner");bill=p.S("coin",bill);wallet=entry.M("request").S("wallet");Mine(true);customTask=true;
   foreach(var e in saved){e["current"]=e["protected"]=e==entry;}flight=Json.Obj("phase","running","session",entry.S("id"),"selected",true,"message","飞行表运行中");}
  else if(action=="stop"||action=="restore"){if(customTask)Mine(false);customTask=false;foreach(var e in saved)e["protected"]=false;flight=Json.Obj("phase","","session","","selected",false,"message","已停止");}
  else if(action=="saved_autostart")entry.M("request")["auto_start"]=b.B("auto_start");
  else if(action=="saved_delete")saved.Remove(entry);
  else if(action=="saved_update")entry["revision"]=(entry.I("revision")+1).ToString();
  Agent("飞行表操作 "+action);flightOp=Json.Obj("id",id,"pending",false,"error",false,"message","完成");return Json.Obj("id",id);}
 static Dictionary<string,object>[] Profiles(string json){var sheet=Json.Read(json);
  return sheet.L("items").Where(i=>i.S("miner")!="").Select(i=>Json.Obj("miner",i.S("miner"),"coin",i.S("coin"),"name",sheet.S("name"),"pool",i.S("pool"))).ToArray();}
}
}
