/*
 * Runs the controller's LAN side over one shared UDP socket and two TCP listeners. A heartbeat
 * loop sends discovery and keepalive probes, and a receive loop sorts incoming datagrams into
 * screen fragments, short control packets, file-reply requests or encoded messages, which Handle
 * routes by command. Accepted TCP connections either carry one log message or a minimal HTTP
 * request for packages and catalog containers. Dispatch turns a user command into one datagram per
 * worker, sent directly or through the relay, and records each attempt in operations. Dispose
 * tears this down, closing the socket and listeners so the blocking loops exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Bravato.Downloads;
namespace Bravato.Controller {
 public sealed partial class Network : IDisposable {
  /// <summary>
  /// Runs about once per second until cancelled and reads a fresh settings snapshot on each pass,
  /// so setting changes apply without a restart; errors are logged at most once per minute through
  /// nextLog.
  /// </summary>
  void Heartbeat(CancellationToken token) {
   DateTime nextRelay = DateTime.MinValue, nextScan = DateTime.MinValue, nextLog = DateTime.MinValue; int scanCount = 0;
   while (!token.IsCancellationRequested) {
    try {
     var current = settings.Snapshot(); DateTime now = DateTime.UtcNow;
     // Discovery scans repeat quickly at first and then slow down: scanCount 0, 1 and 2 give
     // one-second gaps, and every later scan waits five seconds.
     if (J.B(current, "auto_detect_server") && now >= nextScan) {
      // Each local directed broadcast plus the limited broadcast address is probed; Distinct stops
      // the same address from being probed twice.
      foreach (var address in Broadcasts().Concat(new[] { IPAddress.Broadcast }).Distinct())
       Probe(Hello(), new IPEndPoint(address, J.I(current, "client_port")));
      nextScan = now.AddSeconds(scanCount++ < 3 ? 1 : 5);
     }
     if (now >= nextRelay) {
      // Relay registration is sent only when a relay endpoint exists, the legacy flag is set and
      // the relay account is positive.
      if (relay != null && UseLegacyRelay && settings.RelayAccount > 0) Probe(Registration(settings.RelayAccount, settings.RelayHash()), relay);
      foreach (var worker in fleet.Snapshot().Where(w => w.Route == "lan")) {
       // Workers with an address that does not parse or a port outside 1–65535 are skipped,
       // because building the IPEndPoint would otherwise fail.
       IPAddress address; if (!IPAddress.TryParse(worker.Address, out address) || worker.Port < 1 || worker.Port > 65535) continue;
       var endpoint = new IPEndPoint(address, worker.Port);
       // While auto-detect is on, every LAN worker is probed; otherwise only workers still counted
       // as online within offline_seconds are probed.
       if (J.B(current, "auto_detect_server") || worker.Online(now, J.I(current, "offline_seconds"))) Probe(Hello(), endpoint);
      }
      // The refresh interval is capped at 15 seconds, so a setting of 60 gives 15 and a setting of
      // 5 gives 5.
      nextRelay = now.AddSeconds(Math.Min(15, J.I(current, "refresh_interval")));
     }
     // Operation and command timeouts are checked on every pass, whatever the probe schedules are.
     operations.Check(now); fleet.CheckCommandTimeouts(now);
    } catch (Exception ex) { if (!token.IsCancellationRequested && (DateTime.UtcNow - nextLog).TotalMinutes >= 1) { nextLog = DateTime.UtcNow; logs.Add("", "群控", "通信心跳：" + ex.Message, 3); } }
    // WaitOne returns true as soon as the token is cancelled, so shutdown does not wait out the
    // full second.
    if (token.WaitHandle.WaitOne(1000)) break;
   }
  }
  public static IEnumerable<IPAddress> Broadcasts() {
   var results = new HashSet<IPAddress>();
   foreach (var item in NetworkInterface.GetAllNetworkInterfaces()) {
    // Down interfaces and loopback are skipped, and so are non-IPv4 addresses and addresses
    // without a mask; the HashSet merges interfaces on the same subnet.
    if (item.OperationalStatus != OperationalStatus.Up || item.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
    foreach (var unicast in item.GetIPProperties().UnicastAddresses) {
     if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask == null) continue;
     var bytes = unicast.Address.GetAddressBytes(); var mask = unicast.IPv4Mask.GetAddressBytes();
     for (int i = 0; i < 4; i++) bytes[i] |= (byte)~mask[i];
     results.Add(new IPAddress(bytes));
    }
   }
   return results;
  }
  /// <summary>
  /// Blocks on the shared UDP socket, and the order of checks matters: screen fragments first, then
  /// short control datagrams, then file-reply requests, and only then the general decoder.
  /// </summary>
  void Receive(CancellationToken token) {
   while (!token.IsCancellationRequested) {
    try {
     IPEndPoint from = new IPEndPoint(IPAddress.Any, 0); byte[] bytes = udp.Receive(ref from);
     Interlocked.Increment(ref Received); Interlocked.Add(ref TrafficBytes, bytes.Length);
     if (ScreenFragments.Header(bytes)) {
      // A screen fragment is accepted only from the relay endpoint and only when the Int32 at byte
      // offset 16 equals the relay account. The handler is copied to a local first, so an
      // unsubscribe between the null check and the call cannot null it.
      if (relay == null || !relay.Equals(from) || BitConverter.ToInt32(bytes, 16) != settings.RelayAccount) { Interlocked.Increment(ref Rejected); continue; }
      var handler = ScreenPacket; if (handler != null) handler(bytes); continue;
     }
     // Two-byte datagrams and nine-byte datagrams starting with 49 are consumed here and never
     // reach the decoder; only the one exact two-byte pattern gets an answer.
     if (bytes.Length == 2 || (bytes.Length == 9 && bytes[0] == 49)) {
      if (bytes.Length == 2 && bytes[0] == 0x0F && bytes[1] == 0xF0) SendBytes(new byte[] { 0xF0, 0x0E }, from);
      continue;
     }
     // Datagrams of 17–80 bytes starting with 'B' are offered to LanPackages; when it returns null
     // they fall through to normal decoding.
     if (bytes.Length > 16 && bytes.Length <= 80 && bytes[0] == (byte)'B') {
      var fileReply = LanPackages.ControllerReply(bytes, from, J.I(settings.Snapshot(), "http_port", 9167));
      if (fileReply != null) { SendBytes(fileReply, from); continue; }
     }
     // A message counts as relayed only when its sender equals the relay endpoint.
     Handle(Wire.Decode(bytes), from, relay != null && relay.Equals(from));
    } catch (SocketException ex) {
     // Timeouts, resets, refusals and errors after cancellation are not counted as rejections; an
     // ObjectDisposedException means Dispose closed the socket and ends the loop.
     if (ex.SocketErrorCode != SocketError.TimedOut && ex.SocketErrorCode != SocketError.ConnectionReset && ex.SocketErrorCode != SocketError.ConnectionRefused && !token.IsCancellationRequested) Interlocked.Increment(ref Rejected);
    } catch (ObjectDisposedException) { break;
    } catch { Interlocked.Increment(ref Rejected); }
   }
  }
  /// <summary>
  /// Routes a decoded message by its cmd value and counts unknown commands as rejected. Exceptions
  /// propagate, so the receive loop or TCP task counts them as rejections.
  /// </summary>
  void Handle(Dictionary<string, object> d, IPEndPoint from, bool viaRelay) {
   if (J.S(d, "cmd") == "controller_session") { ControllerSessionReply(d, from, viaRelay); return; }
   if (J.S(d, "cmd") == "broadcast") {
    // The reply goes to the sender's source port when os is set, or when ver is 4 and app_ver is
    // non-empty and not 4.x. For example, app_ver "5.0" replies to the source port, while "4.2"
    // uses the client_port setting.
    bool legacyReply = J.B(d, "os") || (J.I(d, "ver") == 4 && J.S(d, "app_ver") != "" && !J.S(d, "app_ver").StartsWith("4."));
    IPEndPoint replyEndpoint = new IPEndPoint(from.Address, legacyReply ? from.Port : J.I(settings.Snapshot(), "client_port", 9168));
    if (viaRelay) {
     IPAddress natAddress;
     // Relayed broadcasts must carry an IPv4 cnatip and a cnatport from 1 to 65535; otherwise the
     // throw makes the caller count the message as rejected.
     if (!IPAddress.TryParse(J.S(d, "cnatip"), out natAddress) || natAddress.AddressFamily != AddressFamily.InterNetwork || J.I(d, "cnatport") < 1 || J.I(d, "cnatport") > UInt16.MaxValue) throw new InvalidDataException("中继缺少设备路由");
     replyEndpoint = new IPEndPoint(natAddress, J.I(d, "cnatport"));
    }
    var worker = fleet.Receive(d, replyEndpoint, viaRelay);
    // The Hello acknowledgement goes only to direct senders and is throttled to once per 15
    // seconds per worker; the lock guards the shared acknowledged map.
    lock (acknowledged) if (!viaRelay && (!acknowledged.TryGetValue(worker.Id, out var last) || (DateTime.UtcNow - last).TotalSeconds > 15)) { acknowledged[worker.Id] = DateTime.UtcNow; SendBytes(Hello(), replyEndpoint); }
    var clock = ClockReply.Create(d, DateTimeOffset.Now);
    if (clock != null) {
     if (viaRelay) {
      // Relayed clock replies go to the relay with natip and natport added, so the relay can pass
      // them on to the worker.
      clock["natip"] = replyEndpoint.Address.ToString(); clock["natport"] = replyEndpoint.Port; SendBytes(Wire.Encode(clock), relay);
     } else SendBytes(Wire.Encode(clock), replyEndpoint);
    }
   } else if (J.S(d, "cmd") == "core_progress") {
    // Progress is accepted only from the owning worker and only when the core_transfer text
    // parses. It is then fed back as a synthetic broadcast that uses the worker's stored endpoint
    // and route.
    if (!fleet.OwnsLog(d, from, viaRelay) || CoreTransferProgress.Read(J.S(d, "core_transfer")) == null) { Interlocked.Increment(ref Rejected); return; }
    var worker = fleet.Find(Fleet.Identity(d));
    fleet.Receive(new Dictionary<string, object> { { "cmd", "broadcast" }, { "pcid", worker.Id }, { "core_transfer", J.S(d, "core_transfer") } }, new IPEndPoint(IPAddress.Parse(worker.Address), worker.Port), worker.Route == "relay");
   } else if (J.S(d, "cmd") == "log") {
    if (!fleet.OwnsLog(d, from, viaRelay)) { Interlocked.Increment(ref Rejected); return; }
    string id = Fleet.Identity(d); var worker = fleet.Find(id); int type = J.I(d, "msg_type", 2);
    // For 4.x clients, msg_type 1 maps to 3 and every other type maps to 2; a message containing
    // the update-notice text is then forced to type 4.
    if (worker != null && J.S(worker.Data, "app_ver").StartsWith("4.")) type = type == 1 ? 3 : 2;
    if (J.S(d, "msg").Contains("新版本通知")) type = 4;
    fleet.ObserveLog(id, J.S(d, "msg"), null, type);
    logs.Add(id, J.S(d, "worker"), OcMessages.ClientLog(worker, J.S(d, "msg")), type);
   } else Interlocked.Increment(ref Rejected);
  }
  /// <summary>
  /// Serves both listeners. Wait(0) never blocks, so a connection over the connections limit is
  /// closed at once, and each successful Wait is paired with the Release in the task's finally.
  /// </summary>
  void Accept(TcpListener listener, bool http, CancellationToken token) {
   while (!token.IsCancellationRequested) {
    try {
     TcpClient client = listener.AcceptTcpClient();
     if (!connections.Wait(0)) { client.Close(); continue; }
     NoInherit(client.Client);
     // HTTP sends may take up to 120 seconds for large files; log connections get 3 seconds both
     // ways.
     Task.Run(() => { try { using (client) { client.ReceiveTimeout = 3000; client.SendTimeout = http ? 120000 : 3000; if (http) Http(client); else ReadLog(client); } } catch { Interlocked.Increment(ref Rejected); } finally { connections.Release(); } });
    } catch (SocketException) { if (token.IsCancellationRequested) break; } catch (ObjectDisposedException) { break; }
   }
  }
  void ReadLog(TcpClient client) {
   // The whole stream up to the peer closing it is one encoded message, capped at 65536 bytes, and
   // it is always handled as direct.
   using (MemoryStream ms = new MemoryStream()) { NetworkStream ns = client.GetStream(); byte[] b = new byte[4096]; int n; while ((n = ns.Read(b, 0, b.Length)) > 0) { if (ms.Length + n > 65536) throw new InvalidDataException("日志报文超限"); ms.Write(b, 0, n); } Handle(Wire.Decode(ms.ToArray()), (IPEndPoint)client.Client.RemoteEndPoint, false); }
  }
  /// <summary>
  /// Reads the header one byte at a time until CRLFCRLF or 8192 bytes and uses only the request
  /// line. Files.Serve and DownloadHttp come first and return true once they have written their own
  /// response.
  /// </summary>
  void Http(TcpClient client) {
   NetworkStream ns = client.GetStream(); var head = new List<byte>();
   int i; while (head.Count < 8192 && (i = ns.ReadByte()) >= 0) { head.Add((byte)i); int z = head.Count; if (z >= 4 && head[z - 4] == 13 && head[z - 3] == 10 && head[z - 2] == 13 && head[z - 1] == 10) break; }
   // "GET /x.bak HTTP/1.1" splits into the method, the path and the protocol, which is why fewer
   // than three parts answers 405.
   string line = Encoding.ASCII.GetString(head.ToArray()).Split('\n')[0].Trim(); var parts = line.Split(' ');
   byte[] body; string status = "200 OK"; bool headOnly = parts.Length >= 3 && parts[0] == "HEAD";
   if (parts.Length < 3 || (parts[0] != "GET" && !headOnly)) { status = "405 Method Not Allowed"; body = Encoding.UTF8.GetBytes("Method not allowed"); }
   else if (Files.Serve(client, parts[1], Encoding.ASCII.GetString(head.ToArray()), headOnly)) return;
   else if (DownloadHttp(client, parts[1], headOnly)) return;
   else { string path = parts[1].Split('?')[0]; var packages = new Packages(settings);
    if (path == "/queryfile") {
     var query = HttpUtility.ParseQueryString(parts[1].Contains('?') ? parts[1].Substring(parts[1].IndexOf('?') + 1) : "");
     // /queryfile answers "OK" when hash and type resolve to a local package, and 404 otherwise.
     body = packages.Resolve(query["hash"] ?? "", query["type"] ?? "") != null ? Encoding.ASCII.GetBytes("OK") : null;
    } else if (path.Length == 37 && path.EndsWith(".bak", StringComparison.Ordinal)) {
     string local = packages.Resolve(path.Substring(1, 32), null);
     // The headers carry the file length, and the body is streamed in 64 KiB chunks, with each
     // chunk's size reported to operations against the client address.
     if (local != null) { using (var file = File.OpenRead(local)) { byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: " + file.Length + "\r\nConnection: close\r\n\r\n"); ns.Write(header, 0, header.Length); if (!headOnly) { byte[] chunk = new byte[65536]; int read; while ((read = file.Read(chunk, 0, chunk.Length)) > 0) { ns.Write(chunk, 0, read); operations.CoreBytes(((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString(), path.Substring(1, 32), read); } } } return; }
     body = null;
    } else body = path == "/bravato.cores.db" || path == "/bravato.cores-linux.db" || path == "/bravato.pools.db" ? catalog.Container(path.Substring(1)) : null;
   if (body == null) { status = "404 Not Found"; body = Encoding.UTF8.GetBytes("Not found"); } }
   // One response builder covers 200, 404 and 405; HEAD gets the same Content-Length but no body.
   byte[] h = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: application/octet-stream\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
   ns.Write(h, 0, h.Length); if (!headOnly) ns.Write(body, 0, body.Length);
  }
  /// <summary>
  /// Convenience overload with no cancellation, no progress callback and the default operator as
  /// actor.
  /// </summary>
  public List<Dictionary<string, object>> Dispatch(IEnumerable<string> ids, Dictionary<string, object> input) { return Dispatch(ids, input, CancellationToken.None, null, null); }
  /// <summary>
  /// Returns one result per distinct id, compared case-insensitively. File commands are diverted
  /// before validation, and cloud workers go to PortalDispatch without an operation record. Other
  /// failures become an error entry plus operations.Fail, but cancellation cancels the operation
  /// and rethrows, abandoning the remaining ids.
  /// </summary>
  public List<Dictionary<string, object>> Dispatch(IEnumerable<string> ids, Dictionary<string, object> input, CancellationToken token, Action<long, long> progress = null, string actor = null) {
   if (J.S(input, "cmd") == "receive_file" || J.S(input, "cmd") == "cancel_file")
    return DispatchFiles(ids, input, actor, false);
   Commands.Validate(input);
   string cmd = J.S(input, "cmd");
   actor = actor ?? Operator;
   if (cmd == "set_worker" && (string.IsNullOrWhiteSpace(J.S(input, "worker")) || J.S(input, "worker").Length > 64 || J.S(input, "worker").Any(char.IsControl))) throw new ArgumentException("矿工名须为 1–64 个有效字符");
   if (cmd == "start_batch") Catalog.ValidateTask(input);
   // Shared across all ids in this call and passed to StageMiningCore, keyed case-insensitively.
   var payloads = new Dictionary<string, Exception>(StringComparer.OrdinalIgnoreCase);
   List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();
   foreach (string id in ids.Distinct(StringComparer.OrdinalIgnoreCase)) {
    token.ThrowIfCancellationRequested();
    Worker w = fleet.Find(id);
    if (w != null && w.Route == "cloud") { results.Add(PortalDispatch(w, input, token)); continue; }
    var result = new Dictionary<string, object> { { "id", id }, { "cmd", cmd }, { "sent", false } };
    // The operation begins before any check, so a missing or offline worker is still recorded as a
    // failed operation.
    string opId = operations.Begin(w, id, input, actor); result["operation_id"] = opId;
    try {
     if (w == null) throw new InvalidOperationException("设备不存在");
     if (HiveHandoffState.Busy(settings.Snapshot(), id)) throw new InvalidOperationException("正在交还 HiveOS、接管回来或卸载客户端，请等待完成后再操作");
     if (actor == "自动恢复" && HiveHandoffState.Suspended(settings.Snapshot(), id)) throw new InvalidOperationException("设备已交还 HiveOS，自动恢复已暂停");
     // Wake-on-LAN is exempt because its target is expected to be offline.
     if (cmd != "wol" && !w.Online(DateTime.UtcNow, J.I(settings.Snapshot(), "offline_seconds"))) throw new InvalidOperationException("设备离线");
     var task = OsCompatibility.Prepare(w, input);
     task["qkver"] = "4.6.1"; task["pcid"] = w.Id; task["delay"] = 0; task["sdelay"] = 0;
     // Tested against the prepared task's cmd, not the input cmd, and only for non-Linux workers
     // with settings_schema 1 or higher.
     if (!OsCompatibility.IsLinux(w) && J.I(w.Data, "settings_schema") >= 1 && new[] { "set", "set_worker", "set_params", "set_autorun", "set_autostart", "set_vmem", "dyn2static", "install_app" }.Contains(J.S(task, "cmd"))) task["_settings_request"] = Guid.NewGuid().ToString("N");
     StageMiningCore(w, task, opId, token, progress, payloads);
     ClientUpgrade.Prepare(settings, w, task, token);
     if (cmd == "overclock_v2") {
      if (J.I(w.Data, "oc_schema") != 2) throw new InvalidOperationException("客户端不支持六项超频协议，请先升级客户端");
      var incoming = Bravato.Overclock.OcProfile.Parse(task);
      task["request_id"] = incoming.RequestId;
      if (incoming.AutoFan == null || incoming.Defaults.Count > 0 || incoming.Cards.Count > 0) {
       if (OsCompatibility.IsLinux(w)) {
        // Linux workers need GPU details refreshed within the last 45 seconds; details 60 seconds
        // old make the send fail.
        if (!DateTime.TryParse(J.S(w.Data, "oc_details_at"), out var detailsAt) || (DateTime.UtcNow - detailsAt.ToUniversalTime()).TotalSeconds > 45) throw new InvalidOperationException("请先刷新显卡明细，再下发超频");
       }
       // Expands the profile over the PCI ids of the GPUs the worker last reported.
       incoming.Expand(J.List(J.Get(w.Data, "oc_gpus")).Select(J.Map).Select(g => J.S(g, "pci")));
      }
     }
     // Source is 3 for relay workers and 1 for all others.
     if (new[] { "exec", "install_app", "start_update", "start_batch" }.Contains(cmd)) task["source"] = w.Route == "relay" ? 3 : 1;
     if (cmd == "install_app" && J.S(task, "company") == "n" && !J.B(w.Data, "nvidia") && J.I(w.Data, "gpu_n_count") == 0) throw new InvalidOperationException("没有发现 N 卡");
     task.Remove("company");
     if (cmd == "wol") {
      task["mac"] = J.S(w.Data, "mac"); task["ip"] = J.S(w.Data, "ip", w.Address);
      byte[] packet = Commands.MagicPacket(J.S(task, "mac"));
      // LAN wake sends the magic packet to port 9 on every local broadcast address and the
      // worker's last address, then marks it sent without waiting. Non-LAN wake continues as an
      // ordinary task.
      if (w.Route == "lan") { operations.Ready(opId, task); using (UdpClient b = new UdpClient()) { b.EnableBroadcast = true; foreach (IPAddress ip in Broadcasts().Concat(new[] { IPAddress.Parse(w.Address) }).Distinct()) b.Send(packet, packet.Length, new IPEndPoint(ip, 9)); } result["sent"] = true; result["state"] = "正在唤醒设备，结果见右侧维护日志"; fleet.MarkSent(id, cmd, "", null); operations.Sent(opId); results.Add(result); continue; }
     }
     // keep_params copies the stored set_params, and the flag itself is always removed so it is
     // never sent.
     if (J.B(task, "keep_params")) task["params"] = J.S(w.Data, "set_params");
     task.Remove("keep_params");
     if (J.S(w.Data, "app_ver").StartsWith("4.")) {
      // For 4.x clients these commands become "set", with params renamed to adv_params and autorun
      // filled from the stored value when absent.
      if (new[] { "set_params", "set_autorun", "set_autostart" }.Contains(cmd)) {
       task["cmd"] = "set"; if (cmd == "set_params") { task["adv_params"] = J.S(task, "params"); task.Remove("params"); }
       if (J.Get(task, "autorun") == null) task["autorun"] = J.B(w.Data, "set_autorun");
      }
     }
     // Non-Linux 4.x clients sending "set" also get autorun filled from the stored value.
     if (!OsCompatibility.IsLinux(w) && J.S(w.Data, "app_ver").StartsWith("4.") && J.S(task, "cmd") == "set" && J.Get(task, "autorun") == null) task["autorun"] = J.B(w.Data, "set_autorun");
     // start_batch carries the HTTP port so the worker can fetch packages from this controller;
     // the catalog keys are stripped after expansion.
     if (cmd == "start_batch") { task["httpport"] = J.I(settings.Snapshot(), "http_port", 9167); Catalog.ExpandTask(task, w); foreach (string key in new[] { "catalog_os", "keep_wallet", "keep_pool", "keep_core" }) task.Remove(key); }
     IPEndPoint target;
     if (w.Route == "relay") {
      if (relay == null) throw new IOException("跨网群控未连接");
      // Relay targets are addressed through natip and natport, while LAN sends remove those keys
      // so no stale values go out.
      task["natip"] = w.Address; task["natport"] = w.Port; target = relay;
     } else { task.Remove("natip"); task.Remove("natport"); target = new IPEndPoint(IPAddress.Parse(w.Address), w.Port); }
     byte[] datagram = Wire.Encode(task);
     // Relayed datagrams are limited to 2000 bytes.
     if (w.Route == "relay" && datagram.Length > 2000) throw new InvalidDataException("命令超过原版中继报文限制");
     operations.Ready(opId, task);
     // overclock_v2 is recorded with its task before sending, while other commands are recorded
     // after the send, and only start_batch keeps its task.
     if (cmd == "overclock_v2") fleet.MarkSent(id, cmd, J.S(task, "request_id"), task);
     SendBytes(datagram, target);
     if (cmd != "overclock_v2") fleet.MarkSent(id, cmd, J.S(task, "request_id"), cmd == "start_batch" ? task : null);
     operations.Sent(opId);
     result["sent"] = true; result["state"] = "命令发送成功，执行结果见右侧维护日志";
     // The original input, not the expanded task, is stored under worker_tasks for this id.
     if (cmd == "start_batch") settings.Update(s => { var tasks = J.Map(J.Get(s, "worker_tasks")); tasks[id] = J.Clone(input); s["worker_tasks"] = tasks; });
    } catch (OperationCanceledException) { operations.Cancel(opId); throw; }
    catch (Exception ex) { result["error"] = UserText.Error(ex); if (cmd == "overclock_v2") fleet.OcSendFailed(id, J.S(input, "request_id"), UserText.Error(ex)); operations.Fail(opId, ex); }
    results.Add(result);
   }
   return results;
  }
  public void ScreenResult(Worker worker, bool success, string message) {
   // Writes a log entry only when no pending operation took the screen result.
   if (!operations.ScreenResult(worker.Id, success, message)) logs.Add(worker.Id, Operator, worker.Name + "：远程控制" + (success ? "成功，画面已连接" : "失败：" + message), success ? 2 : 3, true);
  }
  /// <summary>
  /// Releases the collaborators first; if the network was never started or is already stopped, it
  /// returns there. Otherwise it cancels, closes the UDP socket under the gate so Receive exits,
  /// stops both listeners so Accept exits, and waits up to 4 seconds for the loops.
  /// </summary>
  public void Dispose() {
   FileQueue.Dispose();
   ControllerSession.Detach(settings, this);
   PortalTransport.Detach(settings, this);
   if (portalScreen != null) portalScreen.Dispose();
   operations.Dispose();
   if (cancellation == null) return;
   cancellation.Cancel(); lock (gate) { if (udp != null) { udp.Close(); udp = null; } }
   if (logServer != null) logServer.Stop(); if (httpServer != null) httpServer.Stop();
   try { Task.WaitAll(tasks.ToArray(), 4000); } catch (AggregateException) {}
   cancellation.Dispose(); cancellation = null; Status = "已停止";
  }
  byte[] PackageStatus(string kind, string hash, int os) {
   // Only core, client and driver kinds with os 0 or 1 and a valid hash are accepted.
   if (!Packages.Hash(hash) || !new[] { "core", "client", "driver" }.Contains(kind) || os < 0 || os > 1) return Encoding.UTF8.GetBytes(J.Write(new { state = "unavailable", message = "安装包参数无效" }));
   string key = kind + ":" + os + ":" + hash.ToLowerInvariant(); DownloadJob job;
   lock (downloadGate) {
    // A job marked ready whose file no longer resolves is dropped, so it gets downloaded again.
    if (downloadJobs.TryGetValue(key, out job) && job.State == "ready" && new Packages(settings).Resolve(hash, kind) == null) downloadJobs.Remove(key);
    // Jobs that are no longer queued or downloading are evicted after 5 minutes.
    foreach (string old in downloadJobs.Where(x => x.Value.State != "queued" && x.Value.State != "downloading" && (DateTime.UtcNow - x.Value.At).TotalMinutes > 5).Select(x => x.Key).ToArray()) downloadJobs.Remove(old);
    if (!downloadJobs.TryGetValue(key, out job)) {
     if (downloadJobs.Count >= 64) return Encoding.UTF8.GetBytes(J.Write(new { state = "unavailable", message = "群控下载任务较多，请稍后重试" }));
     // At most 64 jobs are tracked. The new job runs in the background, and the captured local
     // gives the closure a fixed reference, while callers poll its state through the JSON below.
     job = new DownloadJob(); downloadJobs[key] = job; var captured = job; Task.Run(() => FillPackage(kind, hash, os, captured));
    }
    return Encoding.UTF8.GetBytes(J.Write(new { state = job.State, bytes = job.Bytes, total = job.Total, message = job.Message }));
   }
  }
 }
}
