// Stand-ins for what the programs talk to and this machine lacks: the web portal (Portal.cs), a
// Linux mining-OS rig's agent (OsRig.cs) and a Windows rig's remote-screen peer (ScreenPeer.cs).
// `mono rigs.exe portal|os-rig|screen-peer --option value …` starts the one named; each listens on
// 127.0.0.1 only and runs until killed. This file holds their options and log; ../Common.cs the
// JSON, the wire codec and the HTTP(S) server they share with the Services stand-ins.
using System;
using System.Collections.Generic;

namespace Bravato.Stubs {
static class Program {
 static int Main(string[] args){
  var o=new Dictionary<string,string>();for(int i=1;i+1<args.Length;i+=2)o[args[i].TrimStart('-')]=args[i+1];
  switch(args.Length>0?args[0]:""){
   case "os-rig":new OsRig(o).Run();return 0;
   case "portal":new Portal(o).Run();return 0;
   case "screen-peer":new ScreenPeer(o).Run();return 0;
   default:Console.Error.WriteLine("usage: rigs.exe portal|os-rig|screen-peer [--option value]…");return 2;}}
 public static string Opt(this Dictionary<string,string> o,string key,string value){string v;return o.TryGetValue(key,out v)?v:value;}
 public static int Opt(this Dictionary<string,string> o,string key,int value){return int.Parse(o.Opt(key,value.ToString()));}
 public static void Log(string text){lock(Console.Out)Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ")+text);}
}
}
