/*
 * Serves portal requests aimed at one worker device, either answering them directly or turning
 * them into a device command and tracking its outcome. PortalExecute rejects cloud-routed and
 * offline devices, answers read-only endpoints inline, hands Linux endpoints to PortalLinux, and
 * builds a command dictionary for write endpoints. That command ends in PortalNative, or in
 * PortalLinux when OsUpgrade.IsNative accepts it. PortalNative sends through Dispatch and polls
 * the operations store until the state leaves pending. PortalDispatch posts the command to the
 * portal's commands endpoint, returns at once, and lets a background task write the final state
 * into the operation log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bravato.Controller
{
    public sealed partial class Network : IDisposable
    {
        /// <summary>
        /// The order of the if-blocks matters because some paths match more than once: /api/updates
        /// and /api/logs hit a Linux branch first and a generic one later. Any path and method that
        /// fits no branch reaches the final else and throws. The accepted callback is only passed
        /// on to PortalLinux.
        /// </summary>
        Dictionary<string, object> PortalExecute(Dictionary<string, object> request,
                CancellationToken token, Action<string> progress = null, Action<Dictionary<string, object>> accepted = null)
        {
            var worker = fleet.Find(J.S(request, "device"));
            // Devices that are unknown, cloud-routed or stale are rejected before any work is
            // done. Staleness uses offline_seconds from the current settings snapshot.
            if (worker == null || worker.Route == "cloud" || !worker.Online(DateTime.UtcNow, J.I(settings.Snapshot(), "offline_seconds")))
                throw new IOException("本地设备离线，未执行此操作");
            var path = J.S(request, "path"); var method = J.S(request, "method");
            // endpoint drops any query string so the Linux routing list further down still matches
            // a path such as /api/logs?x=1. Most other checks compare the full path.
            var endpoint = path.Split('?')[0];
            var body = J.Map(J.Get(request, "body"));
            var linux = OsCompatibility.IsLinux(worker);
            if (path == "/api/parameters" && method == "GET")
                return new Dictionary<string, object> { { "parameters", OsCompatibility.Parameters(linux).Select(delegate(Parameter p) {
                    return (object)new Dictionary<string, object> { { "key", p.Key }, { "name", p.Name },
                    { "status", p.Status }, { "kind", p.Kind }, { "min", p.Min }, { "max", p.Max } };
                }).ToArray() } };
            // Driver installs are only allowed for non-Linux devices. The release list is fetched
            // before the method check, so an install is checked against a fresh list. Any method
            // other than GET is treated as an install.
            if (path == "/api/drivers")
            {
                if (linux) throw new IOException("Linux 驱动请打开设备页面的系统工具");
                var nvidia = new Packages(settings);
                var releases = nvidia.List("driver", false, token);
                if (method == "GET") return new Dictionary<string, object> { { "releases",
                    releases.Select(delegate(Dictionary<string, object> p) {
                    // The version field sent to the page carries the package hash, and the install
                    // branch matches body version against that hash.
                    return (object)new Dictionary<string, object> { { "version", J.S(p, "hash") },
                    { "name", J.S(p, "name", J.S(p, "ver")) } }; }).ToArray() } };
                if (!J.B(body, "confirm")) throw new IOException("请确认安装驱动");
                var selected = releases.FirstOrDefault(delegate(Dictionary<string, object> p) {
                    return J.S(p, "hash") == J.S(body, "version"); });
                // When the chosen hash is no longer in the current list, the user is told to
                // choose again instead of getting some other package.
                if (selected == null) throw new IOException("驱动列表已变化，请重新选择");
                return InstallDriver(worker, selected, token, progress);
            }
            if (path == "/api/screen" && method == "POST")
                return PortalScreenRequest(worker, body, token);
            if (path == "/api/flight-switch" && method == "POST")
            {
                // Only Linux devices take flight sheets; Inspect yields the candidate profiles
                // that index selects from.
                if (!linux) throw new IOException("飞行表仅支持 Linux 客户端");
                var service = new FlightSheetService(new FlightTransport(settings, worker), 1200, 720);
                var candidates = service.Inspect(J.S(body, "json"), J.B(body, "acknowledged"), token);
                var index = J.I(body, "index");
                // An empty candidate list always fails here, since index 0 is not less than a
                // length of 0.
                if (index < 0 || index >= candidates.Length) throw new IOException("请选择飞行表");
                var selection = new FlightSelection { Json = J.S(body, "json"), Index = index,
                    Wallet = J.S(body, "wallet"), Execution = J.S(body, "execution"),
                    AutoStart = J.B(body, "auto_start"), Acknowledged = J.B(body, "acknowledged"),
                    Profile = candidates[index] };
                // Progress text from Switch is discarded; only the final message is returned.
                return new Dictionary<string, object> { { "message", service.Switch(selection, delegate(string message) { }, token) } };
            }
            // StartsWith lets status requests carry a query string. Substring(1) strips the
            // leading slash before the path goes to OsSession, so /api/status?a=1 becomes
            // api/status?a=1.
            if (method == "GET" && path.StartsWith("/api/status", StringComparison.Ordinal))
            {
                if (linux) { var status = new OsSession(settings, worker).Get(path.Substring(1), token);
                    fleet.MergeOsSnapshot(worker.Id, status); return status; }
                // For schema-2 overclocking, the overclock state is refreshed and the worker is
                // looked up again so the returned Data is current.
                if (J.I(worker.Data, "oc_schema") == 2) { RefreshOverclock(worker, token); worker = fleet.Find(worker.Id); }
                return new Dictionary<string, object> { { "status", worker.Data },
                    { "log", string.Join("\n", logs.Snapshot().Where(delegate(Dictionary<string, object> r) {
                    return J.S(r, "id") == worker.Id && !J.B(r, "repair"); }).Reverse().Take(100).Reverse().Select(delegate(Dictionary<string, object> r) {
                    return J.S(r, "msg"); }).ToArray()) } };
            }
            if (linux && method == "GET" && path.Split('?')[0] == "/api/logs")
                return new Dictionary<string, object> { { "text", new OsSession(settings, worker).Text(path.Substring(1), token, 8 * 1024 * 1024) } };
            if (method == "GET" && path == "/api/catalog")
            {
                var cat = new Catalog(settings, linux); cat.RefreshIfStale(TimeSpan.Zero);
                return new Dictionary<string, object>
                {
                    { "cores", cat.Cores("").Select(delegate(Dictionary<string, object> x) {
                        return (object)new Dictionary<string, object> { { "name", J.S(x, "corename") },
                            { "version", J.I(x, "corever") }, { "hash", J.S(x, "hash") },
                            { "coins", J.List(J.Get(x, "coins")) } }; }).ToArray() },
                    { "pools", cat.Pools("").Select(delegate(Dictionary<string, object> x) {
                        // Each pool dictionary returned by Pools gets an id key set to its name
                        // before it is returned.
                        x["id"] = J.S(x, "name"); return (object)x; }).ToArray() }
                };
            }
            if (linux && path == "/api/action" && new[] { "activate", "deactivate" }.Contains(J.S(body, "action")))
            {
                if (!J.B(body, "confirm")) throw new IOException("请确认接管操作");
                // Both services run for a single device id, so the first result is the only one.
                // The async run is blocked on synchronously. Reclaim and handoff take different
                // numeric arguments, and handoff reads reboot with true as its fallback.
                var result = J.S(body, "action") == "activate" ? new HiveReclaimService(settings, fleet, logs, "网页群控", null, 2000, 1800000).RunAsync(new[] { worker.Id }, token).GetAwaiter().GetResult()[0]
                    : new HiveHandoffService(settings, fleet, logs,
                    "网页群控", null, 2000, 240000, null, J.B(body, "reboot", true)).RunAsync(new[] { worker.Id }, token).GetAwaiter().GetResult()[0];
                // Every state other than succeeded is raised as an error carrying the service
                // message.
                if (result.State != "succeeded") throw new IOException(result.Message);
                return new Dictionary<string, object> { { "message", result.Message} };
            }
            if (linux && path == "/api/system-tools" && J.S(body, "action") == "handoff-uninstall")
            {
                if (!J.B(body, "confirm")) throw new IOException("请确认卸载");
                var result = new HiveUninstallService(settings, fleet, logs, "网页群控", null, null, 2000, 240000)
                    .RunAsync(new[] { worker.Id }, token).GetAwaiter().GetResult()[0];
                // Only failed and skipped throw. Any other state that is not succeeded returns its
                // message with unconfirmed set to true.
                if (result.State == "failed" || result.State == "skipped") throw new IOException(result.Message);
                return new Dictionary<string, object> { { "message", result.Message},
                { "unconfirmed", result.State != "succeeded" } };
            }
            // Matching uses endpoint without the query. A Linux /api/action request whose action
            // is not activate or deactivate does not appear here and falls through to the generic
            // action branch below.
            if (linux && new[] { "/api/custom-debug", "/api/updates", "/api/system-tools", "/api/history",
                "/api/cache", "/api/watchdog", "/api/settings", "/api/update-mining", "/api/logs",
                "/api/terminal", "/api/terminal/poll", "/api/password", "/api/overclock" }.Contains(endpoint))
                return PortalLinux(worker, path, method, body, token, progress, accepted);
            // Only non-Linux devices get this far, because Linux /api/updates was routed to
            // PortalLinux above. Here releases are matched by ver, not by hash as for drivers.
            if (path == "/api/updates")
            {
                var packages = new Packages(settings); var releases = packages.List("client", linux, token);
                if (method == "GET") return new Dictionary<string, object> { { "installed", J.S(worker.Data, "app_ver") },
                    { "releases", releases.Select(delegate(Dictionary<string, object> p) {
                    return (object)new Dictionary<string, object> { { "version", J.S(p, "ver") },
                        { "notes", J.S(p, "desc") } }; }).ToArray() } };
                if (!J.B(body, "confirm")) throw new IOException("请确认更新客户端");
                var selected = releases.FirstOrDefault(delegate(Dictionary<string, object> p) {
                    return J.S(p, "ver") == J.S(body, "version"); });
                if (selected == null) throw new IOException("版本列表已变化，请重新选择");
                // The package is staged before its command is built and handed to PortalNative.
                packages.Stage("client", selected, token);
                return PortalNative(worker, packages.Command("client", selected), token, progress);
            }
            // Exactly one branch below assigns command; the final else throws.
            Dictionary<string, object> command;
            if (method == "POST" && path == "/api/native")
            {
                command = J.Clone(body);
                // start_update selects client packages and install_app selects driver packages.
                // The request's own command is replaced by the one built for the staged package,
                // matched by hash.
                if (new[] { "start_update", "install_app" }.Contains(J.S(command, "cmd"))) {
                    var packages = new Packages(settings);
                    var kind = J.S(command, "cmd") == "start_update" ? "client" : "driver";
                    var releases = packages.List(kind, linux, token);
                    var selected = releases.FirstOrDefault(delegate(Dictionary<string, object> p) {
                        return J.S(p, "hash") == J.S(command, "hash"); });
                    if (selected == null) throw new IOException("安装包列表已更新，请重新选择");
                    packages.Stage(kind, selected, token); command = packages.Command(kind, selected); }
            } else if (method == "POST" && path == "/api/action") {
                var action = J.S(body, "action");
                // Destructive actions need confirm; start and stop go through without it.
                if (new[] { "reboot", "shutdown", "reboot_app", "clean" }.Contains(action) && !J.B(body, "confirm"))
                    throw new IOException("请确认设备操作");
                if (!new[] { "start", "stop", "restart", "reboot", "shutdown", "reboot_app", "clean" }.Contains(action))
                    throw new IOException("Windows 客户端不支持此操作");
                // restart is done as a full stop that waits for its outcome, then a start. If the
                // stop fails or is cancelled, PortalNative throws and no start is sent.
                if (action == "restart") {
                    PortalNative(worker, new Dictionary<string, object> { { "cmd", "stop" } }, token, progress); action = "start"; }
                command = new Dictionary<string, object> { { "cmd", action } };
                if (action == "clean") { command["clean_core"] = true; command["clean_trash"] = true; }
            } else if (method == "POST" && path == "/api/mining") {
                var cat = new Catalog(settings, linux); cat.RefreshIfStale(TimeSpan.Zero);
                var selected = cat.Cores(J.S(body, "coin")).FirstOrDefault(delegate(Dictionary<string, object> x) {
                    return J.S(x, "corename") == J.S(body, "core"); });
                // The core must still exist for the coin and match the page's version and hash.
                // Otherwise the catalog changed or the core does not fit this OS, and the user
                // must choose again.
                if (selected == null || J.I(selected, "corever") != J.I(body, "version") || J.S(selected, "hash") != J.S(body, "hash")) throw new IOException("核心清单已更新或系统不兼容，请重新选择");
                command = cat.TaskFor(J.S(body, "coin"), J.S(body, "core"), J.S(body, "wallet"), J.S(body, "pool_id"), J.S(body, "params"));
                // The backup pool is added after TaskFor, so it is set on top of whatever TaskFor
                // produced.
                command["backup_pool_server"] = J.S(body, "backup_pool_server");
            } else if (method == "POST" && path == "/api/overclock-batch") {
                // On Linux the OS status is read back and merged first, so oc_gpus below reflects
                // the device before card indexes are mapped.
                if (linux) {
                    var readback = new OsSession(settings, worker).Status(token);
                    fleet.MergeOsSnapshot(worker.Id, readback);
                    worker = fleet.Find(worker.Id);
                }
                var cards = new List<object>();
                // Each requested card is mapped from its index to the PCI address of the GPU whose
                // i field equals that index. One unknown index aborts the whole batch before
                // anything is sent.
                foreach (var card in J.List(J.Get(body, "cards")).Cast<object>().Select(J.Map)) {
                    var match = J.List(J.Get(worker.Data, "oc_gpus")).Cast<object>().Select(J.Map).FirstOrDefault(delegate(Dictionary<string, object> g) {
                        return J.I(g, "i", -1) == J.I(card, "index"); });
                    if (match == null) throw new IOException("没有找到显卡 " + J.I(card, "index") + "，未应用超频");
                    cards.Add(new Dictionary<string, object> { { "pci", J.S(match, "pci") }, { "values", J.Get(card, "values") } });
                }
                // A non-empty defaults map turns the batch into an all-card change with scope all;
                // otherwise it is single. Each batch gets a fresh request_id.
                command = new Dictionary<string, object> { { "cmd", "overclock_v2" }, { "oc_schema", 2 },
                    { "request_id", Guid.NewGuid().ToString("N") },
                    { "all", J.Map(J.Get(body, "defaults")).Count > 0 },
                    { "_oc_scope", J.Map(J.Get(body, "defaults")).Count > 0 ? "all" : "single" },
                    { "defaults", J.Map(J.Get(body, "defaults")) }, { "cards", cards.ToArray() } };
            } else throw new IOException("当前客户端不支持此网页操作");
            // Commands accepted by OsUpgrade.IsNative go to the Linux updates endpoint instead of
            // the native channel.
            if (OsUpgrade.IsNative(worker, command)) return PortalLinux(worker, "/api/updates", "POST", OsUpgrade.Body(command), token, progress, accepted);
            return PortalNative(worker, command, token, progress);
        }

        Dictionary<string, object> PortalNative(Worker worker, Dictionary<string, object> command,
                CancellationToken token, Action<string> progress = null)
        {
            // Dispatch is called for one device, and Single requires exactly one result. Download
            // byte counts are turned into progress text that carries the worker name.
            var result = Dispatch(new[] { worker.Id }, command, token,
                delegate(long bytes, long total) { if (progress != null) progress(worker.Name + "：群控正在下载核心" + CoreTransferProgress.Size(bytes, total)); }, "网页群控").Single();
            if (!J.B(result, "sent")) throw new IOException(worker.Name + "：" + J.S(result, "error", "设备未接收命令"));
            var operation = J.S(result, "operation_id");
            // An empty start value means an empty first message is never reported, and a message
            // is only reported again after it changes.
            var lastProgress = "";
            while (true)
            {
                token.ThrowIfCancellationRequested();
                var recent = operations.ResultSnapshot(operation);
                // A missing snapshot means the result is no longer held, so the call returns
                // unconfirmed instead of waiting forever.
                if (recent == null)
                    return new Dictionary<string, object> { { "message", worker.Name + "：执行结果已过期，请核对设备状态" }, { "unconfirmed", true } };
                var message = J.S(recent, "msg");
                var state = J.S(recent, "operation_state");
                if (state != "pending")
                {
                    if (state == "failed") throw new IOException(message);
                    // succeeded and success both count as confirmed; any other non-pending,
                    // non-failed state is returned as unconfirmed.
                    return new Dictionary<string, object> { { "message", message },
                        { "unconfirmed", state != "succeeded" && state != "success" } };
                }
                if (progress != null && message != lastProgress) { progress(message); lastProgress = message; }
                // WaitOne returns true only when the token is cancelled, which turns the 250 ms
                // pause into a prompt cancellation.
                if (token.WaitHandle.WaitOne(250)) token.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Queues a command on the portal and returns at once with sent true and a local operation
        /// id, or with sent false and an error. It never throws. The remote outcome reaches the log
        /// later through a polling task.
        /// </summary>
        Dictionary<string, object> PortalDispatch(Worker worker, Dictionary<string, object> command,
                CancellationToken token)
        {
            var operation = Guid.NewGuid().ToString("N");
            logs.Operation(operation, worker.Id, Operator, worker.Name + "：正在通过网页群控下发操作", "pending");
            try
            {
                command = J.Clone(command);
                if (OsCompatibility.IsLinux(worker))
                {
                    // set_params skips Prepare. keep_params is swapped for the device's stored
                    // set_params and then removed, so it is never forwarded.
                    if (J.S(command, "cmd") != "set_params")
                        command = OsCompatibility.Prepare(worker, command);
                    if (J.B(command, "keep_params"))
                        command["params"] = J.S(worker.Data, "set_params");
                    command.Remove("keep_params");
                }
                if (J.S(command, "cmd") == "start_batch") {
                    // On Linux keep_params was already removed above, so this only has an effect
                    // for other devices.
                    if (J.B(command, "keep_params")) command["params"] = J.S(worker.Data, "set_params");
                    command.Remove("keep_params"); Catalog.ExpandTask(command, worker);
                    command.Remove("catalog_os");
                }
                // The overclock request is marked as sent before posting, so the catch below can
                // report OcSendFailed with the same request_id.
                if (J.S(command, "cmd") == "overclock_v2") fleet.MarkSent(worker.Id, "overclock_v2", J.S(command, "request_id"), command);
                var native = OsUpgrade.IsNative(worker, command);
                var created = PortalRequest("commands", new Dictionary<string, object> { { "devices", new[] { worker.Id } },
                    { "method", "POST" }, { "path", native ? "/api/updates" : "/api/native" },
                    { "body", native ? OsUpgrade.Body(command) : command },
                    { "label", UserText.Command(J.S(command, "cmd")) },
                    { "key", Guid.NewGuid().ToString("N") } }, token);
                var item = J.List(J.Get(created, "commands")).Cast<object>().Select(J.Map).FirstOrDefault();
                // A missing item or an empty id counts as a rejected request; the item's error
                // text is used when there is one.
                if (item == null || J.S(item, "id") == "")
                    throw new IOException(item == null ? "网页群控未返回操作编号" : J.S(item, "error"));
                // The class-level cancellation is used when present, so polling can outlive the
                // request token that started it.
                var lifetime = cancellation == null ? token : cancellation.Token;
                Task.Run(delegate() {
                    try {
                        while (!lifetime.IsCancellationRequested) {
                            var result = PortalRequest("commands?id=" + Uri.EscapeDataString(J.S(item, "id")), null, lifetime);
                            var entry = J.List(J.Get(result, "commands")).Cast<object>().Select(J.Map).FirstOrDefault();
                            // Any state other than queued or running is final. success is logged
                            // as succeeded, and other states are logged as they are.
                            if (entry != null && !new[] { "queued", "running" }.Contains(J.S(entry, "state"))) {
                                logs.Operation(operation, worker.Id, Operator, worker.Name + "：" + J.S(entry, "message"),
                                    J.S(entry, "state") == "success" ? "succeeded" : J.S(entry, "state"));
                                return; }
                            // The loop polls every 2000 ms. Cancellation leaves the loop and logs
                            // the operation as unconfirmed.
                            if (lifetime.WaitHandle.WaitOne(2000)) break;
                        }
                        logs.Operation(operation, worker.Id, Operator, worker.Name + "：群控连接已退出，请在网页端核对操作结果", "unconfirmed");
                    } catch (Exception e) { logs.Operation(operation, worker.Id, Operator, worker.Name + "：" + UserText.Error(e), "unconfirmed"); }
                });
                return new Dictionary<string, object> { { "id", worker.Id }, { "sent", true },
                    { "operation_id", operation }, { "state", "正在执行，结果见右侧维护日志" } };
            } catch (Exception error) {
                // Any failure while preparing or posting leaves the overclock request failed and
                // the operation unconfirmed.
                if (J.S(command, "cmd") == "overclock_v2") fleet.OcSendFailed(worker.Id, J.S(command, "request_id"), UserText.Error(error));
                logs.Operation(operation, worker.Id, Operator, worker.Name + "：" + UserText.Error(error), "unconfirmed");
                return new Dictionary<string, object> { { "id", worker.Id }, { "sent", false }, { "error", UserText.Error(error) } };
            }
        }
    }
}
