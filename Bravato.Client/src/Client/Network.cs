/*
 * Runs the client's UDP link to a group controller, which is a LAN controller, a relay server, or,
 * in portal mode, a ClientPortalAgent that takes over. Start binds one socket and launches a
 * receive loop, a five-second register-and-report loop and a usage reporter; Dispose cancels all
 * three through a shared token. Incoming datagrams go through Handle, which answers file probes
 * and heartbeats, latches the LAN controller endpoint, and hands accepted commands to Engine. Send
 * and Report push the status dictionary built by Status to whichever endpoints are known. The gate
 * lock guards the socket and the endpoint fields shared between these threads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace Bravato.Client
{
    public sealed class Network:IDisposable
    {
        /// <summary>
        /// gate serialises every use of udp in SendRaw and Dispose, and guards the first assignment
        /// of lan.
        /// </summary>
        private readonly Settings settings;private readonly Engine engine;private readonly object gate=new object();
        /// <summary>
        /// Mask and flags passed by PreventInheritance are 1 and 0, which clears the Win32
        /// HANDLE_FLAG_INHERIT bit so processes started later do not inherit the socket handle.
        /// </summary>
        [DllImport("kernel32.dll",SetLastError=true)]private static extern bool SetHandleInformation(IntPtr handle,uint mask,uint flags);
        /// <summary>
        /// Caps concurrent file-probe replies at two; Handle takes a slot with Wait(0), so a probe
        /// arriving while both slots are busy is dropped instead of queued.
        /// </summary>
        private readonly SemaphoreSlim fileReplies=new SemaphoreSlim(2);
        /// <summary>
        /// lan is the LAN controller, relay the relay server, and peer and observed are the two
        /// endpoints reported back in the relay's 15-byte reply; networkKey holds the network
        /// settings Start was run with.
        /// </summary>
        private ClientPortalAgent portal;private int refreshing;private UdpClient udp;private IPEndPoint lan,relay,peer,observed;private string networkKey="";
        private CancellationTokenSource source;private Task reader,reporter,usageReporter;
        /// <summary>
        /// Log and Changed default to empty delegates, so they can be called without a null check.
        /// </summary>
        public DateTime ReceivedAt;public string Connection="未连接群控";public Action<string,int> Log=(text,kind)=>{};public Action Changed=()=>{};
        public Network(Settings s,Engine e){settings=s;engine=e;}
        /// <summary>
        /// Throws Win32Exception with the OS error code if the flag cannot be cleared, which aborts
        /// Start.
        /// </summary>
        internal static void PreventInheritance(Socket socket){if(!SetHandleInformation(socket.Handle,1,0))throw new Win32Exception(Marshal.GetLastWin32Error());}
        public void Start()
        {
            // The key is captured before anything binds, so SettingsChanged reports any later edit
            // to the settings that shape this connection.
            var d=settings.Snapshot();networkKey=Key(d);source =new CancellationTokenSource();
            // A one-second receive timeout makes udp.Receive return regularly, so the receive loop
            // can see cancellation even when no traffic arrives.
            udp=new UdpClient(AddressFamily.InterNetwork);udp.Client.ExclusiveAddressUse=true;udp.Client.Bind(new IPEndPoint(IPAddress.Parse(J.S(d,"listen_address","0.0.0.0")),J.I(d,"listen_port",9168)));udp.EnableBroadcast=true;udp.Client.ReceiveTimeout=1000;PreventInheritance(udp.Client);
            if(J.B(d,"portal_enabled",false)){portal=new ClientPortalAgent(settings,engine,state=>{Connection=state;Changed();},(text,kind)=>Log(text,kind));Connection="正在连接网页群控";portal.Start();}
            // Resolve throws IOException when no IPv4 address is found, so an unresolvable
            // controller or relay host makes Start fail.
            if(!J.B(d,"portal_enabled",false)&&J.S(d,"DefaultSvrIp","")!="")lan=Resolve(J.S(d,"DefaultSvrIp",""),J.I(d,"controller_port",9169));
            if(!J.B(d,"portal_enabled",false)&&J.I(d,"qk_user",0)>0)relay=Resolve(J.Get(d,"relay_host")!=null?J.S(d,"relay_host"):new Uri(J.S(d,"cloud_url","")).Host,J.I(d,"relay_port",3620));
            Connection=portal!=null?"正在连接网页群控":lan!=null?"等待群控 "+lan:relay!=null?"等待跨网群控":"正在查找群控";
            var token=source.Token;reader=Task.Factory.StartNew(()=>Receive(token),CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
            // WaitOne returns true once the token is cancelled, which ends the loop without
            // waiting out the rest of the five seconds; one failed round is logged and does not
            // stop later rounds.
            reporter=Task.Factory.StartNew(()=>{while(!token.IsCancellationRequested){try{Register();Report();}catch(Exception x){Log("群控通信："+x.Message,1);}if(token.WaitHandle.WaitOne(5000))return;}},CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
            usageReporter=Task.Run(()=>new CoreUsageReporter(settings,engine).Run(token));
        }
        /// <summary>
        /// Values are joined in a fixed key order with missing keys as empty strings, so a change
        /// to any one of these eleven settings changes the key.
        /// </summary>
        private static string Key(Dictionary<string,object> d){return string.Join("|",new[]{"DefaultSvrIp","controller_port","listen_port","listen_address","qk_user","relay_host","relay_port","auto_detect_server","cloud_url","portal_enabled","portal_token"}.Select(k=>J.S(d,k,"")));}
        public bool SettingsChanged(){return networkKey != Key(settings.Snapshot());}
        /// <summary>
        /// Literal IPv4 text skips DNS; a literal IPv6 address parses but then fails the family
        /// check and throws.
        /// </summary>
        private static IPEndPoint Resolve(string host,int port){IPAddress ip;if(!IPAddress.TryParse(host,out ip))ip=Dns.GetHostAddresses(host).FirstOrDefault(x=>x.AddressFamily==AddressFamily.InterNetwork);if(ip==null||ip.AddressFamily!=AddressFamily.InterNetwork)throw new IOException("群控地址未解析到 IPv4");return new IPEndPoint(ip,port);}
        private static bool Same(IPEndPoint a,IPEndPoint b){return a!=null&&b!=null&&a.Equals(b);}
        /// <summary>
        /// Send errors and a socket already closed by Dispose are swallowed, so callers on other
        /// threads never fail because of shutdown.
        /// </summary>
        private void SendRaw(byte[] b,IPEndPoint ep){if(ep==null)return;try{lock(gate)if(udp!=null)udp.Send(b,b.Length,ep);}catch(ObjectDisposedException){}catch(SocketException){}}
        public void Send(Dictionary<string,object> packet,bool includeLAN=true)
        {
            var d=settings.Snapshot();if(J.B(d,"portal_enabled",false))return;
            // The endpoints are copied under the lock so one packet uses a consistent set even if
            // Handle changes them meanwhile.
            IPEndPoint l,r,p,o;lock(gate){l=lan;r=relay;p=peer;o=observed;}
            // Field t is 0 when the controller address was configured and 2 when it was
            // discovered.
            if(l!=null&&includeLAN){var m=J.Clone(packet);m["t"]=J.S(d,"DefaultSvrIp","")==""?2:0;SendRaw(Wire.Encode(m),l);}
            else if(l==null&&includeLAN&&J.B(d,"auto_detect_server",false)&&J.S(d,"DefaultSvrIp","")==""&&J.I(d,"qk_user",0)==0&&J.S(packet,"cmd","")=="broadcast")
            {
                // Discovery broadcasts go to loopback plus each up interface's directed broadcast
                // address, all on controller_port.
                var m=J.Clone(packet);m["t"]=2;var b=Wire.Encode(m);foreach(var a in Broadcasts())SendRaw(b,new IPEndPoint(a,J.I(d,"controller_port",9169)));
            }
            // The relay copy drops file_transfers, carries t=3 and any NAT endpoints, and is not
            // sent at all if it encodes to more than 2000 bytes.
            if(r!=null){var m=J.Clone(packet);m.Remove("file_transfers");m["t"]=3;if(p!=null){m["natip"]=p.Address.ToString();m["natport"]=p.Port;}if(o!=null){m["cnatip"]=o.Address.ToString();m["cnatport"]=o.Port;}var b=Wire.Encode(m);if(b.Length<=2000)SendRaw(b,r);}
        }
        /// <summary>
        /// Announces the user number, client id and the peer port learned from the relay (0 before
        /// one is known); does nothing without a relay.
        /// </summary>
        private void Register(){var d=settings.Snapshot();if(relay!=null)SendRaw(Wire.Registration(J.I(d,"qk_user",0),J.S(d,"client_id",""),peer==null?0:peer.Port),relay);}
        /// <summary>
        /// Timeouts and connection-reset or refused errors are expected and not logged;
        /// ObjectDisposedException means Dispose closed the socket, which ends the loop.
        /// </summary>
        private void Receive(CancellationToken token){while(!token.IsCancellationRequested){try{var from=new IPEndPoint(IPAddress.Any,0);var b=udp.Receive(ref from);Handle(b,from);}catch(SocketException e){if(e.SocketErrorCode!=SocketError.TimedOut&&e.SocketErrorCode!=SocketError.ConnectionReset&&e.SocketErrorCode!=SocketError.ConnectionRefused&&!token.IsCancellationRequested)Log("接收群控消息失败："+e.Message,1);}catch(ObjectDisposedException){break;}catch(Exception e){if(!token.IsCancellationRequested)Log("群控报文处理失败："+e.Message,1);}}}
        private void Mark(IPEndPoint from){ReceivedAt=DateTime.UtcNow;Connection="已连接 "+from;Changed();}
        public void Handle(byte[] b,IPEndPoint from)
        {
            // A probe must be 15 to 159 bytes, start with this exact ASCII prefix, and come from
            // an address LanPackages.Local accepts; it is answered off the receive thread, and the
            // slot is released even if the reply fails.
            if(b.Length<160&&b.Length>=15&&Encoding.ASCII.GetString(b,0,15)=="BRAVATO-FILE/1?"){if(Bravato.Downloads.LanPackages.Local(from.Address)&&fileReplies.Wait(0))Task.Run(()=>{try{var x=Bravato.Downloads.LanPackages.Reply(settings.Root,b,from,J.I(settings.Snapshot(),"http_port",9166));if(x!=null)SendRaw(x,from);}catch{}finally{fileReplies.Release();}});return;}
            // In portal mode every other datagram is ignored here.
            var d=settings.Snapshot();if(J.B(d,"portal_enabled",false))return;
            bool rel=Same(from,relay),same=Same(from,lan);
            // 15-byte relay reply: bytes 3–6 and 9–12 are IPv4 addresses and bytes 7–8 and 13–14
            // little-endian ports, so bytes 0x10,0x27 give port 10000.
            if(rel&&b.Length==15&&b[0]==50){peer=new IPEndPoint(new IPAddress(new[]{b[3],b[4],b[5],b[6]}),b[7]|b[8]<<8);observed=new IPEndPoint(new IPAddress(new[]{b[9],b[10],b[11],b[12]}),b[13]|b[14]<<8);Mark(from);Report();return;}
            // Short fixed-size packets from the LAN controller are answered with a two-byte reply
            // and go no further.
            if(same&&((b.Length==2&&b[0]==15&&b[1]==240)||(b.Length==9&&b[0]==49))){Mark(from);SendRaw(new byte[]{240,14},from);return;}
            // When the binary decoder fails, a packet of at most 4096 bytes may still be JSON, but
            // only an imserver message is accepted in that form.
            Dictionary<string,object> m;try{m=Wire.Decode(b);}catch{if(b.Length>4096)return;try{m=J.Map(J.Read(Encoding.UTF8.GetString(b)));if(J.S(m,"cmd","")!="imserver")return;}catch{return;}}
            // Discovery mode needs auto detection on, no configured controller or user number, the
            // sender on controller_port, and a private address on one of this machine's subnets.
            bool discovery=J.B(d,"auto_detect_server",false)&&J.S(d,"DefaultSvrIp","")==""&&J.I(d,"qk_user",0)==0&&from.Port==J.I(d,"controller_port",9169)&&LocalPeer(from.Address);
            if(J.S(m,"cmd","")=="imserver")
            {
                // A pcid addressed to another client is ignored; an empty pcid counts as addressed
                // to everyone.
                if(J.S(m,"pcid","")!=""&&J.S(m,"pcid","")!=J.S(d,"client_id",""))return;
                if(same||discovery||rel)
                {
                    // The first accepted non-relay sender becomes the LAN controller and stays so;
                    // later imserver messages from other addresses fail the next check.
                    lock(gate)if(lan==null&&!rel)lan=from;
                    if(Same(lan,from)||rel)
                    {
                        if(!rel)ClientDownloads.Remember(settings,from.Address,J.I(m,"httpport",J.I(d,"controller_http",9167)));
                        Mark(from);
                        // The Interlocked flag lets only one NVIDIA refresh-and-report run at a
                        // time; a request during a running refresh gets no report of its own.
                        if(J.B(m,"oc_refresh",false)){if(Interlocked.CompareExchange(ref refreshing,1,0)==0)Task.Run(()=>{try{HiveNvidia.Invalidate();Report();}finally{Interlocked.Exchange(ref refreshing,0);}});}
                        else Report();
                    }
                }
                return;
            }
            // An unknown sender may also be adopted as the controller through a normal command, if
            // it carries qkver and the command is one Engine supports.
            if(!same&&!rel&&discovery&&J.S(m,"qkver","")!=""&&Engine.IsCommand(J.S(m,"cmd","")))
            {
                lock(gate)if(lan==null)lan=from;
                same=Same(lan,from);
            }
            if(!same&&!rel)return;
            if(J.S(m,"pcid","")!=""&&J.S(m,"pcid","")!=J.S(d,"client_id",""))return;
            Mark(from);
            if(!Engine.IsCommand(J.S(m,"cmd","")))
            {
                SendLog("暂不支持群控命令："+J.S(m,"cmd",""),3);
                return;
            }
            // Any _controller_address supplied in the packet is removed first, so only the LAN
            // sender's real address can be set.
            m.Remove("_controller_address");
            if(same){m["_controller_address"]=from.Address.ToString();ClientDownloads.Remember(settings,from.Address,J.I(m,"httpport",J.I(d,"controller_http",9167)));}
            // The status is reported once the engine finishes the command, whether it succeeded or
            // not.
            engine.Submit(m).ContinueWith(t=>{try{Report();}catch(Exception e){Log("设置结果回报失败："+e.Message,1);}});
        }
        
        /// <summary>
        /// In portal mode status goes through the portal agent, so nothing is sent here.
        /// </summary>
        public void Report(){if(portal==null)Send(Status(settings,engine));}
        public void SendLog(string text,int kind)
        {
            if(portal!=null){portal.AddLog(text);return;}
            // The UDP copy skips the LAN (includeLAN false) and so reaches only the relay.
            var d=settings.Snapshot();var msg=new Dictionary<string,object>{{"cmd","log"},{"os",false},{"worker",J.S(d,"worker","")},{"pcid1",J.S(d,"client_id","")},{"pcid2",J.S(d,"client_id","")},{"msg_type",kind},{"msg",text}};Send(msg,false);
            // The LAN copy goes over TCP to controller_log with two-second connect and send
            // limits; on any failure it falls back to a UDP datagram to the same controller.
            var t=lan;if(t!=null)Task.Run(()=>{try{using(var c=new TcpClient()){var x=c.ConnectAsync(t.Address,J.I(d,"controller_log",9164));if(!x.Wait(2000))throw new TimeoutException();var b=Wire.Encode(msg);c.SendTimeout=2000;using(var s=c.GetStream())s.Write(b,0,b.Length);}}catch{var m=J.Clone(msg);m["t"]=J.S(d,"DefaultSvrIp","")==""?2:0;SendRaw(Wire.Encode(m),t);}});Report();
        }
        public static Dictionary<string,object> Status(Settings settings,Engine engine)
        {
            // The task comes from the launch data only while the core is both running and ready;
            // otherwise the saved task from settings is used.
            var d=settings.Snapshot();var launch=engine.Launch();var live=engine.Runtime();bool running=J.B(live,"running",false)&&J.B(live,"ready",false);var task=running?J.Map(J.Get(launch,"task")):settings.Task();
            var p=new Dictionary<string,object>{{"cmd","broadcast"},{"ver",4},{"_",6},{"os",false},{"app_ver","5.0.34"},{"os_name",Environment.OSVersion.VersionString},
                {"worker",J.B(d,"UseComputerName",false)?Environment.MachineName:J.S(d,"worker","")},{"computer_name",Environment.MachineName},{"pcid",J.S(d,"client_id","")},{"running",running?1:0},{"set_qk_user",J.S(d,"qk_user","0")},{"set_params",J.S(d,"add_params","")},
                {"core_name",J.S(task,"corename","")},{"core_ver",J.I(task,"corever",0)},{"bill",J.S(task,"bill","")},{"wallet",J.S(task,"wallet","")},{"pool1_name",J.S(task,"pool_name","")},
                {"backup_pool_server",J.S(task,"backup_pool_server","")},{"pool1_server",J.S(task,"pool_server","")},{"unit",J.S(launch,"unit","H/s")},
                {"set_oc",J.B(d,"oc",false)?1:0},{"set_fan",J.I(d,"FanSpeed",0)},{"set_autorun",J.B(d,"autorun",false)?1:0},{"set_autostart",J.B(d,"autostart",false)?1:0},{"httpport",J.I(d,"http_port",9166)},
                {"gpu",new object[0]},{"stats_valid",false}};
            p["file_transfer_schema"]=1;p["file_transfers"]=engine.Transfers.Snapshot();p["backup_pool_supported"]=true;p["multi_backup_pool_supported"]=true;p["active_pool"]="";p["on_backup_pool"]=false;p["pool_managed_by_core"]=false;p["pool_latency"]="";
            if(running){p["active_pool"]=J.S(live,"active_pool","");p["on_backup_pool"]=J.B(live,"on_backup_pool",false);p["pool_managed_by_core"]=J.B(live,"pool_managed_by_core",false);p["pool_latency"]=engine.PoolDelay;}
            p["download_schema"]=1;var transfer=ClientDownloads.Transfer(settings);if(transfer!="")p["core_transfer"]=transfer;
            var oc=engine.ReadOverclock(false);p["oc_schema"]=2;p["oc_gpus"]=J.Get(oc,"gpu");p["oc_error"]=J.S(oc,"error","");p["oc_details_at"]=J.S(oc,"at","");p["oc_result"]=J.Get(d,"hive_oc_result");p["set_oc"]=J.B(d,"oc",false)||J.B(d,"hive_oc_enabled",false)?1:0;
            // run_time is whole minutes since started_at, for example 95 seconds gives 1.
            DateTime started;if(running&&DateTime.TryParse(J.S(live,"started_at",""),out started))p["run_time"]=(int)(DateTime.UtcNow-started.ToUniversalTime()).TotalMinutes;
            var live_gpu=J.List(J.Get(live,"gpu")).Select(J.Map).ToList();
            var nvidia_gpu=J.List(J.Get(NvidiaControl.Cached(),"gpu")).Select(J.Map).ToList();
            // GPU names come from live core data while running, else from the cached NVIDIA query.
            var gpu=running?live_gpu:nvidia_gpu;
            var names=gpu.Select(g=>J.S(g,"name","")).Where(x=>x!="").ToArray();
            // A card counts as NVIDIA by name, for example "NVIDIA GeForce RTX 3080"; one name can
            // match both the NVIDIA and AMD counts.
            int nvidia=names.Count(x=>x.IndexOf("NVIDIA",StringComparison.OrdinalIgnoreCase)>=0||x.Contains("RTX")||x.Contains("GTX")||x.Contains("CMP"));
            int amd=names.Count(x=>x.IndexOf("AMD",StringComparison.OrdinalIgnoreCase)>=0||x.IndexOf("Radeon",StringComparison.OrdinalIgnoreCase)>=0);
            // The MAC is written as lowercase hex pairs joined by colons.
            var nic=SystemActions.Adapter();if(nic!=null)p["mac"]=string.Join(":",nic.GetPhysicalAddress().GetAddressBytes().Select(b=>b.ToString("x2")));
            p["driver_version"]=J.Get(NvidiaControl.Cached(),"driver");
            p["restart_count"]=engine.Restarts;
            p["gpu_count"]=running?J.I(live,"gpu_count",live_gpu.Count):nvidia_gpu.Count;
            p["gpu_n_count"]=nvidia;p["gpu_a_count"]=amd;p["nvidia"]=nvidia>0;p["amd"]=amd>0;p["gpu_names"]=string.Join(" / ",names);
            // Live speed and per-GPU stats are marked valid only when the sample is at most 15
            // seconds old.
            DateTime sampled;if(running&&J.Get(live,"speed")!=null&&DateTime.TryParse(J.S(live,"sample_at",""),out sampled)&&(DateTime.UtcNow-sampled.ToUniversalTime()).TotalSeconds<=15)
            {
                p["stats_valid"]=true;p["speed"]=J.D(live,"speed",0);p["gpu"]=live_gpu;
                foreach(var k in new[]{"shares","rejected"})if(J.Get(live,k)!=null)p[k]=J.Get(live,k);
                // Total power is reported only if every GPU has a p value, so a partial sum is
                // never sent.
                if(live_gpu.Count>0&&live_gpu.All(g=>J.Get(g,"p")!=null))p["power"]=live_gpu.Sum(g=>J.D(g,"p",0));
            }
            foreach(var k in new[]{"update_state","update_message","update_version","update_progress"})if(d.ContainsKey(k))p[k]=d[k];
            ClientParameters.Report(d,p);
            if(J.S(live,"error","")!="")p["client_error"]=J.S(live,"error","");
            ClientInformation.Apply(p,d,launch,live,DateTime.UtcNow);return p;
        }
        private static bool LocalPeer(IPAddress ip)
        {
            if(ip.AddressFamily!=AddressFamily.InterNetwork)return false;
            if(IPAddress.IsLoopback(ip))return true;var b=ip.GetAddressBytes();
            // Only loopback and the 10/8, 172.16/12 and 192.168/16 ranges pass; a private address
            // must also share a subnet with a local IPv4 interface.
            if(!(b[0]==10||(b[0]==172&&b[1]>=16&&b[1]<=31)||(b[0]==192&&b[1]==168)))return false;
            foreach(var n in NetworkInterface.GetAllNetworkInterfaces())foreach(var u in n.GetIPProperties().UnicastAddresses)
                if(u.Address.AddressFamily==AddressFamily.InterNetwork&&u.IPv4Mask!=null){var a=u.Address.GetAddressBytes();var m=u.IPv4Mask.GetAddressBytes();if(Enumerable.Range(0,4).Where(i=>(b[i]&m[i])==(a[i]&m[i])).Count()==4)return true;}
            return false;
        }
        private static IEnumerable<IPAddress> Broadcasts()
        {
            var list=new List<IPAddress>{IPAddress.Loopback};
            foreach(var n in NetworkInterface.GetAllNetworkInterfaces()){if(n.OperationalStatus!=OperationalStatus.Up||n.NetworkInterfaceType==NetworkInterfaceType.Loopback)continue;foreach(var u in n.GetIPProperties().UnicastAddresses)if(u.Address.AddressFamily==AddressFamily.InterNetwork&&u.IPv4Mask!=null){var b=u.Address.GetAddressBytes();var m=u.IPv4Mask.GetAddressBytes();for(int i=0;i<4;i++)b[i]|=(byte)~m[i];list.Add(new IPAddress(b));}}
            return list;
        }
        public void Dispose()
        {
            if(portal!=null){portal.Dispose();portal=null;}
            // Without Start having run there is nothing to stop, so Dispose returns after the
            // portal.
            if(source==null)return;source.Cancel();
            // Closing under the gate keeps a concurrent SendRaw from using the socket while it
            // closes, and makes the blocked Receive throw so the reader exits.
            lock(gate)if(udp!=null)udp.Close();
            // Waits at most three seconds for the tasks; faults from them are ignored.
            try{Task.WaitAll(new[]{reader,reporter,usageReporter}.Where(x=>x!=null).ToArray(),3000);}catch(AggregateException){}
            // Clearing source makes a second Dispose return early.
            source.Dispose();source=null;
        }
    }
}
