/*
 * Reads the page-file configuration through WMI and rewrites the registry's PagingFiles value so
 * that one drive gets a page file of fixed size. Request runs without elevation: it validates the
 * input, starts Program.Executable again with --set-pagefile under the runas verb, waits for it,
 * and reads a JSON result file. Apply runs in that elevated process. It checks for admin rights
 * and a suitable drive, takes a machine-wide mutex, snapshots the state with Read and backs it up.
 * It then writes the planned list, reads it back and puts back the previous value on any mismatch
 * or error. The result file path is the only link between the two processes.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

namespace Bravato.Client{
 public static class VirtualMemory{
  const string RegistryPath="SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management";
  /// <summary>
  /// Connect is called here so that a failed WMI connection shows up before any query runs; the
  /// 10-second timeout applies to the connection options.
  /// </summary>
  static ManagementScope Scope(){var s=new ManagementScope(@"\\.\root\cimv2",new ConnectionOptions{EnablePrivileges=true,Timeout=TimeSpan.FromSeconds(10)});s.Connect();return s;}
  /// <summary>
  /// Returns the automatic-management flag, the configured sizes from Win32_PageFileSetting, the
  /// current allocations from Win32_PageFileUsage, and allocated_mb summed over all usage rows; for
  /// example, rows of 4096 and 2048 give 6144.
  /// </summary>
  public static Dictionary<string,object> Read(){
   var scope=Scope();var files=new List<Dictionary<string,object>>();var usage=new List<Dictionary<string,object>>();var automatic=false;long allocated=0;
   using(var q=new ManagementObjectSearcher(scope,new ObjectQuery("SELECT AutomaticManagedPagefile FROM Win32_ComputerSystem")))using(var rows=q.Get())foreach(ManagementObject row in rows)using(row)automatic=Convert.ToBoolean(row["AutomaticManagedPagefile"]);
   using(var q=new ManagementObjectSearcher(scope,new ObjectQuery("SELECT Name, InitialSize, MaximumSize FROM Win32_PageFileSetting")))using(var rows=q.Get())foreach(ManagementObject row in rows)using(row)files.Add(new Dictionary<string,object>{{"name",row["Name"]},{"initial_mb",row["InitialSize"]},{"maximum_mb",row["MaximumSize"]}});
   using(var q=new ManagementObjectSearcher(scope,new ObjectQuery("SELECT Name, AllocatedBaseSize FROM Win32_PageFileUsage")))using(var rows=q.Get())foreach(ManagementObject row in rows)using(row){long mb=Convert.ToInt64(row["AllocatedBaseSize"]);allocated+=mb;usage.Add(new Dictionary<string,object>{{"name",row["Name"]},{"allocated_mb",mb}});}
   return new Dictionary<string,object>{{"automatic",automatic},{"allocated_mb",allocated},{"files",files.ToArray()},{"usage",usage.ToArray()}};
  }
  /// <summary>
  /// Accepts "d:", "D:" or "d:\" and returns "D:\"; null, "D", "D:/" or "DE:" throw
  /// ArgumentException.
  /// </summary>
  public static string Drive(string value){if(value==null||value.Length<2||value.Length>3||!Char.IsLetter(value[0])||value[1]!=':'||(value.Length==3&&value[2]!='\\'))throw new ArgumentException("请选择本地磁盘盘符");return Char.ToUpperInvariant(value[0])+":\\";}
  /// <summary>
  /// The limit of 4096 GB gives 4194304 MB, which fits in an int. For example, 16 GB becomes 16384.
  /// </summary>
  public static int SizeMB(int gb){if(gb<1||gb>4096)throw new ArgumentException("虚拟内存须为 1–4096 GB");return checked(gb*1024);}
  public static void Request(string root,string drive,int gb){
   // Validating before the launch makes bad input fail without a UAC prompt; the GUID gives each
   // request its own result file under root\runtime.
   drive=Drive(drive);SizeMB(gb);var result=Path.Combine(root,"runtime","vmem-"+Guid.NewGuid().ToString("N")+".json");Directory.CreateDirectory(Path.GetDirectoryName(result));
   // The runas verb only works with UseShellExecute set to true, and each argument taken from the
   // caller is quoted with J.Quote.
   var info=new ProcessStartInfo(Program.Executable,"--set-pagefile "+J.Quote(drive)+" --size-gb "+gb+" --data "+J.Quote(root)+" --result "+J.Quote(result)){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden};
   using(var process=Process.Start(info)){
    // After the 120-second timeout the elevated process keeps running and can still write its
    // result file later.
    if(!process.WaitForExit(120000))throw new TimeoutException("设置窗口仍在等待，请完成 Windows 权限确认后查看结果");
    if(!File.Exists(result))throw new IOException("虚拟内存设置没有返回结果");
    // A result with no "ok" key counts as failure, and the error text is taken from the file.
    var r=J.Map(J.Read(File.ReadAllText(result,Encoding.UTF8)));if(!J.B(r,"ok",false))throw new IOException(J.S(r,"error","设置失败"));
   }
  }
  /// <summary>
  /// Only the growth beyond what a same-named page file already holds is counted, and 512 MB of
  /// free space is held back. For example, with mb 16384 and 4096 already allocated, 12288 MiB
  /// (12884901888 bytes) must fit in the free space minus 536870912 bytes. A negative requirement
  /// is clamped to 0.
  /// </summary>
  internal static void ValidateSpace(string name,int mb,long freeBytes,Dictionary<string,object> before){
   long allocated=0;foreach(var o in J.List(J.Get(before,"usage"))){var v=J.Map(o);if(J.S(v,"name","").Equals(name,StringComparison.OrdinalIgnoreCase))allocated=Math.Max(allocated,Convert.ToInt64(J.Get(v,"allocated_mb")));}
   long required=Math.Max(0,(mb-allocated)*1024L*1024L);
   long usable=Math.Max(0,freeBytes-512L*1024*1024);
   if(required>usable)throw new IOException("磁盘剩余空间不足，请减小虚拟内存或选择其他磁盘");
  }
  /// <summary>
  /// Drops the trailing "initial max" numbers, the surrounding quotes and a leading \??\, and
  /// expands environment variables; for example, "\??\C:\pagefile.sys 0 0" becomes
  /// "C:\pagefile.sys".
  /// </summary>
  static string EntryName(string value){string t=(value??"").Trim();var m=System.Text.RegularExpressions.Regex.Match(t,@"^(.*?)\s+\d+\s+\d+$");string name=Environment.ExpandEnvironmentVariables((m.Success?m.Groups[1].Value:t).Trim('"'));return name.StartsWith(@"\??\",StringComparison.Ordinal)?name.Substring(4):name;}
  /// <summary>
  /// The first entry whose path matches the name becomes "name mb mb", later matches are removed,
  /// entries starting "?:\" are dropped and every other entry is kept verbatim. With automatic
  /// management on, each page file currently in use that is not yet listed is added as "path 0 0".
  /// For example, ["?:\pagefile.sys"], target "D:\pagefile.sys" at 8192 and usage of
  /// C:\pagefile.sys give ["C:\pagefile.sys 0 0","D:\pagefile.sys 8192 8192"].
  /// </summary>
  internal static string[] PlanFiles(string[] original,string name,int mb,Dictionary<string,object> before){
   var result=new List<string>();bool replaced=false;string entry=name+" "+mb+" "+mb;
   foreach(string item in original){
    string path=EntryName(item);if(path.StartsWith("?:\\",StringComparison.Ordinal))continue;
    if(path.Equals(name,StringComparison.OrdinalIgnoreCase)){if(!replaced)result.Add(entry);replaced=true;}else result.Add(item);
   }
   if(J.B(before,"automatic",false)){foreach(var o in J.List(J.Get(before,"usage"))){string path=J.S(J.Map(o),"name","");if(path!=""&&!path.Equals(name,StringComparison.OrdinalIgnoreCase)&&!result.Any(e=>EntryName(e).Equals(path,StringComparison.OrdinalIgnoreCase)))result.Add(path+" 0 0");}}
   if(!replaced)result.Add(entry);return result.ToArray();
  }
  /// <summary>
  /// Compares the raw, unexpanded strings in order and ordinally; a missing value or one that is
  /// not a string array gives false.
  /// </summary>
  static bool SameFiles(RegistryKey key,string[] expected){var actual=key.GetValue("PagingFiles",null,RegistryValueOptions.DoNotExpandEnvironmentNames) as string[];return actual!=null&&actual.SequenceEqual(expected,StringComparer.Ordinal);}
  /// <summary>
  /// Returns 0 once success has been written to the result file; any exception is written as ok
  /// false with its message, and 1 is returned.
  /// </summary>
  public static int Apply(string root,string drive,int gb,string result){
   try{
    if(!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))throw new UnauthorizedAccessException("修改虚拟内存需要管理员权限");
    drive=Drive(drive);int mb=SizeMB(gb);DriveInfo d=new DriveInfo(drive);
    // Only a ready, fixed, NTFS-formatted drive is accepted.
    if(!d.IsReady||d.DriveType!=DriveType.Fixed||d.DriveFormat!="NTFS")throw new ArgumentException("请选择可写入的本地 NTFS 磁盘");
    // The Global\ name makes the mutex span all sessions, so two Apply runs cannot edit the value
    // at once. An abandoned mutex still passes ownership to this thread, so it counts as held.
    using(Mutex gate=new Mutex(false,@"Global\Bravato-Pagefile-Settings")){
     bool held=false;try{try{held=gate.WaitOne(30000);}catch(AbandonedMutexException){held=true;}if(!held)throw new IOException("另一个虚拟内存设置正在进行，请稍后重试");
      // One snapshot taken before the write feeds the space check, the plan and the backup.
      string name=drive+"pagefile.sys";var before=Read();ValidateSpace(name,mb,d.AvailableFreeSpace,before);
      using(var key=Registry.LocalMachine.OpenSubKey(RegistryPath,true)){
       if(key==null)throw new IOException("无法读取 Windows 虚拟内存设置");
       // Reading without expansion keeps the exact stored strings, so a restore writes back what
       // was there; a missing value is later treated as an empty list.
       var previousValue=key.GetValue("PagingFiles",null,RegistryValueOptions.DoNotExpandEnvironmentNames);
       if(previousValue!=null&&key.GetValueKind("PagingFiles")!=RegistryValueKind.MultiString)throw new IOException("Windows 分页文件配置格式无效");
       var previous=previousValue as string[]??new string[0];var next=PlanFiles(previous,name,mb,before);
       // The backup records whether the value existed and what it held, so a missing value can be
       // told apart from an empty one.
       before["paging_files_present"]=previousValue!=null;before["paging_files"]=previous;
       J.Atomic(Path.Combine(root,"system-backups","pagefile-"+DateTime.Now.ToString("yyyyMMdd-HHmmssfff")+"-"+Guid.NewGuid().ToString("N")+".json"),J.Write(before),true);
       // If writing or checking fails, the catch deletes the value or writes the previous list
       // back and then reads it again; a failed restore is appended to the error message, and the
       // original exception is kept as the inner one.
       try{
        key.SetValue("PagingFiles",next,RegistryValueKind.MultiString);key.Flush();
        // The write counts as applied only if WMI reports the target with initial and maximum both
        // equal to mb, automatic management is off, and the registry holds exactly the planned
        // list.
        var after=Read();bool any=J.List(J.Get(after,"files")).Any(e=>{var v=J.Map(e);return J.S(v,"name","").Equals(name,StringComparison.OrdinalIgnoreCase)&&J.I(v,"initial_mb",0)==mb&&J.I(v,"maximum_mb",0)==mb;});
        if(J.B(after,"automatic",false)||!any||!SameFiles(key,next))throw new IOException("Windows 虚拟内存设置读回值不符");
        J.Atomic(result,J.Write(new Dictionary<string,object>{{"ok",true},{"drive",drive},{"size_gb",gb},{"restart_required",true}}),true);
       }catch(Exception e){string cleanup="";try{if(previousValue==null)key.DeleteValue("PagingFiles",false);else key.SetValue("PagingFiles",previous,RegistryValueKind.MultiString);key.Flush();if(previousValue==null?key.GetValue("PagingFiles")!=null:!SameFiles(key,previous))throw new IOException("恢复读回值不符");}catch(Exception restore){cleanup="；恢复原设置失败："+restore.Message;}throw new IOException(e.Message+cleanup,e);}
      }
     }finally{if(held)gate.ReleaseMutex();}
    }
    return 0;
   }catch(Exception e){J.Atomic(result,J.Write(new Dictionary<string,object>{{"ok",false},{"error",e.Message}}),true);return 1;}
  }
 }
}
