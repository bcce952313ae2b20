/*
 * Keeps verified core packages in one directory, each marked by an MD5 text file, and installs,
 * migrates and relocates them, plus a background loop that prefetches core updates. CoreStorage
 * finds a core by matching the hash in each subdirectory's .verified marker. It copies a payload
 * into a hidden staging directory and moves it into place under a process-wide lock, so a
 * directory is found only once its marker exists. Legacy cache directories go through the same
 * Install path, and their markers are retired so they are not imported again. CoreUpdates gathers
 * the core names in use, refreshes the catalog and prefetches the newest version of each, and Run
 * repeats this on a timer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NvAPIWrapper;
using NvAPIWrapper.DRS;
using NvAPIWrapper.Native.DRS;
using NvAPIWrapper.Native.DRS.SettingValues;
namespace Bravato.Client {
 public sealed class CoreStorage {
  readonly Settings settings;
  public CoreStorage(Settings value) { settings=value; }
  public string Root { get { return Path.GetFullPath(J.S(settings.Snapshot(),"cores_directory",@"C:\dalnezo\exts")); } }
  static readonly object installGate=new object();
  /// <summary>
  /// Accepts exactly 32 hex digits in either case, so later hash comparisons ignore case.
  /// </summary>
  static bool Hash(string text) { return text!=null && text.Length==32 && text.All(Uri.IsHexDigit); }
  /// <summary>
  /// Walks from the full path up through each parent until GetDirectoryName returns null at the
  /// root, and throws on any existing component that is a reparse point. Components that do not
  /// exist yet are skipped, so this can run before a path is created.
  /// </summary>
  public static void NoLinks(string path) {
   for (string part=Path.GetFullPath(path); !string.IsNullOrEmpty(part); part=Path.GetDirectoryName(part))
    if ((Directory.Exists(part) || File.Exists(part)) && (File.GetAttributes(part)&FileAttributes.ReparsePoint)!=0) throw new IOException("核心路径不能包含链接："+part);
  }
  /// <summary>
  /// Keeps only the last segment after trimming trailing separators, so "a\b\" yields "b". This
  /// keeps the install target a single child of Root.
  /// </summary>
  static string Name(string value) {
   var name=Path.GetFileName(value.TrimEnd('\\','/'));
   if (string.IsNullOrWhiteSpace(name) || name=="." || name==".." || name.IndexOfAny(Path.GetInvalidFileNameChars())>=0) throw new InvalidDataException("核心目录名称无效");
   return name;
  }
  /// <summary>
  /// Returns the first subdirectory whose trimmed marker equals the hash, ignoring case, and null
  /// when Root is missing or nothing matches.
  /// </summary>
  public string Find(string hash) {
   if (!Hash(hash)) throw new InvalidDataException("核心包缺少有效 MD5");
   NoLinks(Root);
   if (!Directory.Exists(Root)) return null;
   // Skipping dot-prefixed names hides the .install-* staging directories, so a half-copied core
   // is never returned.
   foreach (var directory in Directory.GetDirectories(Root).Where(x=>!Path.GetFileName(x).StartsWith("."))) {
    if ((File.GetAttributes(directory)&FileAttributes.ReparsePoint)!=0) continue;
    var marker=Path.Combine(directory,".verified");
    // The 128-byte cap keeps ReadAllText small, since a valid marker is only 32 characters plus
    // whitespace.
    if (!File.Exists(marker) || new FileInfo(marker).Length>128) continue;
    NoLinks(marker);
    if (File.ReadAllText(marker).Trim().Equals(hash,StringComparison.OrdinalIgnoreCase)) return directory;
   }
   return null;
  }
  /// <summary>
  /// The trailing separator stops a sibling such as C:\x\exts2\a from matching C:\x\exts. Root
  /// itself is not counted as contained.
  /// </summary>
  public bool Contains(string path) { return !string.IsNullOrEmpty(path) && Path.GetFullPath(path).StartsWith(Root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase); }
  /// <summary>
  /// Does an iterative depth-first listing with a stack and rejects links on every entry. It throws
  /// once listed files plus pending directories exceed 20000.
  /// </summary>
  static string[] Files(string directory) {
   NoLinks(directory);
   var result=new List<string>(); var stack=new Stack<string>(); stack.Push(directory);
   while (stack.Count>0) {
    var current=stack.Pop();
    foreach (var item in Directory.GetFileSystemEntries(current)) {
     NoLinks(item);
     if (Directory.Exists(item)) stack.Push(item); else result.Add(item);
     if (result.Count+stack.Count>20000) throw new IOException("核心目录文件过多");
    }
   }
   return result.ToArray();
  }
  /// <summary>
  /// Repeated calls with the same hash are idempotent. Under the lock, an existing match is
  /// returned before anything is copied.
  /// </summary>
  public string Install(string payload,string hash,string name,CancellationToken token) {
   if (!Hash(hash)) throw new InvalidDataException("核心包缺少有效 MD5");
   payload=Path.GetFullPath(payload); name=Name(name);
   lock(installGate) {
    token.ThrowIfCancellationRequested();
    var existing=Find(hash); if (existing!=null) return existing;
    var sourceFiles=Files(payload);
    if (!sourceFiles.Any(p=>Path.GetFileName(p).Equals("bravato.dll",StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("核心目录缺少 bravato.dll");
    Directory.CreateDirectory(Root);
    var target=J.ChildPath(Root,name);
    // Name collisions are tried in order: name, then name_ plus the first 8 hash characters, then
    // name_ plus the full hash. If all three exist, the next check throws.
    if (Directory.Exists(target)) target=J.ChildPath(Root,name+"_"+hash.Substring(0,8));
    if (Directory.Exists(target)) target=J.ChildPath(Root,name+"_"+hash);
    if (Directory.Exists(target)) throw new IOException("核心目标目录已存在且校验信息不匹配："+target);
    var staging=J.ChildPath(Root,".install-"+Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(staging);
    try {
     foreach (var source in sourceFiles) {
      token.ThrowIfCancellationRequested();
      // Strips the payload prefix and its separator, so payload C:\p with source C:\p\x\a.dll
      // gives x\a.dll. The payload's own marker is skipped, so only the freshly written one
      // counts.
      var relative=source.Substring(payload.TrimEnd('\\').Length+1);
      if (relative==".verified") continue;
      var destination=J.ChildPath(staging,relative); Directory.CreateDirectory(Path.GetDirectoryName(destination));
      using (var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete))
      using (var output=File.Create(destination)) {
       var buffer=new byte[1048576]; int read;
       while ((read=input.Read(buffer,0,buffer.Length))>0) { token.ThrowIfCancellationRequested(); output.Write(buffer,0,read); }
      }
     }
     // The marker is written after every file has been copied. Because staging lies under Root,
     // the move to the target is a rename on the same volume.
     File.WriteAllText(Path.Combine(staging,".verified"),hash.ToLowerInvariant());
     token.ThrowIfCancellationRequested();
     Directory.Move(staging,target);
     return target;
    } finally { if (Directory.Exists(staging)) { NoLinks(staging); Directory.Delete(staging,true); } }
   }
  }
  /// <summary>
  /// Requires exactly one bravato.dll, and its containing folder becomes the payload. A folder
  /// named by a hash is renamed, so hash abcdef12... gives core_abcdef12.
  /// </summary>
  public string ImportLegacy(string directory,string hash,CancellationToken token) {
   var existing=Find(hash); if(existing!=null){RetireLegacy(directory); return existing;}
   var core=Files(directory).Where(p=>Path.GetFileName(p).Equals("bravato.dll",StringComparison.OrdinalIgnoreCase)).ToArray();
   if(core.Length!=1) throw new InvalidDataException("旧核心目录的 bravato.dll 不存在或不唯一");
   var payload=Path.GetDirectoryName(core[0]); var name=Path.GetFileName(payload);
   if(Hash(name)) name="core_"+hash.Substring(0,8);
   var result=Install(payload,hash,name,token);
   RetireLegacy(directory);
   return result;
  }
  /// <summary>
  /// Keeps a .migrated copy without overwriting an earlier one, then deletes the marker, so Migrate
  /// skips this directory afterwards.
  /// </summary>
  static void RetireLegacy(string directory) {
   var marker=Path.Combine(directory,".verified"); var retired=marker+".migrated";
   NoLinks(marker); NoLinks(retired);
   if(File.Exists(marker)){ if(!File.Exists(retired))File.Copy(marker,retired); File.Delete(marker); }
  }
  /// <summary>
  /// Only cache subdirectories named by a hash whose marker repeats that hash are imported. Other
  /// failures are logged and skipped, while cancellation propagates.
  /// </summary>
  public int Migrate(CancellationToken token,Action<string> log) {
   var root=Path.Combine(settings.Root,"cache"); if(!Directory.Exists(root))return 0; NoLinks(root); int count=0;
   foreach(var directory in Directory.GetDirectories(root)){
    token.ThrowIfCancellationRequested(); var hash=Path.GetFileName(directory); if(!Hash(hash))continue;
    try{
     NoLinks(directory); var marker=Path.Combine(directory,".verified");
     if(!File.Exists(marker)||new FileInfo(marker).Length>128)continue; NoLinks(marker);
     if(!File.ReadAllText(marker).Trim().Equals(hash,StringComparison.OrdinalIgnoreCase))continue;
     var target=ImportLegacy(directory,hash,token); count++; log("已迁移本地核心："+target);
    }catch(OperationCanceledException){throw;}catch(Exception exception){log("旧核心迁移未完成："+exception.Message);}
   }
   return count;
  }
  /// <summary>
  /// Replaces both separator forms of the old exts payload path with the installed directory.
  /// </summary>
  public string Template(string template,string payloadName,string installed) {
   foreach(var old in new[]{@"{app}\exts\"+payloadName,@"{app}/exts/"+payloadName}) template=template.Replace(old,installed);
   return template;
  }
  /// <summary>
  /// Returns launch unchanged when exe is already under Root or no valid hash comes from
  /// task.corehash or the root folder name. Otherwise it installs the dll's folder and writes the
  /// rewritten paths into copy rather than launch.
  /// </summary>
  public Dictionary<string,object> Relocate(Dictionary<string,object> launch,CancellationToken token) {
   if(Contains(J.S(launch,"exe"))) return launch;
   var hash=J.S(J.Map(J.Get(launch,"task")),"corehash"); if(!Hash(hash)) hash=Path.GetFileName(J.S(launch,"root"));
   if(!Hash(hash)) return launch;
   var oldDll=J.S(launch,"dll"); var payload=Path.GetDirectoryName(oldDll); var old=Path.GetFileName(payload);
   var installed=Install(payload,hash,Hash(old)?"core_"+hash.Substring(0,8):old,token);
   // The exe must sit under the payload folder so that its relative path can be re-rooted in the
   // installed directory.
   if(!Path.GetFullPath(J.S(launch,"exe")).StartsWith(Path.GetFullPath(payload).TrimEnd('\\')+@"\",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("核心程序与适配器不在同一目录");
   var copy=J.Clone(launch); copy["exe"]=J.ChildPath(installed,J.S(launch,"exe").Substring(payload.TrimEnd('\\').Length+1));
   // The new root is Root's parent, so Root C:\d\exts gives C:\d, and the old root prefix in the
   // template is swapped for it.
   copy["dll"]=Path.Combine(installed,"bravato.dll"); copy["template"]=Template(J.S(launch,"template"),old,installed).Replace(J.S(launch,"root")+@"\",Path.GetDirectoryName(Root)+@"\");
   copy["root"]=Path.GetDirectoryName(Root); return copy;
  }
 }

 public sealed class CoreUpdates {
  readonly Settings settings;
  readonly Catalog catalog;
  public CoreUpdates(Settings settings,Catalog catalog) { this.settings=settings; this.catalog=catalog; }
  /// <summary>
  /// Names come from installed cores, ready cores and the current task, with the empty name
  /// removed. With no names, it returns true without refreshing.
  /// </summary>
  public bool Check(CancellationToken token) {
   var names=new HashSet<string>(catalog.Cores().Where(catalog.Installed).Concat(catalog.ReadyCores()).Select(c=>J.S(c,"corename")),StringComparer.OrdinalIgnoreCase);
   names.Add(J.S(settings.Task(),"corename")); names.Remove("");
   if(names.Count==0)return true; catalog.RefreshCores(token); bool complete=true;
   // Picks the highest corever per name, ignoring case. A prefetch failure other than cancellation
   // marks the result incomplete, but the remaining names are still tried.
   foreach(var group in catalog.Cores().Where(c=>names.Contains(J.S(c,"corename"))).GroupBy(c=>J.S(c,"corename"),StringComparer.OrdinalIgnoreCase).Select(g=>g.OrderByDescending(c=>J.I(c,"corever")).First())){
    token.ThrowIfCancellationRequested(); try{catalog.Prefetch(group,token);}catch(OperationCanceledException){throw;}catch(Exception){complete=false;}
   }
   return complete;
  }
  /// <summary>
  /// Makes the first check after 30 seconds, then waits 5 minutes after success or 1 minute after
  /// failure. Cancellation during the delay or a check ends the loop quietly.
  /// </summary>
  public async Task Run(CancellationToken token) { try{TimeSpan wait=TimeSpan.FromSeconds(30);for(;;){await Task.Delay(wait,token);bool ok;try{ok=Check(token);}catch(OperationCanceledException){throw;}catch(Exception){ok=false;}wait=TimeSpan.FromMinutes(ok?5:1);}}catch(OperationCanceledException){} }
 }
}
