/*
 * Merges miner telemetry reported by OS-type workers, turns it into display text, and follows a
 * native client upgrade until it is confirmed. OsTelemetry.Merge folds each incoming report into a
 * clone of the worker's previous data and drops live statistics that are invalid, negative or
 * stale. Runtime, CoreTooltip and Details then read the merged dictionary to build status text and
 * three-column rows. OsUpgrade builds the upgrade request body. Follow then polls a
 * caller-supplied reader, riding out restarts and transient errors, until the upgrade reaches the
 * target version, fails, changes identity or stalls.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Bravato.Controller
{
    public static class OsTelemetry
    {
        /// <summary>
        /// Accepts a value only when its invariant-culture text parses as a finite double, and sets
        /// number to 0 on failure. Booleans are rejected outright, so true and false never count as
        /// numbers. For example, "12.5" gives 12.5, while "NaN" parses but is refused.
        /// </summary>
        public static bool Number(object value, out double number)
        {
            if (value == null || value is bool) { return Empty(out number); }
            return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out number) && !double.IsNaN(number) && !double.IsInfinity(number);
        }
        private static bool Empty(out double value) { value = 0D; return false; }
        /// <summary>
        /// A missing or non-numeric key yields an empty string rather than "0". The number is
        /// parsed with the invariant culture but printed with the current culture, so 3.14159 with
        /// the default format gives "3.14" plus the suffix.
        /// </summary>
        public static string Format(Dictionary<string, object> d, string key, string format = "0.##", string suffix = "") { double n; return Number(J.Get(d, key), out n) ? n.ToString(format, CultureInfo.CurrentCulture) + suffix : ""; }
        /// <summary>
        /// These live statistics are cleared on a complete report and pruned whenever they are
        /// non-numeric or negative.
        /// </summary>
        private static readonly string[] Live = new string[] { "speed", "power", "shares", "rejected", "invalid", "pool_ping", "delay" };
        public static Dictionary<string, object> Merge(Dictionary<string, object> before, Dictionary<string, object> incoming, bool fullWeb = false)
        {
            // The os flag falls back to the previous data, so a partial report that omits it keeps
            // the worker's OS status.
            Dictionary<string, object> data = J.Clone(before); bool os = J.B(incoming, "os", J.B(before, "os", false));
            // A complete report is one whose "_" equals 6, or a full web read. Only then are old
            // live values removed before the overwrite, so keys missing from a complete report
            // disappear instead of lingering.
            bool complete = os && (J.I(incoming, "_", 0) == 6 || fullWeb);
            if (complete)
            {
                foreach (string key in Live) { data.Remove(key); } data.Remove("gpu");
                // When a complete report carries no update_state, all three update fields are
                // dropped. When it does carry one, the older progress and message are kept unless
                // the report overwrites them.
                if (!incoming.ContainsKey("update_state"))
                {
                    foreach (string key in new[] { "update_state", "update_progress", "update_message" }) { data.Remove(key); }
                }
            }
            // Every incoming key overwrites the merged copy, including keys that were just removed
            // above.
            foreach (KeyValuePair<string, object> item in incoming) { data[item.Key] = item.Value; }
            if (os)
            {
                // Pruning runs after the merge, so stale values kept from the previous data are
                // checked too; a speed of "-1" or "abc" is removed.
                foreach (string key in Live) { double value; if (data.ContainsKey(key) && (!Number(data[key], out value) || value < 0)) { data.Remove(key); } }
                // The GPU list is rebuilt only when this report carries one. Each entry keeps its
                // other fields, but invalid or negative s, t, f and p values are removed.
                if (incoming.ContainsKey("gpu"))
                {
                    List<object> gpus = new List<object>();
                    foreach (object gpu in J.List(J.Get(incoming, "gpu")))
                    {
                        Dictionary<string, object> g = J.Clone(J.Map(gpu)); double value;
                        foreach (string key in new[] { "s", "t", "f", "p" }) { if (g.ContainsKey(key) && (!Number(g[key], out value) || value < 0)) { g.Remove(key); } }
                        gpus.Add(g);
                    }
                    data["gpu"] = gpus.ToArray();
                }
                // A stopped worker, or one whose stats_valid is explicitly false, loses its
                // statistics and GPU list and is marked stats_valid false. A missing stats_valid
                // alone does not trigger this.
                if (!J.B(data, "running", false) || (data.ContainsKey("stats_valid") && !J.B(data, "stats_valid", false)))
                {
                    foreach (string key in new[] { "speed", "power", "shares", "rejected", "invalid" }) { data.Remove(key); } data["gpu"] = new object[0]; data["stats_valid"] = false;
                }
                // Pool daily figures are cleared only by a complete report without 24hHash, so
                // partial reports keep the last known values.
                if (complete && !incoming.ContainsKey("24hHash")) { foreach (string key in new[] { "24hHash", "24hHashDiff", "pool_daily_source", "pool_daily_status", "pool_daily_at" }) { data.Remove(key); } }
                // The custom task identity is dropped when custom_task is reported false, or when
                // core_name or running differs from the previous data. Repeating the same values
                // keeps it.
                if (!fullWeb && ((incoming.ContainsKey("custom_task") && !J.B(incoming, "custom_task", false)) || (incoming.ContainsKey("core_name") && J.S(before, "core_name", "") != J.S(incoming, "core_name", "")) || (incoming.ContainsKey("running") && J.B(before, "running", false) != J.B(incoming, "running", false)))) { data.Remove("custom_id"); data.Remove("custom_phase"); }
            }
            return data;
        }
        /// <summary>
        /// Returns true only for the listed in-progress states; empty, unknown or finished states
        /// give false.
        /// </summary>
        public static bool UpdateActive(Dictionary<string, object> d)
        {
            return new[] { "checking", "queued", "downloading", "stopping", "backup", "installing", "verifying", "rollback", "resuming" }.Contains(J.S(d, "update_state", ""));
        }
        public static string Kind(Dictionary<string, object> d) { return J.B(d, "custom_task", false) ? "自定义飞行表" : "普通核心"; }
        /// <summary>
        /// Checks in priority order: agent error, startup phase, running with its stats checks,
        /// custom task phase, then task_active. An unknown custom phase falls through to the final
        /// line.
        /// </summary>
        public static string Runtime(Dictionary<string, object> d)
        {
            if (J.S(d, "agent_error", "") != "") { return "核心异常：" + UserText.Text(J.S(d, "agent_error", "")); }
            if (J.S(d, "startup_phase", "") != "") { return UserText.Text(J.S(d, "startup_message", "正在准备挖矿")); }
            if (J.B(d, "running", false))
            {
                if (J.S(d, "stats_error", "") != "") { return "运行中，" + UserText.Text(J.S(d, "stats_error", "")); }
                if (d.ContainsKey("stats_valid") && !J.B(d, "stats_valid", false)) { return "运行中，等待有效算力"; }
                return "正在挖矿";
            }
            if (J.B(d, "custom_task", false)) { switch (J.S(d, "custom_phase", "")) { case "preparing": return "正在下载并检查核心"; case "ready": return "核心已保存，等待开始"; case "starting": return "正在启动飞行表"; case "running": return "正在启动飞行表，暂未确认核心运行"; case "cleaning": return "正在停止并清理"; case "failed": return "自定义核心启动失败"; case "cleanup_error": return "自定义核心清理失败"; } }
            return J.B(d, "task_active", false) ? "任务已启用，暂未确认核心运行" : "已停止";
        }
        /// <summary>
        /// A missing core_ver shows a not-reported marker instead of an empty string. The phase
        /// line is appended only when custom_phase is non-empty.
        /// </summary>
        public static string CoreTooltip(Worker w)
        {
            Dictionary<string, object> d = w.Data;
            return Kind(d) + " · " + J.S(d, "core_name", "") + Environment.NewLine + "核心版本号：" + (J.Get(d, "core_ver") == null ? "未上报" : J.S(d, "core_ver", "")) + Environment.NewLine + Runtime(d) + (J.S(d, "custom_phase", "") == "" ? "" : Environment.NewLine + "飞行表状态：" + UserText.Phase(J.S(d, "custom_phase", "")));
        }
        /// <summary>
        /// Lazily yields rows of section, label and value. The order is: summary, the key table,
        /// boolean settings, fan, per-GPU rows, os_web_meta sections, and finally report
        /// timestamps.
        /// </summary>
        public static IEnumerable<string[]> Details(Worker w)
        {
            Dictionary<string, object> d = w.Data; yield return new[] { "运行", "任务类型", Kind(d) }; yield return new[] { "运行", "状态", Runtime(d) };
            string[][] rows = new[]
            {
                new string[]{ "运行", "核心", "core_name" }, new string[]{ "运行", "核心版本号", "core_ver" }, new string[]{ "运行", "币种", "bill" }, new string[]{ "运行", "算力单位", "unit" },
                new string[]{ "运行", "总算力", "speed" }, new string[]{ "运行", "有效份额", "shares" }, new string[]{ "运行", "拒绝份额", "rejected" }, new string[]{ "运行", "无效份额", "invalid" },
                new string[]{ "运行", "总功耗 W", "power" }, new string[]{ "运行", "运行分钟", "run_time" }, new string[]{ "运行", "矿池", "pool1_server" }, new string[]{ "运行", "钱包", "wallet" }, new string[]{ "运行", "启动参数", "set_params" }, new string[]{ "运行", "飞行表阶段", "custom_phase" }, new string[]{ "运行", "矿池日均", "24hHash" }, new string[]{ "运行", "矿池日均来源", "pool_daily_source" }, new string[]{ "运行", "矿池日均状态", "pool_daily_status" },
                new string[]{ "设备", "客户端版本", "app_ver" }, new string[]{ "设备", "系统", "os_name" }, new string[]{ "设备", "计算机名", "computer_name" }, new string[]{ "设备", "CPU", "cpu_model" }, new string[]{ "设备", "CPU 使用率 %", "cpu_usage" }, new string[]{ "设备", "内存 GiB", "phys_size" }, new string[]{ "设备", "内存使用率 %", "mem_load" }, new string[]{ "设备", "交换空间 GiB", "vmem_size" }, new string[]{ "设备", "磁盘 GiB", "disk_size" }, new string[]{ "设备", "磁盘可用 GiB", "freespace" }, new string[]{ "设备", "驱动", "drv_ver" }, new string[]{ "设备", "CUDA", "cuda_ver" }, new string[]{ "设备", "显卡数", "gpu_count" }, new string[]{ "设备", "显卡型号", "gpu_names" },
                new string[]{ "连接", "矿机局域网 IP", "ip" }, new string[]{ "连接", "MAC", "mac" }, new string[]{ "连接", "群控地址", "set_server" }, new string[]{ "连接", "群控账户", "set_qk_user" }, new string[]{ "设置", "启动等待秒数", "set_wait" }, new string[]{ "设置", "低算力阈值", "set_speed" }, new string[]{ "设置", "定时重启小时", "set_interval2" },
                new string[]{ "更新", "阶段", "update_state" }, new string[]{ "更新", "进度 %", "update_progress" }, new string[]{ "更新", "执行结果", "update_message" }
            };
            // A null value shows as not reported. Phase keys go through UserText.Phase, the
            // message and pool status keys through UserText.Text, and all other keys are shown
            // raw.
            foreach (string[] row in rows) { yield return new[] { row[0], row[1], J.Get(d, row[2]) == null ? "未上报" : ((row[2] == "custom_phase" || row[2] == "update_state") ? UserText.Phase(J.S(d, row[2], "")) : ((row[2] == "update_message" || row[2] == "pool_daily_status") ? UserText.Text(J.S(d, row[2], "")) : J.S(d, row[2], ""))) }; }
            // These settings render as on or off, but only when the key is present.
            foreach (string[] row in new[] { new[] { "开机运行", "set_autorun" }, new[] { "自动开挖", "set_autostart" }, new[] { "飞行表开机挖矿", "custom_auto_start" } }) { yield return new[] { "设置", row[0], J.Get(d, row[1]) == null ? "未上报" : (J.B(d, row[1], false) ? "开启" : "关闭") }; }
            yield return new[] { "设置", "风扇设置", OsCompatibility.FanText(d) };
            foreach (object item in J.List(J.Get(d, "gpu")))
            {
                // The GPU label uses "i", then "id", then 0.
                Dictionary<string, object> g = J.Map(item); string prefix = "GPU " + J.I(g, "i", J.I(g, "id", 0));
                yield return new[] { prefix, "PCI", J.S(g, "pci_bus", "未上报") };
                foreach (string[] row in new[] { new[] { "算力", "s" }, new[] { "温度 ℃", "t" }, new[] { "风扇 %", "f" }, new[] { "功耗 W", "p" } }) { yield return new[] { prefix, row[0], J.Get(g, row[1]) == null ? "未上报" : J.S(g, row[1], "") }; }
            }

            // Each os_web_meta section below is emitted only when its map has entries.
            Dictionary<string, object> os = J.Map(J.Get(d, "os_web_meta")); Dictionary<string, object> connection = J.Map(J.Get(os, "controller_connection"));
            Dictionary<string, object> watchdog = J.Map(J.Get(os, "watchdog")); Dictionary<string, object> watchdogState = J.Map(J.Get(os, "watchdog_state")); Dictionary<string, object> cleanup = J.Map(J.Get(os, "cache_cleanup"));
            if (connection.Count > 0)
            {
                yield return new[] { "连接", "OS 检查群控连接", J.B(connection, "connected", false) ? "已连接" : "未连接" };
                // An error is shown in preference to the evidence text.
                yield return new[] { "连接", "OS 检查结果", J.S(connection, "error", J.S(connection, "evidence", "")) };
                yield return new[] { "连接", "群控连接目标", J.S(connection, "peer", J.S(connection, "target", "")) };
            }
            if (watchdog.Count > 0) { yield return new[] { "守护", "客户端守护", J.B(watchdog, "enabled", false) ? "开启" : "关闭" }; yield return new[] { "守护", "最近动作", J.S(watchdogState, "action", "") }; yield return new[] { "守护", "动作原因", J.S(watchdogState, "reason", "") }; yield return new[] { "守护", "守护错误", J.S(os, "watchdog_error", "") }; }
            // Bytes are shown as MiB, so 5242880 bytes displays as "5".
            if (cleanup.Count > 0) { yield return new[] { "清理", "最近清理核心数", J.S(cleanup, "cores", "") }; yield return new[] { "清理", "最近清理临时文件数", J.S(cleanup, "temporary", "") }; yield return new[] { "清理", "最近释放 MiB", (J.D(cleanup, "bytes", 0D) / 1048576D).ToString("0.##") }; }
            // The management rows appear only when bridge_selected is present, even if its value
            // is false.
            if (os.ContainsKey("bridge_selected")) { yield return new[] { "连接", "当前管理方式", J.B(os, "bridge_selected", false) ? "轻松矿工" : "HiveOS" }; yield return new[] { "连接", "云端任务", J.B(os, "cloud_paused", false) ? "已暂停" : "未暂停" }; }
            // DateTime.MinValue marks that no native report has arrived yet.
            yield return new[] { "上报", "最近原生状态", w.Seen == DateTime.MinValue ? "未收到" : w.Seen.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") };
            yield return new[] { "上报", "网页明细时间", J.S(d, "os_details_at", "未读取") };
            // An error message takes precedence; otherwise a missing timestamp means the details
            // were never read.
            yield return new[] { "上报", "网页读取状态", J.S(d, "os_details_error", "") != "" ? UserText.Text(J.S(d, "os_details_error", "")) : (J.S(d, "os_details_at", "") == "" ? "尚未读取" : "读取正常") };
            yield return new[] { "上报", "核心使用统计", "由 OS 上报云端后台；本地接口未提供该统计的接收回执" };
        }
    }

    internal static class OsUpgrade
    {
        /// <summary>
        /// Applies only to Linux workers and the two update commands.
        /// </summary>
        internal static bool IsNative(Worker worker, Dictionary<string, object> command) { return OsCompatibility.IsLinux(worker) && (J.S(command, "cmd", "") == "start_update" || J.S(command, "cmd", "") == "start_update_batch"); }
        /// <summary>
        /// Throws before anything is sent if the version does not parse or Packages.Hash rejects
        /// the hash. The body carries only the confirmation and the version string, not the hash.
        /// </summary>
        internal static Dictionary<string, object> Body(Dictionary<string, object> command) { Version version; if (!Version.TryParse(J.S(command, "version", ""), out version) || !Packages.Hash(J.S(command, "hash", ""))) { throw new IOException("升级版本或安装包摘要无效，请重新选择升级版本"); } return new Dictionary<string, object> { { "confirm", true }, { "version", J.S(command, "version", "") } }; }
        /// <summary>
        /// Returns either the finished update with a success message, or a receipt marked
        /// unconfirmed. It throws on a failed phase, identity errors, non-retryable API errors and
        /// cancellation. The default pause waits 2 seconds and throws if cancellation arrives
        /// during the wait; clock and pause can be replaced.
        /// </summary>
        internal static Dictionary<string, object> Follow(Dictionary<string, object> response, string target, Func<CancellationToken, Dictionary<string, object>> read, CancellationToken token, Action<Dictionary<string, object>> accepted, Func<DateTime> clock = null, Action<CancellationToken> pause = null)
        {
            clock = clock ?? (() => DateTime.UtcNow); pause = pause ?? delegate(CancellationToken ct) { if (ct.WaitHandle.WaitOne(2000)) { ct.ThrowIfCancellationRequested(); } };
            // The response must echo a non-empty id and the same target. Otherwise polling never
            // starts, and the message states that nothing was sent again.
            string id = J.S(response, "id", ""); if (id == "" || target == "" || J.S(response, "target", "") != target) { throw new IOException("矿机未返回本次升级任务，请核对当前版本；未重复下发"); }
            Dictionary<string, object> receipt = new Dictionary<string, object> { { "response", J.Clone(response) }, { "tracking", new Dictionary<string, object> { { "id", id }, { "kind", "/api/updates" } } } };
            // acknowledged tracks the last successful read, and lastProgress tracks the last time
            // the phase, progress or message changed.
            DateTime acknowledged = clock(), lastNotice = DateTime.MinValue, lastProgress = acknowledged; string last = "", lastMessage = "";
            // Publishes a clone of the receipt only when the message changes or at least 15
            // seconds have passed, which limits repeated callbacks while polling.
            Action<string> notice = delegate(string message) { if (message != lastMessage || (clock() - lastNotice).TotalSeconds >= 15) { receipt["message"] = message; if (accepted != null) { accepted(J.Clone(receipt)); } lastNotice = clock(); lastMessage = message; } };
            notice("升级任务已接收，正在核对执行结果");
            while (true)
            {
                token.ThrowIfCancellationRequested();
                Dictionary<string, object> result;
                // Retries after IOException and after API status 401, 408, 429 or 500 and above.
                // Any other status is rethrown.
                try { result = read(token); acknowledged = clock(); }
                catch (OperationCanceledException) { throw; }
                catch (OsIdentityException) { throw; }
                catch (OsApiException ex) { if (ex.StatusCode != 401 && ex.StatusCode != 408 && ex.StatusCode != 429 && ex.StatusCode < 500) { throw; } result = null; }
                catch (IOException) { result = null; }
                if (result == null)
                {
                    // During client replacement, network refusal is normal and returns only after the native API is alive.
                    TimeSpan silent = clock() - acknowledged;
                    // The 5 minutes are measured from the last successful read, or from the
                    // initial acknowledgment if no read has succeeded yet.
                    if (silent.TotalMinutes >= 5) { receipt["unconfirmed"] = true; receipt["message"] = "升级结果待确认：连续 5 分钟未能重新连接矿机，请核对设备当前版本；未重复下发"; return receipt; }
                    notice("客户端正在重启或重新连接，继续核对升级结果"); pause(token); continue;
                }
                Dictionary<string, object> update = J.Map(J.Get(result, "update"));
                // A different id or target means another upgrade replaced this one, so following
                // stops without sending anything again.
                if (J.S(update, "id", "") != id || J.S(update, "target", "") != target) { receipt["unconfirmed"] = true; receipt["message"] = "升级任务已变化，请核对设备当前版本；未重复下发"; return receipt; }
                // The running version comes from "version", or else from status.app_ver.
                receipt["response"] = J.Clone(update); string phase = J.S(update, "phase", ""), message = J.S(update, "message", ""), actual = J.S(result, "version", J.S(J.Map(J.Get(result, "status")), "app_ver", ""));
                if (phase == "failed") { throw new IOException(message == "" ? "客户端升级失败，请查看矿机日志" : message); }
                // Success requires the reported version to equal the target. A completed phase
                // that still reports the old version keeps polling.
                if (phase == "completed" && actual == target) { Dictionary<string, object> finished = J.Clone(update); finished["message"] = "升级客户端成功，当前版本 " + target; return finished; }
                // The stall timer resets when this key changes; "installing|40|" moving to
                // "installing|55|" counts as progress.
                string now = phase + "|" + J.S(update, "progress", "") + "|" + message;
                if (now != last) { last = now; lastProgress = clock(); }
                // Fifteen minutes with an unchanged phase, progress and message returns an
                // unconfirmed receipt instead of waiting forever.
                if ((clock() - lastProgress).TotalMinutes >= 15) { receipt["unconfirmed"] = true; receipt["message"] = "升级结果待确认：连续 15 分钟未收到新的升级进展，请核对矿机状态；未重复下发"; return receipt; }
                notice(phase == "completed" ? "安装已完成，正在核对客户端实际版本" : (message == "" ? "正在执行客户端升级" : message)); pause(token);
            }
        }
    }
}
