using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace Bravato.Client
{
    /// <summary>
    /// Runs the mining core in the --adapter-host child and carries out the commands of the windows,
    /// the Controller and the portal. File transfers go to their own queue; every other command runs
    /// one at a time, and a newer mining command cancels a start that is still waiting or preparing.
    /// </summary>
    public sealed class Engine:IDisposable
    {
        static readonly HashSet<string> commands=new HashSet<string>{"set","set_worker","set_params","set_autorun","set_autostart","set_vmem","dyn2static","install_app","exec","start","start_batch","stop","stop_batch","restart","start_update","overclock_v2","receive_file","cancel_file","set_fan","reset_overclock","reboot","shutdown","reboot_batch","shutdown_batch","reboot_app","clean","testsigning"};
        readonly Settings settings;readonly Catalog catalog;readonly object gate=new object();readonly SemaphoreSlim work=new SemaphoreSlim(1);readonly CancellationTokenSource life=new CancellationTokenSource();
        readonly RuntimeState state=new RuntimeState();readonly RecoveryPolicy recovery=new RecoveryPolicy();readonly PoolLatency latency=new PoolLatency();readonly CorePoolStatus corePool=new CorePoolStatus();
        CancellationTokenSource mining=new CancellationTokenSource();Process host;PoolLogHealth poolLog;string session="",command="";string[] endpoints=new string[0];
        bool wanted,native,paused,announced;int busy,restarts,pool,switching;
        Dictionary<string,object> launch=new Dictionary<string,object>(),task=new Dictionary<string,object>(),runtime=new Dictionary<string,object>{{"running",false}};
        public Action<string,int> Log=delegate{};public Action Changed=delegate{},RestartApplication=delegate{},MiningCommandReceived=delegate{};public Action<string> UpgradeApplication=delegate{};
        public readonly FileTransfers Transfers;
        public bool Busy{get{return Volatile.Read(ref busy)>0;}}
        public int Restarts{get{return restarts;}}
        public string PoolDelay{get;private set;}
        public Engine(Settings s,Catalog c,bool offline){settings=s;catalog=c;PoolDelay="-";Transfers=new FileTransfers(s,(text,kind)=>Log(text,kind));if(!offline)Task.Run(()=>new CoreUpdates(s,c).Run(life.Token));}
        public static bool IsCommand(string cmd){return commands.Contains(cmd??"");}
        public static string WorkerName(Dictionary<string,object> config){return J.B(config,"UseComputerName",false)?Environment.MachineName:J.S(config,"worker","");}
        /// <summary>
        /// The next pool after current, wrapping around, that accepts a TCP connection; -1 when none does.
        /// </summary>
        public static int ReachableAlternate(string[] pools,int current,CancellationToken token)
        {
            for(int i=1;i<pools.Length;i++){int next=(current+i)%pools.Length;token.ThrowIfCancellationRequested();if(PoolLatency.Measure(pools[next],token).GetAwaiter().GetResult().EndsWith(" ms"))return next;}
            return -1;
        }
        static bool Mining(string cmd){return cmd=="start"||cmd=="start_batch"||cmd=="restart"||cmd=="stop"||cmd=="stop_batch";}
        public Dictionary<string,object> Runtime(){lock(gate)return J.Clone(runtime);}
        public Dictionary<string,object> Launch(){lock(gate)return J.Clone(launch);}
        public Dictionary<string,object> ReadOverclock(bool fresh)
        {
            var probe=fresh?HiveNvidia.Read(settings.Root):HiveNvidia.Cached(settings.Root);var live=Runtime();
            return MinerOcReadback.Merge(probe,J.Map(J.Get(live,"oc_command")),J.B(live,"running",false),J.List(J.Get(live,"gpu")).Select(J.Map));
        }
        /// <summary>
        /// The task completes once the command has finished; a failure is logged, recorded where the
        /// status report reads it and handed to done, never thrown.
        /// </summary>
        public Task Submit(Dictionary<string,object> command,Action<Exception> done=null)
        {
            var cmd=J.Clone(command);string name=J.S(cmd,"cmd","");
            if(name=="receive_file"||name=="cancel_file")
                try{return Transfers.Submit(cmd,done);}catch(Exception e){Log("文件任务未执行："+e.Message,3);if(done!=null)done(e);return Task.FromResult(0);}
            if(Mining(name))MiningCommandReceived();
            return Run(name,token=>Execute(name,cmd,token),e=>{if(e!=null&&!(e is OperationCanceledException))Failed(name,cmd,e);if(done!=null)done(e);});
        }
        Task Run(string name,Action<CancellationToken> job,Action<Exception> done)
        {
            var token=life.Token;
            if(Mining(name)){var next=CancellationTokenSource.CreateLinkedTokenSource(life.Token);lock(gate){mining.Cancel();mining=next;}token=next.Token;}
            Interlocked.Increment(ref busy);Changed();
            return Task.Run(()=>{Exception failure=null;
                try{work.Wait(token);try{job(token);}finally{work.Release();}}
                catch(Exception e){failure=e;if(e is OperationCanceledException&&Mining(name))Log("已取消启动挖矿",1);}
                finally{Interlocked.Decrement(ref busy);}
                done(failure);Changed();});
        }
        void Failed(string name,Dictionary<string,object> cmd,Exception e)
        {
            if(SettingsReceipt.Supports(name))SettingsReceipt.Complete(settings,cmd,false,e.Message);
            if(name=="start_update")ClientUpdate.State(settings,"failed",e.Message,J.S(cmd,"version",""));
            if(name=="overclock_v2"||name=="reset_overclock")settings.Update(d=>d["hive_oc_result"]=new Dictionary<string,object>{{"request_id",J.S(cmd,"request_id","")},{"state","failed"},{"message",e.Message}});
            Log((name.StartsWith("stop")?"停止挖矿失败：":Mining(name)?"启动挖矿失败：":SettingsReceipt.Supports(name)?"设置失败：":"命令执行失败：")+e.Message,3);
        }
        void Execute(string name,Dictionary<string,object> cmd,CancellationToken token)
        {
            switch(name)
            {
                case "start":case "start_batch":case "restart":Start(cmd,token);break;
                case "stop":case "stop_batch":Stop(true);Log("停止挖矿",2);break;
                case "overclock_v2":{var result=HiveNvidia.Run(settings.Root,cmd,false,r=>settings.Update(d=>{d["hive_oc"]=cmd;d["hive_oc_enabled"]=true;}));settings.Update(d=>d["hive_oc_result"]=result);Log(J.S(result,"message",""),2);break;}
                case "reset_overclock":{var result=HiveNvidia.ResetDefaults(settings,J.S(cmd,"request_id",""));settings.Update(d=>{d["hive_oc_result"]=result;d["hive_oc_enabled"]=false;});Log(J.S(result,"message","已取消超频"),2);break;}
                case "set_fan":{int fan=J.I(cmd,"fan",0);new NvidiaControl(settings.Root).ApplyFan(fan);settings.Update(d=>d["FanSpeed"]=fan);Log(fan==0?"风扇已恢复驱动控制":"风扇已设置为 "+fan+"%",2);break;}
                case "start_update":{var stage=ClientUpdate.Download(settings,cmd,token,(text,kind)=>Log(text,kind));if(stage!=null)UpgradeApplication(stage);break;}
                case "install_app":Install(cmd,token);break;
                case "dyn2static":{string ip=SystemActions.Static();SettingsReceipt.Complete(settings,cmd,true,"已改为静态地址 "+ip);Log("已改为静态地址 "+ip,2);break;}
                case "exec":using(Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"cmd.exe"),"/c "+J.S(cmd,"str","")){UseShellExecute=false,CreateNoWindow=true})){}Log("已执行系统命令："+J.S(cmd,"str",""),2);break;
                case "reboot":case "reboot_batch":case "shutdown":case "shutdown_batch":Log(name.StartsWith("reboot")?"正在重启矿机":"正在关闭矿机",1);SystemActions.Power(name.StartsWith("reboot"));break;
                case "testsigning":SystemActions.Run("bcdedit.exe","/set testsigning on","Windows 未接受驱动测试模式设置，请检查权限");Log("已开启驱动测试模式，重启后生效",2);break;
                case "reboot_app":RestartApplication();break;
                case "clean":Clean(cmd);break;
                default:Configure(cmd);break;
            }
        }
        /// <summary>
        /// A command that names a core carries its own task, which is saved once the core is
        /// running; otherwise the saved task is started. wait delays the start in seconds.
        /// </summary>
        void Start(Dictionary<string,object> cmd,CancellationToken token)
        {
            int wait=J.I(cmd,"wait",0);if(wait>0){Log("将在 "+wait+" 秒后开始挖矿",1);if(token.WaitHandle.WaitOne(wait*1000))token.ThrowIfCancellationRequested();}
            // The command's other keys stay in the task: core_request and the controller's address
            // lead the core download back to the controller that sent it.
            var next=settings.Task();bool given=J.S(cmd,"corename","")!="";foreach(var k in cmd.Keys)if(given||!next.ContainsKey(k))next[k]=cmd[k];
            Stop(false);
            lock(gate){task=next;pool=0;endpoints=BackupPool.Endpoints(next);}
            recovery.Reset();Boot(token);
            if(given)settings.SaveTask(next);
            lock(gate){wanted=true;paused=false;}
        }
        /// <summary>
        /// Prepares the core for the current task and pool, applies the saved overclock and starts the
        /// adapter host; returns once the host has published its first status.
        /// </summary>
        void Boot(CancellationToken token)
        {
            Dictionary<string,object> t;int index;string[] all;lock(gate){t=J.Clone(task);index=pool;all=endpoints;}
            var config=settings.Snapshot();Log("正在准备挖矿核心："+J.S(t,"corename",""),1);
            Dictionary<string,object> l;
            try{l=catalog.Prepare(t,token);}
            catch(Exception e) when(!(e is OperationCanceledException)){var ready=catalog.ReadyTask(t);if(ready==t)throw;Log("使用本机已校验的离线核心："+e.Message,1);l=catalog.Prepare(ready,token);}
            l=catalog.RelocateLaunch(l,token);
            bool core;BackupPool.Template(l,J.S(l,"template",""),out core);
            // Without the core's own backup pools the engine switches pools itself, so the core gets
            // only the pool in use.
            var run=J.Clone(l);if(!core&&index>0){var rt=J.Map(J.Get(run,"task"));rt["pool_server"]=all[index];rt["backup_pool_server"]="";}
            MiningGpuInventory.Validate(run,config,token);
            string line=Catalog.Command(run,config),exe=J.S(run,"exe",""),log=Path.Combine(Path.GetDirectoryName(exe),"miner-output.log");
            string skipped=StartupOverclock.Apply(()=>{
                if(J.B(config,"hive_oc_enabled",false))HiveNvidia.Run(settings.Root,J.Map(J.Get(config,"hive_oc")),false);
                else if(J.B(config,"oc",false)){var control=new NvidiaControl(settings.Root);var profile=NvidiaControl.FromSettings(config);if(!control.Matches(profile))control.Apply(profile,false);}});
            if(skipped!="")Log(skipped,1);
            var dir=Path.Combine(settings.Root,"runtime");var id=Path.Combine(dir,"core-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(dir);
            J.Atomic(id+".spec",J.Write(new Dictionary<string,object>{{"status",id+".json"},{"stop_file",id+".stop"},{"dll",J.S(run,"dll","")},{"kind",J.I(run,"kind",2)},{"command",line},{"exe",exe},{"wallet",J.S(J.Map(J.Get(run,"task")),"wallet","")},
                {"logfile",log},{"unit",J.S(run,"unit","H/s")},{"desktop",J.S(config,"desktop_directory",Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory))},{"parent_pid",Process.GetCurrentProcess().Id}}),false);
            token.ThrowIfCancellationRequested();
            var p=Process.Start(new ProcessStartInfo(Program.Executable,"--adapter-host "+J.Quote(id+".spec")){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Path.GetDirectoryName(exe)});
            lock(gate){host=p;session=id;command=line;launch=l;native=core;announced=false;poolLog=new PoolLogHealth(log,all.Length>0?all[index]:"");}
            for(int i=0;i<300&&!p.HasExited&&!File.Exists(id+".json");i++)if(token.WaitHandle.WaitOne(100))break;
            if(p.HasExited)throw new IOException(J.S(state.Read(id+".json",false,p.ExitCode,DateTime.UtcNow),"error","挖矿辅助进程已退出"));
            Log("挖矿核心已启动："+J.S(t,"corename","")+(index>0?"，矿池 "+all[index]:""),2);
        }
        /// <summary>
        /// The host gets 15 s to stop the core after the stop file appears before it is killed. A
        /// user stop also ends the wish to mine and, unless stop_no_reset is set, restores the
        /// driver settings the startup overclock changed.
        /// </summary>
        void Stop(bool user)
        {
            Process p;string id;lock(gate){p=host;id=session;host=null;if(user)wanted=false;}
            if(user)recovery.Reset();
            if(p!=null){try{File.WriteAllText(id+".stop","");}catch(IOException){}
                if(!p.WaitForExit(15000)){try{p.Kill();}catch(InvalidOperationException){}p.WaitForExit(5000);}p.Dispose();
                foreach(var f in new[]{id+".spec",id+".stop",id+".json"})try{File.Delete(f);}catch(IOException){}}
            lock(gate)runtime=new Dictionary<string,object>{{"running",false}};PoolDelay="-";
            if(user&&!J.B(settings.Snapshot(),"stop_no_reset",false))try{new NvidiaControl(settings.Root).RestoreOwned();}catch(Exception e){Log("恢复显卡设置失败："+e.Message,1);}
        }
        /// <summary>
        /// Reads the host's status, adds the pool in use, and acts on the recovery policy: a restart
        /// with back-off, a pause after repeated failures, or a reboot.
        /// </summary>
        public void Poll()
        {
            Process p;string id;bool want,was;lock(gate){p=host;id=session;want=wanted;was=J.B(runtime,"ready",false);}
            if(p==null){if(want)Evaluate(Runtime());return;}
            var now=DateTime.UtcNow;bool alive=!p.HasExited;var r=state.Read(id+".json",alive,alive?(int?)null:p.ExitCode,now);
            Pools(r,now);
            lock(gate){if(p!=host)return;runtime=r;}
            if(J.B(r,"ready",false)&&J.Get(r,"speed")!=null&&!announced){announced=true;Log("挖矿中："+J.S(task,"corename","")+"，算力 "+J.D(r,"speed",0).ToString("0.00")+" "+J.S(launch,"unit","H/s"),2);}
            if(was!=J.B(r,"ready",false))Changed();
            if(want)Evaluate(r);
        }
        void Evaluate(Dictionary<string,object> r)
        {
            string action=recovery.Evaluate(settings.Snapshot(),r,true,Busy,DateTime.UtcNow);
            if(action=="restart"){restarts++;Log("挖矿核心异常"+(J.S(r,"error","")!=""?"（"+J.S(r,"error","")+"）":"")+"，正在自动重启，第 "+restarts+" 次",1);Run("restart",token=>{Stop(false);Boot(token);},e=>{if(e!=null&&!(e is OperationCanceledException))Log("启动挖矿失败："+e.Message,3);});}
            else if(action=="pause"){if(!paused){paused=true;Log("挖矿核心多次重启失败，已暂停自动重启，请检查核心和矿池设置",3);}}
            else if(action!="")Task.Run(()=>{Log(action,3);try{SystemActions.Power(true);}catch(Exception e){Log(e.Message,3);}});
        }
        /// <summary>
        /// A core that handles backup pools itself reports its pool through its local API; otherwise
        /// the engine watches the core's log and moves to the next reachable pool after 3 failures.
        /// </summary>
        void Pools(Dictionary<string,object> r,DateTime now)
        {
            string[] all;int index;bool core;PoolLogHealth health;string corename;lock(gate){all=endpoints;index=pool;core=native;health=poolLog;corename=J.S(task,"corename","");}
            if(!J.B(r,"running",false)||all.Length==0)return;
            if(core){r["pool_managed_by_core"]=true;string active=corePool.Poll(J.S(r,"started_at",""),CorePoolStatus.ApiPort(corename,command),all,now);r["active_pool"]=active;r["on_backup_pool"]=active!=""&&!BackupPool.SameEndpoint(active,all[0]);}
            else{r["active_pool"]=all[index];r["on_backup_pool"]=index>0;}
            PoolDelay=latency.Poll(core?all[0]:all[index]);
            if(core||all.Length<2||health==null)return;health.Poll(now);
            if(health.Failures<3||Busy||Interlocked.CompareExchange(ref switching,1,0)!=0)return;
            Run("restart",token=>{try{int next=ReachableAlternate(all,index,token);if(next<0){Log("矿池连接失败，其他矿池也无法连接，继续使用当前矿池",1);return;}
                lock(gate)pool=next;Log("矿池连接失败，切换到"+(next==0?"主矿池":"备用矿池")+"："+all[next],1);Stop(false);Boot(token);}finally{health.Failures=0;Interlocked.Exchange(ref switching,0);}},e=>{if(e!=null&&!(e is OperationCanceledException))Log("切换矿池失败："+e.Message,3);});
        }
        void Configure(Dictionary<string,object> cmd)
        {
            // The plan holds the settings to write; a computer name, system switches, a pagefile size
            // and autorun also change the system, each before the settings are saved.
            var config=settings.Snapshot();var plan=ClientParameters.Plan(config,cmd);
            if(plan.ContainsKey("computer_name")){ComputerIdentity.Request(settings.Root,J.S(plan,"computer_name",""));plan.Remove("computer_name");}
            foreach(var item in J.List(J.Get(plan,"system_menu")))OriginalSystemMenu.Request(settings.Root,Convert.ToString(item));plan.Remove("system_menu");
            if(plan.ContainsKey("dyn_vmem_size"))VirtualMemory.Request(settings.Root,J.S(config,"dyn_vmem_drive",Path.GetPathRoot(Environment.SystemDirectory)),J.I(plan,"dyn_vmem_size",0));
            if(plan.ContainsKey("autorun")&&J.B(plan,"autorun",false)!=J.B(config,"autorun",false))SystemActions.SetAutorun(J.B(plan,"autorun",false),settings.Root);
            settings.Update(d=>{foreach(var p in plan)d[p.Key]=p.Value;});
            SettingsReceipt.Complete(settings,cmd,true,SettingsReceipt.Success(cmd));Log(SettingsReceipt.Success(cmd),2);
        }
        void Install(Dictionary<string,object> cmd,CancellationToken token)
        {
            string hash=J.S(cmd,"hash",""),dir=Path.Combine(settings.Root,"drivers",hash.ToLowerInvariant()),exe;SettingsReceipt.Progress(settings,cmd,"正在下载安装包");
            var package=ClientDownloads.Acquire(settings,"driver",hash,"",new string[0],cmd,token,text=>Log(text,1));
            if(Directory.Exists(dir))Directory.Delete(dir,true);Directory.CreateDirectory(dir);
            if(J.S(cmd,"ext","")=="zip"){ZipFile.ExtractToDirectory(package,dir);exe=J.ChildPath(dir,J.S(cmd,"exe",""));}else File.Copy(package,exe=Path.Combine(dir,"setup."+J.S(cmd,"ext","exe")));
            SettingsReceipt.Progress(settings,cmd,"正在安装 "+J.S(cmd,"name",""));
            DriverInstaller.Run(exe,J.S(cmd,"cmdstr",""),dir,token,()=>SettingsReceipt.Progress(settings,cmd,"正在安装 "+J.S(cmd,"name","")),J.B(cmd,"drv",false));
            SettingsReceipt.Complete(settings,cmd,true,SettingsReceipt.Success(cmd));Log(SettingsReceipt.Success(cmd)+"："+J.S(cmd,"name",""),2);
            if(J.B(cmd,"reboot",false))SystemActions.Power(true);
        }
        void Clean(Dictionary<string,object> cmd)
        {
            string active;lock(gate)active=host!=null?J.S(J.Map(J.Get(launch,"task")),"corehash",""):"";
            if(J.B(cmd,"clean_core",true))foreach(var core in catalog.Cores().Where(catalog.Installed).ToArray())if(!J.S(core,"hash","").Equals(active,StringComparison.OrdinalIgnoreCase))catalog.Uninstall(core,active);
            if(J.B(cmd,"clean_trash",true))foreach(var dir in new[]{Path.Combine(new CoreStorage(settings).Root,".uninstalled"),Path.Combine(settings.Root,"cache","uninstalled")})if(Directory.Exists(dir)){CoreStorage.NoLinks(dir);Directory.Delete(dir,true);}
            Log("文件清理完成",2);
        }
        public void Dispose()
        {
            if(life.IsCancellationRequested)return;life.Cancel();lock(gate)mining.Cancel();
            bool running;lock(gate)running=host!=null;
            if(work.Wait(20000))work.Release();Stop(true);if(running)Log("客户端退出，已停止挖矿",1);Transfers.Dispose();
        }
    }
}
