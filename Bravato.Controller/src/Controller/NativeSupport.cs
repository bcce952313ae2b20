/*
 * ControllerSession keeps one Network per settings root, matched case-insensitively. Call forwards
 * requests to that Network and throws IOException until Attach has registered one. OcApplyResult
 * holds the outcome flags of an overclock apply, and OcMessages chooses the scope label and
 * rewrites client log text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Bravato.Controller {
public static class ControllerSession {
    static readonly ConcurrentDictionary<string, Network> networks = new ConcurrentDictionary<string, Network>(StringComparer.OrdinalIgnoreCase);
    internal static void Attach(Settings settings, Network network) { networks[settings.Root] = network; }
    internal static void Detach(Settings settings, Network network) {
        Network current;
        // Removes the entry only if it is still the same instance, so a late Detach cannot drop a
        // newer network attached under the same root.
        if (networks.TryGetValue(settings.Root, out current) && ReferenceEquals(current, network)) networks.TryRemove(settings.Root, out current);
    }
    public static bool Supported(Worker worker) {
        // Needs the "lan" route and the Linux check, plus either schema 1 or higher or a version
        // of at least 1.7.10.
        return worker != null && worker.Route == "lan" && OsCompatibility.IsLinux(worker) && (
            J.I(worker.Data, "controller_session_schema", 0) >= 1 ||
            OsCompatibility.AtLeast(worker, "1.7.10"));
    }
    public static Dictionary<string, object> Call(Settings settings, Worker worker, string path, Dictionary<string, object> body, CancellationToken token) {
        Network network;
        if (!networks.TryGetValue(settings.Root, out network)) throw new IOException("本地群控连接尚未就绪，请稍后重试");
        return network.ControllerCall(worker, path, body, token);
    }
}
public sealed class OcApplyResult {
    public string Id = "", Name = "", RequestId = "", State = "", Message = "";
    public bool Completed, Sent, Applied, Refreshed;
    /// <summary>
    /// Sent or Completed alone do not count as success.
    /// </summary>
    public bool Success { get { return Applied && Refreshed; } }
}
public static class OcMessages {
    public static string Label(Dictionary<string, object> command) {
        // An explicit _oc_scope decides first; otherwise the single-card label needs the all check
        // to be false and at most one card.
        if (J.S(command, "_oc_scope", "") == "all") return "统一超频";
        if (J.S(command, "_oc_scope", "") == "single") return "单卡超频";
        if (!J.B(command, "all", false) && J.List(J.Get(command, "cards")).Length <= 1) return "单卡超频";
        return "统一超频";
    }
    public static string Success(Dictionary<string, object> command) { return Label(command) + "设置成功"; }
    public static string ClientLog(Worker worker, string message) {
        // The message comes back unchanged if there is no worker or scope, if the log is over two
        // minutes old, or if the message contains either failure marker.
        if (worker == null || worker.OcScope == "" || DateTime.UtcNow - worker.OcLogAt > TimeSpan.FromMinutes(2) || message.Contains("失败") || message.Contains("错误")) return message;
        // Only these two prefixes, matched ordinally, become the scoped success text.
        if (message.StartsWith("设置成功：锁频已写入驱动", StringComparison.Ordinal) || message.StartsWith("设置已应用并读回核对", StringComparison.Ordinal)) return worker.OcScope + "设置成功";
        return message;
    }
}
}
