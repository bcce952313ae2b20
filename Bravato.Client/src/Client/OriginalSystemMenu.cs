using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace Bravato.Client {
/// <summary>
/// The caption menu's system items: firewall, automatic update and blue-screen reboot are
/// registry values under HKEY_LOCAL_MACHINE written by an elevated copy of the client
/// (--system-menu); the two screen sizes go through user32.
/// </summary>
public static class OriginalSystemMenu {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] struct DevMode {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName; public short SpecVersion, DriverVersion, Size, DriverExtra;
        public int Fields, PositionX, PositionY, Orientation, FixedOutput; public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName; public short LogPixels;
        public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency, IcmMethod, IcmIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "ChangeDisplaySettingsW")] static extern int ChangeDisplaySettings(ref DevMode mode, int flags);
    /// <summary>
    /// Only width and height are set; CDS_UPDATEREGISTRY keeps the size after sign-out, and any
    /// result but DISP_CHANGE_SUCCESSFUL (0) throws.
    /// </summary>
    public static void Resolution(int width, int height) {
        var mode = new DevMode { Size = (short)Marshal.SizeOf(typeof(DevMode)), Fields = 0x80000 | 0x100000, PelsWidth = width, PelsHeight = height };
        int code = ChangeDisplaySettings(ref mode, 1);
        if (code != 0) throw new IOException("分辨率 " + width + "x" + height + " 设置失败（代码 " + code + "）");
    }
    /// <summary>
    /// Each item is a registry path under HKEY_LOCAL_MACHINE ending in the value name, and the
    /// DWORD to write. Enable and Disable give opposite values; NoAutoUpdate is 1 when updates are
    /// off. Nothing is written here.
    /// </summary>
    public static KeyValuePair<string, int>[] Plan(string name) {
        bool on = name.EndsWith("Enable", StringComparison.Ordinal);
        if (!on && !name.EndsWith("Disable", StringComparison.Ordinal)) throw new ArgumentException("未知系统设置：" + name);
        if (name.StartsWith("mmiFireWall", StringComparison.Ordinal)) return new[] { "DomainProfile", "StandardProfile", "PublicProfile" }.Select(p => new KeyValuePair<string, int>(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + p + @"\EnableFirewall", on ? 1 : 0)).ToArray();
        if (name.StartsWith("mmiAutoUpdate", StringComparison.Ordinal)) return new[] { new KeyValuePair<string, int>(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU\NoAutoUpdate", on ? 0 : 1) };
        if (name.StartsWith("mmiBlueScreenReboot", StringComparison.Ordinal)) return new[] { new KeyValuePair<string, int>(@"SYSTEM\CurrentControlSet\Control\CrashControl\AutoReboot", on ? 1 : 0) };
        throw new ArgumentException("未知系统设置：" + name);
    }
    /// <summary>
    /// Writes every value and reads it back.
    /// </summary>
    static void Write(string name) {
        foreach (var item in Plan(name)) {
            int split = item.Key.LastIndexOf('\\'); string value = item.Key.Substring(split + 1);
            using (var key = Registry.LocalMachine.CreateSubKey(item.Key.Substring(0, split))) {
                key.SetValue(value, item.Value, RegistryValueKind.DWord);
                if (!Equals(key.GetValue(value), item.Value)) throw new IOException("系统设置保存后读回不一致：" + item.Key);
            }
        }
    }
    /// <summary>
    /// Written in place when already elevated; otherwise an elevated copy runs --system-menu and
    /// is waited on for up to 2 minutes, its result file telling how it went.
    /// </summary>
    public static void Request(string root, string name) {
        Plan(name);
        if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) { Write(name); return; }
        string result = Path.Combine(root, "runtime", "system-menu-" + Guid.NewGuid().ToString("N") + ".json"); Directory.CreateDirectory(Path.GetDirectoryName(result));
        try {
            using (var p = Process.Start(new ProcessStartInfo(Program.Executable, "--system-menu " + J.Quote(name) + " --data " + J.Quote(root) + " --result " + J.Quote(result)) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }))
                if (!p.WaitForExit(120000)) throw new TimeoutException("系统设置尚未返回结果，请检查矿机上的管理员确认窗口");
        } catch (Win32Exception e) { if (e.NativeErrorCode == 1223) throw new IOException("未确认管理员权限，系统设置未修改"); throw new IOException("无法申请系统设置的管理员权限：" + e.Message, e); }
        if (!File.Exists(result)) throw new IOException("系统设置没有返回结果");
        var r = J.Map(J.Read(File.ReadAllText(result, Encoding.UTF8))); if (!J.B(r, "ok")) throw new IOException(J.S(r, "error", "系统设置失败"));
    }
    /// <summary>
    /// The elevated side. Always writes a result file and returns 0 or 1 as the exit code.
    /// </summary>
    public static int Apply(string root, string name, string result) {
        try { Write(name); J.Atomic(result, J.Write(new Dictionary<string, object> { { "ok", true } })); return 0; }
        catch (Exception e) { J.Atomic(result, J.Write(new Dictionary<string, object> { { "ok", false }, { "error", e.Message } })); return 1; }
    }
}
}
