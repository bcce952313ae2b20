using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bravato.Overclock;

namespace Bravato.Client {
/// <summary>
/// One field of one card to put back to its driver default. Gpu and Field name it as the stored
/// result details do.
/// </summary>
public sealed class GpuResetStep { public string Gpu, Field; public bool Required; public Action Reset; }
/// <summary>
/// reset_overclock: every field of every card is reset in turn, and each outcome is kept in the
/// result details, so a later reset knows what failed.
/// </summary>
public static class OverclockReset {
    /// <summary>
    /// True when the saved overclock_v2 profile (hive_oc) set this key for the card, through its
    /// defaults when it covered all cards or through the card's own values.
    /// </summary>
    public static bool WasConfigured(Dictionary<string, object> config, string pci, string key) {
        OcProfile profile; Dictionary<string, int> card;
        try { profile = OcProfile.Parse(J.Map(J.Get(config, "hive_oc"))); } catch (ArgumentException) { return false; }
        return (profile.All && profile.Defaults.ContainsKey(key)) || (profile.Cards.TryGetValue(pci, out card) && card.ContainsKey(key));
    }
    /// <summary>
    /// Runs before any card is touched: the saved profile and the client's own targets are
    /// dropped and overclocking is switched off, so neither a restart nor a failure midway brings
    /// the old settings back, and the running reset is what the status reports.
    /// </summary>
    public static void Prepare(Settings settings, string requestId) {
        settings.Update(d => { d.Remove("hive_oc"); d["hive_oc_enabled"] = false; d["oc"] = false; d["hive_oc_result"] = OcData.Obj("request_id", requestId, "state", "running", "message", "正在取消超频并恢复默认参数"); });
        string desired = Path.Combine(settings.Root, "overclock-v2", "desired.json");
        if (File.Exists(desired)) File.Delete(desired);
    }
    /// <summary>
    /// Every step runs even after a failure. A field the card or driver does not support is only
    /// skipped when it was never required; any other failure makes the whole result "failed".
    /// </summary>
    public static Dictionary<string, object> Execute(List<GpuResetStep> steps, string requestId) {
        var details = new List<object>(); var failures = new List<string>();
        foreach (var step in steps) {
            string state = "reset", message = "";
            try { step.Reset(); }
            catch (Exception e) { message = e.Message; if (!step.Required && StartupOverclock.Unsupported(e)) state = "unsupported"; else { state = "failed"; failures.Add(step.Gpu + " " + step.Field + "：" + e.Message); } }
            details.Add(OcData.Obj("gpu", step.Gpu, "field", step.Field, "required", step.Required, "state", state, "message", message));
        }
        return OcData.Obj("request_id", requestId, "read_only", false, "gpu_count", steps.Select(x => x.Gpu).Distinct().Count(), "state", failures.Count == 0 ? "verified" : "failed",
            "message", failures.Count == 0 ? "已取消超频，显卡已恢复默认参数" : "取消超频未完成：" + string.Join("；", failures), "details", details.ToArray(), "at", DateTime.UtcNow.ToString("o"));
    }
}
}
