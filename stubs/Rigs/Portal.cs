// Stand-in for the maker's web portal (a server that commands rigs, with sign-in), on HTTPS with the
// certificate of --pfx (stubs/tls.sh makes one for the run). It keeps in memory one account
// (--account, --password, --account-id), the tokens it signs in, the devices agents sync, the
// commands queued for them and their results, and hands a queued command to the agent that syncs
// its device. The agent API is /api/agent/{login,logout,sync,devices,commands,release-mail}; in the
// portal's web pages' stead, POST /admin/commands {device,method,path,body} queues a command and
// GET /admin/commands lists them with their state, GET /admin/devices the devices.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Bravato.Stubs {
sealed class Portal {
 readonly object gate=new object();readonly Dictionary<string,string> o;readonly string account,password;readonly int id;
 readonly Dictionary<string,string> tokens=new Dictionary<string,string>();readonly Dictionary<string,Dictionary<string,object>> devices=new Dictionary<string,Dictionary<string,object>>();
 readonly List<Dictionary<string,object>> commands=new List<Dictionary<string,object>>();readonly List<object> mails=new List<object>();
 public Portal(Dictionary<string,string> options){o=options;account=o.Opt("account","operator");password=o.Opt("password","secret");id=o.Opt("account-id",234567);}
 public void Run(){Http.Serve(o.Opt("port",8443),new X509Certificate2(o.Opt("pfx","server.pfx"),""),r=>{lock(gate)return Answer(r);});Program.Log("portal on https://127.0.0.1:"+o.Opt("port",8443));Thread.Sleep(Timeout.Infinite);}
 static Tuple<int,string> Ok(object value){return Tuple.Create(200,Json.Write(value));}
 Tuple<int,string> Answer(Http r){
  var body=Json.Read(r.Body??"");string route=r.Path.Split('?')[0],bearer;r.Headers.TryGetValue("Authorization",out bearer);
  if(route=="/admin/commands"&&r.Method=="POST"){var c=Queue(body);Program.Log("portal: queued "+c.S("path")+" for "+c.S("device"));return Ok(c);}
  if(route=="/admin/commands")return Ok(commands);
  if(route=="/admin/devices")return Ok(devices.Values.ToArray());
  if(route=="/api/agent/login"){
   string md5=string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(password)).Select(b=>b.ToString("x2")));
   if(body.S("account")!=account||(body.S("password")!=password&&body.S("password_hash")!=md5)){Program.Log("portal: refused "+body.S("kind")+" sign-in of "+body.S("account"));return Tuple.Create(401,"{}");}
   var token=Guid.NewGuid().ToString("N")+Guid.NewGuid().ToString("N");tokens[token]=body.S("source");Program.Log("portal: "+body.S("kind")+" signed in as "+account);return Ok(Json.Obj("token",token,"account",id));}
  string agent;if(bearer==null||!tokens.TryGetValue(bearer.Replace("Bearer ",""),out agent))return Tuple.Create(401,"{}");
  if(route=="/api/agent/logout"){tokens.Remove(bearer.Replace("Bearer ",""));Program.Log("portal: signed out");return Ok(Json.Obj());}
  if(route=="/api/agent/sync"){
   foreach(var d in body.L("devices")){d["agent"]=agent;d["seen"]=(DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds;devices[d.S("id")]=d;}
   var ack=new List<object>();foreach(var res in body.L("results")){var c=commands.FirstOrDefault(x=>x.S("id")==res.S("id"));if(c==null)continue;
    if(c.S("state")!=res.S("state"))Program.Log("portal: command "+c.S("id")+" "+res.S("state")+" "+res.S("message"));foreach(var k in new[]{"state","message","result"})c[k]=res.Get(k);if(res.S("state")!="running")ack.Add(res.S("id"));}
   var mine=commands.Where(c=>c.S("state")=="queued"&&devices.ContainsKey(c.S("device"))&&devices[c.S("device")].S("agent")==agent).ToArray();foreach(var c in mine)c["state"]="running";
   return Ok(Json.Obj("commands",mine,"ack",ack));}
  if(route=="/api/agent/devices")return Ok(Json.Obj("devices",devices.Values.Where(d=>r.Query("exclude_self")!="1"||d.S("agent")!=agent).Select(d=>Json.Obj("id",d.S("id"),"data",d.Get("data"),"seen",d.Get("seen"),"group","","note","")).ToArray()));
  if(route=="/api/agent/commands"&&r.Method=="POST")return Ok(Json.Obj("commands",(body.Get("devices") as object[]??new object[0]).Select(d=>{var q=new Dictionary<string,object>(body);q["device"]=Convert.ToString(d);return (object)Queue(q);}).ToArray()));
  if(route=="/api/agent/commands")return Ok(Json.Obj("commands",commands.Where(c=>c.S("id")==r.Query("id")).ToArray()));
  if(route=="/api/agent/release-mail"){mails.Add(body);Program.Log("portal: release mail "+body.S("action"));
   return Ok(body.S("action")=="claim"?Json.Obj("token",Guid.NewGuid().ToString("N")+Guid.NewGuid().ToString("N"),"send",body.Get("keys")):Json.Obj());}
  return Tuple.Create(404,"{\"error\":\"not found\"}");}
 Dictionary<string,object> Queue(Dictionary<string,object> b){var c=Json.Obj("id",Guid.NewGuid().ToString("N"),"device",b.S("device"),"method",b.S("method","POST"),"path",b.S("path"),"body",b.M("body"),"state","queued","message","","result",Json.Obj());commands.Add(c);return c;}
}
}
