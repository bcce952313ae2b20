/*
 * Runs the controller's network side: it binds the UDP, log and HTTP listeners, starts the
 * background loops, and handles device commands that need extra steps. Before an HTTP call to a
 * device's controller API, a short-lived grant is obtained over UDP. ControllerLease registers a
 * ticket under a fresh nonce and resends a request, and ControllerSessionReply checks the reply
 * and completes that ticket. Grants are cached per device and its address:port route, and a
 * per-device semaphore makes concurrent callers share one handshake. Start methods stage a mining
 * core when needed, and relay screen packets have routing fields stamped in before sending.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Bravato.Controller
{
    public sealed partial class Network : IDisposable
    {
        /// <summary>
        /// Subscribers receive raw screen packets; this part only declares the event.
        /// </summary>
        public event Action<byte[]> ScreenPacket;
        /// <summary>
        /// Win32 call used by NoInherit to change a socket handle's flags.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);
        private readonly Settings settings;
        private readonly Fleet fleet;
        private readonly LogBook logs;
        private readonly Catalog catalog;
        private readonly OperationLog operations;
        private UdpClient udp;
        private TcpListener logServer;
        private TcpListener httpServer;
        private IPEndPoint relay;
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Counters are public fields updated with Interlocked; Rejected counts controller session
        /// replies that failed validation.
        /// </summary>
        public string Operator = Environment.UserName;
        public long Received;
        public long Sent;
        public long Rejected;
        public long TrafficBytes;
        /// <summary>
        /// Cached grants keyed by device id; an entry is reused only while its route matches and it
        /// has not expired.
        /// </summary>
        private readonly ConcurrentDictionary<string, ControllerGrant> controllerGrants = new ConcurrentDictionary<string, ControllerGrant>();
        /// <summary>
        /// Open handshakes keyed by nonce, each waiting for its matching session reply.
        /// </summary>
        private readonly ConcurrentDictionary<string, ControllerTicket> controllerTickets = new ConcurrentDictionary<string, ControllerTicket>();
        /// <summary>
        /// One single-slot semaphore per device id, created on first lease and kept in the
        /// dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> controllerGrantLocks = new ConcurrentDictionary<string, SemaphoreSlim>();
        /// <summary>
        /// The order is fixed: stage the driver package, stop mining and require confirmation, then
        /// send the install command. An unconfirmed stop throws before any install is sent.
        /// </summary>
        public Dictionary<string, object> InstallDriver(Worker worker, Dictionary<string, object> selected, CancellationToken token, Action<string> report)
        {
            // A device reporting driver_schema below 1, or none at all, is refused before anything
            // is downloaded.
            if (J.I(worker.Data, "driver_schema", 0) < 1) throw new IOException("请先升级 Windows 客户端至 5.0.13，以确认停矿和驱动安装结果");
            var packages = new Packages(settings);
            var downloadNext = DateTime.UtcNow;
            packages.Stage("driver", selected, token, delegate(long a, long b)
            {
                // Throttles progress reports to one every two seconds, plus a final one when bytes
                // done equals total. For example, updates arriving every 0.5 s yield one report
                // per four updates.
                if (report != null && (DateTime.UtcNow >= downloadNext || a == b))
                {
                    downloadNext = DateTime.UtcNow.AddSeconds(2);
                    report("群控下载驱动" + CoreTransferProgress.Size(a, b));
                }
            });
            var stopped = PortalNative(worker, new Dictionary<string, object> { { "cmd", "stop" } }, token, report);
            if (J.B(stopped, "unconfirmed", false)) throw new IOException("未确认挖矿已停止，未执行驱动安装；请升级客户端后重试");
            var response = PortalNative(worker, packages.Command("driver", selected), token, report);
            if (J.B(response, "unconfirmed", false)) throw new IOException(J.S(response, "message", "未收到驱动安装结果，请核对矿机状态"));
            return response;
        }
        /// <summary>
        /// The route key is address:port, so a grant obtained on one route is not reused after the
        /// device appears at another.
        /// </summary>
        private static string ControllerRoute(Worker w) { return w.Address + ":" + w.Port; }
        private void ControllerSessionReply(Dictionary<string, object> value, IPEndPoint from, bool viaRelay)
        {
            ControllerTicket ticket;
            var w = fleet.Find(J.S(value, "pcid", ""));
            // Each check must pass: no relay path, a known and supported device, a pending ticket
            // for this nonce with the same device and route, and a sender equal to the device's
            // own address and port. The token must be 64 lowercase hex characters, the port 1 to
            // 65535, and the expiry 30 to 300 seconds.
            if (viaRelay || w == null || !ControllerSession.Supported(w) || !controllerTickets.TryGetValue(J.S(value, "nonce", ""), out ticket) ||
                ticket.Device != w.Id || ticket.Route != ControllerRoute(w) || !from.Equals(new IPEndPoint(IPAddress.Parse(w.Address), w.Port)) ||
                !Regex.IsMatch(J.S(value, "token", ""), "\\A[0-9a-f]{64}\\z") || J.I(value, "port", 0) < 1 || J.I(value, "port", 0) > 65535 || J.I(value, "expires_seconds", 0) < 30 || J.I(value, "expires_seconds", 0) > 300)
            {
                Interlocked.Increment(ref Rejected);
                return;
            }
            // The grant expires 15 seconds before the device's stated time, e.g. 60 becomes 45, so
            // it is renewed before the device drops it. TrySetResult ignores duplicate replies.
            ticket.Reply.TrySetResult(new ControllerGrant { Token = J.S(value, "token", ""), Route = ticket.Route, Port = J.I(value, "port", 0), Expires = DateTime.UtcNow.AddSeconds(J.I(value, "expires_seconds", 0) - 15) });
        }
        private ControllerGrant ControllerLease(Worker worker, CancellationToken token)
        {
            // The per-device semaphore makes a second caller wait and then find the first caller's
            // cached grant instead of starting its own handshake.
            var guard = controllerGrantLocks.GetOrAdd(worker.Id, delegate { return new SemaphoreSlim(1); });
            guard.Wait(token);
            try
            {
                ControllerGrant cached;
                if (controllerGrants.TryGetValue(worker.Id, out cached) && cached.Route == ControllerRoute(worker) && cached.Expires > DateTime.UtcNow) return cached;
                var nonce = Guid.NewGuid().ToString("N");
                var ticket = new ControllerTicket { Device = worker.Id, Route = ControllerRoute(worker) };
                // The ticket must be registered before the first send, so a fast reply finds it.
                controllerTickets[nonce] = ticket;
                byte[] hello;
                try
                {
                    hello = Wire.Encode(new Dictionary<string, object> { { "cmd", "controller_session_request" }, { "pcid", worker.Id }, { "nonce", nonce }, { "qkver", "4.6.1" } });
                    var deadline = DateTime.UtcNow.AddSeconds(12);
                    var next = DateTime.MinValue;
                    // Resends the request every two seconds and checks for a reply every 100 ms
                    // until the 12-second deadline. Starting next at MinValue makes the first send
                    // immediate, so about six sends happen before timing out.
                    while (!ticket.Reply.Task.IsCompleted)
                    {
                        token.ThrowIfCancellationRequested();
                        if (DateTime.UtcNow >= deadline) throw new IOException("无法建立矿机管理连接，请检查局域网连接并更新 Linux 客户端");
                        if (DateTime.UtcNow >= next) { SendBytes(hello, new IPEndPoint(IPAddress.Parse(worker.Address), worker.Port)); next = DateTime.UtcNow.AddSeconds(2); }
                        // Throws OperationCanceledException if the token is cancelled while
                        // waiting.
                        ticket.Reply.Task.Wait(100, token);
                    }
                    var grant = ticket.Reply.Task.GetAwaiter().GetResult();
                    controllerGrants[worker.Id] = grant;
                    return grant;
                }
                finally { ControllerTicket removed; controllerTickets.TryRemove(nonce, out removed); }
            }
            finally { guard.Release(); }
        }
        /// <summary>
        /// Makes up to two attempts. A 401 on the first attempt drops the cached grant and retries
        /// with a fresh handshake. Any other HTTP error becomes OsApiException with up to 4096
        /// bytes of the body, and a failure with no response becomes IOException. A null body means
        /// a GET.
        /// </summary>
        internal Dictionary<string, object> ControllerCall(Worker snapshot, string path, Dictionary<string, object> body, CancellationToken token)
        {
            // The linked token also stops the call when the network service shuts down.
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, cancellation == null ? CancellationToken.None : cancellation.Token))
            {
                token = linked.Token;
                for (var attempt = 0; attempt < 2; attempt++)
                {
                    token.ThrowIfCancellationRequested();
                    var current = fleet.Find(snapshot.Id);
                    // The device is looked up again on each attempt, so a changed address or an
                    // offline state is seen before leasing.
                    if (current == null || !ControllerSession.Supported(current) || !current.Online(DateTime.UtcNow, J.I(settings.Snapshot(), "offline_seconds", 0))) throw new IOException("矿机连接已断开，请等待设备重新上线");
                    var grant = ControllerLease(current, token);
                    var uri = new UriBuilder("http", current.Address, grant.Port, "api/controller").Uri;
                    // Wraps the call in an envelope naming the device, method, path and body. The
                    // path is given exactly one leading slash, e.g. "//status" becomes "/status".
                    var request_body = Encoding.UTF8.GetBytes(J.Write(new Dictionary<string, object> { { "device", current.Id }, { "method", body == null ? "GET" : "POST" }, { "path", "/" + path.TrimStart('/') }, { "body", body ?? new Dictionary<string, object>() } }));
                    // The encoded envelope is capped at 131072 bytes (128 KiB).
                    if (request_body.Length > 131072) throw new IOException("矿机操作内容过大");
                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    request.Method = "POST"; request.Proxy = null; request.AllowAutoRedirect = false; request.Timeout = 20000; request.ReadWriteTimeout = 20000;
                    request.ContentType = "application/json"; request.Headers["X-DALNEZO-Request"] = "1"; request.Headers["Authorization"] = "DALNEZO-Controller " + grant.Token; request.ContentLength = request_body.Length;
                    // Registering Abort lets cancellation interrupt the blocking stream and
                    // response calls.
                    var abort = (Action)delegate { request.Abort(); };
                    using (token.Register(abort))
                    {
                        try
                        {
                            using (var outgoing = request.GetRequestStream()) outgoing.Write(request_body, 0, request_body.Length);
                            // A successful response body is limited to 4194304 bytes (4 MiB).
                            using (var response = (HttpWebResponse)request.GetResponse()) return J.Map(J.Read(ReadControllerResponse(response, 4194304)));
                        }
                        catch (WebException error)
                        {
                            // An abort caused by cancellation surfaces as WebException; this turns
                            // it back into cancellation.
                            token.ThrowIfCancellationRequested();
                            var response = error.Response as HttpWebResponse;
                            if (response != null) using (response)
                            {
                                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0) { ControllerGrant removed; controllerGrants.TryRemove(current.Id, out removed); continue; }
                                throw new OsApiException((int)response.StatusCode, ReadControllerResponse(response, 4096).Trim());
                            }
                            // When a write gets no response, the message says delivery is
                            // unconfirmed and the operation was not resent.
                            throw new IOException(body == null ? "读取矿机数据失败，请检查局域网连接" : "未确认矿机是否收到操作，请先核对设备状态；未重复下发", error);
                        }
                    }
                }
                // Reached only when both attempts ended with 401.
                throw new IOException("矿机管理连接已失效，请刷新后重试");
            }
        }
        /// <summary>
        /// Reads the body in 8 KiB chunks and throws as soon as the total would pass the limit. For
        /// example, with 4000 bytes stored and 200 more read under a 4096 limit, 4200 &gt; 4096
        /// throws. The result is decoded as UTF-8.
        /// </summary>
        private static string ReadControllerResponse(HttpWebResponse response, int limit)
        {
            using (var incoming = response.GetResponseStream()) using (var stored = new MemoryStream())
            {
                var buffer = new byte[8192];
                int count;
                while ((count = incoming.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (stored.Length + count > limit) throw new IOException("矿机响应过大");
                    stored.Write(buffer, 0, count);
                }
                return Encoding.UTF8.GetString(stored.ToArray());
            }
        }
        internal static bool NeedsCorePreparation(Worker worker, string command)
        {
            // Only start and start_batch ever need a core. Linux devices need one on the LAN route
            // from version 1.6.35. Devices whose app_ver is missing or does not start with "4."
            // need one on LAN with oc_schema 2. Version 4.x devices need one for start_batch only.
            if (worker == null || (command != "start" && command != "start_batch")) return false;
            if (OsCompatibility.IsLinux(worker)) return worker.Route == "lan" && OsCompatibility.AtLeast(worker, "1.6.35");
            if (!J.S(worker.Data, "app_ver", "").StartsWith("4.")) return worker.Route == "lan" && J.I(worker.Data, "oc_schema", 0) == 2;
            return command == "start_batch";
        }

        /// <summary>
        /// Adds HTTP port and core_request fields to start tasks, then stages the required core.
        /// The failures map is keyed by core hash: a null entry records a success, and an exception
        /// records a failure reused for later devices.
        /// </summary>
        private void StageMiningCore(Worker worker, Dictionary<string, object> task, string operation, CancellationToken token, Action<long, long> progress, Dictionary<string, Exception> failures)
        {
            var command = J.S(task, "cmd", "");
            var linux = OsCompatibility.IsLinux(worker);
            // && binds tighter than ||. A device is agent-owned if it is Linux at version 1.6.35
            // or later, or non-Linux with download_schema 1.
            var agentOwned = linux && OsCompatibility.AtLeast(worker, "1.6.35") || !linux && J.I(worker.Data, "download_schema", 0) == 1;
            if (command != "start" && command != "start_batch") return;
            // These task fields are set even when no core has to be staged below.
            if (!linux && J.I(worker.Data, "oc_schema", 0) == 2) task["httpport"] = J.I(settings.Snapshot(), "http_port", 9167);
            if (agentOwned) { task["core_request"] = operation; task["httpport"] = J.I(settings.Snapshot(), "http_port", 9167); }
            if (!NeedsCorePreparation(worker, command)) return;
            // Linux devices get their own Catalog instance built with true; other devices use the
            // shared catalog.
            var source = linux ? new Catalog(settings, true) : catalog;
            Dictionary<string, object> core;
            if (command == "start_batch" && !J.B(task, "keep_core", false)) core = source.CoreForTask(task);
            else
            {
                var cores = source.Cores(J.S(task, "bill", J.S(worker.Data, "bill", "")));
                // Without a new batch core, staging uses the core list for the task's bill
                // (falling back to the device's bill). It picks the device's current core by name,
                // ignoring case, and by exact version. No match means nothing is staged.
                core = System.Linq.Enumerable.FirstOrDefault(cores, c => J.S(c, "corename", "").Equals(J.S(worker.Data, "core_name", ""), StringComparison.OrdinalIgnoreCase) && J.I(c, "corever", 0) == J.I(worker.Data, "core_ver", 0));
                if (core == null) return;
            }
            if (!linux) task["dbver"] = source.Version;
            Exception cached;
            // A core already handled for this batch is not staged again. A recorded failure is
            // rethrown only for devices that cannot fetch the core themselves.
            if (failures.TryGetValue(J.S(core, "hash", ""), out cached)) { if (cached != null && !agentOwned) throw new IOException(cached.Message, cached); return; }
            try {
                // The wait must observe both the per-task batch token and controller shutdown.
                using (var stage = CancellationTokenSource.CreateLinkedTokenSource(token, cancellation == null ? CancellationToken.None : cancellation.Token))
                {
                    new Packages(settings).StageCore(core, stage.Token, (bytes, total) => { operations.Preparing(operation, bytes, total); if (progress != null) progress(bytes, total); });
                    // Checked again after staging, in case it returned without throwing after
                    // cancellation.
                    stage.Token.ThrowIfCancellationRequested();
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error)
            {
                failures[J.S(core, "hash", "")] = error;
                // Agent-owned devices tolerate the failure: it is logged once here and the start
                // continues.
                if (!agentOwned) throw;
                logs.Add("", "群控", "群控暂时无法提供核心，设备将尝试局域网缓存和网络来源", 1, false, false, "");
                return;
            }
            failures[J.S(core, "hash", "")] = null;
            if (!linux && command == "start_batch" && !J.B(task, "keep_core", false)) source.CoreForTask(task);
        }
        public void SendScreen(Worker worker, byte[] packet)
        {
            // Requires a resolved relay, a device on the relay route, a packet passing the header
            // check, and exactly 36 bytes.
            if ((relay == null || worker.Route != "relay" || !ScreenFragments.Header(packet)) || packet.Length != 36) throw new InvalidOperationException("跨网远控路由无效");
            // Overwrites the caller's array in place. Bytes 16–19 receive the relay account, 22–25
            // and 28–31 the device's IPv4 address, and 26–27 and 32–33 its port as a ushort.
            // BitConverter uses the machine's byte order.
            Buffer.BlockCopy(BitConverter.GetBytes(settings.RelayAccount), 0, packet, 16, 4);
            var address = IPAddress.Parse(worker.Address).GetAddressBytes();
            Buffer.BlockCopy(address, 0, packet, 22, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((ushort)worker.Port), 0, packet, 26, 2);
            Buffer.BlockCopy(address, 0, packet, 28, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((ushort)worker.Port), 0, packet, 32, 2);
            SendBytes(packet, relay);
        }
        /// <summary>
        /// Serializes every UDP send through SendBytes.
        /// </summary>
        private readonly object gate = new object();
        private readonly Dictionary<string, DateTime> acknowledged = new Dictionary<string, DateTime>();
        private readonly List<Task> tasks = new List<Task>();
        /// <summary>
        /// Semaphores start with 32 connection slots, 4 download slots and 4 portal slots.
        /// </summary>
        private readonly SemaphoreSlim connections = new SemaphoreSlim(32);
        public string Status = "未启动";
        private readonly object downloadGate = new object();
        private readonly Dictionary<string, DownloadJob> downloadJobs = new Dictionary<string, DownloadJob>();
        private readonly SemaphoreSlim downloadSlots = new SemaphoreSlim(4);
        private readonly Dictionary<string, FeedEntry> sharedFeeds = new Dictionary<string, FeedEntry>();
        private readonly object feedGate = new object();
        private readonly object portalGate = new object();
        private readonly Dalnezo.PortalSyncPolicy syncPolicy = new Dalnezo.PortalSyncPolicy(J.Write);
        private readonly Dictionary<string, Dictionary<string, object>> portalResults = new Dictionary<string, Dictionary<string, object>>();
        private readonly SemaphoreSlim portalSlots = new SemaphoreSlim(4);
        private string portalToken = "";
        private string portalIdentity = "";
        private readonly PortalConnectionState portalConnection = new PortalConnectionState();
        private readonly TaskCompletionSource<string> portalLoginResult = new TaskCompletionSource<string>();
        private bool portalLegacyLeader = true;
        private bool portalReportedConnected;
        private bool portalLoginRejected;
        private DateTime portalSyncAt = DateTime.MinValue;
        private PortalScreen portalScreen;
        public Network(Settings s, Fleet f, LogBook l, Catalog c)
        {
            settings = s; fleet = f; logs = l; catalog = c;
            // The operation log is built from the same fleet and log book as the rest of the
            // service.
            operations = new OperationLog(f, l, null);
            Files = new FileTransferStore(s);
            FileQueue = new FileTransferQueue(this, f, s);
        }
        private static void NoInherit(Socket s)
        {
            // Mask 1 with flags 0 clears the Win32 inherit flag, so child processes do not keep
            // the socket handle and its port bound. A failure throws Win32Exception with the
            // system error.
            if (!SetHandleInformation(s.Handle, 1, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        /// <summary>
        /// Off Windows a listener cannot be rebound while closed connections linger in TIME_WAIT
        /// unless it reuses the address, which there still refuses a second listener.
        /// </summary>
        private static void Exclusive(TcpListener listener)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) listener.ExclusiveAddressUse = true;
            else listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        }
        public static IPEndPoint Resolve(string host, int port)
        {
            IPAddress[] all; IPAddress address;
            // A literal address is used as is. A host name takes its first IPv4 result, and an
            // IPv6 literal or a name with no IPv4 address throws.
            if (!IPAddress.TryParse(host, out address))
            {
                all = Dns.GetHostAddresses(host);
                address = all.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
            }
            if (address == null || address.AddressFamily != AddressFamily.InterNetwork) throw new IOException("地址未解析到 IPv4：" + host);
            return new IPEndPoint(address, port);
        }
        public void Start()
        {
            var s = settings.Snapshot();
            // The cancellation source is created first, so every loop started below shares one
            // token.
            cancellation = new CancellationTokenSource();
            ControllerSession.Attach(settings, this);
            try
            {
                // A missing or invalid listen_address makes Parse throw, and the catch below
                // disposes whatever was bound.
                IPAddress bind = IPAddress.Parse(J.S(s, "listen_address", ""));
                udp = new UdpClient(AddressFamily.InterNetwork);
                udp.ExclusiveAddressUse = true;
                udp.Client.Bind(new IPEndPoint(bind, J.I(s, "listen_port", 0)));
                NoInherit(udp.Client);
                udp.EnableBroadcast = true;
                // A one-second receive timeout makes each blocking receive return periodically
                // with a SocketException instead of waiting indefinitely.
                udp.Client.ReceiveTimeout = 1000;
                udp.Client.SendTimeout = 3000;
                logServer = new TcpListener(bind, J.I(s, "log_port", 0));
                Exclusive(logServer);
                logServer.Start(64);
                NoInherit(logServer.Server);
                httpServer = new TcpListener(bind, J.I(s, "http_port", 0));
                Exclusive(httpServer);
                httpServer.Start(64);
                NoInherit(httpServer.Server);
                // Relay resolution runs in the background. An empty relay_host falls back to the
                // cloud_url host. If resolution fails, the error is logged and relay stays null,
                // so SendScreen refuses.
                if (J.B(s, "enable_kwqk", false)) tasks.Add(Task.Run(delegate
                {
                    try { string h = J.S(s, "relay_host", ""); if (h == "") h = new Uri(J.S(s, "cloud_url", "")).Host; relay = Resolve(h, J.I(s, "relay_port", 0)); }
                    catch (Exception error) { logs.Add("", "群控", "跨网中继地址解析失败：" + UserText.Error(error), 3, false, false, ""); }
                }));
                CancellationToken token = cancellation.Token;
                tasks.Add(Task.Run(() => new ClientInformationReporter(settings, fleet).Run(token)));
                // Loops that block for the service's lifetime use LongRunning so they do not
                // occupy thread-pool threads.
                tasks.Add(Task.Factory.StartNew(() => Receive(token), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default));
                tasks.Add(Task.Factory.StartNew(() => Accept(logServer, false, token), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default));
                tasks.Add(Task.Factory.StartNew(() => Accept(httpServer, true, token), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default));
                tasks.Add(Task.Factory.StartNew(() => Heartbeat(token), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default));
                tasks.Add(Task.Run(() => new CoreUpdates(settings, () => fleet.Snapshot().ToArray()).Run(token)));
                tasks.Add(Task.Run(() => OsReceipts(token)));
                tasks.Add(Task.Run(() => PollOsAsync(token)));
                tasks.Add(Task.Factory.StartNew(() => PortalLoop(token), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default));
                Status = "监听 UDP " + J.I(s, "listen_port", 0) + " / 日志 " + J.I(s, "log_port", 0) + " / HTTP " + J.I(s, "http_port", 0);
                logs.Add("", "群控", Status, 2, false, true, "");
            }
            catch { Dispose(); throw; }
        }
        public static byte[] Registration(int account, string passwordHash)
        {
            // Builds a 53-byte packet. The loop reads the first 32 characters of the digest string
            // and of the password hash as 16 hex pairs, placing them at offsets 3 and 19.
            var packet = new byte[53];
            packet[0] = 0x22; packet[2] = 0x92;
            var key = J.Digest(account.ToString(CultureInfo.InvariantCulture) + "REGISTRATION_SALT");
            // The password hash must be exactly 32 characters, i.e. 16 bytes in hex.
            if (passwordHash.Length != 32) throw new ArgumentException("密码摘要无效");
            for (var i = 0; i < 16; i++)
            {
                packet[3 + i] = Convert.ToByte(key.Substring(i * 2, 2), 16);
                packet[19 + i] = Convert.ToByte(passwordHash.Substring(i * 2, 2), 16);
            }
            return packet;
        }
        private void SendBytes(byte[] b, IPEndPoint to)
        {
            lock (gate)
            {
                // After shutdown, when udp is null, sends throw IOException instead of a null
                // reference.
                if (udp == null) throw new IOException("通信服务已关闭");
                udp.Send(b, b.Length, to); Interlocked.Increment(ref Sent); Interlocked.Add(ref TrafficBytes, b.Length);
            }
        }
        private byte[] Hello()
        {
            // Advertises the HTTP port, defaulting to 9167 when the setting is absent.
            return Encoding.UTF8.GetBytes(J.Write(new { cmd = "imserver", qkver = "4.6.1", httpport = J.I(settings.Snapshot(), "http_port", 9167) }));
        }
        /// <summary>
        /// Best-effort send: socket errors, a closed service and a disposed client are ignored.
        /// </summary>
        private void Probe(byte[] bytes, IPEndPoint endpoint)
        {
            try { SendBytes(bytes, endpoint); }
            catch (SocketException) { }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }
}
