/*
 * Holds the client's persisted configuration and several Windows helpers built around it. Settings
 * loads a JSON config from its root folder, runs migration, fills defaults and hands out copies
 * under a lock. Every change goes through Update, which validates the copy and atomically rewrites
 * the file before swapping it in. ComputerIdentity reads and changes the machine name, relaunching
 * the executable elevated when the process lacks administrator rights and getting the outcome back
 * through a result file. ConsoleEmbedding moves a console window from a host's process tree into a
 * panel, and CorePoolStatus polls a core's local API in the background to tell which allowed pool
 * is live.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
namespace Bravato.Client{
public sealed class Settings{
/// <summary>
/// data is only replaced as a whole inside Update, under gate, so a Snapshot never sees a
/// half-applied change.
/// </summary>
readonly object gate=new object();Dictionary<string,object> data;public readonly bool ResumeMigration;public readonly bool Migrated;
public readonly string Root,FileName;
public Settings(string root){Root=Path.GetFullPath(root);Directory.CreateDirectory(Root);FileName=Path.Combine(Root,"bravato.config");
data=File.Exists(FileName)?J.Map(J.Read(File.ReadAllText(FileName,Encoding.UTF8))):new Dictionary<string,object>();
// Migrated is computed before ClientMigration.Apply runs, so it reflects the config as it was
// loaded. Defaults are filled only after migration, so migrated values win over them.
Migrated=File.Exists(Path.Combine(Root,"bravato-migration.json"))||ClientMigration.IsLegacy(data);ResumeMigration=ClientMigration.Apply(Root,data);
// Default only adds missing keys and the constructor never calls Update, so these defaults stay in
// memory until the next saved change.
Default("ver",461);Default("worker",Environment.MachineName);Default("autostart",false);Default("autorun",false);Default("auto_detect_server",true);Default("DefaultSvrIp","");
Default("qk_user","");Default("cloud_url","https://miningcloud.example");Default("wait",15);Default("bill","");Default("std_oc",new Dictionary<string,object>());
Default("client_id",Guid.NewGuid().ToString("N"));Default("listen_port",9168);Default("controller_port",9169);Default("http_port",9166);Default("client_version","5.0.34");}
void Default(string key,object value){if(!data.ContainsKey(key))data[key]=value;}
public Dictionary<string,object> Snapshot(){lock(gate)return J.Clone(data);}
/// <summary>
/// The change runs on a clone, so if the action, validation or the write throws, both data and the
/// file keep their old contents. When the worker value is unchanged, the strict name check is
/// skipped, so a name with spaces that was stored earlier still saves; length and control
/// characters are checked regardless.
/// </summary>
public void Update(Action<Dictionary<string,object>> action){lock(gate){var c=J.Clone(data);action(c);Validate(c,J.S(c,"worker","")==J.S(data,"worker",""));J.Atomic(FileName,J.Write(c));data=c;}}
public static void ValidateWorkerName(string value){if(string.IsNullOrEmpty(value)||value.Length>64||value.Any(char.IsWhiteSpace)||value.Any(char.IsControl))throw new ArgumentException("设备名、矿工名须为 1–64 个字符，不能包含空格、换行或制表符");}
public static void Validate(Dictionary<string,object> d,bool preserveLegacyWorker=false){
// The strict check adds a ban on whitespace on top of the 1–64 length and no-control-character
// rule that follows, which applies in every case.
if(!preserveLegacyWorker)ValidateWorkerName(d.S("worker",""));string w=d.S("worker","");if(w.Length==0||w.Length>64||w.Any(char.IsControl))throw new ArgumentException("矿工名长度须为 1–64，不能包含控制字符");
Uri uri;if(!Uri.TryCreate(d.S("cloud_url",""),UriKind.Absolute,out uri)||(uri.Scheme!="http"&&uri.Scheme!="https")||uri.UserInfo!="")throw new ArgumentException("云端地址必须为 HTTP/HTTPS 地址");
foreach(string k in new[]{"listen_port","controller_port","http_port"})if(d.I(k,0)<1||d.I(k,0)>65535)throw new ArgumentException(k+" 端口无效");
if(d.S("qk_user","")!=""&&d.I("qk_user",-1)<0)throw new ArgumentException("跨网群控账号须为数字");
if(d.I("wait",15)<0||d.I("wait",15)>3600)throw new ArgumentException("启动等待时间超出范围");
if(d.D("RebootInterval2",0)<0||d.D("RebootInterval2",0)>8760||d.D("RebootSpeed",0)<0)throw new ArgumentException("自动重启参数超出范围");
}
/// <summary>
/// The bill names a section of the config. If no key matches exactly, the first key that matches
/// ignoring case is used, e.g. bill "ETC" finds a section stored as "etc". With no section at all,
/// every field falls back to empty or 0.
/// </summary>
public Dictionary<string,object> Task(){var all=Snapshot();string bill=all.S("bill","");var std=J.Map(J.Get(all,bill));if(std.Count==0){var key=all.Keys.FirstOrDefault(k=>k.Equals(bill,StringComparison.OrdinalIgnoreCase));if(key!=null)std=J.Map(J.Get(all,key));}
// pool_server prefers the section's server1 and otherwise uses the top-level server value.
return new Dictionary<string,object>{{"bill",all.S("bill","")},{"corename",std.S("core","")},{"corever",std.I("corever",0)},{"corehash",std.S("corehash","")},{"wallet",std.S("wallet","")},{"backup_pool_server",std.S("backup_pool_server","")},{"pool_name",std.S("pool1","")},{"pool_server",std.S("server1",all.S("server",""))},{"pool_viewurl",std.S("viewurl","")},{"pool_add_params",std.S("pool_add_params","")},{"pool_scheme",std.S("pool_scheme","")},{"params",all.S("add_params","")}};
}
/// <summary>
/// This is the inverse of Task. pool_server is written to both the top-level server and the
/// section's server1, and other keys already in the section are kept.
/// </summary>
public void SaveTask(Dictionary<string,object> t){Update(d=>{string bill=t.S("bill","");d["bill"]=bill;d["add_params"]=t.S("params","");d["server"]=t.S("pool_server","");var std=J.Map(J.Get(d,bill));std["core"]=t.S("corename","");std["corever"]=t.I("corever",0);std["corehash"]=t.S("corehash","");std["wallet"]=t.S("wallet","");std["backup_pool_server"]=t.S("backup_pool_server","");std["pool1"]=t.S("pool_name","");std["server1"]=t.S("pool_server","");std["viewurl"]=t.S("pool_viewurl","");std["pool_add_params"]=t.S("pool_add_params","");std["pool_scheme"]=t.S("pool_scheme","");d[bill]=std;});}
}
// Constants and validation are platform-independent; registry round trip is Windows-only.
public static class ComputerIdentity{
const string ComputerPath=@"SYSTEM\CurrentControlSet\Control\ComputerName\ComputerName";
const string TcpPath=@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
[DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)][return:MarshalAs(UnmanagedType.Bool)][PreserveSig]static extern bool SetComputerNameEx(int kind,string name);
/// <summary>
/// Example: "rig-01" passes, while "1234" (all digits), "-rig" (leading hyphen) and "rig_1"
/// (underscore) are rejected. The value is returned so callers can validate and use it in one step.
/// </summary>
public static string Validate(string value){string s=value??"";if(s.Length<1||s.Length>15||s.Any(c=>!(c>='a'&&c<='z')&&!(c>='A'&&c<='Z')&&!(c>='0'&&c<='9')&&c!='-')||s.All(char.IsDigit)||s[0]=='-'||s[s.Length-1]=='-')throw new ArgumentException("计算机名须为 1–15 个英文字母、数字或连字符，不能全为数字，首尾不能是连字符");return s;}
/// <summary>
/// A missing key or value reads as an empty string rather than null.
/// </summary>
static string Read(string path,string key){using(var k=Registry.LocalMachine.OpenSubKey(path))return k==null?"":Convert.ToString(k.GetValue(key,""));}
/// <summary>
/// If the configured name cannot be read, the running name stands in, so pending is then false.
/// </summary>
public static Dictionary<string,object> Read(){string active=Environment.MachineName,cn=Read(ComputerPath,"ComputerName"),dns=Read(TcpPath,"NV Hostname");if(cn=="")cn=active;return Snapshot(active,cn,dns);}
/// <summary>
/// pending is true when the configured name differs from the running one ignoring case, e.g.
/// configured "RIG2" while running as "RIG1".
/// </summary>
public static Dictionary<string,object> Snapshot(string active,string configured,string dns){return new Dictionary<string,object>{{"computer_name",configured},{"computer_name_active",active},{"computer_name_pending",!configured.Equals(active,StringComparison.OrdinalIgnoreCase)},{"computer_name_dns",dns}};}
/// <summary>
/// Both the configured name and the DNS host name must equal the target; the running name is not
/// checked.
/// </summary>
public static bool Matches(Dictionary<string,object> report,string name){return report.S("computer_name","").Equals(name,StringComparison.OrdinalIgnoreCase)&&report.S("computer_name_dns","").Equals(name,StringComparison.OrdinalIgnoreCase);}
/// <summary>
/// If the name is already in place, it returns without any prompt. Administrators set it directly;
/// others relaunch the executable with the runas verb and wait up to 120 seconds for a JSON result
/// file named with a fresh GUID.
/// </summary>
public static void Request(string root,string value){string name=Validate(value);if(Matches(Read(),name))return;
if(new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)){ApplyName(name);return;}
string result=Path.Combine(root,"runtime","computer-name-"+Guid.NewGuid().ToString("N")+".json");Directory.CreateDirectory(Path.GetDirectoryName(result));
try{var info=new ProcessStartInfo(Program.Executable,"--set-computer-name "+J.Quote(name)+" --data "+J.Quote(root)+" --result "+J.Quote(result)){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden};
using(var p=Process.Start(info)){if(!p.WaitForExit(120000))throw new TimeoutException("修改计算机名尚未返回结果，请检查矿机上的管理员确认窗口");if(!File.Exists(result))throw new IOException("修改计算机名没有返回结果");var r=J.Map(J.Read(File.ReadAllText(result,Encoding.UTF8)));if(!r.B("ok"))throw new IOException(r.S("error"));}}
catch(Win32Exception e){if(e.NativeErrorCode==1223)throw new IOException("未确认管理员权限，计算机名未修改");throw new IOException("无法申请修改计算机名的管理员权限："+e.Message,e);}
// The registry is read again after the elevated process exits, so a result file that says ok is
// not enough on its own.
if(!Matches(Read(),name))throw new IOException("计算机名保存后读回不一致，请检查系统权限");}
/// <summary>
/// Error 5 gets a message about administrator rights. Reading the name back catches a call that
/// succeeds but does not change what Matches sees.
/// </summary>
static void ApplyName(string name){Validate(name);if(!SetComputerNameEx(5,name)){int e=Marshal.GetLastWin32Error();throw new IOException(e==5?"修改计算机名需要管理员权限":"修改计算机名失败："+new Win32Exception(e).Message);}if(!Matches(Read(),name))throw new IOException("计算机名保存后读回不一致，请检查系统策略");}
/// <summary>
/// Entry point for the elevated process: it always writes a result file that Request reads and
/// returns 0 on success or 1 on failure, with the exception message carried in error.
/// </summary>
public static int Apply(string name,string result){try{ApplyName(Validate(name));J.Atomic(result,J.Write(new Dictionary<string,object>{{"ok",true}}));return 0;}catch(Exception e){J.Atomic(result,J.Write(new Dictionary<string,object>{{"ok",false},{"error",e.Message}}));return 1;}}
}
public static class ConsoleEmbedding{
/// <summary>
/// attached is the embedded console window and owner is the host process id it was found for;
/// together they let later calls skip the search.
/// </summary>
static IntPtr attached;static int owner;
[StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]struct ProcessEntry{public uint size,usage,pid;public IntPtr heap;public uint module,threads,parent;public int priority;public uint flags;[MarshalAs(UnmanagedType.ByValTStr,SizeConst=260)]public string exe;}
[DllImport("kernel32")]static extern IntPtr CreateToolhelp32Snapshot(uint flags,uint pid);
[DllImport("kernel32",CharSet=CharSet.Unicode)]static extern bool Process32FirstW(IntPtr h,ref ProcessEntry e);
[DllImport("kernel32",CharSet=CharSet.Unicode)]static extern bool Process32NextW(IntPtr h,ref ProcessEntry e);
[DllImport("kernel32")]static extern bool CloseHandle(IntPtr h);
delegate bool WindowCallback(IntPtr w,IntPtr p);
[DllImport("user32")]static extern bool EnumWindows(WindowCallback cb,IntPtr p);
[DllImport("user32")]static extern uint GetWindowThreadProcessId(IntPtr w,out uint pid);
[DllImport("user32",CharSet=CharSet.Unicode)]static extern int GetClassName(IntPtr w,StringBuilder name,int max);
[DllImport("user32")]static extern IntPtr SetParent(IntPtr child,IntPtr parent);
[DllImport("user32")]static extern bool MoveWindow(IntPtr w,int x,int y,int width,int height,bool repaint);
[DllImport("user32")]static extern bool ShowWindow(IntPtr w,int command);
[DllImport("user32")]static extern bool IsWindow(IntPtr w);
[DllImport("user32",EntryPoint="GetWindowLongPtrW")]static extern IntPtr GetWindowLongPtr(IntPtr w,int index);
[DllImport("user32",EntryPoint="SetWindowLongPtrW")]static extern IntPtr SetWindowLongPtr(IntPtr w,int index,IntPtr value);
public static void Attach(int host,Panel panel){if(host<=0||!panel.Visible)return;
// The search runs again only when the host changes or the window has been destroyed. Parent links
// come from one process snapshot, and the id set grows until a full pass adds nothing, e.g. host
// 100, child 200, grandchild 300 all end up in ids whatever order the snapshot lists them.
if(owner!=host||!IsWindow(attached)){attached=IntPtr.Zero;owner=host;var parent=new Dictionary<uint,uint>();var snap=CreateToolhelp32Snapshot(2,0);if(snap==new IntPtr(-1))return;try{var entry=new ProcessEntry();entry.size=(uint)Marshal.SizeOf(entry);if(Process32FirstW(snap,ref entry))do{parent[entry.pid]=entry.parent;}while(Process32NextW(snap,ref entry));}finally{CloseHandle(snap);}var ids=new HashSet<uint>{(uint)host};bool grew;do{grew=false;foreach(var item in parent)if(ids.Contains(item.Value))grew|=ids.Add(item.Key);}while(grew);
// The first window of class ConsoleWindowClass owned by any process in the tree is taken, and
// returning false stops the enumeration.
EnumWindows((w,_)=>{uint pid;GetWindowThreadProcessId(w,out pid);if(!ids.Contains(pid))return true;var name=new StringBuilder(80);GetClassName(w,name,80);if(name.ToString()!="ConsoleWindowClass")return true;attached=w;return false;},IntPtr.Zero);
// After reparenting, the standard popup, caption and sizing-frame style bits are cleared and the
// child bit is set, so the console draws inside the panel. A docked placeholder label is hidden.
if(attached!=IntPtr.Zero){SetParent(attached,panel.Handle);long style=GetWindowLongPtr(attached,-16).ToInt64();SetWindowLongPtr(attached,-16,new IntPtr((style&~(0x80000000L|0x00C00000L|0x00040000L))|0x40000000L));foreach(Control ctl in panel.Controls)if(ctl is Label&&ctl.Dock==DockStyle.Fill)ctl.Hide();}
}
// Leave a 20 pixel footer hot zone so left-clicking near the lower edge
// cannot select text inside the borderless console window.
if(attached!=IntPtr.Zero){MoveWindow(attached,0,0,panel.ClientSize.Width,Math.Max(1,panel.ClientSize.Height-20),true);ShowWindow(attached,5);}}
}
public sealed class CorePoolStatus{
/// <summary>
/// next throttles reads, observed stamps the last finished read, pending is the read in flight, and
/// identity is the session:port key the cached state belongs to.
/// </summary>
readonly Func<int,string[],string> read;DateTime next,observed;Task<string> pending;string identity="",current="";
public CorePoolStatus():this(Read){}
public CorePoolStatus(Func<int,string[],string> reader){read=reader;}
/// <summary>
/// A result is trusted for 15 seconds after it arrived, e.g. a value observed at 10:00:00 is
/// dropped at 10:00:16.
/// </summary>
public string Current(DateTime now){return now-observed<=TimeSpan.FromSeconds(15)?current:"";}
public string Poll(string session,int port,string[] allowed,DateTime now){
string key=port>0&&!string.IsNullOrEmpty(session)?session+":"+port:"";
// A new session or port drops the cached result and any read in flight, so an old core's answer
// cannot show for a new one.
if(identity!=key){identity=key;pending=null;current="";next=observed=DateTime.MinValue;}
if(key=="")return "";
// A finished read sets current; a faulted or cancelled read clears it, and observed moves to now
// either way.
if(pending!=null&&pending.IsCompleted){current=pending.Status==TaskStatus.RanToCompletion?pending.Result:"";if(pending.IsFaulted){var error=pending.Exception;}observed=now;pending=null;}
// Only one read runs at a time, at most every 5 seconds. allowed is cloned so changes by the
// caller cannot reach the background read.
if(pending==null&&now>=next){next=now.AddSeconds(5);var endpoints=(string[])allowed.Clone();pending=System.Threading.Tasks.Task.Run(()=>read(port,endpoints));}
return Current(now);}
public static int ApiPort(string core,string command){
if(!Regex.IsMatch(core??"",@"\A(?:odbpminer|odbminer|odbsminer)_",RegexOptions.IgnoreCase))return 0;
var found=Regex.Matches(command??"",@"(?:^|\s)--api-port(?:\s+|=)""?(\d+)""?(?=\s|$)");
// Example: core "odbminer_x" with no --api-port yields 21373, "--api-port 4000" yields 4000, and a
// flag in a form the pattern misses yields 0. When the flag appears more than once, the last one
// wins.
if(found.Count==0)return (command??"").Contains("--api-port")?0:21373;
int port;return int.TryParse(found[found.Count-1].Groups[1].Value,out port)&&port>0&&port<=65535?port:0;}
/// <summary>
/// connected must be a real boolean true. The reported pool is matched against the allowed
/// endpoints through SameEndpoint, and the first one that matches is returned.
/// </summary>
public static string Match(string json,string[] allowed){var d=J.Map(J.Read(json));if(!(d.Get("connected") is bool)||!d.B("connected"))return "";string endpoint=d.S("pool");return allowed.FirstOrDefault(p=>p!=""&&BackupPool.SameEndpoint(p,endpoint))??"";}
public static string Read(int port,string[] allowed){if(port<1||port>65535)return "";
try{var request=(HttpWebRequest)WebRequest.Create("http://127.0.0.1:"+port+"/api.json");request.Proxy=null;request.AllowAutoRedirect=false;request.Timeout=1500;request.ReadWriteTimeout=1500;
using(var response=(HttpWebResponse)request.GetResponse())using(var stream=response.GetResponseStream())using(var buffer=new MemoryStream()){
if(response.StatusCode!=HttpStatusCode.OK)return "";
var chunk=new byte[8192];int n;var clock=Stopwatch.StartNew();
// The body is capped at 1 MiB and at 2 seconds of total reading; going past either gives an empty
// result instead of a partial parse.
while((n=stream.Read(chunk,0,chunk.Length))>0){if(buffer.Length+n>1048576||clock.ElapsedMilliseconds>2000)return "";buffer.Write(chunk,0,n);}
return Match(Encoding.UTF8.GetString(buffer.ToArray()),allowed);}}
catch(WebException){}catch(IOException){}catch(ArgumentException){}catch(InvalidOperationException){}
return "";}
public static string Display(Dictionary<string,object> runtime,Dictionary<string,object> task){
// The pool name falls back to the server when no name is stored.
string active=runtime.S("active_pool"),server=task.S("pool_server"),name=task.S("pool_name",server);
if(!runtime.B("running"))return name;
// Example: running on the task's own server shows its name, a different live endpoint shows that
// endpoint, and the backup pool gets the backup prefix.
if(active!="")return runtime.B("on_backup_pool")?"备用 · "+active:(BackupPool.SameEndpoint(active,server)?name:active);
// With no live pool reported, the label says the pool is unconfirmed only when the core manages
// pools itself; otherwise it shows the configured name.
return runtime.B("pool_managed_by_core")?"当前矿池待确认":name;}
}
}
