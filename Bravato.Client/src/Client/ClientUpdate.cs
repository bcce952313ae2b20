/*
 * Downloads, verifies and installs a newer client build packaged as a zip release. Download
 * resolves the requested hash to a release record, fetches it through ClientDownloads.Acquire and
 * passes the copy to Prepare. Prepare extracts only allow-listed files into a new folder under
 * root/updates and writes verified.json and version.json there. Launch adds job.json and starts a
 * copy of the running executable with --apply-client-update and that folder. Apply re-checks the
 * staged files, waits for the old process, swaps the files in with backups and restarts the
 * client. Progress and outcome go to the update_state, update_message and update_version settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Windows.Forms;

namespace Bravato.Client {
 public static class ClientUpdate {
  /// <summary>
  /// Relative paths that Prepare may extract and Apply may install, matched case-sensitively; any
  /// other manifest path aborts the update.
  /// </summary>
  static readonly string[] Allowed = new string[]{"bravato.exe","bravato.exe.config","Bravato.Shared.dll","tools/Bravato.Shared.dll","bravato-client.exe","bravato-client.exe.config","NvAPIWrapper.dll","dalnezo.ico","tools/nvtool.exe","tools/nvtool.exe.config","tools/NvAPIWrapper.dll","tools/7za.exe","data/bravato.cores.db","data/bravato.pools.db","defaults/bravato.cores.bin","defaults/bravato.pools.bin","README.txt","超频说明.txt","功能对照.csv","验证报告.txt","THIRD-PARTY-NOTICES.txt","dependencies.lock.json","licenses/7zip.txt","licenses/7z2604-src.7z","licenses/NvAPIWrapper-LGPL-3.0.txt","licenses/GPL-3.0.txt","licenses/NvAPIWrapper-source-0.8.1.101.zip"};
  /// <summary>
  /// Hex digest in lowercase with no separators; every comparison against it is an exact string
  /// compare, so manifest digests must be lowercase too.
  /// </summary>
  public static string Sha256(string path){using(FileStream a=File.OpenRead(path))using(SHA256 b=SHA256.Create())return BitConverter.ToString(b.ComputeHash(a)).Replace("-","").ToLowerInvariant();}
  public static Version VersionOf(string value){Version v;return Version.TryParse(value,out v)?new Version(v.Major,v.Minor,Math.Max(0,v.Build),Math.Max(0,v.Revision)):new Version(0,0,0,0);}
  /// <summary>
  /// True only for exactly length hex digits of either case; 32 is used for release hashes, 64 for
  /// SHA-256 digests.
  /// </summary>
  static bool Hash(string text,int length){return text.Length==length&&text.All(Uri.IsHexDigit);} 
  /// <summary>
  /// A feed row counts as a client release only with these fixed ref, exe and ext values, a 32-hex
  /// hash and a version of at least 5.0.0.0.
  /// </summary>
  public static bool IsRelease(Dictionary<string,object> row){return J.S(row,"ref","")=="bravato-client"&&J.S(row,"exe","")=="bravato.exe"&&J.S(row,"ext","")=="zip"&&Hash(J.S(row,"hash",""),32)&&VersionOf(J.S(row,"ver",""))>=new Version(5,0,0,0);}
  /// <summary>
  /// Writes all three keys in one Update; the version defaults to empty and so clears any earlier
  /// value.
  /// </summary>
  public static void State(Settings s,string state,string text,string version=""){s.Update(d=>{d["update_state"]=state;d["update_message"]=text;d["update_version"]=version;});}
  /// <summary>
  /// Returns the verified stage folder, or null when the release equals 5.0.34; throws for older
  /// releases and for hashes found nowhere.
  /// </summary>
  public static string Download(Settings settings,Dictionary<string,object> command,CancellationToken token,Action<string,int> log){
   // The command must name a zip with a 32-hex hash before any network work.
   if(J.S(command,"ext","")!="zip"||!Hash(J.S(command,"hash",""),32))throw new InvalidDataException("客户端更新包格式或摘要无效");
   var snap=settings.Snapshot();string cloud=J.S(snap,"cloud_url","").TrimEnd('/');
   Dictionary<string,object> release=null;
   // A command carrying its own version and 64-hex sha256 becomes the release directly; its URL is
   // cloud_url without trailing slashes plus "/", the hash and ".bak".
   if(J.S(command,"ref","")=="bravato-client"&&Hash(J.S(command,"sha256",""),64)&&VersionOf(J.S(command,"version",""))>=new Version(5,0,0,0))release=new Dictionary<string,object>{{"ver",J.S(command,"version","")},{"hash",J.S(command,"hash","")},{"sha256",J.S(command,"sha256","")},{"url",cloud+"/"+J.S(command,"hash","")+".bak"}};
   // Otherwise the hash is matched case-insensitively in the Feed list, then in a FreshFeed list
   // if that misses.
   if(release==null){var versions=ClientVersions.Parse(J.Read(Encoding.UTF8.GetString(ClientDownloads.Feed(settings,"client","clientver.php?os=0&channel=replica",4194304,token))));release=versions.FirstOrDefault(x=>IsRelease(x)&&J.S(x,"hash","").Equals(J.S(command,"hash",""),StringComparison.OrdinalIgnoreCase));}
   if(release==null){var fresh=ClientVersions.Parse(J.Read(Encoding.UTF8.GetString(ClientDownloads.FreshFeed(settings,"clientver.php?os=0&channel=replica",4194304,token))));release=fresh.FirstOrDefault(x=>IsRelease(x)&&J.S(x,"hash","").Equals(J.S(command,"hash",""),StringComparison.OrdinalIgnoreCase));}
   if(release==null)throw new InvalidDataException("此更新包不在轻松矿工客户端发布列表中，请重新选择版本");
   string version=J.S(release,"ver","");
   // Below 5.0.34 is refused; exactly 5.0.34 is recorded as completed and returns null without
   // downloading, so callers must handle null.
   if(VersionOf(version)<VersionOf("5.0.34"))throw new InvalidOperationException("当前客户端版本更高，不执行降级");
   if(VersionOf(version)==VersionOf("5.0.34")){State(settings,"completed","当前客户端已是此版本或更新版本，无需重复升级",version);log("当前客户端已是此版本或更新版本，无需重复升级",2);return null;}
   // next throttles progress output; MinValue lets the first callback through.
   string stage=Path.Combine(settings.Root,"updates",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);string archive=Path.Combine(stage,"client.zip");DateTime next=DateTime.MinValue;State(settings,"downloading","正在下载客户端升级包",version);
   // Reports at most once every three seconds; percent is bytes*100/total, e.g. 25 MB of 100 MB
   // gives 25, and an unknown total gives 0 with no suffix.
   string source=ClientDownloads.Acquire(settings,"client",J.S(release,"hash",""),J.S(release,"sha256",""),new[]{J.S(release,"url","")},command,token,message=>log(message,1),(phase,bytes,total)=>{if(DateTime.UtcNow<next)return;next=DateTime.UtcNow.AddSeconds(3);int percent=total>0?(int)(bytes*100/total):0;string text=(phase=="controller"?"群控正在准备升级包":phase=="lan"?"正在从群控接收升级包":phase=="peer"?"正在从局域网接收升级包":"正在从网络下载升级包")+(total>0?"："+percent+"%":"");settings.Update(d=>d["update_progress"]=percent);State(settings,"downloading",text,version);log(text,1);});
   // Prepare extracts into another new folder, and that folder is what Download returns.
   File.Copy(source,archive);State(settings,"verifying","正在校验客户端升级包",version);string prepared=Prepare(archive,settings.Root,version);return prepared;
  }
  /// <summary>
  /// On any failure the new stage folder is deleted and the exception rethrown.
  /// </summary>
  public static string Prepare(string archive,string root,string expected){
   string stage=Path.Combine(root,"updates",Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);
   try{using(ZipArchive z=ZipFile.OpenRead(archive)){
    // Exactly one manifest entry of at most 64 KiB is accepted.
    var manifestEntries=z.Entries.Where(e=>e.FullName=="FILES-SHA256.json").ToArray();if(manifestEntries.Length!=1||manifestEntries[0].Length>65536)throw new InvalidDataException("升级包校验清单缺失或无效");
    object[] rows;using(var reader=new StreamReader(manifestEntries[0].Open()))rows=J.List(J.Read(reader.ReadToEnd()));
    var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
    // Each manifest path must be allow-listed and appear once; duplicates are found ignoring case.
    foreach(object raw in rows){var f=J.Map(raw);string name=J.S(f,"path","");if(!Allowed.Contains(name)||!seen.Add(name))throw new InvalidDataException("升级包包含非程序文件："+name);
     // Each file may be at most 32 MiB and all together at most 128 MiB; e.g. five 30 MiB files
     // pass the per-file cap, but the fifth lifts the total to 150 MiB and fails. The entry length
     // must also equal the manifest's bytes.
     var matches=z.Entries.Where(e=>e.FullName==name).ToArray();if(matches.Length!=1)throw new InvalidDataException("升级文件缺失或重复："+name);ZipArchiveEntry entry=matches[0];total+=entry.Length;if(entry.Length>32L*1024*1024||total>128L*1024*1024||entry.Length!=J.I(f,"bytes",0))throw new InvalidDataException("升级文件大小无效");
     // The file is written first and then hashed from disk, so a bad digest is caught only after
     // extraction; the outer catch removes it.
     string output=J.ChildPath(stage,name);Directory.CreateDirectory(Path.GetDirectoryName(output));using(Stream input=entry.Open())using(FileStream out2=File.Create(output))input.CopyTo(out2);if(!Hash(J.S(f,"sha256",""),64)||Sha256(output)!=J.S(f,"sha256",""))throw new InvalidDataException("升级文件校验失败："+name);
    }
    // These four files must be listed even though the manifest alone decides what is extracted.
    foreach(string required in new[]{"bravato.exe","bravato.exe.config","NvAPIWrapper.dll","tools/7za.exe"})if(!seen.Contains(required))throw new InvalidDataException("升级包缺少必要文件："+required);
    // The extracted bravato.exe must report this product name and a file version equal to the
    // expected one and newer than 5.0.34.
    var v=FileVersionInfo.GetVersionInfo(Path.Combine(stage,"bravato.exe"));if(v.ProductName!="Bravato Windows Client"||VersionOf(v.FileVersion)!=VersionOf(expected)||VersionOf(expected)<=VersionOf("5.0.34"))throw new InvalidDataException("升级包不是更新版本的轻松矿工客户端");
    // verified.json keeps the manifest rows that Apply re-hashes; version.json keeps the expected
    // version.
    J.Atomic(Path.Combine(stage,"verified.json"),J.Write(rows),true);J.Atomic(Path.Combine(stage,"version.json"),J.Write(new Dictionary<string,object>{{"version",expected}}),true);
   }}catch{Directory.Delete(stage,true);throw;}return stage;
  }
  /// <summary>
  /// job.json records what Apply checks and restarts: target folder and entry name of the running
  /// executable, full root, this process's pid and start ticks, creation time and restart options.
  /// </summary>
  public static void Launch(string stage,string root,bool resume,bool headless,int seconds){
   using(Process current=Process.GetCurrentProcess())J.Atomic(Path.Combine(stage,"job.json"),J.Write(new Dictionary<string,object>{{"target",Path.GetDirectoryName(Program.Executable)},{"entry",Path.GetFileName(Program.Executable)},{"root",Path.GetFullPath(root)},{"pid",current.Id},{"started",current.StartTime.ToUniversalTime().Ticks.ToString()},{"created",DateTime.UtcNow.ToString("o")},{"resume",resume},{"headless",headless},{"seconds",seconds}}),true);
   // The helper is a copy of the running executable inside the stage, given a config (falling back
   // to bravato.exe.config in the base directory) and Bravato.Shared.dll when the package lacks
   // one; it is started without waiting.
   string helper=Path.Combine(stage,"update-helper.exe");File.Copy(Program.Executable,helper);string config=File.Exists(Program.Executable+".config")?Program.Executable+".config":Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"bravato.exe.config");File.Copy(config,helper+".config",true);if(!File.Exists(Path.Combine(stage,"Bravato.Shared.dll")))File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Bravato.Shared.dll"),Path.Combine(stage,"Bravato.Shared.dll"));using(Process start=Process.Start(new ProcessStartInfo(helper,"--apply-client-update "+J.Quote(stage)){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=stage})){}
  }
  /// <summary>
  /// Copies source to a uniquely named sibling of target first, then swaps it in with File.Replace,
  /// or Move when target is absent; the source stays, and the temporary copy is removed in finally.
  /// </summary>
  static void Replace(string source,string target){string backup=target+"."+Guid.NewGuid().ToString("N")+".update";try{File.Copy(source,backup);if(File.Exists(target))File.Replace(backup,target,null);else File.Move(backup,target);}finally{if(File.Exists(backup))File.Delete(backup);}}
  /// <summary>
  /// Walks from the file up through parents while the path is no shorter than root, throwing if any
  /// existing one is a reparse point such as a symbolic link or junction.
  /// </summary>
  static void SafeTarget(string file,string root){string p=file;while(p!=null&&p.Length>=root.TrimEnd('\\').Length){if(File.Exists(p)||Directory.Exists(p)){FileAttributes a=File.GetAttributes(p);if((a&FileAttributes.ReparsePoint)!=0)throw new IOException("升级目标不能包含链接："+p);}p=Path.GetDirectoryName(p);}}
  /// <summary>
  /// Returns 0 on success; every failure throws.
  /// </summary>
  public static int Apply(string folder){
   // The stage must lie under root/updates, compared ignoring case.
   string stage=Path.GetFullPath(folder);var job=J.Map(J.Read(File.ReadAllText(Path.Combine(stage,"job.json"))));string root=Path.GetFullPath(J.S(job,"root",""));string target=Path.GetFullPath(J.S(job,"target",""));if(!stage.StartsWith(Path.Combine(root,"updates")+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("升级暂存路径无效");
   // The entry must be a bare .exe file name with no directory part.
   string entry=J.S(job,"entry","");if(Path.GetFileName(entry)!=entry||!entry.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("客户端入口无效");
   // A created time that is unparseable or more than 15 minutes away in either direction rejects
   // the job.
   DateTime created;if(!DateTime.TryParse(J.S(job,"created",""),out created)||(DateTime.UtcNow-created.ToUniversalTime()).Duration()>TimeSpan.FromMinutes(15))throw new InvalidDataException("升级任务已过期");
   string exe=Path.Combine(target,entry);string expected=J.S(J.Map(J.Read(File.ReadAllText(Path.Combine(stage,"version.json")))),"version","");
   if(FileVersionInfo.GetVersionInfo(exe).ProductName!="Bravato Windows Client")throw new InvalidDataException("原程序不是轻松矿工客户端");
   // Every staged file is re-hashed against verified.json before anything in the target changes.
   var verified=J.List(J.Read(File.ReadAllText(Path.Combine(stage,"verified.json")))).Select(J.Map).ToArray();var files=new HashSet<string>();foreach(var f in verified){string rel=J.S(f,"path","");if(!Allowed.Contains(rel)||!files.Add(rel)||Sha256(J.ChildPath(stage,rel))!=J.S(f,"sha256",""))throw new InvalidDataException("升级文件在校验后发生变化");}
   // Requires a staged bravato.exe whose version equals version.json and is strictly newer than
   // the installed entry's.
   if(!files.Contains("bravato.exe")||VersionOf(FileVersionInfo.GetVersionInfo(Path.Combine(stage,"bravato.exe")).FileVersion)!=VersionOf(expected)||VersionOf(expected)<=VersionOf(FileVersionInfo.GetVersionInfo(exe).FileVersion))throw new InvalidDataException("升级版本无效或不高于当前版本");
   // ArgumentException from GetProcessById means the old process has already exited, so the update
   // goes ahead. A start time within a second and, outside Mono (whose main module is the
   // runtime), the module path guard against a reused pid. The wait is
   // capped at 120 seconds.
   try{using(Process old=Process.GetProcessById(J.I(job,"pid",0))){if(Math.Abs(old.StartTime.ToUniversalTime().Ticks-long.Parse(J.S(job,"started","0")))>=TimeSpan.TicksPerSecond||(Type.GetType("Mono.Runtime")==null&&!old.MainModule.FileName.Equals(exe,StringComparison.OrdinalIgnoreCase)))throw new IOException("待升级进程不匹配");if(!ClientRestart.Exited(old,120000))throw new TimeoutException("客户端未退出，升级已取消");}}catch(ArgumentException){}
   string backup=Path.Combine(stage,"backup");Directory.CreateDirectory(backup);var changed=new List<string>();var existed=new HashSet<string>();
   // bravato.exe and its config take the running entry's file names. Each existing file is backed
   // up before it is replaced. "changed" keeps the order for rollback, and "existed" decides
   // between restoring a file and deleting it.
   try{foreach(var f in verified){string rel=J.S(f,"path","");string name=rel=="bravato.exe"?entry:(rel=="bravato.exe.config"?entry+".config":rel);string current=J.ChildPath(target,name);if(changed.Contains(name))continue;SafeTarget(current,target);Directory.CreateDirectory(Path.GetDirectoryName(current));if(File.Exists(current)){string old=J.ChildPath(backup,name);Directory.CreateDirectory(Path.GetDirectoryName(old));File.Copy(current,old);existed.Add(name);}Replace(J.ChildPath(stage,rel),current);changed.Add(name);}
    // Success is recorded before the restart; a failed launch throws into the catch and rolls the
    // files back.
    new Settings(root).Update(d=>{d["update_state"]="completed";d["update_message"]="客户端升级完成，原设备与设置已保留";d["update_version"]=expected;});
    // Headless seconds default to 3600 and are raised to at least 60; launched.json records the
    // new pid.
    string args="--updated-client --data "+J.Quote(root)+(J.B(job,"resume",false)?" --resume-update":"")+(J.B(job,"headless",false)?" --headless --seconds "+Math.Max(60,J.I(job,"seconds",3600)):"");using(Process started=Process.Start(new ProcessStartInfo(exe,args){UseShellExecute=false,CreateNoWindow=J.B(job,"headless",false),WorkingDirectory=target}))J.Atomic(Path.Combine(stage,"launched.json"),J.Write(new Dictionary<string,object>{{"pid",started.Id},{"version",expected}}),true);
   }catch(Exception ex){var errors=new List<string>();foreach(string rel in changed.AsEnumerable().Reverse()){try{string current=J.ChildPath(target,rel);if(existed.Contains(rel))Replace(J.ChildPath(backup,rel),current);else File.Delete(current);}catch(Exception inner){errors.Add(inner.Message);}}
    // The old client is restarted only when rollback and the failed-state save both succeeded; the
    // IOException message then reports recovery, otherwise it lists the errors.
    try{new Settings(root).Update(d=>{d["update_state"]="failed";d["update_message"]="升级失败，已尝试恢复原程序："+ex.Message;d["update_version"]=expected;});}catch(Exception saveEx){errors.Add("保存结果失败："+saveEx.Message);}if(errors.Count==0)try{string args="--updated-client --data "+J.Quote(root)+(J.B(job,"resume",false)?" --resume-update":"")+(J.B(job,"headless",false)?" --headless --seconds "+Math.Max(60,J.I(job,"seconds",3600)):"");using(Process started=Process.Start(new ProcessStartInfo(exe,args){UseShellExecute=false,CreateNoWindow=J.B(job,"headless",false),WorkingDirectory=target}))J.Atomic(Path.Combine(stage,"recovered.json"),J.Write(new Dictionary<string,object>{{"pid",started.Id}}),true);}catch(Exception resume){errors.Add("恢复启动失败："+resume.Message);}throw new IOException(ex.Message+(errors.Count>0?"；恢复失败："+string.Join("；",errors):"；原程序已恢复并重新启动"),ex);}
   return 0;
  }
 }
}
