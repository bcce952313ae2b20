using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bravato.Controller {
/// <summary>
/// One rig's record. Data holds its normalised status; the saved shape is the one ToJson writes
/// and the Fleet constructor reads back.
/// </summary>
public sealed class Worker {
 public string Id="",Address="",Route="lan",Group="",Note="",Command="",PendingOcId="",OcScope="",Delivery="",LastRebootMessage="";
 public int Port,ManualGpuCount=-1;
 public Dictionary<string,object> Data=new Dictionary<string,object>(),PendingTask;
 public DateTime Seen,OcSeen,OnlineSince,CommandAt,OcLogAt,LastRebootNotice;
 public bool CommandTimedOut;
 /// <summary>
 /// The reported worker name, else the id.
 /// </summary>
 public string Name{get{string name=J.S(Data,"worker","");return name==""?Id:name;}}
 /// <summary>
 /// Reported to this controller directly (LAN or relay) since it started, so the portal gets it from here.
 /// </summary>
 public bool Present{get{return Route!="cloud"&&Seen!=DateTime.MinValue;}}
 public bool Online(DateTime now,int seconds){return Seen!=DateTime.MinValue&&(now-Seen).TotalSeconds<=seconds;}
 public Worker Copy(){var w=(Worker)MemberwiseClone();w.Data=J.Clone(Data);w.PendingTask=PendingTask==null?null:J.Clone(PendingTask);return w;}
 public Dictionary<string,object> ToJson(){return new Dictionary<string,object>{{"id",Id},{"address",Address},{"port",Port},{"man_gpu_count",ManualGpuCount},{"group",Group},{"note",Note},{"route",Route},{"data",Data}};}
}
public sealed class HiveHandoffResult { public string Id="",State="",Message=""; }
/// <summary>
/// A rig setting: Key is the command field, Status the reported field, Kind one of text, bool,
/// int or number, with Min and Max as the range (for text, the length).
/// </summary>
public sealed class Parameter {
 public readonly string Key,Name,Status,Control,Kind;public readonly double Min,Max;
 public Parameter(string key,string name,string status,string control,string kind,double min,double max){Key=key;Name=name;Status=status;Control=control;Kind=kind;Min=min;Max=max;}
 public object Parse(string value){
  value=value??"";
  if(Kind=="bool"){if(new[]{"1","true","是"}.Contains(value.Trim().ToLowerInvariant()))return true;if(new[]{"0","false","否"}.Contains(value.Trim().ToLowerInvariant()))return false;throw new ArgumentException(Name+"须为是或否");}
  if(Kind=="text"){if(value.Length<Min||value.Length>Max||value.Any(char.IsControl)||(Key=="worker"||Key=="computer_name")&&value.Any(char.IsWhiteSpace))throw new ArgumentException(Name+"须为 "+Min+"–"+Max+" 个字符"+(Key=="worker"||Key=="computer_name"?"，不能包含空格":"")+"，不能包含控制字符");return value;}
  double n;if(!double.TryParse(value.Trim(),NumberStyles.Float,CultureInfo.InvariantCulture,out n)||n<Min||n>Max||Kind=="int"&&n!=Math.Truncate(n))throw new ArgumentException(Name+"须为 "+Min+"–"+Max+" 的"+(Kind=="int"?"整数":"数值"));
  return Kind=="int"?(object)(int)n:n;}
}
public static class Commands {
 public static readonly Parameter[] Parameters={
  new Parameter("worker","矿工名","worker","edtWorker","text",1,64),new Parameter("computer_name","计算机名","computer_name","edtComputerName","text",1,63),
  new Parameter("adv_params","附加参数","set_params","edtAdvParams","text",0,1000),new Parameter("autorun","开机运行客户端","set_autorun","chkAutoRun","bool",0,1),
  new Parameter("autostart","自动开始挖矿","set_autostart","chkAutoStart","bool",0,1),new Parameter("usecomputer","计算机名作为矿工名","set_computer","chkUseComputer","bool",0,1),
  new Parameter("wait","等待时间","set_wait","edtWait","int",0,3600),new Parameter("vmem_size","虚拟内存","set_vmem","edtVmem","int",0,512),
  new Parameter("reboot_interval2","定时重启电脑","set_reboot","edtRebootInterval","number",0,8760),new Parameter("reboot_speed","总算力低于重启","set_speed","edtRebootSpeed","number",0,1e12),
  new Parameter("auto_detect_server","自动查找群控","set_auto_detect","chkAutoDetect","bool",0,1),new Parameter("server","内网群控","set_server","edtServer","text",0,255),
  new Parameter("qk_user","跨网群控账号","set_qk_user","edtQkUser","int",0,999999),new Parameter("firewall","Win10防火墙","set_firewall","chkFirewall","bool",0,1),
  new Parameter("au","Win10自动更新","set_au","chkAu","bool",0,1),new Parameter("crash_reboot","蓝屏时自动重启","set_crash_reboot","chkCrashReboot","bool",0,1),
  new Parameter("WorkerIncludeSpecChar","矿工名允许特殊字符","set_spec_char","chkSpecChar","bool",0,1)};
 /// <summary>
 /// Throws ArgumentException. A plain set carries only known parameters (plus reboot); every
 /// parameter present is parsed, with the Windows or Linux limits when linux is given.
 /// </summary>
 public static void Validate(Dictionary<string,object> d,bool? linux=null){
  string cmd=J.S(d,"cmd","");if(cmd==""||cmd.Length>64||cmd.Any(char.IsControl))throw new ArgumentException("命令无效");
  if(d.Values.OfType<string>().Any(v=>v.IndexOf('\0')>=0))throw new ArgumentException("命令内容包含无效字符");
  if(cmd=="set_worker"&&!d.ContainsKey("worker"))throw new ArgumentException("缺少矿工名");
  if(!new[]{"set","set_worker","set_vmem","set_autorun","set_autostart"}.Contains(cmd))return;
  foreach(var key in d.Keys.Where(k=>k!="cmd"&&k!="reboot")){
   var p=Parameters.FirstOrDefault(x=>x.Key==key);if(p==null){if(cmd=="set")throw new ArgumentException("不支持的设置项："+key);continue;}
   string text=p.Kind=="bool"?(J.B(d,key)?"1":"0"):J.S(d,key);if(linux==null)p.Parse(text);else OsCompatibility.Parse(p,text,linux.Value);}}
 /// <summary>
 /// Six 0xFF bytes and then the MAC sixteen times, 102 bytes in all.
 /// </summary>
 public static byte[] MagicPacket(string mac){
  var hex=(mac??"").Replace(":","").Replace("-","");byte[] address;
  try{address=Enumerable.Range(0,6).Select(i=>Convert.ToByte(hex.Substring(i*2,2),16)).ToArray();}catch(Exception){address=null;}
  if(hex.Length!=12||address==null||address.All(b=>b==0))throw new ArgumentException("MAC 地址无效："+mac);
  return Enumerable.Repeat((byte)0xff,6).Concat(Enumerable.Repeat(address,16).SelectMany(b=>b)).ToArray();}
}
}
