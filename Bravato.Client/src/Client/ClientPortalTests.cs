using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Bravato.Client {
/// <summary>
/// The portal's direct LAN connection and the receipts its bridge reports for executed commands,
/// run without the portal server. Throws on the first fault.
/// </summary>
internal static class ClientPortalTests {
    static void Check(bool ok, string fault) { if (!ok) throw new Exception(fault); }
    static void Refused(Action action, string fault) { try { action(); } catch (ArgumentException) { return; } catch (IOException) { return; } throw new Exception(fault); }
    public static void Run() {
        var settings = new Settings(Path.Combine(Path.GetTempPath(), "bravato-portal-test-" + Guid.NewGuid().ToString("N")));
        // A LAN address leaves portal mode and names the controller; a public or malformed one is
        // refused, and an empty one turns automatic discovery back on.
        settings.Update(d => d["portal_enabled"] = true);
        ClientPortal.Lan(settings, "192.168.1.66:9170"); var s = settings.Snapshot();
        Check(!J.B(s, "portal_enabled") && J.S(s, "DefaultSvrIp") == "192.168.1.66" && J.I(s, "controller_port") == 9170 && !J.B(s, "auto_detect_server"), "LAN controller not stored");
        Refused(() => ClientPortal.Lan(settings, "8.8.8.8"), "public controller address accepted");
        Refused(() => ClientPortal.Lan(settings, "192.168.1.66:0"), "controller port 0 accepted");
        ClientPortal.Lan(settings, ""); s = settings.Snapshot();
        Check(J.S(s, "DefaultSvrIp", "x") == "" && J.B(s, "auto_detect_server"), "empty address did not restore discovery");
        // The bridge hands each command to the engine and reports what the engine did.
        var sent = new List<Dictionary<string, object>>(); Exception failure = null;
        var bridge = new ClientPortalBridge(settings, new Catalog(settings), refresh => new Dictionary<string, object>(), command => { sent.Add(command); return Task.FromResult(failure); }, () => "");
        Func<string, Dictionary<string, object>, Dictionary<string, object>> post = (path, body) => bridge.Execute(new Dictionary<string, object> { { "method", "POST" }, { "path", path }, { "body", body } }, CancellationToken.None).GetAwaiter().GetResult();
        var stop = post("/api/action", new Dictionary<string, object> { { "action", "stop" } });
        Check(J.S(sent[0], "cmd") == "stop" && J.S(stop, "message") == "停止挖矿成功，核心已退出" && !J.B(stop, "unconfirmed"), "stop receipt wrong");
        var rename = post("/api/native", new Dictionary<string, object> { { "cmd", "set_worker" }, { "worker", "rig-02" }, { "_controller_address", "192.168.1.9" } });
        Check(!sent[1].ContainsKey("_controller_address") && J.S(rename, "message") == "矿工名已同步为“rig-02”", "settings receipt wrong");
        // A reboot needs confirmation and, once sent, stays unconfirmed until the device returns.
        Refused(() => post("/api/action", new Dictionary<string, object> { { "action", "reboot" } }), "unconfirmed reboot sent");
        Check(sent.Count == 2 && J.B(post("/api/action", new Dictionary<string, object> { { "action", "reboot" }, { "confirm", true } }), "unconfirmed"), "reboot reported as done");
        // A failure the engine reports is raised, never turned into success.
        failure = new InvalidOperationException("核心文件暂时被其他程序占用");
        try { post("/api/action", new Dictionary<string, object> { { "action", "start" } }); } catch (InvalidOperationException e) { Check(e == failure, "engine failure replaced"); return; }
        throw new Exception("engine failure reported as success");
    }
}
}
