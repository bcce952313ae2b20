using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Bravato.Client {
/// <summary>
/// Restarts the client through a helper copy of itself. The ticket is a JSON file directly under
/// &lt;data&gt;/runtime; the helper waits for the old process, then starts the client with
/// --resume-client, which consumes the ticket once.
/// </summary>
public static class ClientRestart {
    static string Ticket(string ticket, string root) {
        string path = Path.GetFullPath(ticket);
        if (!string.Equals(Path.GetDirectoryName(path), Path.Combine(Path.GetFullPath(root), "runtime"), StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) throw new InvalidDataException("重启凭据无效或已使用：" + ticket);
        return path;
    }
    /// <summary>
    /// The pid and start ticks let the helper wait on this exact process; resume records whether
    /// mining was running.
    /// </summary>
    public static void Schedule(string root, bool running, bool headless, int seconds, bool offline) {
        string ticket = Path.Combine(Path.GetFullPath(root), "runtime", "restart-" + Guid.NewGuid().ToString("N") + ".json");
        using (Process current = Process.GetCurrentProcess()) J.Atomic(ticket, J.Write(new Dictionary<string, object> { { "root", Path.GetFullPath(root) }, { "created", DateTime.UtcNow.ToString("o") }, { "resume", running }, { "headless", headless }, { "seconds", seconds }, { "offline", offline }, { "pid", current.Id }, { "started", current.StartTime.ToUniversalTime().Ticks.ToString() } }), true);
        using (Process.Start(new ProcessStartInfo(Program.Executable, "--restart-client " + J.Quote(ticket) + " --data " + J.Quote(root)) { UseShellExecute = false, CreateNoWindow = true })) { }
    }
    /// <summary>
    /// An exited or reused pid means there is nothing to wait for. The wait is capped at 120 s,
    /// and headless runs get at least 60 s.
    /// </summary>
    public static int WaitAndLaunch(string ticket, string root) {
        string path = Ticket(ticket, root); var job = J.Map(J.Read(File.ReadAllText(path, Encoding.UTF8)));
        try { using (Process old = Process.GetProcessById(J.I(job, "pid", 0))) if (Math.Abs(old.StartTime.ToUniversalTime().Ticks - long.Parse(J.S(job, "started", "0"))) < TimeSpan.TicksPerSecond && !Exited(old, 120000)) throw new TimeoutException("客户端未退出，重启已取消"); } catch (ArgumentException) { }
        string args = "--data " + J.Quote(root) + " --resume-client " + J.Quote(path) + (J.B(job, "offline") ? " --offline" : "") + (J.B(job, "headless") ? " --headless --seconds " + Math.Max(60, J.I(job, "seconds", 3600)) : "");
        using (Process.Start(new ProcessStartInfo(Program.Executable, args) { UseShellExecute = false, CreateNoWindow = J.B(job, "headless"), WorkingDirectory = Path.GetDirectoryName(Program.Executable) })) { }
        return 0;
    }
    /// <summary>
    /// Polls, because Mono's WaitForExit returns at once for a process it did not start.
    /// </summary>
    internal static bool Exited(Process process, int milliseconds) {
        for (var watch = Stopwatch.StartNew(); !process.HasExited; Thread.Sleep(100)) if (watch.ElapsedMilliseconds > milliseconds) return false;
        return true;
    }
    /// <summary>
    /// No ticket gives false. A ticket is deleted as it is read, so a second use, or one outside
    /// the runtime folder or written for another data folder, throws.
    /// </summary>
    public static bool Consume(string ticket, string root) {
        if (ticket == "") return false;
        string path = Ticket(ticket, root); var job = J.Map(J.Read(File.ReadAllText(path, Encoding.UTF8))); File.Delete(path);
        if (!string.Equals(Path.GetFullPath(J.S(job, "root", "")), Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("重启凭据不属于此数据目录");
        return J.B(job, "resume");
    }
}
/// <summary>
/// A bravato.config written by a client before 5.0 has no client_version. An older client that
/// hands over to this one leaves bravato-migration.json in the data folder; it is taken once and
/// its resume flag says whether mining should carry on.
/// </summary>
public static class ClientMigration {
    public static bool IsLegacy(Dictionary<string, object> data) { return data.Count > 0 && J.S(data, "client_version", "") == ""; }
    public static bool Apply(string root, Dictionary<string, object> data) {
        string marker = Path.Combine(root, "bravato-migration.json");
        if (!File.Exists(marker)) return false;
        var job = J.Map(J.Read(File.ReadAllText(marker, Encoding.UTF8)));
        File.Move(marker, marker + "." + DateTime.UtcNow.Ticks + ".done");
        return J.B(job, "resume");
    }
}
}
