/*
 * Creates or updates a desktop batch file that changes to an executable's folder and runs a
 * supplied command, with both lines escaped for cmd. Write leaves the file alone when its text is
 * unchanged. Otherwise it keeps a one-time backup of the earlier version.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Management;
using System.Web.Script.Serialization;
using NvAPIWrapper;
using NvAPIWrapper.Native;
using NvAPIWrapper.Native.Exceptions;
using NvAPIWrapper.Native.GPU;
using NvAPIWrapper.Native.General;
using NvAPIWrapper.Native.Display;
using NvAPIWrapper.Native.DRS;
using NvAPIWrapper.Native.DRS.Structures;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Management.Instrumentation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;
namespace Bravato.Client {
 /// <summary>
 /// 原版只生成桌面前台调试脚本。
 /// </summary>
 public static class NativeMinerScript {
  public static string Escape(string command) {
   // A line break or NUL would end the batch line early, so such input is rejected rather than
   // escaped.
   if (command.IndexOfAny(new char[] { '\0', '\r', '\n' }) >= 0) throw new ArgumentException("启动命令包含控制字符");
   StringBuilder escaped = new StringBuilder();
   bool quoted = false;
   foreach (char c in command) {
    if (c == '"') quoted = !quoted;
    // Percent signs expand even inside quotes, so they are doubled everywhere. Carets go only
    // before metacharacters outside quotes, e.g. a&"b&c" becomes a^&"b&c".
    if (c == '%') escaped.Append("%%");
    else {
     if (!quoted && "^&|<>()".IndexOf(c) >= 0) escaped.Append('^');
     escaped.Append(c);
    }
   }
   return escaped.ToString();
  }

  public static string Write(string desktop, string exe, string command) {
   if (string.IsNullOrWhiteSpace(desktop)) throw new IOException("找不到桌面目录");
   CoreStorage.NoLinks(desktop); Directory.CreateDirectory(desktop);
   string script = Path.Combine(desktop, "轻松原版.bat");
   CoreStorage.NoLinks(script);
   // The UTF-8 code page displays the Chinese text. Delayed expansion is off, so '!' stays
   // literal. The command's exit code is saved before pause and returned.
   string text = "@echo off\r\nchcp 65001 >nul\r\nsetlocal DisableDelayedExpansion\r\necho 该文件由轻松矿工自动生成，使用前请先停止客户端挖矿。\r\n"
    + Escape("cd /d " + J.Quote(Path.GetDirectoryName(exe))) + "\r\n"
    + Escape(command) + "\r\nset \"_dalnezo_exit=%errorlevel%\"\r\npause\r\nexit /b %_dalnezo_exit%\r\n";
   // Identical content returns early, skipping both the backup and the rewrite.
   if (File.Exists(script) && File.ReadAllText(script, Encoding.UTF8) == text) return script;
   string backup = script + ".before-bravato"; CoreStorage.NoLinks(backup);
   // An existing backup is never overwritten, so it keeps the first replaced version.
   if (File.Exists(script) && !File.Exists(backup)) File.Copy(script, backup);
   J.Atomic(script, text, true);
   return script;
  }
 }
}
