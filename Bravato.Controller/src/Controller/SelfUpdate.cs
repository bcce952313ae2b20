/*
 * Unpacks an update zip into a fresh staging folder under root, then hands the swap to a helper
 * process and later applies it. Prepare keeps only allow-listed files whose size and SHA-256 match
 * the package manifest, and writes files.json and verified-files.json into the stage. Launch
 * re-checks the stage, starts a copy of the staged executable as the helper, and records the
 * current process in job.json. Apply, running in that helper, waits for the old process to exit,
 * backs up and replaces each file, rolls back on failure, and starts the new program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
namespace Bravato.Controller {
 public static class SelfUpdate {
  /// <summary>
  /// Paths are compared exactly, with forward slashes and case, against the manifest's "path"
  /// values and file names; any other name fails the whole package.
  /// </summary>
  static readonly string[] Allowed = new string[] {"bravato-controller.exe","bravato-controller.exe.config","Bravato.Shared.dll","dalnezo.ico","data/bravato.cores.db","data/bravato.pools.db","data/bravato.cores-linux.db","README.txt","超频说明.txt","功能对照.csv","验证报告.txt","THIRD-PARTY-NOTICES.txt","UI-RESTORATION.txt","底部UI说明.txt","OS同步说明.txt","飞行表说明.txt","独立安装说明.txt","Linux同步对照-1.6.34.csv"};
  public static string Sha256(byte[] data){using(SHA256 h=SHA256.Create()){return BitConverter.ToString(h.ComputeHash(data)).Replace("-","").ToLowerInvariant();}}
  public static string Prepare(string archive,string root,string expectedVersion=null){
   // Each call gets its own random folder, so concurrent or repeated preparations never share
   // files.
   string stage=Path.Combine(root,"updates",Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
   try{ using(var zip=ZipFile.OpenRead(archive)){
    var manifestEntries=zip.Entries.Where(e=>e.Name=="FILES-SHA256.json").ToArray();
    if(manifestEntries.Length!=1) throw new InvalidDataException("升级包需要唯一 FILES-SHA256.json");
    var manifestEntry=manifestEntries[0]; if(manifestEntry.Length>65536) throw new InvalidDataException("升级清单过大");
    // The prefix lets the package sit inside a top folder: for "pkg/FILES-SHA256.json" it is
    // "pkg/", and every listed file must then be at "pkg/" plus its path.
    string prefix=manifestEntry.FullName.Substring(0,manifestEntry.FullName.Length-manifestEntry.Name.Length);
    object[] items; using(var r=new StreamReader(manifestEntry.Open())) items=J.List(J.Read(r.ReadToEnd()));
    var seen=new HashSet<string>(); long total=0;
    foreach(object raw in items){ var m=J.Map(raw); string name=J.S(m,"path","");
     // seen.Add returning false rejects a path listed twice.
     if(!Allowed.Contains(name)||!seen.Add(name)) throw new InvalidDataException("升级包含非程序文件："+name);
     var entries=zip.Entries.Where(e=>e.FullName==prefix+name).ToArray(); if(entries.Length!=1) throw new InvalidDataException("升级文件缺失或重复");
     // The running total caps the sum of listed files at 67108864 bytes, and each file at
     // 33554432, before anything is read into memory.
     var entry=entries[0]; total+=entry.Length; if(entry.Length>33554432L||total>67108864L) throw new InvalidDataException("升级文件过大");
     byte[] data; using(var s=entry.Open()) using(var ms=new MemoryStream()){s.CopyTo(ms); data=ms.ToArray();}
     // Both the byte count and the lowercase hex hash from Sha256 must equal the manifest values,
     // so the manifest's hashes must also be lowercase.
     if(data.Length!=J.I(m,"bytes",0)||Sha256(data)!=J.S(m,"sha256","")) throw new InvalidDataException("升级文件 SHA-256 不匹配："+name);
     string target=Path.Combine(stage,name.Replace('/',Path.DirectorySeparatorChar)); Directory.CreateDirectory(Path.GetDirectoryName(target)); File.WriteAllBytes(target,data);
    }
    if(!seen.Contains("bravato-controller.exe")) throw new InvalidDataException("升级包缺少群控程序");
    ValidateExecutable(Path.Combine(stage,"bravato-controller.exe"));
    // When a version was requested, the staged executable's file version must map to the same
    // controller version.
    if(expectedVersion!=null && Packages.ControllerVersion(FileVersionInfo.GetVersionInfo(Path.Combine(stage,"bravato-controller.exe")).FileVersion)!=Packages.ControllerVersion(expectedVersion)) throw new InvalidDataException("升级包主程序与所选版本不一致");
    J.Atomic(Path.Combine(stage,"files.json"),J.Write(seen.ToArray()));
    J.Atomic(Path.Combine(stage,"verified-files.json"),J.Write(items));
   } return stage;}catch{Directory.Delete(stage,true);throw;}
  }
  static Version ExecutableVersion(string path){
   var info=FileVersionInfo.GetVersionInfo(path);
   if(info.ProductName!="轻松群控"&&info.ProductName!="Bravato Controller Replica")throw new InvalidDataException("此安装包不是新版群控程序");
   // Rejects a missing or unparsable file version and any major version below 5.
   Version v; if(!Version.TryParse(info.FileVersion,out v)||v.Major<5)throw new InvalidDataException("群控程序版本无效");
   return v;
  }
  /// <summary>
  /// Sets a fixed minimum version that any staged or installed executable must meet.
  /// </summary>
  public static void ValidateExecutable(string path){if(ExecutableVersion(path)<new Version("5.0.50.0"))throw new InvalidDataException("升级包版本不能低于当前版本");}
  static void ReplaceFile(string source,string target){
   // Writing to a uniquely named sibling first means the target is only touched by a single
   // Replace or Move.
   string temp=target+"."+Guid.NewGuid().ToString("N")+".update";
   try{File.Copy(source,temp);if(File.Exists(target))File.Replace(temp,target,null);else File.Move(temp,target);}
   finally{if(File.Exists(temp))File.Delete(temp);}
  }
  public static void Launch(string stage,string dataRoot){
   string target=AppDomain.CurrentDomain.BaseDirectory;
   string helper=Path.Combine(stage,"update-helper.exe");
   string stagedApp=Path.Combine(stage,"bravato-controller.exe");
   VerifyStage(stage);ValidateExecutable(stagedApp);
   // The helper is a copy of the new executable, run from the stage, so the installed executable
   // isn't in use while it is overwritten.
   File.Copy(stagedApp,helper,true);
   if(File.Exists(stagedApp+".config"))File.Copy(stagedApp+".config",helper+".config",true);
   // The helper needs the shared library beside it; if the package left it out, the installed copy
   // is borrowed.
   if(!File.Exists(Path.Combine(stage,"Bravato.Shared.dll")))File.Copy(Path.Combine(target,"Bravato.Shared.dll"),Path.Combine(stage,"Bravato.Shared.dll"));
   using(Process current=Process.GetCurrentProcess())
    J.Atomic(Path.Combine(stage,"job.json"),J.Write(new System.Collections.Generic.Dictionary<string,object>{{"target",target},{"data",dataRoot},{"pid",current.Id},{"started_filetime",current.StartTime.ToUniversalTime().ToFileTimeUtc().ToString(CultureInfo.InvariantCulture)}}));
   Process.Start(new ProcessStartInfo{FileName=helper,Arguments="--apply-update "+J.Quote(stage)+" --data "+J.Quote(dataRoot),UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden});
  }
  public static string ErrorDataRoot(string stage,string fallback){
   try{
    // Any missing, unreadable or blank data value falls back, so error handling never throws here.
    string data=J.S(J.Map(J.Read(File.ReadAllText(Path.Combine(stage,"job.json")))),"data","");
    return string.IsNullOrWhiteSpace(data)?fallback:Path.GetFullPath(data);
   }catch{return fallback;}
  }
  static string[] VerifyStage(string stage){
   // Repeats Prepare's checks on the files now on disk, so anything altered in the stage since
   // Prepare is refused.
   string[] paths=J.List(J.Read(File.ReadAllText(Path.Combine(stage,"files.json")))).Select(Convert.ToString).ToArray();
   if(!paths.Contains("bravato-controller.exe")||paths.Any(n=>!Allowed.Contains(n)))throw new InvalidDataException("升级文件清单无效");
   var checks=J.List(J.Read(File.ReadAllText(Path.Combine(stage,"verified-files.json")))).Select(J.Map).ToArray();
   // Requires exactly one check entry per distinct path; SingleOrDefault below would also throw on
   // duplicate check entries.
   if(checks.Length!=paths.Length||paths.Distinct().Count()!=paths.Length)throw new InvalidDataException("升级校验清单无效");
   foreach(string name in paths){
    var entry=checks.SingleOrDefault(d=>J.S(d,"path","")==name);
    byte[] data=File.ReadAllBytes(Path.Combine(stage,name));
    if(entry==null||data.Length!=J.I(entry,"bytes",0)||Sha256(data)!=J.S(entry,"sha256",""))throw new InvalidDataException("升级文件在校验后发生变化，请重新下载："+name);
   }
   return paths;
  }
  public static int Apply(string stage){
   stage=Path.GetFullPath(stage);
   var job=J.Map(J.Read(File.ReadAllText(Path.Combine(stage,"job.json"))));
   string target=Path.GetFullPath(J.S(job,"target",""));
   string app=Path.Combine(target,"bravato-controller.exe");
   // The installed app must be a recognised controller and the staged one must meet the minimum
   // version.
   ExecutableVersion(app);ValidateExecutable(Path.Combine(stage,"bravato-controller.exe"));
   string[] paths=VerifyStage(stage);
   // Blocks up to 30000 ms for the old controller to exit before files are overwritten.
   UpdateProcess.WaitForExit(J.I(job,"pid",0),app,J.S(job,"started_filetime",""),30000);
   // Only a strictly newer controller version is installed; equal or older versions stop here.
   if(Packages.ControllerVersion(FileVersionInfo.GetVersionInfo(Path.Combine(stage,"bravato-controller.exe")).FileVersion)<=Packages.ControllerVersion(FileVersionInfo.GetVersionInfo(app).FileVersion))throw new InvalidDataException("当前程序已是此版本或更新版本，无需替换");
   string backup=Path.Combine(stage,"backup"); Directory.CreateDirectory(backup);
   var replaced=new List<string>(); var backedUp=new HashSet<string>();
   try{
    foreach(string name in paths){
     string relative=name.Replace('/',Path.DirectorySeparatorChar); string dst=Path.Combine(target,relative); string old=Path.Combine(backup,relative);
     // Walks from the file's folder up to the install folder, rejecting any existing reparse
     // point: for target C:\App and dst C:\App\data\x.db it checks C:\App\data and C:\App, then
     // stops at the shorter C:\.
     for(string d=Path.GetDirectoryName(dst);d!=null&&d.Length>=target.TrimEnd(Path.DirectorySeparatorChar).Length;d=Path.GetDirectoryName(d)){
      if(Directory.Exists(d)&&(File.GetAttributes(d)&FileAttributes.ReparsePoint)!=0)throw new IOException("升级目录不能是重解析点");
     }
     Directory.CreateDirectory(Path.GetDirectoryName(dst));
     if(File.Exists(dst)&&(File.GetAttributes(dst)&FileAttributes.ReparsePoint)!=0)throw new IOException("升级文件不能是重解析点");
     // Only files that already existed are backed up, which decides below whether rollback
     // restores or deletes.
     if(File.Exists(dst)){Directory.CreateDirectory(Path.GetDirectoryName(old));File.Copy(dst,old,true);backedUp.Add(name);}
     ReplaceFile(Path.Combine(stage,relative),dst);
     replaced.Add(name);
    }
   } catch(Exception error){
    var errors=new List<Exception>{error};
    // Undoes replacements newest first; each restore failure is collected and does not stop the
    // other restores.
    foreach(string name in replaced.AsEnumerable().Reverse()){
     try{string dst=Path.Combine(target,name);if(backedUp.Contains(name))ReplaceFile(Path.Combine(backup,name),dst);else if(File.Exists(dst))File.Delete(dst);}catch(Exception restoreError){errors.Add(restoreError);}
    }
    // If any restore failed, the combined error names the backup folder; otherwise the original
    // exception is rethrown unchanged.
    if(errors.Count>1)throw new AggregateException("升级失败，部分文件无法恢复；备份保存在 "+backup,errors);
    throw;
   }
   Process.Start(new ProcessStartInfo{FileName=app,Arguments="--data "+J.Quote(J.S(job,"data","")),WorkingDirectory=target,UseShellExecute=false});
   return 0;
  }
 }
}
