/*
 * Classifies a worker's reported data as handed off to the platform, mining or faulty, and matches
 * workers to the overview's drill-down kinds. Fault returns an empty string for no fault and a
 * message otherwise. Its checks run in a fixed order, so handoff, inactive and warm-up cases
 * return empty before the rate checks can report zeros.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bravato.Controller {
  // 平台矿机仍由本机矿工运行；不把其施行统计误判为底层 QMiner 故障。
  public static class FleetHealth {
    /// <summary>
    /// A top-level bridge_selected key wins over the one inside os_web_meta; the worker counts as
    /// handed off only when the key exists and is false.
    /// </summary>
    public static bool Hive(Dictionary<string, object> d) {
      Dictionary<string, object> v = J.Map(J.Get(d, "os_web_meta"));
      if (d.ContainsKey("bridge_selected")) { return !J.B(d, "bridge_selected", false); }
      return v.ContainsKey("bridge_selected") && !J.B(v, "bridge_selected", false);
    }
    public static bool Mining(Worker w) { return J.B(w.Data, "running", false) && !Hive(w.Data); }
    public static string Fault(Dictionary<string, object> d) {
      double speed;
      if (Hive(d)) { return ""; }
      Dictionary<string, object>[] gpus = J.List(J.Get(d, "gpu")).Select(J.Map).ToArray();
      // Temperature is checked before the activity test, so a stopped machine at 90 or more still
      // reports a fault; 't' is read first with 'temp' as the fallback.
      if (gpus.Any(g => J.D(g, "t", J.D(g, "temp", 0)) >= 90)) { return "显卡温度达到 90℃"; }
      bool running = J.B(d, "running", false);
      bool active = running || J.B(d, "task_active", false);
      if (!active) { return ""; }
      // Core errors and a failed custom phase count even during warm-up, as long as a task is
      // active.
      if (J.S(d, "agent_error", "").Trim() != "") { return "核心运行异常"; }
      if (J.S(d, "custom_phase", "") == "failed") { return "飞行表启动失败"; }
      // mining_seconds is converted to minutes; run_time is used as minutes unchanged, so run_time
      // 30 passes the five-minute warm-up and 1 does not.
      double minutes = J.Get(d, "mining_seconds") != null
        ? J.D(d, "mining_seconds", 0) / 60.0 : J.D(d, "run_time", 0);
      bool startup = !running || minutes < 5 || J.S(d, "startup_phase", "") != ""
        || OsTelemetry.UpdateActive(d);
      if (startup) { return ""; }
      if (J.S(d, "stats_error", "").Trim() != "") { return "算力读取异常"; }
      // Telemetry marked invalid is treated as unknown rather than as a zero rate; a stats_error
      // still wins because it is checked first.
      if (d.ContainsKey("stats_valid") && !J.B(d, "stats_valid", false)) { return ""; }
      // Only a non-empty GPU list shorter than gpu_count counts, e.g. two entries with gpu_count
      // 3.
      if (gpus.Length > 0 && gpus.Length < J.I(d, "gpu_count", 0)) { return "显卡数量减少"; }
      if (OsTelemetry.Number(J.Get(d, "speed"), out speed) && speed == 0) { return "运行超过 5 分钟，算力为零"; }
      if (gpus.Any(g => OsTelemetry.Number(J.Get(g, "s"), out speed) && speed == 0)) { return "部分显卡算力为零"; }
      return "";
    }
    public static bool Matches(Worker w, string kind, DateTime now, int timeout) {
      bool online = w.Online(now, timeout);
      switch (kind) {
        case "online": return online;
        case "offline": return !online;
        case "mining": return online && Mining(w);
        case "fault": return online && Fault(w.Data) != "";
      }
      // Any other kind, such as "all", matches every worker; mining and fault also require the
      // worker to be online.
      return true;
    }
    public static string Label(string kind) {
      switch (kind) {
        case "online": return "在线";
        case "offline": return "离线";
        case "mining": return "挖矿中";
        case "fault": return "故障";
      }
      return "全部矿机";
    }
  }
}
