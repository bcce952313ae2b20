using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bravato.Client {
/// <summary>
/// The device settings that the controller and the portal change with set, set_worker,
/// set_params, set_autorun, set_autostart and set_vmem, and how they are reported back.
/// </summary>
public static class ClientParameters {
    /// <summary>
    /// Command key, bravato.config key, report key, kind. computer_name and the three system
    /// switches have no config key: they change Windows itself (ComputerIdentity,
    /// OriginalSystemMenu), and the switch's report column holds its menu item prefix.
    /// </summary>
    static readonly string[][] Fields = {
        new[]{"worker","worker","worker","text"}, new[]{"adv_params","add_params","set_params","text"}, new[]{"params","add_params","set_params","text"},
        new[]{"autorun","autorun","set_autorun","bool"}, new[]{"autostart","autostart","set_autostart","bool"}, new[]{"usecomputer","UseComputerName","set_computer","bool"},
        new[]{"wait","wait","set_wait","int"}, new[]{"vmem_size","dyn_vmem_size","set_vmem","int"}, new[]{"reboot_interval2","RebootInterval2","set_reboot","number"},
        new[]{"reboot_speed","RebootSpeed","set_speed","number"}, new[]{"auto_detect_server","auto_detect_server","set_auto_detect","bool"}, new[]{"server","DefaultSvrIp","set_server","server"},
        new[]{"qk_user","qk_user","set_qk_user","text"}, new[]{"computer_name","","computer_name","name"},
        new[]{"firewall","","mmiFireWall","switch"}, new[]{"au","","mmiAutoUpdate","switch"}, new[]{"crash_reboot","","mmiBlueScreenReboot","switch"} };
    /// <summary>
    /// Adds each configured set_* value the status does not carry yet (booleans as 1 or 0, an
    /// unset value as ""), then the settings receipts.
    /// </summary>
    public static void Report(Dictionary<string, object> config, Dictionary<string, object> packet) {
        foreach (var f in Fields.Where(f => f[1] != "" && f[2].StartsWith("set_") && !packet.ContainsKey(f[2]))) packet[f[2]] = f[3] == "bool" ? (object)(J.B(config, f[1]) ? 1 : 0) : J.S(config, f[1], "");
        SettingsReceipt.Report(config, packet);
    }
    /// <summary>
    /// Validates a settings command against config without writing anything. The result maps
    /// bravato.config keys to their new values; "computer_name" holds a validated new computer
    /// name and "system_menu" the OriginalSystemMenu items to apply. Every failure is an
    /// ArgumentException, and a command that changes nothing is one too.
    /// </summary>
    public static Dictionary<string, object> Plan(Dictionary<string, object> config, Dictionary<string, object> command) {
        if (!new[] { "set", "set_worker", "set_params", "set_autorun", "set_autostart", "set_vmem" }.Contains(J.S(command, "cmd", ""))) throw new ArgumentException("不支持的设置命令：" + J.S(command, "cmd", ""));
        var plan = new Dictionary<string, object>(); var menu = new List<string>();
        foreach (var f in Fields.Where(f => command.ContainsKey(f[0]))) {
            string text = J.S(command, f[0], ""); int number; double real;
            if (f[3] == "bool" || f[3] == "switch") {
                if (!(J.Get(command, f[0]) is bool) && !new[] { "0", "1", "true", "false" }.Contains(text.ToLowerInvariant())) throw new ArgumentException("设置值须为是或否：" + f[0]);
                if (f[3] == "bool") plan[f[1]] = J.B(command, f[0]); else menu.Add(f[2] + (J.B(command, f[0]) ? "Enable" : "Disable"));
            } else if (f[3] == "int") {
                if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) throw new ArgumentException("设置值须为整数：" + f[0]);
                if (f[0] == "vmem_size") VirtualMemory.SizeMB(number);
                plan[f[1]] = number;
            } else if (f[3] == "number") {
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out real)) throw new ArgumentException("设置值须为数字：" + f[0]);
                plan[f[1]] = real;
            } else if (f[3] == "server") { string host; ClientPortal.ParseController(text, out host, out number); plan[f[1]] = host; plan["controller_port"] = number; }
            else if (f[3] == "name") plan["computer_name"] = ComputerIdentity.Validate(text);
            else { if (f[0] == "worker") Settings.ValidateWorkerName(text); plan[f[1]] = text; }
        }
        if (menu.Count > 0) plan["system_menu"] = menu.ToArray();
        if (plan.Count == 0) throw new ArgumentException("缺少设置值");
        // The whole config is checked as it would be saved; an unchanged legacy worker name is kept.
        var next = J.Clone(config); foreach (var item in plan.Where(p => p.Key != "computer_name" && p.Key != "system_menu")) next[item.Key] = item.Value;
        Settings.Validate(next, J.S(next, "worker", "") == J.S(config, "worker", ""));
        return plan;
    }
}
}
