/*
 * Turns protocol command names, task phases, exceptions and raw log or error text into Chinese
 * display strings, leaving the values sent on the wire untouched. Error unwraps wrapper exceptions
 * and picks a message by exception type, web status, socket code or native code, then falls back
 * to Text. Text does an exact command lookup, regex rewrites of command names and HTTP errors,
 * then the phrase table. Delivery and Log put fixed rewrites around Text. All members are static
 * and both tables are only read, so calls need no particular order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Bravato.Controller
{
    // 用户界面文本与客户端错误归一化。内部命令名保持协议值，此处只处理展示。
    public static class UserText
    {
        /// <summary>
        /// Keys match case-insensitively. Command uses this table for single lookups, and Text uses
        /// it inside its regex rewrites. Batch and single variants of a command share one label.
        /// </summary>
        static readonly Dictionary<string, string> Commands = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"start", "开始挖矿"}, {"start_batch", "一键切换"}, {"stop", "停止挖矿"}, {"stop_batch", "停止挖矿"},
            {"deactivate", "交还 HiveOS"}, {"activate", "接管回来"}, {"set_worker", "修改矿工名"},
            {"reboot", "重启矿机"}, {"reboot_batch", "重启矿机"}, {"shutdown", "关闭矿机"}, {"shutdown_batch", "关闭矿机"},
            {"reboot_app", "重启客户端"}, {"clean", "清理文件"}, {"set_autorun", "设置开机运行"},
            {"set_autostart", "设置自动挖矿"}, {"set_params", "设置挖矿参数"}, {"set", "修改设置"},
            {"set_vmem", "设置虚拟内存"}, {"dyn2static", "设置静态地址"}, {"exec", "执行系统命令"},
            {"testsigning", "设置驱动测试模式"}, {"wol", "唤醒矿机"}, {"screen_ctrl", "远程控制"},
            {"start_update", "升级客户端"}, {"install_app", "安装驱动或工具"}, {"overclock_v2", "设置超频"}, {"flight_sheet", "切换飞行表"}
        };

        /// <summary>
        /// Text applies these pairs in this order, each one case-insensitively and to every
        /// occurrence, so order matters. If "activate 执行完成" ran first, "deactivate 执行完成" would
        /// become "de接管回来执行完成". Likewise, the full trust-failure sentence must come before the bare
        /// "SSL/TLS". "exit status " keeps its trailing space, so "exit status 1" becomes
        /// "程序退出，错误代码 1".
        /// </summary>
        static readonly string[][] Phrases = new string[][]
        {
            new[] {"deactivate 执行完成", "交还 HiveOS 执行完成"}, new[] {"activate 执行完成", "接管回来执行完成"},
            new[] {"The operation has timed out.", "操作超时，请检查网络后重试"},
            new[] {"Connection timed out", "连接超时，请检查网络"}, new[] {"Connection timeout", "连接超时，请检查网络"},
            new[] {"Request timed out", "请求超时，请稍后重试"}, new[] {"Request timeout", "请求超时，请稍后重试"},
            new[] {"The operation was canceled.", "操作已取消"}, new[] {"A task was canceled.", "操作已取消"},
            new[] {"Unable to connect to the remote server", "无法连接服务器，请检查地址和网络"},
            new[] {"The remote name could not be resolved", "无法解析服务器地址"},
            new[] {"The underlying connection was closed", "网络连接已中断"},
            new[] {"Could not establish trust relationship for the SSL/TLS secure channel.", "安全连接失败，请检查系统时间和服务器证书"},
            new[] {"Object reference not set to an instance of an object.", "程序内部状态异常，请重新打开窗口；若仍失败，请提供错误记录"},
            new[] {"Cannot access a disposed object.", "窗口或连接已经关闭，请重新打开后重试"},
            new[] {"Input string was not in a correct format.", "输入内容格式不正确，请检查后重试"},
            new[] {"Access is denied", "没有访问权限"}, new[] {"Access denied", "没有访问权限"}, new[] {"Permission denied", "没有访问权限"},
            new[] {"context deadline exceeded", "请求超时"}, new[] {"context canceled", "操作已取消"},
            new[] {"connection refused", "连接被拒绝，请检查设备服务和端口"},
            new[] {"connection reset by peer", "连接被设备中断"}, new[] {"network is unreachable", "网络不可达"},
            new[] {"no route to host", "无法连接目标设备"}, new[] {"no such host", "无法解析设备地址"},
            new[] {"no such file or directory", "文件或目录不存在"}, new[] {"no space left on device", "磁盘空间不足"},
            new[] {"i/o timeout", "网络读写超时"}, new[] {"authentication failed", "身份验证失败，请检查账号或密码"},
            new[] {"invalid password", "密码不正确"}, new[] {"unauthorized", "身份验证失败"},
            new[] {"method not allowed", "接口不支持此操作"}, new[] {"operation not permitted", "没有权限执行此操作"},
            new[] {"not supported", "不支持此操作"}, new[] {"SSL/TLS", "安全加密连接"}, new[] {"exit status ", "程序退出，错误代码 "},
            new[] {"An existing connection was forcibly closed by the remote host", "连接被设备中断"}, new[] {"No devices found", "未检测到可用显卡"},
            new[] {"Share accepted", "矿池已接受提交"}, new[] {"Share rejected", "矿池拒绝提交"}, new[] {"Invalid wallet", "钱包地址无效"},
            new[] {"out of memory", "显存或内存不足"}
        };

        public static string Command(string command)
        {
            var text = "";
            // A null command becomes "", which is not a key, so both null and unknown names fall
            // back to "设备操作".
            return Commands.TryGetValue(command ?? "", out text) ? text : "设备操作";
        }

        // 可信界面阶段直接取展示文本，未知阶段仍进入普通文本归一化。繁忙阶段只表达“排队中”。
        public static string Phase(string phase)
        {
            // A null phase matches no case and reaches default, where Text(null) returns "".
            switch (phase)
            {
                case "": return "";
                case "idle": return "空闲";
                case "pending": case "queued": return "排队中";
                case "checking": return "正在检查";
                case "preparing": return "准备中";
                case "downloading": return "下载中";
                case "ready": return "准备完成";
                case "starting": return "启动中";
                case "running": return "运行中";
                case "stopping": return "停止中";
                case "stopped": return "已停止";
                case "cleaning": return "清理中";
                case "installing": return "安装中";
                case "verifying": return "核对中";
                case "backup": return "备份中";
                case "resuming": return "恢复运行中";
                case "rollback": return "恢复原版本中";
                case "completed": case "succeeded": return "成功";
                case "failed": return "失败";
                case "cleanup_error": return "清理失败";
                case "cancelled": case "canceled": return "已取消";
                // Unknown phases still go through Text, so a phase such as "timeout" becomes "超时".
                default: return Text(phase);
            }
        }

        public static string Error(Exception error)
        {
            if (error == null) return "操作失败，原因未知";
            // Unwrapping stops when there is no inner exception. For an AggregateException,
            // InnerException gives only its first inner exception.
            while ((error is TargetInvocationException || error is AggregateException) && error.InnerException != null)
                error = error.InnerException;
            // Re-entering with the SocketException lets the socket error code choose the message
            // instead of the IOException text.
            if (error is IOException && error.InnerException is SocketException) return Error(error.InnerException);

            WebException web = error as WebException;
            if (web != null)
            {
                HttpWebResponse response = web.Response as HttpWebResponse;
                // Any HTTP response takes priority over Status, and only its status code is shown.
                // Web statuses not listed below fall through to the later checks and finally to
                // the message text.
                if (response != null) return Http((int)response.StatusCode);
                if (web.Status == WebExceptionStatus.Timeout) return "连接超时，请检查网络后重试";
                if (web.Status == WebExceptionStatus.NameResolutionFailure || web.Status == WebExceptionStatus.ProxyNameResolutionFailure)
                    return "无法解析服务器地址，请检查地址和网络";
                if (web.Status == WebExceptionStatus.ConnectFailure) return "无法连接服务器，请检查服务是否启动、地址和端口是否正确";
                if (web.Status == WebExceptionStatus.TrustFailure || web.Status == WebExceptionStatus.SecureChannelFailure)
                    return "安全连接失败，请检查系统时间和服务器证书";
                if (web.Status == WebExceptionStatus.RequestCanceled) return "请求已取消";
                if (web.Status == WebExceptionStatus.ConnectionClosed) return "连接已中断，请检查网络后重试";
            }

            SocketException socket = error as SocketException;
            if (socket != null)
            {
                // Socket codes not listed here fall through to the generic handling at the end.
                switch (socket.SocketErrorCode)
                {
                    case SocketError.AddressAlreadyInUse: return "端口已被占用，请退出重复运行的群控，或修改监听端口";
                    case SocketError.ConnectionRefused: return "连接被拒绝，请检查客户端是否启动和端口是否正确";
                    case SocketError.TimedOut: return "连接超时，请检查设备网络";
                    case SocketError.NetworkUnreachable: case SocketError.HostUnreachable:
                        return "无法到达设备，请检查网络连接";
                    case SocketError.ConnectionAborted: case SocketError.ConnectionReset:
                        return "连接被中断，请检查设备和网络后重试";
                    case SocketError.HostNotFound: case SocketError.NoData: return "无法解析设备地址，请检查地址和网络";
                }
            }

            if (error is OperationCanceledException) return "操作已取消";
            // A message that already contains Chinese is kept, after Text normalisation. Only
            // messages without Chinese are replaced by the fixed text.
            if (error is TimeoutException) return HasChinese(error.Message) ? Text(error.Message) : "操作超时，请检查网络和设备后重试";
            if (error is UnauthorizedAccessException) return HasChinese(error.Message) ? Text(error.Message) : "没有访问权限，请检查文件权限或使用有权限的账户";
            if (error is ObjectDisposedException) return "窗口或连接已经关闭，请重新打开后重试";
            if (error is FileNotFoundException || error is DirectoryNotFoundException)
                return HasChinese(error.Message) ? Text(error.Message) : "找不到需要的文件或目录，请检查程序文件是否完整";

            Win32Exception win = error as Win32Exception;
            if (win != null)
            {
                // Only these native codes get fixed messages. Any other Win32Exception falls
                // through to its message text.
                if (win.NativeErrorCode == 2 || win.NativeErrorCode == 3) return "系统找不到文件或目录，请检查程序文件是否完整";
                if (win.NativeErrorCode == 740 || win.NativeErrorCode == 5) return "权限不足，请以管理员身份执行此操作";
                if (win.NativeErrorCode == 193) return "程序与当前系统不兼容，或程序文件已损坏";
                if (win.NativeErrorCode == 32) return "文件正在被其他程序使用，请关闭占用程序后重试";
            }

            string text = Text(error.Message);
            // The prefix is added only when Text changed nothing and the message has no Chinese.
            // For example, "disk quota exceeded" becomes "操作失败，详细原因：disk quota exceeded", while a
            // message Text rewrote is returned as rewritten.
            return text == error.Message && !HasChinese(text) ? "操作失败，详细原因：" + text : text;
        }

        static bool HasChinese(string text)
        {
            // The range U+3400–U+9FFF covers CJK ideographs but not full-width punctuation such as
            // "：". Null is treated as empty.
            return Regex.IsMatch(text ?? "", @"[\u3400-\u9fff]");
        }

        static string Http(int code)
        {
            // 408 and 504 share one message. Other codes of 500 or above get the server message.
            // Any remaining code, e.g. 410, gives "服务器返回错误（410）".
            switch (code)
            {
                case 400: return "服务器拒绝了请求，请检查提交的内容（400）";
                case 401: return "身份验证失败，请检查账号或密码（401）";
                case 403: return "没有访问该资源的权限（403）";
                case 404: return "服务器上找不到所需文件或接口（404）";
                case 408: case 504: return "服务器响应超时，请稍后重试（" + code + "）";
                case 429: return "请求过于频繁，请稍后重试（429）";
                default: return code >= 500 ? "服务器暂时异常，请稍后重试（" + code + "）" : "服务器返回错误（" + code + "）";
            }
        }

        public static string Text(string text)
        {
            // Null returns "" and an empty string is returned unchanged.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            var exact = "";
            // Only a whole trimmed text equal to a command name is mapped this way. Command names
            // inside longer text are left to the rewrites below.
            if (Commands.TryGetValue(text.Trim(), out exact)) return exact;
            // A bare "batch", in any case, is shown as "批量操作" instead of passing through
            // untranslated.
            if (string.Equals(text.Trim(), "batch", StringComparison.OrdinalIgnoreCase)) return "批量操作";

            // 先转换明确的“动作 + 命令名”，避免只剩裸露的动作名。
            text = Regex.Replace(text, "(群控发送|发送命令|执行命令|执行指令|命令|指令)\\s*[:：=]?\\s*([a-z][a-z0-9_]*)", m =>
                Commands.TryGetValue(m.Groups[2].Value, out exact) ? m.Groups[1].Value + "“" + exact + "”" : m.Value, RegexOptions.IgnoreCase);
            // The previous rewrite quotes the label after an action word, e.g. "发送命令: reboot"
            // becomes "发送命令“重启矿机”". This one handles a name at the start of the text or after a
            // full-width colon followed by a failure word, e.g. "stop 执行失败" becomes "停止挖矿执行失败".
            // Names missing from Commands are kept as matched.
            text = Regex.Replace(text, "(^|：)([a-z][a-z0-9_]*)\\s+(发送失败|执行失败|失败|超时)", m =>
                Commands.TryGetValue(m.Groups[2].Value, out exact) ? m.Groups[1].Value + exact + m.Groups[3].Value : m.Value, RegexOptions.IgnoreCase);
            // The rest of the line after the code is dropped. For example, "The remote server
            // returned an error: (404) Not Found." becomes the 404 message from Http. Exactly
            // three digits are required, so int.Parse cannot fail.
            text = Regex.Replace(text, @"The remote server returned an error:\s*\((\d{3})\)[^\r\n]*", m => Http(int.Parse(m.Groups[1].Value)), RegexOptions.IgnoreCase);
            // The disposed-object detail naming the object is replaced by a generic closed-window
            // sentence.
            text = Regex.Replace(text, @"Object name:\s*'[^']*'\.?", "相关窗口或连接已关闭。", RegexOptions.IgnoreCase);

            // 再处理普通错误短语。这些替换只用于展示，不影响实际协议字段。
            foreach (var pair in Phrases) text = Replace(text, pair[0], pair[1]);
            // Standalone "timeout", "time out" and "timed out" become "超时". A word touching
            // identifier, path, colon, dot or "=" characters is skipped, so "read_timeout",
            // "timeout=30" and "timeout.conf" stay, while a sentence-ending "timeout." is
            // converted.
            text = Regex.Replace(text, @"(?<![A-Za-z0-9_\\/\.:=-])(?:time\s+out|timed\s+out|timeout)(?![A-Za-z0-9_\\/=-]|\.[A-Za-z0-9])", "超时", RegexOptions.IgnoreCase);
            return text;
        }

        /// <summary>
        /// Replaces every case-insensitive occurrence of find by scanning the original text, so
        /// inserted replacements are never searched again. When nothing matches, the same string is
        /// returned. find must be non-empty, since start advances by find.Length.
        /// </summary>
        static string Replace(string text, string find, string replacement)
        {
            int index = text.IndexOf(find, StringComparison.OrdinalIgnoreCase);
            if (index < 0) return text;
            var result = new StringBuilder();
            int start = 0;
            while (index >= 0)
            {
                result.Append(text, start, index - start);
                result.Append(replacement);
                start = index + find.Length;
                index = text.IndexOf(find, start, StringComparison.OrdinalIgnoreCase);
            }
            result.Append(text, start, text.Length - start);
            return result.ToString();
        }

        public static string Delivery(string value)
        {
            // Only a value equal to one of these whole strings is mapped directly. Anything else
            // goes through Text and then the two ordinal, case-sensitive substring replacements.
            switch (value)
            {
                case "已发送，等待回报": return "正在执行，请稍候";
                case "已回报停止": return "停止挖矿成功";
                case "已回报运行": return "开始挖矿成功";
                // 给人看的结果不能使用技术协议里的“目标”。
                case "已确认切换并运行": return "切换成功，设备已运行新任务";
                case "尚未确认切换，请查看客户端日志": return "切换结果确认失败：设备未返回结果，请检查客户端";
            }
            return Text(value).Replace("超频已读回核对", "超频成功，设置已核对")
                .Replace("锁频接口已接受，目标未独立读回", "设置提交成功，驱动未返回实际频率，尚无法确认生效");
        }

        public static string Log(string text)
        {
            // The three rewrites convert older log line formats, using Command for names, so
            // unknown names become "设备操作". The "^" anchor has no multiline option, so the second
            // rewrite matches only at the very start of the text.
            text = Regex.Replace(text ?? "", "群控发送 ([a-z0-9_]+)，等待设备回报", m => Command(m.Groups[1].Value) + "命令已发送；旧记录未保存执行结果");
            text = Regex.Replace(text, "^([a-z0-9_]+) 发送失败：", m => Command(m.Groups[1].Value) + "失败：");
            text = Regex.Replace(text, "(暂不支持群控命令：|未实现指令：)([a-z0-9_]+)", m => "客户端不支持“" + Command(m.Groups[2].Value) + "”，请检查客户端版本");
            // Text runs again inside Delivery. An exact "已确认切换并运行" line is already turned into
            // "新任务" wording by Delivery, so the final replacement here only affects that phrase
            // inside longer lines.
            return Delivery(Text(text)).Replace("一键切换两分钟内未收到目标任务回报，请查看客户端日志", "切换结果确认失败：2分钟内未收到设备执行结果，请检查客户端")
                .Replace("已确认切换并运行", "切换成功，设备已运行所选任务");
        }
    }
}
