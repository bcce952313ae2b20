/*
 * Hands a batch of selected rigs back from this controller to HiveOS, running at most four rigs at
 * a time and reporting one result per distinct id. RunAsync runs RunOne for each rig on the thread
 * pool. RunOne checks eligibility, reads status through a transport from the connect factory,
 * stops a running custom task if there is one, submits the handoff, then polls until hello is
 * reported or the attempt fails or times out. A per-rig state in settings ("pending", "returned",
 * "unconfirmed" or the earlier value) records progress, and every outcome passes through Record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Bravato.Controller {
    public sealed class HiveHandoffService {
        private readonly Settings settings;
        private readonly Fleet fleet;
        private readonly LogBook logs;
        private readonly string actor;
        /// <summary>
        /// Called once per attempt in RunOne; the default builds a HiveHandoffTransport that
        /// carries the same reboot flag as this service.
        /// </summary>
        private readonly Func<Worker,IHiveHandoffTransport> connect;
        private readonly int pollMilliseconds;
        private readonly int timeoutMilliseconds;
        private readonly Action<HiveHandoffResult> progress;
        /// <summary>
        /// When true, the client must report hive_handoff_reboot, and success needs the reboot to
        /// be scheduled, executing or completed.
        /// </summary>
        private readonly bool reboot;

        /// <summary>
        /// The defaults poll every 2 s and give each rig 240 s in total, covering both submit and
        /// polling.
        /// </summary>
        public HiveHandoffService(Settings s,Fleet f,LogBook l,string user,
                                  Func<Worker,IHiveHandoffTransport> factory=null,
                                  int poll=2000,int timeout=240000,
                                  Action<HiveHandoffResult> observe=null,
                                  bool restart=true){
            reboot=restart;
            settings=s; fleet=f; logs=l; actor=user;
            connect=factory ?? (w=>new HiveHandoffTransport(s,w,restart));
            pollMilliseconds=poll; timeoutMilliseconds=timeout;
            progress=observe;
        }

        /// <summary>
        /// Returns "" when the rig may be handed back, else a user-facing reason; callers test
        /// against "". The offline threshold comes from cfg "offline_seconds" and defaults to 0.
        /// </summary>
        public static string SkipReason(Worker worker,
                                        Dictionary<string,object> cfg){
            if(worker==null) return "设备已不存在";
            if(!OsCompatibility.IsLinux(worker)) return "仅支持 HiveOS 客户端";
            if(!worker.Online(DateTime.UtcNow,J.I(cfg,"offline_seconds",0)))
                return "设备离线";
            return "";
        }

        /// <summary>
        /// The skipped paragraph is only added when skipped is above zero, so eligible 3 and
        /// skipped 0 gives a prompt with no skip line.
        /// </summary>
        public static string Confirmation(int eligible,
                                          int skipped){
            return "将勾选的 "+eligible+" 台在线 OS 矿机交还 HiveOS？\n\n"
                +"停止轻松矿工任务，恢复 HiveOS 管理，执行 hello 联系服务器；"
                +"成功后 10 秒重启矿机。保留客户端及设置，重新上线后可随时“接管hive”。"
                +"后续任务由 HiveOS 决定。\n群控将暂停这些设备的自动下发任务和无算力自动恢复。"
                +(skipped>0 ? "\n\n另有 "+skipped+" 台不支持或已离线，将跳过。" : "")
                +"\n\n执行结果显示在右侧维护日志。";
        }

        public async Task<HiveHandoffResult[]> RunAsync(
                IEnumerable<string> ids,CancellationToken token){
            // Ids are deduplicated case-insensitively, so "A1" and "a1" run once, and the
            // semaphore lets at most four rigs run at the same time.
            using(var limit=new SemaphoreSlim(4))
                return await Task.WhenAll(
                    ids.Distinct(StringComparer.OrdinalIgnoreCase)
                       .Select(async id=>{
                            // Release only runs after WaitAsync succeeded, so a wait cancelled
                            // before a slot was granted never frees a slot this task did not hold.
                            var acquired=false;
                            try{
                                await limit.WaitAsync(token).ConfigureAwait(false);
                                acquired=true;
                                return await Task
                                    .Run(()=>RunOne(id,token))
                                    .ConfigureAwait(false);
                            } catch(OperationCanceledException){
                                // A cancellation here becomes a failed result with a fresh
                                // operation id, so one rig does not fault the whole WhenAll.
                                return Record(Guid.NewGuid().ToString("N"),
                                    id,fleet.Find(id),"failed",
                                    "已取消，未发送交还请求");
                            } finally { if(acquired) limit.Release(); }
                        })).ConfigureAwait(false);
        }

        /// <summary>
        /// When a progress callback is set, it receives the result instead of the operation log.
        /// The result is returned so callers can return Record(...) directly.
        /// </summary>
        private HiveHandoffResult Record(string operation,string id,
                Worker worker,string state,string message){
            var r=new HiveHandoffResult {
                Id=id, State=state, Message=message};
            if(progress!=null) progress(r);
            else logs.Operation(operation,id,actor,
                (worker==null ? id : worker.Name)
                    +"："+"交还 HiveOS "+message,state,"");
            return r;
        }

        /// <summary>
        /// Throws OsIdentityException unless the device reports os true and a pcid equal to id, so
        /// a transport that reached another machine is never driven further. Rejects clients
        /// without handoff support, and merges the snapshot into the fleet only for known workers.
        /// </summary>
        private Dictionary<string,object> Read(
                IHiveHandoffTransport transport,string id,
                CancellationToken token){
            var worker=fleet.Find(id);
            var root=transport.Status(token);
            var s=J.Map(J.Get(root,"status"));
            if(!J.B(s,"os",false) || J.S(s,"pcid","")!=id)
                throw new OsIdentityException();
            if(!HiveHandoffState.Supported(root))
                throw new InvalidDataException(
                    "客户端未提供交还状态，请先升级 OS 客户端");
            if(worker!=null)
                fleet.MergeOsSnapshot(id,root,worker.Seen);
            return root;
        }

        private HiveHandoffResult RunOne(string id,
                CancellationToken cancellation){
            var worker=fleet.Find(id);
            var action=Guid.NewGuid().ToString("N");
            // controlling means a command may have reached the device without a confirmed outcome.
            // started means "pending" was written. Together they decide the rollback in the catch
            // below.
            var controlling=false; var started=false;
            // The earlier state is captured before anything changes, so a failure that sent
            // nothing can restore it.
            var previous=HiveHandoffState.Read(settings.Snapshot(),id);
            var skipped=SkipReason(worker,settings.Snapshot());
            if(skipped!="")
                return Record(action,id,worker,"skipped","已跳过："+skipped);
            // Stops a second handoff from overlapping one that is still pending for the same rig.
            if(HiveHandoffState.Busy(settings.Snapshot(),id))
                return Record(action,id,worker,"failed",
                    "失败：上一次交还仍在执行，请稍后查看结果");

            using(var attempt=
                    CancellationTokenSource.CreateLinkedTokenSource(
                        cancellation)){
                // One deadline covers the whole attempt. The linked source also stops it when the
                // caller cancels.
                attempt.CancelAfter(timeoutMilliseconds);
                var token=attempt.Token;
                try{
                    token.ThrowIfCancellationRequested();
                    var transport=connect(worker);
                    var root=Read(transport,id,token);
                    if(J.B(root,"changing",false))
                        throw new IOException(
                            "设备正在执行其他操作，请稍后重试");
                    if(reboot && !J.B(root,"hive_handoff_reboot",false))
                        throw new IOException(
                            "请先升级 Linux 客户端至 1.7.4 或更新版本，"
                            +"再执行交还及重启");
                    // If the rig is already returned and completed, it is marked returned and
                    // reported as succeeded without sending anything again.
                    if(HiveHandoffState.Returned(root)
                            && Completed(root)){
                        HiveHandoffState.Set(settings,id,"returned");
                        return Record(action,id,worker,"succeeded",
                            CompletedMessage(root));
                    }
                    // "pending" is written before any command, so a crash or timeout leaves a
                    // visible state that Busy will honour.
                    HiveHandoffState.Set(settings,id,"pending");
                    started=true;
                    Record(action,id,worker,"pending","正在执行，请稍候");

                    var s=J.Map(J.Get(root,"status"));
                    // A running custom task is stopped first and status is read again. The handoff
                    // goes on only once running and task_active are both false, and only then is
                    // controlling cleared.
                    if(J.B(s,"custom_task",false)){
                        Record(action,id,worker,"pending",
                            "正在停止当前飞行表，请稍候");
                        controlling=true;
                        transport.StopFlight(token);
                        root=Read(transport,id,token);
                        if(J.B(J.Map(J.Get(root,"status")),"running",false)
                            || J.B(J.Map(J.Get(root,"status")),
                                   "task_active",false))
                            throw new IOException(
                                "尚未确认飞行表已停止，未继续交还");
                        controlling=false;
                    }

                    // A rejected request (identity mismatch, or any 4xx except 408) clears
                    // controlling and rethrows. A 5xx, a 408 or an IOException wrapping a
                    // WebException may still have reached the device, so it is swallowed with
                    // controlling left true, and polling finds out what happened.
                    try{
                        controlling=true;
                        transport.Submit(token);
                    } catch(OsIdentityException) {
                        controlling=false;
                        throw;
                    } catch(OsApiException ex) {
                        if(ex.StatusCode>=400 && ex.StatusCode<500
                                && ex.StatusCode!=408){
                            controlling=false;
                            throw;
                        }
                    } catch(IOException ex) {
                        if(!(ex.InnerException is WebException)) throw;
                    }

                    // Polls until a terminal outcome. Transient errors (5xx, 408, web IO) just
                    // wait for the next round, and any other error ends the attempt.
                    while(true){
                        token.ThrowIfCancellationRequested();
                        try{
                            root=Read(transport,id,token);
                            if(HiveHandoffState.Returned(root)){
                                var report=J.Map(
                                    J.Get(root,"hive_handoff"));
                                // A failed phase, or a failed reboot when a reboot is required,
                                // fails the run. The state is still set to "returned" because the
                                // device is back under HiveOS.
                                if(J.S(report,"phase","")=="failed"
                                        || (reboot && J.S(report,"reboot","")=="failed")){
                                    HiveHandoffState.Set(settings,id,"returned");
                                    return Record(action,id,worker,"failed",
                                        "失败："+J.S(report,"message",
                                            "已交还 HiveOS，但 hello 同步未完成"));
                                }
                                if(Completed(root)){
                                    HiveHandoffState.Set(settings,id,"returned");
                                    return Record(action,id,worker,
                                        "succeeded",
                                        CompletedMessage(root));
                                }
                            }
                        } catch(OsIdentityException) {
                            throw;
                        } catch(OsApiException ex) {
                            if(ex.StatusCode<500 && ex.StatusCode!=408)
                                throw;
                        } catch(IOException ex) {
                            if(!(ex.InnerException is WebException))
                                throw;
                        }
                        // WaitOne returns true only when the token fires, so this sleep also ends
                        // the loop promptly on cancellation or timeout.
                        if(token.WaitHandle.WaitOne(pollMilliseconds))
                            token.ThrowIfCancellationRequested();
                    }
                } catch(Exception ex) {
                    // If nothing was started, settings are left as they were. If a command may
                    // have landed, the state becomes "unconfirmed". Otherwise the earlier state is
                    // restored.
                    if(started){
                        if(controlling)
                            HiveHandoffState.Set(settings,id,
                                "unconfirmed");
                        else
                            HiveHandoffState.Restore(settings,id,
                                previous);
                    }
                    // Cancellation of the outer token means the controller is shutting down;
                    // otherwise the token fired because CancelAfter reached the timeout.
                    var message=ex is OperationCanceledException
                        ? cancellation.IsCancellationRequested
                            ? "群控已关闭，结果尚未确认"
                            : "等待设备完成交还超时"
                        : UserText.Error(ex);
                    return Record(action,id,worker,
                        controlling ? "unconfirmed" : "failed",
                        (controlling ? "确认失败：" : "失败：")
                        +message
                        +(controlling
                            ? "；已暂停自动接管，"
                              +"请在矿机网页确认或重新执行交还"
                            : ""));
                }
            }
        }

        /// <summary>
        /// Requires hello to be completed. With reboot, the reboot field must be scheduled,
        /// executing or completed. Without it, any value except scheduled or executing passes,
        /// including "" (for example reboot false with "completed" gives true).
        /// </summary>
        private bool Completed(Dictionary<string,object> root){
            var report=J.Map(J.Get(root,"hive_handoff"));
            if(!HiveHandoffState.HelloCompleted(root))
                return false;
            return reboot
                ? new[]{"scheduled","executing","completed"}.Contains(
                    J.S(report,"reboot",""))
                : J.S(report,"reboot","")!="scheduled"
                      && J.S(report,"reboot","")!="executing";
        }

        /// <summary>
        /// With reboot, the client's own message is preferred. Without it, the text depends on
        /// whether a hive_handoff report was present at all.
        /// </summary>
        private string CompletedMessage(Dictionary<string,object> root){
            var report=J.Map(J.Get(root,"hive_handoff"));
            return "成功："+(reboot
                ? J.S(report,"message","已交还hive，hello 已完成，等待矿机重启")
                : (root.ContainsKey("hive_handoff")
                    ? "已交还hive，hello 执行成功"
                    : "已恢复 HiveOS 管理"));
        }
    }
}
