/*
 * Runs rig-side system actions and network file downloads for a remote controller. SystemActions
 * writes or removes a per-user autorun entry, asks shutdown.exe to power off or reboot, and uses
 * netsh to pin the current IPv4 settings as static. FileTransfers validates file commands, queues
 * them and downloads each one into a hidden part file before committing it to its final path. A
 * JSON journal under the data root keeps recent jobs across restarts. Every change to the job
 * table, per-path locks and job fields happens under one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using TransferIO = Bravato.Transfers.TransferIO;
namespace Bravato.Client
{
    public static class SystemActions
    {
        /// <summary>
        /// Name of the value under the current user's Run key; SetAutorun uses this same name both
        /// to write the value and to delete it.
        /// </summary>
        const string ClientRunValue="BravatoClientReplica";
        public static void SetAutorun(bool enabled,string root)
        {
            // CreateSubKey opens the key or creates it if it does not exist. DeleteValue with
            // false does not throw when autorun was never set.
            using(RegistryKey key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                if(enabled)key.SetValue(ClientRunValue,J.Quote(Program.Executable)+" --data "+J.Quote(root));
                else key.DeleteValue(ClientRunValue,false);
        }
        /// <summary>
        /// Shutdown gets 60 s of notice and reboot gets 10 s.
        /// </summary>
        public static int PowerDelay(bool reboot)
        {
            if(!reboot)return 60;
            return 10;
        }
        /// <summary>
        /// For example, reboot=true gives "/r /t 10 /c" followed by the quoted notice, and false
        /// gives "/s /t 60 ...".
        /// </summary>
        public static string PowerArguments(bool reboot)
        {
            return (reboot?"/r":"/s")+
                " /t "+PowerDelay(reboot)+
                " /c \"轻松矿工群控请求\"";
        }
        public static void Power(bool reboot)
        {
            // Waits up to 10 s only for shutdown.exe to accept the request, not for the machine to
            // go down. A timeout or a non-zero exit code becomes an IOException.
            using(Process process=Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"shutdown.exe"),
                PowerArguments(reboot)){UseShellExecute=false,CreateNoWindow=true}))
                if(!process.WaitForExit(10000)||process.ExitCode != 0)
                    throw new IOException("Windows 未接受关机或重启请求，请检查权限");
        }
        /// <summary>
        /// The rig's network adapter: the first that is up, not loopback, and has an IPv4 address;
        /// null when there is none.
        /// </summary>
        public static NetworkInterface Adapter()
        {
            return NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n=>n.OperationalStatus==OperationalStatus.Up&&n.NetworkInterfaceType!=NetworkInterfaceType.Loopback&&
                n.GetIPProperties().UnicastAddresses.Any(u=>u.Address.AddressFamily==AddressFamily.InterNetwork));
        }
        /// <summary>
        /// Makes the adapter's current IPv4 address, mask, gateway and DNS servers static through
        /// netsh, and returns the address.
        /// </summary>
        public static string Static()
        {
            NetworkInterface nic=Adapter();if(nic==null)throw new IOException("没有找到可设置的网卡");
            IPInterfaceProperties ip=nic.GetIPProperties();UnicastIPAddressInformation a=ip.UnicastAddresses.First(u=>u.Address.AddressFamily==AddressFamily.InterNetwork);
            IPAddress gateway=ip.GatewayAddresses.Select(g=>g.Address).FirstOrDefault(g=>g.AddressFamily==AddressFamily.InterNetwork);
            // The gateway is appended only when an IPv4 one exists; without it netsh sets just the
            // address and mask.
            Netsh("interface ipv4 set address name="+J.Quote(nic.Name)+" static "+a.Address+" "+a.IPv4Mask+(gateway==null?"":" "+gateway));
            IPAddress[] dns=ip.DnsAddresses.Where(x=>x.AddressFamily==AddressFamily.InterNetwork).ToArray();
            // The first IPv4 DNS server replaces the list as primary and later ones are appended
            // by position. With three servers, the second gets index=2 and the third index=3. With
            // none, DNS is left untouched.
            for(int i=0;i<dns.Length;i++)Netsh("interface ipv4 "+(i==0?"set dnsservers name="+J.Quote(nic.Name)+" static "+dns[i]+" primary":"add dnsservers name="+J.Quote(nic.Name)+" "+dns[i]+" index="+(i+1)));
            return a.Address.ToString();
        }
        /// <summary>
        /// Each netsh step throws on failure, so Static stops at the first rejected step, and
        /// earlier steps stay applied.
        /// </summary>
        static void Netsh(string arguments){Run("netsh.exe",arguments,"Windows 未接受静态地址设置，请检查权限");}
        /// <summary>
        /// Runs a Windows program of the system folder; failure is thrown when it does not end within
        /// 30 s or ends with another exit code than 0.
        /// </summary>
        public static void Run(string program,string arguments,string failure)
        {
            using(Process process=Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,program),arguments){UseShellExecute=false,CreateNoWindow=true}))
                if(!process.WaitForExit(30000)||process.ExitCode != 0)
                    throw new IOException(failure);
        }
    }
    // One background queue bounds concurrent network transfers.
    public sealed class FileTransfers:IDisposable
    {
        /// <summary>
        /// State moves from queued to downloading, then verifying, then succeeded, or ends as
        /// failed or cancelled; journal restores use interrupted. Total of -1 means the size is
        /// unknown. Work is null for restored jobs and Cancel is null once a run has ended.
        /// </summary>
        sealed class Job
        {
            public Dictionary<string,object> Command;
            public string Id,State="queued",Message="等待传输",Path="";
            public long Bytes,Total=-1;
            public DateTime At=DateTime.UtcNow;
            public CancellationTokenSource Cancel;
            public Task Work;
        }
        /// <summary>
        /// Guards jobs, destinations and every Job field that is read or written across threads.
        /// </summary>
        readonly object gate=new object();
        /// <summary>
        /// At most two jobs download at once; the others wait here, where they can still be
        /// cancelled.
        /// </summary>
        readonly SemaphoreSlim slots=new SemaphoreSlim(2);
        /// <summary>
        /// One single-slot semaphore per final file path, compared without case, so two jobs that
        /// target the same file run one after the other. Entries are added here but never removed.
        /// </summary>
        readonly Dictionary<string,SemaphoreSlim> destinations=new Dictionary<string,SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string,Job> jobs=new Dictionary<string,Job>(StringComparer.OrdinalIgnoreCase);
        readonly Settings settings;
        readonly Action<string,int> log;
        readonly string journal;
        bool disposed;
        public FileTransfers(Settings settings,Action<string,int> log)
        {
            this.settings=settings;this.log=log;
            journal=Path.Combine(settings.Root,"transfers","jobs.json");
            try
            {
                // Each restored record that is not "succeeded" becomes "interrupted", because its
                // task did not survive the restart. Records whose id is not 32 hex characters are
                // dropped. A read error keeps whatever jobs were loaded before the failure.
                if(File.Exists(journal))
                    foreach(object value in J.List(J.Read(File.ReadAllText(journal))))
                    {
                        Dictionary<string,object> record=J.Map(value),command=J.Map(J.Get(record,"command"));
                        string id=J.S(command,"transfer_id","");
                        if(TransferIO.Hex(id,32))
                            jobs[id]=new Job{Id=id,Command=command,
                                State=J.S(record,"state","")=="succeeded"?"succeeded":"interrupted",
                                Message=J.S(record,"state","")=="succeeded"?"文件已接收":"客户端已重启，可重试继续传输",
                                Path=J.S(record,"path",""),Bytes=Number(J.Get(record,"bytes"),0),
                                Total=Number(J.Get(record,"total"),-1)};
                    }
            }catch(Exception){log("文件传输记录读取失败，可重新下发任务",1);}
        }
        public static long Number(object value,long fallback=0)
        {
            // Null or unconvertible input gives the fallback, e.g. "abc" gives fallback. Convert
            // rounds fractional numbers, so 12.7 becomes 13.
            try{return value==null?fallback:Convert.ToInt64(value);}catch{return fallback;}
        }
        public static void Validate(Dictionary<string,object> command)
        {
            if(!TransferIO.Hex(J.S(command,"transfer_id",""),32))
                throw new ArgumentException("文件任务编号无效");
            // A cancel only needs a valid id.
            if(J.S(command,"cmd","")=="cancel_file")return;
            TransferIO.FileName(J.S(command,"file_name",""));
            long size=Number(J.Get(command,"file_size"),-1);
            // -1 means size unknown; anything below that is rejected. An empty sha256 is allowed
            // here, but controller sources require one below.
            if(size<-1||(J.S(command,"sha256","")!=""&&!TransferIO.Hex(J.S(command,"sha256",""),64)))
                throw new ArgumentException("文件大小或校验值无效");
            if(J.S(command,"file_source","")=="controller")
            {
                IPAddress address;
                if(!TransferIO.Hex(J.S(command,"transfer_key",""),64)||
                   !TransferIO.Hex(J.S(command,"sha256",""),64)||size<0||
                   J.I(command,"httpport",0)<1||J.I(command,"httpport",0)>65535)
                    throw new ArgumentException("群控文件地址无效");
                // _controller_address must parse as IPv4, so controller downloads only work over
                // an IPv4 controller connection.
                if(!IPAddress.TryParse(J.S(command,"_controller_address",""),out address)||
                    address.AddressFamily != AddressFamily.InterNetwork)
                    throw new ArgumentException("文件任务需要局域网群控连接");
            }else if(J.S(command,"file_source","")=="url") TransferIO.Url(J.S(command,"file_url",""));
            else throw new ArgumentException("文件来源无效");
            string directory=J.S(command,"save_directory","");
            // Accepts only drive-rooted paths such as "D:\miner". "D:" is too short, and
            // "\\server\share" and relative paths fail the letter/colon/backslash check.
            if(directory!="" && (directory.Length<3 ||!char.IsLetter(directory[0])||
                directory[1]!=':'||directory[2]!='\\'||directory.Any(char.IsControl)))
                throw new ArgumentException("保存目录须为客户端本地绝对路径，留空保存到桌面");
        }
        void Save()
        {
            // Callers must hold gate. Only the 64 most recently updated jobs are persisted,
            // written through J.Atomic.
            J.Atomic(journal,J.Write(jobs.Values.OrderByDescending(j=>j.At).Take(64).Select(j=>
                new Dictionary<string,object>{{"command",j.Command},{"state",j.State},
                    {"path",j.Path},{"bytes",j.Bytes},{"total",j.Total}}).ToArray()),true);
        }
        public Dictionary<string,object>[] Snapshot()
        {
            // Running jobs come first, then the most recently updated ones, capped at 16 entries
            // for status reports.
            lock(gate)return jobs.Values
                .OrderBy(j=>j.Work!=null&&!j.Work.IsCompleted?0:1).ThenByDescending(j=>j.At).Take(16).Select(j=>
                new Dictionary<string,object>{
                    {"id",j.Id},{"attempt",J.S(j.Command,"transfer_attempt","")},
                    {"name",J.S(j.Command,"file_name","")},{"state",j.State},
                    {"message",j.Message},{"path",j.Path},{"bytes",j.Bytes},
                    {"total",j.Total},{"at",j.At.ToString("o")}}).ToArray();
        }
        public Task Submit(Dictionary<string,object> command,Action<Exception>completed=null)
        {
            // Validation runs before the lock, so bad commands throw ArgumentException without
            // touching the table.
            Validate(command);
            string id=J.S(command,"transfer_id","");
            lock(gate)
            {
                if(disposed)throw new ObjectDisposedException("文件传输");
                if(J.S(command,"cmd","")=="cancel_file")
                {
                    Job cancel;
                    // Only a job that is currently running has a token source. Cancelling an
                    // unknown or finished id is a silent no-op.
                    if(jobs.TryGetValue(id,out cancel)&&cancel.Cancel!=null)
                        cancel.Cancel.Cancel();
                    return Task.FromResult(0);
                }
                Job existing;
                // A repeated submit of a running id records the new attempt and shares the
                // existing task instead of starting a second download.
                if(jobs.TryGetValue(id,out existing)&&existing.Work!=null&&!existing.Work.IsCompleted)
                {
                    existing.Command["transfer_attempt"]=J.S(command,"transfer_attempt","");
                    return existing.Work;
                }
                // A previous success counts only while its file still exists. Otherwise the job is
                // replaced below and downloaded again.
                if(existing!=null&&existing.State=="succeeded"&&File.Exists(existing.Path))
                {
                    existing.Command["transfer_attempt"]=J.S(command,"transfer_attempt","");
                    Save();return Task.FromResult(0);
                }
                // Counts running or waiting jobs, so an eighth active job is the last one
                // accepted.
                if(jobs.Values.Count(j=>j.Work!=null&&!j.Work.IsCompleted)>=8)
                    throw new IOException("文件任务队列已满，请等待当前任务完成");
                Job job=new Job{Id=id,Command=J.Clone(command),Cancel=new CancellationTokenSource()};
                jobs[id]=job;
                // Keeps the 48 most recent finished jobs. The new job still has a null Work here,
                // but its At is the newest, so it always survives the pruning.
                foreach(Job old in jobs.Values.Where(j=>j.Work==null||j.Work.IsCompleted)
                    .OrderByDescending(j=>j.At).Skip(48).ToArray()) jobs.Remove(old.Id);
                Save();
                // Run takes gate later through State, so starting it inside the lock does not
                // deadlock.
                job.Work=Task.Run(()=>Run(job,completed));
                return job.Work;
            }
        }
        /// <summary>
        /// A bytes or total of -1 leaves the stored value unchanged. At is refreshed on every
        /// update, so Snapshot ordering follows the latest activity.
        /// </summary>
        void State(Job job,string state,string message,long bytes=-1,long total=-1)
        {
            lock(gate)
            {
                job.State=state;job.Message=message;job.At=DateTime.UtcNow;
                if(bytes>=0)job.Bytes=bytes;
                if(total>=0)job.Total=total;
            }
        }
        void Run(Job job,Action<Exception>completed)
        {
            bool slot=false,destination=false;
            SemaphoreSlim value=null;
            Exception failure=null;
            try
            {
                CancellationToken token=job.Cancel.Token;
                // The global slot is taken before the per-path lock, and both waits observe the
                // job's token. A cancel while queued ends in the cancelled state.
                slots.Wait(token);slot=true;
                Dictionary<string,object> command=job.Command;
                string folder=J.S(command,"save_directory","");
                if(folder=="") folder=J.S(settings.Snapshot(),"desktop_directory",Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                if(string.IsNullOrWhiteSpace(folder))
                    throw new IOException("无法找到当前用户桌面，请指定保存目录");
                folder=Path.GetFullPath(folder);
                Directory.CreateDirectory(folder);
                string final=Path.Combine(folder,TransferIO.FileName(J.S(command,"file_name","")));
                lock(gate)
                {
                    job.Path=final;
                    if(!destinations.TryGetValue(final,out value))
                        destinations[final]=value=new SemaphoreSlim(1);
                }
                value.Wait(token);destination=true;
                string expected=J.S(command,"sha256","");
                if(File.Exists(final))
                {
                    // An existing file with the expected hash counts as success without
                    // downloading. With no hash or a mismatch, overwrite must be set.
                    if(expected!=""&&TransferIO.Hash(final,token).Equals(expected,StringComparison.OrdinalIgnoreCase))
                    {State(job,"succeeded","同名文件已存在，校验一致",new FileInfo(final).Length,new FileInfo(final).Length);return;}
                    if(!J.B(command,"overwrite",false))throw new IOException("已有同名文件，请改名或勾选覆盖后重试");
                }
                // The part file depends only on the folder and the job id, so a retry of the same
                // id writes to the same path.
                string part=Path.Combine(folder,".dalnezo-transfer",job.Id+".part");
                string partFolder=Path.GetDirectoryName(part);
                Directory.CreateDirectory(partFolder);
                // Failing to hide the folder is ignored; the download still proceeds.
                try{File.SetAttributes(partFolder,File.GetAttributes(partFolder)|FileAttributes.Hidden);}
                catch(IOException){}catch(UnauthorizedAccessException){}
                string url=J.S(command,"file_source","")=="controller"?
                    "http://"+J.S(command,"_controller_address","")+":"+J.I(command,"httpport",0)+
                    "/transfers/"+J.S(command,"transfer_key",""):J.S(command,"file_url","");
                State(job,"downloading","正在接收文件");
                TransferIO.Download(url,part,Number(J.Get(command,"file_size"),-1),expected,token,
                    (bytes,total)=>State(job,"downloading","正在接收文件",bytes,total));
                // A cancel that arrives as the download finishes still stops before Commit touches
                // the final file.
                token.ThrowIfCancellationRequested();
                State(job,"verifying","正在完成校验");
                TransferIO.Commit(part,final,J.B(command,"overwrite",false));
                // A non-recursive delete fails while other jobs' part files remain, and that
                // failure is ignored.
                try{Directory.Delete(partFolder,false);}catch(IOException){}catch(UnauthorizedAccessException){}
                long length=new FileInfo(final).Length;
                State(job,"succeeded","已保存到："+final,length,length);
            }catch(OperationCanceledException ex){failure=ex;State(job,"cancelled","已取消，重试可继续传输");}
            catch(Exception ex){failure=ex;State(job,"failed",ex.Message);}
            finally
            {
                // The flags release only what was actually acquired, so an early failure does not
                // over-release a semaphore.
                if(destination)value.Release();
                if(slot)slots.Release();
                // Clearing Cancel under gate makes later cancel_file commands no-ops. Journal
                // write errors are logged and not rethrown, so completed still runs.
                lock(gate){job.Cancel.Dispose();job.Cancel=null;try{Save();}catch(Exception ex){log("文件传输记录保存失败："+ex.Message,1);}}
                log("文件传输"+(failure==null?"完成":"未完成")+"："+J.S(job.Command,"file_name","")+"；"+job.Message,failure==null?2:3);
                // completed receives null on success, or else the exception that ended the job.
                if(completed!=null)completed(failure);
            }
        }
        public void Dispose()
        {
            Task[] remaining;
            lock(gate)
            {
                disposed=true;
                // Sets disposed first so that no new job can slip in after the cancels.
                foreach(Job job in jobs.Values)
                    if(job.Cancel!=null)job.Cancel.Cancel();
                remaining=jobs.Values.Where(j=>j.Work!=null).Select(j=>j.Work).ToArray();
            }
            // Waits up to 4 s in total. A timeout just returns, and faulted tasks are swallowed.
            try{Task.WaitAll(remaining,4000);}catch(AggregateException){}
        }
    }
    sealed class OcGpu
    {
        public int Index;
        public string Pci,Name,Uuid;
        public IntPtr Nvml;
        public NvAPIWrapper.GPU.PhysicalGPU Api;
        public string MappingError;
    }
    sealed class OcOffset
    {
        public string Backend;
        public int Khz,Minimum,Maximum;
        public bool Editable;
    }
    sealed class OcWrite
    {
        public OcGpu Gpu;
        public Dictionary<string,int> Values;
        public Dictionary<string,object> Before;
        /// <summary>
        /// The set is readonly and starts empty, so it is filled in place and never replaced.
        /// </summary>
        public readonly HashSet<string> Touched=new HashSet<string>();
    }
}
