/*
 * Runs the background loop that keeps this controller connected to the web portal. Each round it
 * logs in if needed, then sends one sync carrying device updates, command results, maintenance
 * entries and client info. It queues the portal's commands as local tasks and periodically merges
 * the portal's device list. Command results live in portalResults under portalGate and are
 * mirrored to a JSON journal, so they survive a restart until the portal acknowledges them.
 * PortalRpc sends a command through the same portal from the other side and polls until it
 * settles.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Bravato.Controller {
public sealed partial class Network:IDisposable {
    /// <summary>
    /// Runs until the token is cancelled; a failed round is logged through PortalSyncFailed and
    /// retried after syncPolicy's delay instead of ending the loop.
    /// </summary>
    void PortalLoop(CancellationToken token) {
        PortalTransport.Attach(settings,this);
        Dictionary<string,object> config=settings.Snapshot();
        // A stable source identity is created once and persisted, so later logins from this
        // install report the same source.
        if(J.S(config,"portal_identity","")=="") settings.Update(delegate(Dictionary<string,object> d){d["portal_identity"]=Guid.NewGuid().ToString("N");});
        portalIdentity=J.S(settings.Snapshot(),"portal_identity","");
        // The journal name is a digest of user name and portal base, so each account/portal pair
        // keeps its own result file.
        string journal=Path.Combine(settings.Root,"portal-results-"+J.Digest(J.S(config,"user_name","")+"|"+PortalBase)+".json");
        lock(portalGate) if(File.Exists(journal)) try {
            foreach(var item in J.List(J.Read(File.ReadAllText(journal,Encoding.UTF8))).Select(J.Map)) {
                // Results journaled as running cannot be known to have finished, so they are
                // reported as unconfirmed rather than re-executed.
                if(J.S(item,"state","")=="running") { item["state"]="unconfirmed"; item["message"]="本地群控已重新启动，请核对实际状态；未重复下发"; }
                portalResults[J.S(item,"id","")]=item;
            }
        } catch {}
        // These track when client info and device metadata were last exchanged, and which
        // maintenance entries the portal already holds, keyed by id and holding their serialized
        // form.
        var metadataAt=DateTime.MinValue; var clientInfoAt=DateTime.MinValue; string clientInfoWire="";
        var maintenanceSent=new Dictionary<string,string>();
        while(!token.IsCancellationRequested) {
        try {
            Dictionary<string,object> snapshot=settings.Snapshot();
            // With the feature off or no relay credential, the connection state is reset and the
            // loop idles in 3-second steps.
            if(!J.B(snapshot,"enable_kwqk",false) || settings.RelayHash()=="") {
                lock(portalGate) portalConnection.Reset();
                if(token.WaitHandle.WaitOne(3000)) break;continue;
            }
            if(portalLoginRejected) { if(token.WaitHandle.WaitOne(3000)) break;continue; }
            if(portalToken=="") {
                // A new login starts a new session, so the sync policy and all "already sent"
                // memory are reset and everything is resent.
                syncPolicy.Reset(); maintenanceSent.Clear();clientInfoWire="";
                string loginName=J.S(snapshot,"user_name","").Trim();
                string credential=settings.RelayHash();
                var login=PortalRequest("login",new Dictionary<string,object>{{"account",loginName},{"password_hash",credential},{"kind","controller"},{"source",portalIdentity}},token);
                int accountId=J.I(login,"account",0);
                // The token must be exactly 64 characters and the account a six-digit number; for
                // example account 99999 is rejected as invalid.
                if(J.S(login,"token","").Length!=64 || accountId<100000 || accountId>999999) throw new IOException("网页群控登录返回无效");
                token.ThrowIfCancellationRequested();
                // The account and hash are saved only after a valid login, so a rejected attempt
                // does not overwrite the stored relay account.
                settings.Update(delegate(Dictionary<string,object> d){d["relay_account"]=accountId.ToString(CultureInfo.InvariantCulture); d["relay_password_hash"]=credential;});
                lock(portalGate) portalToken=J.S(login,"token","");
            }
            object[] completed;
            // Results are cloned under the lock so the request body cannot change while background
            // commands update portalResults; at most 100 go per request.
            lock(portalGate) completed=portalResults.Values.Select(J.Clone).Cast<object>().Take(100).ToArray();
            // A finished result waiting for acknowledgement forces an immediate sync instead of
            // waiting for the policy's interval.
            if(completed.Select(J.Map).Any(delegate(Dictionary<string,object> x){return J.S(x,"state","")!="running";})) syncPolicy.Force();
            DateTime now=DateTime.UtcNow;
            object[] upserts=new object[0];
            // Only present workers are sent, capped at 2000; Prepare decides which of them are
            // actually uploaded.
            if(syncPolicy.Due(now)) upserts=syncPolicy.Prepare(fleet.Snapshot().Where(delegate(Worker x){return x.Present;
            }).Take(2000).Select(delegate(Worker x){return ClientInformation.Worker(settings,x);}),now);
            DateTime metadataSinceValue;
            // If the setting is missing or unparsable, the cutoff stays DateTime.MinValue.
            DateTime.TryParse(J.S(settings.Snapshot(),"portal_log_since",""),CultureInfo.InvariantCulture,DateTimeStyles.AssumeLocal,out metadataSinceValue);
            object[] rawMaintenance=PortalMaintenance.Snapshot(logs.Snapshot(),metadataSinceValue,DateTime.Now);
            // When the policy supports it, only maintenance entries that are new or whose
            // serialized form changed since the last successful send are included.
            object[] maintenance=!syncPolicy.Supported ? rawMaintenance : rawMaintenance.Select(J.Map).Where(delegate(Dictionary<string,object> x){
                string sent;
                return !maintenanceSent.TryGetValue(J.S(x,"id",""),out sent) || sent!=J.Write(x);
            }).Cast<object>().ToArray();
            Dictionary<string,object> clientInfo=null;
            string clientInfoNext=clientInfoWire;
            // Client info goes every round on older policies, otherwise at most once every 60
            // seconds.
            if(!syncPolicy.Supported || (now-clientInfoAt).TotalSeconds>=60) {
                clientInfo=ClientInformation.Snapshot(settings,fleet,now);
                clientInfoNext=J.Write(clientInfo);
            }
            var body=new Dictionary<string,object>{{"devices",upserts},{"results",completed},{"maintenance",maintenance}};
            if(clientInfo!=null) body["client_info"]=clientInfo;
            // wait_seconds is added only to an otherwise empty delta sync.
            if(syncPolicy.DeltaSupported && upserts.Length==0 && completed.Length==0 && maintenance.Length==0 && clientInfo==null)
                body["wait_seconds"]=syncPolicy.WaitSeconds(now);
            var response=PortalRequest("sync",body,token);
            syncPolicy.Accept(response,now);
            // Sent-state is recorded only after the sync call returned, so a failed request leaves
            // these entries to be resent.
            if(body.ContainsKey("client_info")) { clientInfoAt=now;clientInfoWire=clientInfoNext; }
            foreach(var item in maintenance.Select(J.Map)) maintenanceSent[J.S(item,"id","")]=J.Write(item);
            var currentMaintenance=new HashSet<string>(rawMaintenance.Select(J.Map).Select(delegate(Dictionary<string,object> x){return J.S(x,"id","");}));
            // Ids that disappeared from the current maintenance list are forgotten, so a
            // reappearing entry is sent again.
            foreach(var id in maintenanceSent.Keys.Where(delegate(string key){return !currentMaintenance.Contains(key);}).ToArray()) maintenanceSent.Remove(id);
            // Receiving commands forces the next round to sync promptly, so their results flow
            // back quickly.
            if(J.List(J.Get(response,"commands")).Length>0) syncPolicy.Force();
            lock(portalGate) { portalLegacyLeader=J.B(response,"legacy_leader",false); portalSyncAt=DateTime.UtcNow; }
            // An acknowledged result is dropped only if the copy sent was finished and the stored
            // copy is still identical; a result updated after the send is kept and reported again.
            lock(portalGate) foreach(string id in J.List(J.Get(response,"ack")).Select(Convert.ToString)) {
                var live=completed.Select(J.Map).FirstOrDefault(delegate(Dictionary<string,object> x){return J.S(x,"id","")==id;});
                Dictionary<string,object> saved;
                if(live!=null && J.S(live,"state","")!="running" && portalResults.TryGetValue(id,out saved) && J.Write(live)==J.Write(saved)) portalResults.Remove(id);
            }
            foreach(var command in J.List(J.Get(response,"commands")).Select(J.Map)){
                string id=J.S(command,"id","");
                lock(portalGate) {
                    // A command id already in portalResults is skipped, so a command the portal
                    // delivers twice runs only once.
                    if(portalResults.ContainsKey(id)) continue;
                    portalResults[id]=new Dictionary<string,object>{{"id",id},{"state","running"},{"message","本地群控正在处理"},{"result",new Dictionary<string,object>()}};
                    // The running entry is journaled before the task starts, so a crash
                    // mid-command surfaces as unconfirmed on restart.
                    J.Atomic(journal,J.Write(portalResults.Values.ToArray()));
                }
                Dictionary<string,object> captured=J.Clone(command);
                Task.Run(delegate{
                    // Commands that need a slot run through the fleet's isolated runner; the rest
                    // run directly on the pool thread.
                    if(PortalNeedsSlot(captured)) fleet.RunIsolated(delegate{PortalExecute(captured,token,journal);},true,token);
                    else PortalExecute(captured,token,journal);
                });
            }
            // The device list is fetched every round on older policies or while being viewed,
            // otherwise every 30 seconds.
            if(!syncPolicy.Supported || Dalnezo.PortalSyncPolicy.Viewing() || (now-metadataAt).TotalSeconds>=30) {
                Dictionary<string,object> devicesResponse=PortalRequest(syncPolicy.DeltaSupported?"devices?exclude_self=1":"devices",null,token);
                fleet.MergePortal(J.List(J.Get(devicesResponse,"devices")).Select(J.Map),UseLegacyRelay);
                metadataAt=now;
            }
            // The journal is rewritten here to persist removals made by acknowledgements in this
            // round.
            lock(portalGate) J.Atomic(journal,J.Write(portalResults.Values.ToArray()));
            PortalSyncSucceeded(DateTime.UtcNow,snapshot);
        } catch(OperationCanceledException) { break; }
        catch(Exception ex) { syncPolicy.Failed(); maintenanceSent.Clear();clientInfoWire="";PortalSyncFailed(DateTime.UtcNow); if(portalLoginRejected) portalLoginResult.TrySetResult(UserText.Error(ex)); }
        // Cancellation during the retry wait ends the method directly.
        if(token.WaitHandle.WaitOne(syncPolicy.RetryMilliseconds)) return;
        }
    }
    /// <summary>
    /// Marks the connection healthy, logs the online message only on the first success, and
    /// completes any pending login wait with an empty string.
    /// </summary>
    internal void PortalSyncSucceeded(DateTime now,Dictionary<string,object> config) {
        // 布尔与时间是一个连接事实；分两把锁时状态页可能看到
        // connected=true 但时间仍是旧值，随后又被误判为连接陈旧。
        lock(portalGate) portalConnection.Succeeded(now);
        if(!portalReportedConnected) { portalReportedConnected=true; logs.Add("",Operator,"网页群控已在线，账号 "+J.S(config,"user_name","")+"，ID "+settings.RelayAccount,2); }
        portalLoginResult.TrySetResult("");
    }
    /// <summary>
    /// Records a failed sync time under the same gate used for success, keeping connection state
    /// consistent.
    /// </summary>
    internal void PortalSyncFailed(DateTime now){
        lock(portalGate) portalConnection.Failed(now);
    }
    /// <summary>
    /// Sends one request to a single worker through the portal's command queue and polls until the
    /// command settles, for example when the worker is reached only via the relay.
    /// </summary>
    internal Dictionary<string,object> PortalRpc(Worker worker,string path,Dictionary<string,object> body,CancellationToken token) {
        // A body of null means a GET read; otherwise a POST. A fresh random key is attached to
        // each queued command.
        Dictionary<string,object> queued=PortalRequest("commands",new Dictionary<string,object>{{"devices",new[]{worker.Id}},{"method",body==null?"GET":"POST"},{"path","/"+path.TrimStart('/')},{"body",body??new Dictionary<string,object>()},{"label",body==null?"读取矿机数据":"本地群控设置"},{"key",Guid.NewGuid().ToString("N")}},token);
        Dictionary<string,object> command=J.List(J.Get(queued,"commands")).Select(J.Map).FirstOrDefault();
        if(command==null || J.S(command,"id","")=="") throw new IOException(command==null?"网页群控未返回操作编号":J.S(command,"error",""));
        while(true){
            token.ThrowIfCancellationRequested();
            var response=PortalRequest("commands?id="+Uri.EscapeDataString(J.S(command,"id","")),null,token);
            Dictionary<string,object> current=J.List(J.Get(response,"commands")).Select(J.Map).FirstOrDefault();
            if(current==null) throw new IOException("操作记录已过期，请核对设备状态");
            string state=J.S(current,"state","");
            var result=J.Map(J.Get(current,"result"));
            // A failed command surfaces as an OsApiException with status 409 and the portal's
            // message.
            if(state=="failed") throw new OsApiException(409,J.S(current,"message",""));
            if(state=="success") return body==null?result:OsMaintenanceReceipt.Read(path,result);
            // For supported maintenance paths, a running command that already reports tracking
            // data returns a receipt early instead of waiting for completion.
            if(state=="running" && body!=null && OsMaintenanceReceipt.Supports(path) && result.ContainsKey("tracking"))
                return OsMaintenanceReceipt.Read(path,result);
            if(state=="unconfirmed"){
                // Unconfirmed with an empty result means nothing is known, so the message becomes
                // an error; otherwise the partial result is returned.
                if(result.Count==0) throw new IOException(J.S(current,"message",""));
                if(body==null || !OsMaintenanceReceipt.Supports(path)) return result.ContainsKey("response")?J.Map(J.Get(result,"response")):result;
                return OsMaintenanceReceipt.Read(path,result);
            }
            // Polls once per second; a cancelled token wakes the wait immediately and throws.
            if(token.WaitHandle.WaitOne(1000)) token.ThrowIfCancellationRequested();
        }
    }
    /// <summary>
    /// Replaces the stored entry for the id and rewrites the whole journal atomically under
    /// portalGate, so file and memory stay in step.
    /// </summary>
    void PortalResult(string id,string state,string message,Dictionary<string,object> result,string journal) {
        lock(portalGate) { portalResults[id]=new Dictionary<string,object>{{"id",id},{"state",state},{"message",message},{"result",result}}; J.Atomic(journal,J.Write(portalResults.Values.ToArray())); }
    }
    /// <summary>
    /// Runs one portal command and journals its outcome: running while it reports progress, then
    /// success, unconfirmed or failed, so the next sync hands the result back to the portal.
    /// </summary>
    void PortalExecute(Dictionary<string,object> command,CancellationToken token,string journal) {
        string id=J.S(command,"id","");
        try {
            // Progress messages and an accepted payload both keep the entry in the running state
            // while updating its message or result.
            var result=PortalExecute(command,token,delegate(string message){PortalResult(id,"running",message,new Dictionary<string,object>(),journal);},delegate(Dictionary<string,object> accepted){PortalResult(id,"running",J.S(accepted,"message",""),accepted,journal);});
            // A result flagged unconfirmed is stored as such; otherwise success, with a default
            // message when none is given.
            PortalResult(id,J.B(result,"unconfirmed",false)?"unconfirmed":"success",J.S(result,"message","操作完成"),result,journal);
        } catch(Exception ex) { PortalResult(id,ex is OperationCanceledException?"unconfirmed":"failed",UserText.Error(ex),new Dictionary<string,object>(),journal); }
    }
    /// <summary>
    /// Decides whether a portal command must run through the fleet's isolated slot.
    /// </summary>
    static bool PortalNeedsSlot(Dictionary<string,object> command){
        Dictionary<string,object> body=J.Map(J.Get(command,"body"));
        // GET requests and the screen and terminal paths never need a slot.
        if(J.S(command,"method","")!="GET" && J.S(command,"path","")!="/api/screen" && J.S(command,"path","")!="/api/terminal")
            return !new []{"stop","stop_batch","reboot","reboot_batch","shutdown","shutdown_batch"}.Contains(J.S(body,"cmd",J.S(body,"action","")));
        return false;
    }
}
}
