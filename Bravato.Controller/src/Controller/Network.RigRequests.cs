using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
namespace Bravato.Controller
{
    public sealed partial class Network : IDisposable
    {
        private sealed class FeedEntry { public DateTime At; public byte[] Bytes; }
        private sealed class ControllerGrant { public string Token; public string Route; public int Port; public DateTime Expires; }
        private sealed class ControllerTicket
        {
            public string Device;
            public string Route;
            public readonly TaskCompletionSource<ControllerGrant> Reply = new TaskCompletionSource<ControllerGrant>();
        }
        private sealed class DownloadJob { public string State = "queued"; public string Message = "群控正在准备文件"; public long Bytes; public long Total; public DateTime At = DateTime.UtcNow; }
        private sealed class OsPoll { public string Connection; public OsSession Session; public DateTime Next; public int Failures; public bool AuthBlocked; }
        /// <summary>
        /// Sends one request to a Linux rig through a fresh OsSession. GET replies and most POST
        /// replies are returned as they are, and update POSTs are handed to OsUpgrade.Follow. POSTs
        /// to system-tools, overclock, custom-debug and settings are then polled until the device
        /// reports an outcome. The path must start with '/', because Substring(1) strips it for the
        /// session while the comparisons below keep it.
        /// </summary>
        private Dictionary<string, object> PortalLinux(Worker worker, string path, string method, Dictionary<string, object> body, CancellationToken token, Action<string> progress, Action<Dictionary<string, object>> accepted)
        {
            OsSession session = new OsSession(settings, worker);
            if (method == "GET") return session.Get(path.Substring(1), token);
            Dictionary<string, object> response = session.Post(path.Substring(1), body, token);
            // The query string is dropped so that the action can be compared with bare routes. The
            // id from the device's reply is what later status reads must echo back.
            string action = path.Split('?')[0], id = J.S(response, "id");
            if (action == "/api/updates")
                return OsUpgrade.Follow(response, J.S(body, "version"), delegate(CancellationToken ct) { var s = session.Status(ct); fleet.MergeOsSnapshot(worker.Id, s, null); return s; }, token, accepted, null, null);
            // Long tasks report progress through accepted and are polled every 2 seconds.
            // Overclock, custom-debug and settings are reported through progress and polled every
            // 500 ms.
            bool long_task = action == "/api/system-tools" || action == "/api/updates";
            if (!long_task && action != "/api/overclock" && action != "/api/custom-debug" && action != "/api/settings") return response;
            // Without an id there is no operation record to match, so the reply is returned at
            // once. Settings is exempt because it watches the "changing" flag instead of an id.
            if (id == "" && action != "/api/settings") return response;
            Dictionary<string, object> result = new Dictionary<string, object> { { "response", response }, { "tracking", new Dictionary<string, object> { { "id", id }, { "kind", action } } }, { "message", J.S(response, "message", "设备已接收，正在执行") } };
            // For long tasks the caller gets a clone of the result before polling starts, so it
            // learns the device accepted the task even if polling runs for a long time.
            if (long_task && accepted != null) accepted(J.Clone(result));
            // Holds the last message that was forwarded, so a message repeated across polls is
            // reported only once.
            string last = "";
            while (true)
            {
                token.ThrowIfCancellationRequested();
                Dictionary<string, object> info;
                // Custom-debug and system-tools have their own status endpoints. Settings and
                // overclock read the general status without logs.
                try { info = session.Get(action == "/api/custom-debug" ? "api/custom-debug" : (action == "/api/system-tools" ? "api/system-tools" : "api/status?logs=0"), token); }
                catch (OperationCanceledException) { throw; }
                catch (IOException)
                {
                    // A lost connection after the device accepted the command is reported as
                    // unconfirmed instead of retried, so the operation is never sent twice.
                    result["unconfirmed"] = true;
                    result["message"] = "设备已接收操作，后续连接中断；请在矿机页面核对结果，未重复下发";
                    return result;
                }
                if (action == "/api/settings")
                {
                    // Settings are applied once the device stops reporting "changing". At that
                    // point any error in controller_connection becomes an IOException, and
                    // otherwise the original response is returned with a success message.
                    if (!J.B(info, "changing")) { string error = J.S(J.Map(J.Get(info, "controller_connection")), "error"); if (error != "") throw new IOException(error); response["message"] = "矿机设置已保存并生效"; return response; }
                }
                else
                {
                    string key = action == "/api/overclock" ? "overclock_operation" : (action == "/api/updates" ? "update" : "operation");
                    Dictionary<string, object> op = J.Map(J.Get(info, key));
                    // A different id means the device's record now belongs to another operation,
                    // so the outcome of this one cannot be confirmed.
                    if (J.S(op, "id") != id) { result["unconfirmed"] = true; result["message"] = "操作记录已变化，请核对矿机当前状态；未重复下发"; return result; }
                    string message = J.S(op, "message");
                    string phase = J.S(op, "phase");
                    if (J.B(op, "error") || phase == "failed") throw new IOException(message == "" ? "矿机操作失败" : message);
                    // Long tasks finish only on the "completed" phase, while short ones finish as
                    // soon as "pending" clears. In both cases the operation record is returned.
                    if (long_task ? phase == "completed" : !J.B(op, "pending")) return op;
                    if (message != "" && message != last)
                    {
                        last = message;
                        if (long_task && accepted != null) { result["message"] = message; accepted(J.Clone(result)); }
                        else if (progress != null) progress(message);
                    }
                }
                // WaitOne returns true only when the token is cancelled, so the loop sleeps
                // between polls but stops at once on cancellation.
                if (token.WaitHandle.WaitOne(long_task ? 2000 : 500)) token.ThrowIfCancellationRequested();
            }
        }
        /// <summary>
        /// Sends a control command to Linux rigs. Rigs that share a route, address, HTTP port and
        /// client version form one group, and each group is dispatched under the shared concurrency
        /// semaphore. The other ids go through the plain synchronous path together.
        /// </summary>
        public async Task<List<Dictionary<string, object>>> DispatchAsync(string[] ids, Dictionary<string, object> input, CancellationToken token)
        {
            // Only requested ids that are not on the cloud route, are Linux rigs and are online
            // within the configured offline_seconds take the grouped path.
            Worker[] selected = fleet.Snapshot()
                .Where(delegate(Worker w) { return ids.Contains(w.Id) && w.Route != "cloud" && OsCompatibility.IsLinux(w) && w.Online(DateTime.UtcNow, J.I(settings.Snapshot(), "offline_seconds")); })
                .ToArray();
            // When no rig qualifies, all ids go through the synchronous Dispatch unchanged.
            if (selected.Length == 0) return Dispatch(ids, input, token);

            Dictionary<string, string[]> batches = new Dictionary<string, string[]>();
            // Export is never batched, so each group dispatches on its own.
            if (J.S(input, "action") != "export")
            {
                Dictionary<string, List<string>> groups = new Dictionary<string, List<string>>();
                foreach (Worker worker in selected)
                {
                    // Rigs behind the same route, address, HTTP port and client version share one
                    // endpoint, so they are grouped by that combined key.
                    string key = worker.Route + ":" + worker.Address + ":" + J.I(worker.Data, "http_port") + ":" + J.S(worker.Data, "light_client_ver");
                    List<string> group;
                    if (!groups.TryGetValue(key, out group)) groups[key] = group = new List<string>();
                    group.Add(worker.Id);
                }
                foreach (List<string> group in groups.Values)
                    if (MessageFlow.BatchControl(J.S(input, "action"), group.Count, J.S(input, "client_version"), J.I(input, "port")))
                        batches[group.First()] = group.ToArray();
            }

            Dictionary<string, List<Dictionary<string, object>>> output = new Dictionary<string, List<Dictionary<string, object>>>();
            // This uses the same key as the loop above, so each group here lines up with its entry
            // in batches.
            foreach (IGrouping<string, Worker> group in selected.GroupBy(delegate(Worker w) { return w.Route + ":" + w.Address + ":" + J.I(w.Data, "http_port") + ":" + J.S(w.Data, "light_client_ver"); }))
            {
                string current = group.First().Id;
                string[] group_ids = group.Select(delegate(Worker w) { return w.Id; }).ToArray();
                foreach (string id in group_ids)
                    output[id] = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "target", id }, { "sent", true }, { "queued", true }, { "message", "已加入矿机控制队列" } } };
                string[] targets = group_ids;
                // The lock makes registration in the shared OsLinux.Batches list and the
                // Waiting/Starts check happen as one step against other callers.
                lock (OsLinux.Batches)
                {
                    // The predicate lets OsBatch skip pending ids whose rigs have since left the
                    // fleet.
                    OsBatch batch = OsBatch.Request(OsLinux.Batches, group_ids, J.S(input, "action"), J.S(input, "client_version"), J.I(input, "port"), delegate(string pending) { return fleet.Find(pending) != null; });
                    foreach (string waiting in batch.Waiting)
                        output[waiting] = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "target", waiting }, { "sent", true }, { "queued", true }, { "message", "已加入矿机控制队列，同批任务将等待并发名额" } } };
                    // A batched group that may not start yet is skipped here. It runs later from
                    // another group's finally block, when batch.Complete names it. When it does
                    // start, it sends its whole batch.
                    if (batches.ContainsKey(current)) { if (!batch.Starts) continue; targets = batches[current]; }
                }
                // The targets are marked unconfirmed before sending. Only the leader's entry is
                // replaced by the Dispatch results.
                foreach (string id in targets)
                    output[id] = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "target", id }, { "sent", false }, { "unconfirmed", true }, { "responses", new object[0] }, { "message", "正在连接矿机并发送控制命令" } } };
                // The shared semaphore caps how many rig dispatches run at once across all
                // callers. Task.Run keeps the blocking Dispatch off the awaiting thread.
                await OsWeb.SemaphoreSlim.WaitAsync(token);
                try { output[current] = await Task.Run(delegate { return Dispatch(targets, input, token, null); }); }
                finally
                {
                    OsWeb.SemaphoreSlim.Release();
                    OsBatch batch = null;
                    // The batch is looked up again after the semaphore is released, so later
                    // batches can chain from it.
                    lock (OsLinux.Batches) foreach (OsBatch item in OsLinux.Batches) if (item.Contains(current)) { batch = item; break; }
                    // Complete yields the leaders of the batches now allowed to run. Each one runs
                    // in turn under the semaphore, with its ids read from batches.
                    if (batch != null) foreach (string next in batch.Complete(current))
                    {
                        string[] next_ids = batches[next];
                        token.ThrowIfCancellationRequested();
                        await OsWeb.SemaphoreSlim.WaitAsync(token);
                        try { output[next] = await Task.Run(delegate { return Dispatch(next_ids, input, token, null); }); }
                        finally { OsWeb.SemaphoreSlim.Release(); }
                    }
                }
            }
            // Ids not taken by the grouped path, such as cloud, non-Linux, offline or unknown ids,
            // are dispatched together, and their results are stored under the first of them.
            string[] rest = ids.Where(delegate(string id) { return !selected.Any(delegate(Worker w) { return w.Id == id; }); }).ToArray();
            if (rest.Length > 0) output[rest[0]] = await Task.Run(delegate { return Dispatch(rest, input, token); });
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            // Results follow the order of the requested ids. An id with no entry adds nothing.
            foreach (string id in ids) if (output.ContainsKey(id)) result.AddRange(output[id]);
            return result;
        }
        public Worker RefreshOverclock(Worker worker, CancellationToken token)
        {
            if (worker == null) throw new IOException("设备已移除");
            bool os = OsCompatibility.IsLinux(worker);
            // Non-Linux clients must report overclock schema 2 before a refresh is attempted.
            if (!os && J.I(worker.Data, "oc_schema") != 2) throw new IOException("此客户端未提供六项超频明细，需升级客户端后读取");
            // The refresh is bounded at 45 seconds and is also tied to the network-wide
            // cancellation. The catch below turns a cancellation into a TimeoutException unless
            // the caller's token or the network-wide token caused it.
            using (CancellationTokenSource crefresh = CancellationTokenSource.CreateLinkedTokenSource(token, cancellation == null ? CancellationToken.None : cancellation.Token))
            {
                crefresh.CancelAfter(TimeSpan.FromSeconds(45));
                // The caller's token is kept so that the catch can tell a caller cancel from the
                // 45-second limit.
                CancellationToken outer = token;
                token = crefresh.Token;
                try
                {
                    if (worker.Route == "cloud")
                    {
                        // Cloud rigs return their status through the portal, and the overclock
                        // details inside it are merged directly.
                        Dictionary<string, object> packet = PortalRpc(worker, "api/status?logs=0", null, token);
                        Dictionary<string, object> status = J.Map(J.Get(packet, "status"));
                        fleet.MergeOverclockDetails(worker.Id, status, os);
                    }
                    else if (os)
                    {
                        Dictionary<string, object> values = OsWeb.Read(settings, worker, token);
                        fleet.MergeOsDetails(worker.Id, values);
                    }
                    else
                    {
                        // Other rigs get an oc_refresh request every 2 seconds. The loop waits
                        // until the fleet holds details that are newer than the snapshot passed
                        // in, and gives up after 20 seconds.
                        DateTime started = DateTime.UtcNow;
                        DateTime attempt = started;
                        while (true)
                        {
                            token.ThrowIfCancellationRequested();
                            Worker current = fleet.Find(worker.Id);
                            if (current == null) throw new IOException("设备已移除");
                            // The details count as refreshed when the snapshot had no timestamp or
                            // when the timestamp has changed.
                            bool refreshed = string.IsNullOrEmpty(J.S(worker.Data, "oc_details_at")) || J.S(current.Data, "oc_details_at") != J.S(worker.Data, "oc_details_at");
                            // Both checks must hold: the rig was seen after this refresh began and
                            // after the snapshot's own sighting, so a stale report cannot end the
                            // wait.
                            if (current.OcSeen >= started && current.OcSeen > worker.OcSeen && refreshed) break;
                            if (DateTime.UtcNow >= attempt)
                            {
                                Dictionary<string, object> request = new Dictionary<string, object> { { "cmd", "imserver" }, { "qkver", "4.6.1" }, { "pcid", worker.Id }, { "oc_refresh", true } };
                                IPEndPoint target;
                                // Relay rigs are reached through the relay endpoint, with their
                                // own address and port carried in natip and natport.
                                if (current.Route == "relay")
                                {
                                    if (relay == null) throw new IOException("跨网群控未连接");
                                    request["natip"] = current.Address;
                                    request["natport"] = current.Port;
                                    target = relay;
                                }
                                else target = new IPEndPoint(IPAddress.Parse(current.Address), current.Port);
                                SendBytes(Wire.Encode(request), target);
                                attempt = DateTime.UtcNow.AddSeconds(2);
                            }
                            if ((DateTime.UtcNow - started).TotalSeconds >= 20) throw new TimeoutException("刷新超时：未收到新的显卡明细，请检查客户端连接");
                            if (token.WaitHandle.WaitOne(100)) token.ThrowIfCancellationRequested();
                        }
                    }
                    // The final checks run on the latest fleet entry, whichever branch refreshed
                    // it. They require schema 2, no reported error and at least one GPU listed.
                    Worker latest = fleet.Find(worker.Id);
                    if (latest == null) throw new IOException("设备已移除");
                    if (J.I(latest.Data, "oc_schema") != 2) throw new IOException("客户端未提供六项超频明细");
                    if (J.S(latest.Data, "oc_error") != "") throw new IOException(UserText.Text(J.S(latest.Data, "oc_error")));
                    if (J.List(J.Get(latest.Data, "oc_gpus")).Length == 0) throw new IOException("客户端未读取到 NVIDIA 显卡");
                    return latest;
                }
                catch (OperationCanceledException) { if (outer.IsCancellationRequested || (cancellation != null && cancellation.IsCancellationRequested)) throw; throw new TimeoutException("刷新超时：未收到显卡明细，请检查矿机连接"); }
            }
        }
        /// <summary>
        /// Handles the remote-screen actions open, close, input and frame for non-Linux rigs.
        /// portalGate keeps a single session, and all its actions, serialized.
        /// </summary>
        private Dictionary<string, object> PortalScreenRequest(Worker worker, Dictionary<string, object> body, CancellationToken token)
        {
            lock (portalGate)
            {
                if (OsCompatibility.IsLinux(worker)) throw new IOException("Linux 设备请打开设备详情中的系统终端");
                string action = J.S(body, "action");
                if (action == "open")
                {
                    // Only one session may exist at a time. A new one can open only after the
                    // previous one is closed.
                    if (portalScreen != null && !portalScreen.Closed) throw new IOException("本地群控已有远控会话，请先关闭或等待断开");
                    // The session sends its commands through Dispatch for this one worker. The
                    // Single() call expects exactly one result, and that result's "sent" flag is
                    // returned.
                    portalScreen = new PortalScreen(this, worker, settings, delegate(Dictionary<string, object> command) { return J.B(Dispatch(new[] { worker.Id }, command, token, null, "网页远控").Single(), "sent"); });
                    return portalScreen.Snapshot();
                }
                // Any action other than open must name the live session's device and session id.
                if (portalScreen == null || portalScreen.Closed || portalScreen.Device != worker.Id || portalScreen.ID != J.S(body, "session")) throw new IOException("远控会话已过期，请重新打开");
                if (action == "close") { portalScreen.Dispose(); return new Dictionary<string, object> { { "message", "远控已关闭" } }; }
                // At most 64 inputs are accepted per request. Each input carries a command and x,
                // y coordinates.
                if (action == "input") { object[] inputs = J.List(J.Get(body, "inputs")); if (inputs.Length > 64) throw new IOException("输入过多"); foreach (Dictionary<string, object> current in inputs.Select(J.Map)) portalScreen.Input(J.I(current, "command"), J.I(current, "x"), J.I(current, "y")); }
                else if (action != "frame") throw new IOException("远控操作无效");
                // Both input and frame return the current session snapshot.
                return portalScreen.Snapshot();
            }
        }
    }
}
