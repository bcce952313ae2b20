/*
 * Turns portal web requests, given as a method, path and body, into replies or device commands.
 * Status, catalog and parameter reads are answered directly. Update, native, action, mining and
 * overclock requests each build a command dictionary, hand it to the injected submit delegate, and
 * wait for it. The delegate's outcome is then turned into a reply message. The constructor's
 * delegates supply all device state, command execution and log text, so the class itself keeps no
 * mutable state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
namespace Bravato.Client {
 internal sealed class ClientPortalBridge {
  readonly Settings settings; readonly Catalog catalog; readonly Func<bool,Dictionary<string,object>> snapshot; readonly Func<Dictionary<string,object>,Task<Exception>> submit; readonly Func<string> logs;
  internal ClientPortalBridge(Settings s,Catalog c,Func<bool,Dictionary<string,object>> read,Func<Dictionary<string,object>,Task<Exception>> execute,Func<string> readLog){settings=s;catalog=c;snapshot=read;submit=execute;logs=readLog;}
  /// <summary>
  /// Changes the dictionary returned by the delegate in place. When "driver_version" is present,
  /// its value is also copied under "driver".
  /// </summary>
  internal Dictionary<string,object> Snapshot(bool refresh){var status=snapshot(refresh);if(J.Get(status,"driver_version")!=null)status["driver"]=J.Get(status,"driver_version");
   // Takes the first non-loopback IPv4 unicast address. Interfaces that have a gateway sort first,
   // because OrderByDescending on a bool puts true before false. If no address is found, "ip" is
   // an empty string; if an exception is thrown, "ip" is not set at all.
   try{status["ip"]=NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up&&n.NetworkInterfaceType!=NetworkInterfaceType.Loopback).OrderByDescending(n=>n.GetIPProperties().GatewayAddresses.Count>0).SelectMany(n=>n.GetIPProperties().UnicastAddresses).Select(a=>a.Address).Where(a=>a.AddressFamily==AddressFamily.InterNetwork&&!IPAddress.IsLoopback(a)).Select(a=>a.ToString()).FirstOrDefault()??"";}catch{}
   return new Dictionary<string,object>{{"version","5.0.34"},{"status",status},{"log",logs()}};}
  internal async Task<Dictionary<string,object>> Execute(Dictionary<string,object> request,CancellationToken token){string method=J.S(request,"method","");string path=J.S(request,"path","");var body=J.Map(J.Get(request,"body"));Dictionary<string,object> cmd;
   // Only these two exact path strings match, and both give the same snapshot. Any other query
   // string falls through to the unsupported-operation error.
   if(method=="GET" && new[] {"/api/status","/api/status?logs=0"}.Contains(path))return Snapshot(true);
   // The catalog is refreshed before it is listed. Pp adds an "id" key to the catalog's own pool
   // dictionaries rather than to copies.
   if(method=="GET" && path=="/api/catalog"){catalog.Refresh(token);return new Dictionary<string,object>{{"cores",catalog.Cores().Select(Pc).ToArray()},{"pools",catalog.Bills().SelectMany(catalog.Pools).Select(Pp).ToArray()}};}
   if(method=="GET" && path=="/api/parameters")return Parameters();
   // The release list is fetched for every method on this path, so a POST is checked against the
   // current feed, not against a list the page loaded earlier.
   if(path=="/api/updates"){var releases=ClientVersions.Parse(J.Read(Encoding.UTF8.GetString(ClientDownloads.Feed(settings,"client","clientver.php?os=0&channel=replica",4*1024*1024,token)))).Where(ClientUpdate.IsRelease).ToArray();
    if(method=="GET")return new Dictionary<string,object>{{"installed","5.0.34"},{"releases",releases.Select(Pu).ToArray()}};
    // A method other than GET or POST also ends here and gets the confirmation error.
    if(method!="POST"||!J.B(body,"confirm",false))throw new IOException("请确认升级客户端");
    // Versions are matched by exact string. If the chosen version is no longer in the feed, the
    // request is rejected.
    var selected=releases.FirstOrDefault(p=>J.S(p,"ver","")==J.S(body,"version",""));if(selected==null)throw new IOException("版本清单已更新，请重新选择");
    // The command carries every field of the matched release, plus "cmd" and "version".
    cmd=J.Clone(selected);cmd["cmd"]="start_update";cmd["version"]=J.S(selected,"ver","");}
   else if(method=="POST" && path=="/api/native"){cmd=J.Clone(body);if(!Engine.IsCommand(J.S(cmd,"cmd","")))throw new IOException("此客户端不支持该命令");cmd.Remove("_controller_address");}
   else if(method=="POST" && path=="/api/action"){string action=J.S(body,"action","");if(!new[] {"start","stop","restart","reboot","shutdown","reboot_app","clean"}.Contains(action))throw new IOException("Windows 客户端不支持此操作");if(new[] {"reboot","shutdown","reboot_app","clean"}.Contains(action)&&!J.B(body,"confirm",false))throw new IOException("请确认设备操作");cmd=new Dictionary<string,object>{{"cmd",action}};}
   else if(method=="POST" && path=="/api/mining"){catalog.Refresh(token);cmd=MiningCommand(body);}
   else if(method=="POST" && path=="/api/overclock-batch"){var status=snapshot(true);var cards=new List<object>();foreach(var card in J.List(J.Get(body,"cards")).Select(J.Map)){var gpu=J.List(J.Get(status,"oc_gpus")).Select(J.Map).FirstOrDefault(g=>J.I(g,"i",-1)==J.I(card,"index",-2));if(gpu==null)throw new IOException("没有找到显卡，未下发超频");cards.Add(new Dictionary<string,object>{{"pci",J.S(gpu,"pci","")},{"values",J.Get(card,"values")}});}
    // A non-empty "defaults" map makes the command apply to all cards. For example, {} gives
    // all=false and scope "single", while {"core":100} gives all=true and scope "all".
    var all=J.Map(J.Get(body,"defaults"));cmd=new Dictionary<string,object>{{"cmd","overclock_v2"},{"oc_schema",2},{"request_id",Guid.NewGuid().ToString("N")},{"all",all.Count>0},{"_oc_scope",all.Count>0?"all":"single"},{"defaults",all},{"cards",cards.ToArray()}};}
   else throw new IOException("此客户端暂不支持该网页操作");
   // The command is submitted before the wait starts. Cancelling the token only stops the wait; it
   // does not withdraw the command.
   var pending=submit(cmd);var cancelled=new TaskCompletionSource<bool>();
   // The registration is disposed once the wait ends, so a later cancellation cannot touch the
   // completion source.
   using(token.Register(()=>cancelled.TrySetResult(true))){if(await Task.WhenAny(pending,cancelled.Task)!=pending)token.ThrowIfCancellationRequested();}
   // The submit delegate reports failure by returning an exception, not by throwing one; that
   // exception is rethrown here.
   var exception=await pending;if(exception!=null)throw exception;
   string name=J.S(cmd,"cmd","");string message=SettingsReceipt.Success(cmd);var restarting=new[] {"reboot","shutdown","reboot_app","start_update"};
   // Specific commands override the default receipt text. The commands in the restarting list may
   // take the device offline, so their success cannot be confirmed yet.
   if(name=="overclock_v2")message=J.B(cmd,"all",false)?"统一超频设置成功":"单卡超频设置成功";else if(name=="start"||name=="start_batch"||name=="restart"||name=="restart_batch")message="开始挖矿成功，核心已启动";else if(name=="stop"||name=="stop_batch")message="停止挖矿成功，核心已退出";else if(restarting.Contains(name))message="设备已执行请求，等待重新上线后确认";
   return new Dictionary<string,object>{{"message",message},{"unconfirmed",restarting.Contains(name)}};}
  /// <summary>
  /// Coin, core name, version and hash must all match a catalog entry; the hash is compared
  /// ignoring case. If any field is stale, the request is rejected.
  /// </summary>
  internal Dictionary<string,object> MiningCommand(Dictionary<string,object> body){var p=body;var core=catalog.ForCoin(J.S(p,"coin","")).FirstOrDefault(c=>J.S(c,"corename","")==J.S(p,"core","")&&J.I(c,"corever",0)==J.I(p,"version",0)&&J.S(c,"hash","").Equals(J.S(p,"hash",""),StringComparison.OrdinalIgnoreCase));if(core==null)throw new IOException("核心清单已更新，请重新选择");
   // The pool is looked up by "name" against "pool_id", which matches the "id" that Pp copies from
   // "name". "add_params" falls back to "ap" when it is absent.
   var pool=catalog.Pools(J.S(p,"coin","")).FirstOrDefault(x=>J.S(x,"name","")==J.S(p,"pool_id",""));if(pool==null)throw new IOException("矿池清单已更新，请重新选择");var bill=Catalog.Coin(core,J.S(p,"coin",""));return new Dictionary<string,object>{{"cmd","start_batch"},{"bill",J.S(bill,"name","")},{"corename",J.S(core,"corename","")},{"corever",J.I(core,"corever",0)},{"corehash",J.S(core,"hash","")},{"unit",J.S(bill,"unit","")},{"wallet",J.S(p,"wallet","")},{"params",J.S(p,"params","")},{"backup_pool_server",J.S(p,"backup_pool_server","")},{"pool_name",J.S(pool,"name","")},{"pool_server",J.S(pool,"server","")},{"pool_add_params",J.S(pool,"add_params",J.S(pool,"ap",""))},{"pool_scheme",J.S(pool,"scheme","")}};}
  /// <summary>
  /// Pc builds a new dictionary with renamed keys, but Pp changes and returns the dictionary it
  /// receives.
  /// </summary>
  static Dictionary<string,object> Pc(Dictionary<string,object> c)=>new Dictionary<string,object>{{"name",J.S(c,"corename","")},{"version",J.I(c,"corever",0)},{"hash",J.S(c,"hash","")},{"coins",J.Get(c,"coins")}};static Dictionary<string,object> Pp(Dictionary<string,object> p){p["id"]=J.S(p,"name","");return p;}
  /// <summary>
  /// Renames the release fields "ver" and "desc" to "version" and "notes".
  /// </summary>
  static Dictionary<string,object> Pu(Dictionary<string,object> p){return new Dictionary<string,object>{{"version",J.S(p,"ver","")},{"notes",J.S(p,"desc","")}};}
  /// <summary>
  /// Each row holds the key, the display name, the status field and the value kind.
  /// </summary>
  static Dictionary<string,object> Parameters(){var fields=new[] {new[] {"worker","矿工名","worker","text"},new[] {"computer_name","计算机名","computer_name","text"},new[] {"adv_params","附加参数","set_params","text"},new[] {"autorun","开机运行","set_autorun","bool"},new[] {"autostart","自动挖矿","set_autostart","bool"},new[] {"usecomputer","使用计算机名","set_computer","bool"},new[] {"wait","启动等待（秒）","set_wait","int"},new[] {"vmem_size","虚拟内存（GB）","set_vmem","int"}};
   // Every field has a minimum of 0. The maximum is 512 for "vmem_size" and 3600 for every other
   // field, including the text and bool fields.
   return new Dictionary<string,object>{{"parameters",fields.Select(p=>new Dictionary<string,object>{{"key",p[0]},{"name",p[1]},{"status",p[2]},{"kind",p[3]},{"min",0},{"max",p[0]=="vmem_size"?512:3600}}).ToArray()}};}}}
