/*
 * Draws a table of per-GPU readings and runs driver installer processes. GpuGrid paints five fixed
 * columns from Rows, where each row is a dictionary read through J with short keys. A missing key
 * shows as a dash. DriverInstaller.Run starts a hidden installer and polls it, reporting progress
 * while it waits. It accepts certain non-zero exit codes as success.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using NvAPIWrapper;
using NvAPIWrapper.GPU;
using NvAPIWrapper.Native.Exceptions;
using NvAPIWrapper.Native.GPU;
using NvAPIWrapper.Native.GPU.Structures;

namespace Bravato.Client {
public sealed class GpuGrid : Control {
    public List<Dictionary<string, object>> Rows = new List<Dictionary<string, object>>();
    public string Unit = "H/s";
    public GpuGrid() { DoubleBuffered = true; BackColor = Color.White; Font = new Font("微软雅黑", 12, FontStyle.Regular, GraphicsUnit.Pixel); }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        string[] h = { "GPU", "算力", "温度", "转速", "功耗" };
        int[] x = { 5, 110, 215, 320, 425 };
        for (int c = 0; c < 5; c++) TextRenderer.DrawText(e.Graphics, h[c], Font, new Rectangle(x[c], -1, Math.Max(1, (c == 4 ? Width : x[c + 1]) - x[c]), 22), Color.Black, TextFormatFlags.VerticalCenter);
        for (int r = 0; r < Rows.Count; r++) {
            var row = Rows[r];
            // Fan values above 200 are taken as RPM and others as a percentage, so 1500 shows
            // "1500 RPM" and 65 shows "65%".
            string f = J.Get(row, "f") == null ? "—" : J.I(row, "f", 0) > 200 ? J.I(row, "f", 0) + " RPM" : J.I(row, "f", 0) + "%";
            string t = J.Get(row, "t") == null ? "—" : J.I(row, "t", 0) + "℃";
            if (J.Get(row, "mt") != null) t += " / " + J.I(row, "mt", 0) + "℃";
            string[] v = { "GPU" + J.I(row, "i", 0), J.Get(row, "s") == null ? "—" : J.D(row, "s", 0).ToString("0.00") + " " + Unit, t, f, J.Get(row, "p") == null ? "—" : J.I(row, "p", 0) + " W" };
            // Rows start at y = 25 + r * 22, so row 2 sits at y = 69. The temperature cell turns
            // red at 80 or above, and a missing temperature reads as 0, so it stays black.
            for (int c = 0; c < 5; c++) TextRenderer.DrawText(e.Graphics, v[c], Font, new Rectangle(x[c], 25 + r * 22, Math.Max(1, (c == 4 ? Width : x[c + 1]) - x[c]), 22), c == 2 && J.I(row, "t", 0) >= 80 ? Color.Red : Color.Black, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }
}
public static class DriverInstaller {
    public static int Run(string exe, string args, string cwd, CancellationToken token, Action progress, bool nvidiaSetup = false) {
        token.ThrowIfCancellationRequested();
        using (var p = new Process()) { p.StartInfo = new ProcessStartInfo(exe, args) { WorkingDirectory = cwd, UseShellExecute = false, CreateNoWindow = true }; p.Start();
            // Because next starts at the current time, progress fires on the first poll that has
            // not exited.
            var deadline = DateTime.UtcNow.AddMinutes(45); var next = DateTime.UtcNow;
            // On timeout the exception leaves the installer running, and disposing only releases
            // the Process handle.
            while (!p.WaitForExit(500)) { if (DateTime.UtcNow >= next) { if (progress != null) progress(); next = DateTime.UtcNow.AddSeconds(15); } if (DateTime.UtcNow >= deadline) throw new IOException("驱动安装仍未退出，请在矿机核对结果；安装程序未被强制结束"); }
            // 3010 and 1641 are the Windows Installer success codes that mean a reboot is needed
            // or has started. Exit code 1 passes only when nvidiaSetup is set.
            if (p.ExitCode != 0 && p.ExitCode != 3010 && p.ExitCode != 1641 && !(nvidiaSetup && p.ExitCode == 1)) throw new IOException("驱动安装失败，安装程序返回代码 " + p.ExitCode);
            return p.ExitCode;
        }
    }
}
}
