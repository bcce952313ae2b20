/*
 * Records how settings commands turned out as a short history inside Settings, and copies that
 * history into outgoing reports. Complete and Progress both pass through Record, which ignores any
 * command that is not in the supported list or has no valid request id. Success picks the message
 * shown to the user when a command finishes. Report adds schema numbers to a report and attaches
 * up to four stored results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bravato.Client {
public static class SettingsReceipt {
    public static bool Supports(string cmd) {
        return new[] { "set", "set_worker", "set_params", "set_autorun", "set_autostart", "set_vmem", "dyn2static", "install_app" }.Contains(cmd);
    }
    public static void Complete(Settings settings, Dictionary<string, object> command, bool success, string message) {
        Record(settings, command, success ? "succeeded" : "failed", message);
    }
    public static void Progress(Settings settings, Dictionary<string, object> command, string message) {
        Record(settings, command, "running", message);
    }
    static void Record(Settings settings, Dictionary<string, object> command, string state, string message) {
        string id = J.S(command, "_settings_request", "");
        // A command counts only if its cmd is in the list and _settings_request is exactly 32 hex
        // digits. Anything else returns silently, and no result is stored.
        if (!Supports(J.S(command, "cmd", "")) || id.Length != 32 || !id.All(Uri.IsHexDigit)) return;
        message = message ?? "";
        // Messages are cut to 384 characters so each stored result stays bounded.
        if (message.Length > 384) message = message.Substring(0, 384);
        var result = new Dictionary<string, object> {{"request_id", id}, {"cmd", J.S(command, "cmd", "")}, {"state", state}, {"message", message}, {"updated", DateTime.UtcNow.Ticks.ToString()}};
        settings.Update(d => {
            // The new result goes first, and any older entry with the same request id is removed.
            // The list is then capped at four, so a progress entry followed by a completion for
            // one id leaves only the completion.
            d["settings_results"] = new[] { result }
                .Concat(J.List(J.Get(d, "settings_results")).Select(J.Map).Where(r => J.S(r, "request_id", "") != id))
                .Take(4).ToArray();
        });
    }
    public static string Success(Dictionary<string, object> command) {
        // install_app is checked before the general override, so it always gets a message and
        // falls back to its built-in text.
        if (J.S(command, "cmd", "") == "install_app") return J.S(command, "_settings_message", "驱动或工具安装完成");
        if (J.S(command, "_settings_message", "") != "") return J.S(command, "_settings_message", "");
        if (J.S(command, "cmd", "") == "set_worker" || command.ContainsKey("worker")) return "矿工名已同步为“" + J.S(command, "worker", "") + "”";
        if (J.S(command, "cmd", "") == "set_vmem" || command.ContainsKey("vmem_size") || command.ContainsKey("computer_name")) return "设置已保存，重启电脑后生效";
        return "设备设置已保存";
    }
    public static void Report(Dictionary<string, object> config, Dictionary<string, object> report) {
        report["settings_schema"] = 1;
        report["driver_schema"] = 1;
        var results = J.List(J.Get(config, "settings_results"));
        if (results.Length > 0) report["settings_results"] = results.Take(4).ToArray();
    }
}
}
