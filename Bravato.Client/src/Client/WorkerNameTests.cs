/*
 * Checks that each malformed worker name, whether empty, padded, or split by tabs, newlines,
 * ideographic, no-break or NEL spaces, is refused with ArgumentException by the validator, by
 * Settings.Update and by ClientParameters.Plan, and that the saved name stays unchanged. It also
 * accepts names in other scripts or with dots, and keeps a legacy name that contains a space
 * through unrelated updates.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Bravato.Client{
 public static class WorkerNameTests{
  /// <summary>
  /// Passes only on ArgumentException; any other exception escapes, and a normal return fails the
  /// test.
  /// </summary>
  static void Reject(Action action){
   try{action();}
   catch(ArgumentException){return;}
   throw new Exception("Invalid worker name accepted");
  }
  public static void Run(){
   string directory=Path.Combine(Path.GetTempPath(),"dalnezo-worker-test-"+Guid.NewGuid().ToString("N"));
   var settings=new Settings(directory);
   settings.Update(d=>d["worker"]="rig-01");
   foreach(string value in new[]{"","rig one"," rig","rig ","rig\tone","rig\none","rig\u3000one","rig\u00A0one","rig\u0085one"}){
    Reject(()=>Settings.ValidateWorkerName(value));
    Reject(()=>settings.Update(d=>d["worker"]=value));
    Reject(()=>ClientParameters.Plan(settings.Snapshot(),new Dictionary<string,object>{{"cmd","set_worker"},{"worker",value}}));
    if(J.S(new Settings(directory).Snapshot(),"worker","")!="rig-01")throw new Exception("Failed rename modified saved config");
   }
   foreach(var value in new[]{"矿机01","rig-1","rig_1","192.168.1.2"})Settings.ValidateWorkerName(value);
   // Writes the invalid name straight to the file, skipping validation, to mimic an older config.
   var legacy=settings.Snapshot();legacy["worker"]="old rig";J.Atomic(settings.FileName,J.Write(legacy),true);
   settings=new Settings(directory);settings.Update(d=>d["autostart"]=false);
   ClientParameters.Plan(settings.Snapshot(),new Dictionary<string,object>{{"cmd","set"},{"autostart",false}});
   if(J.S(settings.Snapshot(),"worker","")!="old rig")throw new Exception("Upgrade rewrote legacy name");
   settings.Update(d=>d["worker"]="old-rig");
  }
 }
}
