/*
 * Runs driver maintenance on a Linux rig through an OsSession. Catalog checks that the driver tool
 * is present and no other operation is active, then posts a driver-list job and returns its
 * catalog. Install checks the requested version against that catalog and checks the resume schema
 * before posting a forced driver-install job. Both pass the posted job to Wait, which polls the
 * same system-tools endpoint until the job completes or fails. Stop is separate: it asks the rig
 * to stop mining and polls status until nothing is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Bravato.Controller
{
    public static class LinuxDrivers
    {
        /// <summary>
        /// Polls every 1.5 s while the reported operation still carries the job's id. Each new
        /// non-empty message is reported and resets the 48-minute deadline, so only a job that
        /// stays silent for 48 minutes times out. A different id means the record no longer belongs
        /// to this job, so Wait throws instead of posting the job again.
        /// </summary>
        public static Dictionary<string, object> Wait(OsSession session,
            Dictionary<string, object> job, CancellationToken token, Action<string> report)
        {
            string id = J.S(job, "id", "");
            if (id == "") throw new System.IO.IOException("矿机未返回驱动任务编号，未重复下发");
            DateTime deadline = DateTime.UtcNow.AddMinutes(48);
            string last = "";
            while (DateTime.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                Dictionary<string, object> result = session.Get("api/system-tools", token);
                Dictionary<string, object> operation = J.Map(J.Get(result, "operation"));
                if (J.S(operation, "id", "") != id)
                    throw new System.IO.IOException("驱动任务记录已变化，请核对矿机状态；未重复下发");
                string message = J.S(operation, "message", "");
                if (message != "" && message != last)
                {
                    last = message;
                    deadline = DateTime.UtcNow.AddMinutes(48);
                    if (report != null) report(message);
                }
                string phase = J.S(operation, "phase", "");
                if (phase == "failed") throw new System.IO.IOException(message == "" ? "驱动维护失败" : message);
                if (phase == "completed") return result;
                // Waiting on the token's handle lets cancellation end the pause at once instead of
                // after the full 1.5 s.
                if (token.WaitHandle.WaitOne(1500)) token.ThrowIfCancellationRequested();
            }
            throw new System.IO.IOException("驱动维护尚未确认完成，请在矿机系统设置中查看记录；未重复下发");
        }

        public static Dictionary<string, object> Catalog(OsSession session, string source,
            CancellationToken token, Action<string> report)
        {
            Dictionary<string, object> status = session.Get("api/system-tools", token);
            if (!J.B(J.Map(J.Get(status, "info")), "driver_tool", false))
                throw new System.IO.IOException("本机未安装 HiveOS 驱动工具");
            Dictionary<string, object> operation = J.Map(J.Get(status, "operation"));
            // Refuses to post while another operation is queued, running or connecting, so a new
            // job is never started over one still in progress.
            if (new[] { "queued", "running", "connecting" }.Contains(J.S(operation, "phase", "")))
                throw new System.IO.IOException("矿机正在执行其他系统任务，请完成后再试");
            Dictionary<string, object> job = session.Post("api/system-tools", new Dictionary<string, object> {
                { "action", "driver-list" }, { "source", source } }, token);
            return J.Map(J.Get(Wait(session, job, token, report), "catalog"));
        }

        /// <summary>
        /// Posts a confirmed stop, then checks status every 750 ms for up to 90 s. It returns once
        /// neither running nor task_active is true, and a missing flag counts as false.
        /// </summary>
        public static void Stop(OsSession session, CancellationToken token, Action<string> report)
        {
            if (report != null) report("正在停止挖矿，保留原任务和钱包");
            session.Post("api/action", new Dictionary<string, object> {
                { "action", "stop" }, { "confirm", true } }, token);
            DateTime deadline = DateTime.UtcNow.AddSeconds(90);
            while (DateTime.UtcNow < deadline)
            {
                Dictionary<string, object> status = J.Map(J.Get(session.Status(token), "status"));
                if (!J.B(status, "running", false) && !J.B(status, "task_active", false)) return;
                if (token.WaitHandle.WaitOne(750)) token.ThrowIfCancellationRequested();
            }
            throw new System.IO.IOException("未确认挖矿已停止，未执行驱动安装");
        }

        public static void Install(OsSession session, string version, string source,
            CancellationToken token, Action<string> report)
        {
            Dictionary<string, object> catalog = Catalog(session, source, token, report);
            // Versions are compared as strings, so the requested version must exactly match an
            // entry in the catalog's versions list.
            if (!J.List(J.Get(catalog, "versions")).Select(Convert.ToString).Contains(version))
                throw new System.IO.IOException("该矿机的兼容驱动列表中没有 " + version + "，未停止挖矿或安装");
            Dictionary<string, object> status = session.Get("api/system-tools", token);
            // A schema below 1, or a missing value, ends the call before any install job is
            // posted.
            if (J.I(J.Map(J.Get(status, "info")), "driver_resume_schema", 0) < 1)
                throw new System.IO.IOException("请先升级 Linux 客户端至 1.7.15，再安装驱动；新版会自动恢复原挖矿状态");
            Dictionary<string, object> job = session.Post("api/system-tools", new Dictionary<string, object> {
                { "action", "driver-install" }, { "source", source },
                { "version", version }, { "module", "auto" }, { "force", true }, { "confirm", true },
                { "resume_mining", true }
            }, token);
            // Install returns only after Wait sees the job completed. A failed or timed-out job
            // surfaces as an IOException from Wait.
            Wait(session, job, token, report);
        }
    }
}
