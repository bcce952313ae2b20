/*
 * Turns raw log rows into a display list, stores secrets per Windows user, and sends a plain-text
 * mail to the configured account over a raw SMTP session. Compact drops diagnostic and blank rows,
 * and it merges close repeats into one row that carries a count. Message and Details then render
 * those counted rows as text. MailSender reads its settings dictionary, decrypts the password with
 * Secrets.Read and talks SMTP through Command and Expect. Send maps failures to three outcomes: a
 * server rejection, an unconfirmed submission, or a plain error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;

namespace Bravato.Controller
{
    public static class LogPresentation
    {
        /// <summary>
        /// Rows flagged "repair", or with "kind" 3, are never treated as diagnostic, even when they
        /// carry the "diagnostic" flag. That flag is only checked after those two tests.
        /// </summary>
        public static bool IsDiagnostic(Dictionary<string, object> row)
        {
            if (J.B(row, "repair") || J.I(row, "kind") == 3) return false;
            if (J.B(row, "diagnostic")) return true;
            var worker = J.S(row, "worker");
            var text = J.S(row, "msg");
            // Without the flag, a row counts as diagnostic only when its worker equals the fixed
            // label and its message starts with the first prefix. It also counts when the worker
            // matches, the id is empty and the message starts with the second prefix.
            return worker == "群控" && (text.StartsWith("矿机上线：", StringComparison.Ordinal) ||
                (J.S(row, "id") == "" && text.StartsWith("监听 UDP ", StringComparison.Ordinal)));
        }

        /// <summary>
        /// Works on the object returned by J.Clone, so merge edits land on the output rows and
        /// never on the source rows. The result is ordered newest first by input position.
        /// </summary>
        public static List<Dictionary<string, object>> Compact(IEnumerable<Dictionary<string, object>> source)
        {
            var rows = new List<Dictionary<string, object>>();
            // Maps each group key to the row most recently added for that group. A later row can
            // only merge into this one entry, so a different message in the same group ends a run
            // of repeats.
            var last = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            var index = 0;
            foreach (Dictionary<string, object> raw in source)
            {
                // The index is taken before the skip test, so view_order counts skipped rows too.
                // Positions stay tied to the input sequence.
                var order = index++;
                if (IsDiagnostic(raw) || string.IsNullOrWhiteSpace(J.S(raw, "msg"))) continue;
                var row = J.Clone(raw);
                // Repair rows get a separate key from ordinary rows of the same id and worker, so
                // the two kinds never share a run.
                var group = J.Write(new object[] { J.S(row, "id"), J.S(row, "worker"), J.B(row, "repair") });
                DateTime previous;
                DateTime current;
                // The merge needs the same message and kind, and both times must parse. The new
                // time must also be 0 to 60 seconds after the kept row's time. That time is moved
                // forward on each merge, so the window slides: rows at 10:00:00, 10:00:50 and
                // 10:01:40 become one row with repeat 3.
                if (!J.B(row, "repair") && last.TryGetValue(group, out var prior) && J.S(prior, "msg") == J.S(row, "msg") &&
                    J.I(prior, "kind") == J.I(row, "kind") && DateTime.TryParse(J.S(prior, "time"), out previous) &&
                    DateTime.TryParse(J.S(row, "time"), out current) && (current - previous).TotalSeconds >= 0 &&
                    (current - previous).TotalSeconds <= 60)
                {
                    // A kept row without a "repeat" value counts as 1, so its first merge sets 2.
                    prior["repeat"] = J.I(prior, "repeat", 1) + 1;
                    prior["time"] = J.S(row, "time");
                    prior["view_order"] = order;
                    // The merged row stays read only if every row folded into it was read.
                    prior["read"] = J.B(prior, "read") && J.B(row, "read");
                    continue;
                }
                row["repeat"] = 1;
                row["first_time"] = J.S(row, "time");
                row["view_order"] = order;
                // A row with an operation id is keyed by that id alone. Any other row is keyed by
                // its group, time, message, kind and input index, and that index keeps the key
                // unique even for identical rows.
                row["view_key"] = J.S(row, "operation_id") == "" ?
                    J.Write(new object[] { group, J.S(row, "time"), J.S(row, "msg"), J.I(row, "kind"), order }) :
                    "operation:" + J.S(row, "operation_id");
                last[group] = row;
                rows.Add(row);
            }
            // The sort uses the latest merged position, so a run that keeps repeating moves to the
            // top.
            return rows.OrderByDescending(r => J.I(r, "view_order")).ToList();
        }

        /// <summary>
        /// A count prefix appears only when repeat exceeds 1. A missing repeat value is treated as
        /// 1.
        /// </summary>
        public static string Message(Dictionary<string, object> row)
        {
            return (J.I(row, "repeat", 1) > 1 ? "（重复 " + J.I(row, "repeat") + " 次）" : "") + UserText.Log(J.S(row, "msg"));
        }

        /// <summary>
        /// The update-time line appears only when updated_at is non-empty. The first, last and
        /// total lines appear only for merged rows.
        /// </summary>
        public static string Details(Dictionary<string, object> row)
        {
            return UserText.Log(J.S(row, "msg")) +
                (J.S(row, "updated_at") == "" ? "" : Environment.NewLine + "结果更新时间：" + J.S(row, "updated_at")) +
                (J.I(row, "repeat", 1) > 1 ? Environment.NewLine + "首次：" + J.S(row, "first_time") +
                    Environment.NewLine + "最近：" + J.S(row, "time") + Environment.NewLine + "共 " + J.I(row, "repeat") + " 次" : "");
        }
    }

    public static class Secrets
    {
        /// <summary>
        /// Encrypts with Windows DPAPI under the current user scope, so only the same Windows user
        /// on that machine can decrypt the result with Read.
        /// </summary>
        public static string Protect(string text)
        {
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        public static string Read(string data)
        {
            // An empty stored value reads back as an empty password, and SendMessage rejects that
            // case. Any other value must be Base64 produced by Protect.
            if (data == "") return "";
            var bytes = Convert.FromBase64String(data);
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser));
        }
    }

    public sealed class MailUnconfirmedException : IOException
    {
        public MailUnconfirmedException() : base("邮件提交后回执中断，请检查收件箱") { }
    }

    public static class MailSender
    {
        /// <summary>
        /// The two flags record how far the session got before a failure. A server rejection is
        /// rethrown as-is. A failure after the server confirmed the message counts as success. A
        /// failure after the end-of-data marker went out, but before the reply, becomes
        /// MailUnconfirmedException, because the mail may already be delivered.
        /// </summary>
        public static void Send(Dictionary<string, object> settings, string subject, string body)
        {
            var submitting = false;
            var accepted = false;
            try { SendMessage(settings, subject, body, ref submitting, ref accepted); }
            catch (Rejected) { throw; }
            catch (Exception)
            {
                if (accepted) return;
                if (submitting) throw new MailUnconfirmedException();
                throw;
            }
        }

        private static void SendMessage(Dictionary<string, object> settings, string subject, string body, ref bool submitting, ref bool accepted)
        {
            var account = J.S(settings, "mail_user").Trim();
            // An account without '@' gets a fixed default domain appended.
            if (!account.Contains('@')) account += "@qq.com";
            var from = new MailAddress(account);
            // The parsed address must equal the input exactly, and the input may not contain
            // control characters. This blocks display-name forms and line breaks that would split
            // the SMTP command lines that embed the account.
            if (from.Address != account || account.Any(char.IsControl))
                throw new ArgumentException("邮箱地址无效");
            var host = J.S(settings, "smtp_host", "smtp.qq.com");
            var password = Secrets.Read(J.S(settings, "mail_password"));
            var port = J.I(settings, "smtp_port", 465);
            if (!new[] { "ssl", "starttls" }.Contains(J.S(settings, "smtp_security", "ssl")))
                throw new ArgumentException("SMTP 必须使用 ssl 或 starttls");
            if (password == "") throw new ArgumentException("请填写邮箱授权码");
            if (port < 1 || port > 65535 || host.Any(char.IsControl))
                throw new ArgumentException("SMTP 地址无效");
            using (var client = new TcpClient())
            {
                // The connect attempt is bounded at 10 seconds. Later reads and writes are also
                // bounded at 10 seconds each, through the socket timeouts.
                var connected = client.BeginConnect(host, port, null, null);
                try
                {
                    if (!connected.AsyncWaitHandle.WaitOne(10000))
                        throw new IOException("邮件连接超时");
                    client.EndConnect(connected);
                }
                finally { connected.AsyncWaitHandle.Close(); }
                client.ReceiveTimeout = 10000;
                client.SendTimeout = 10000;
                Stream stream = client.GetStream();
                // In "ssl" mode TLS starts before any SMTP traffic. In "starttls" mode the plain
                // stream is upgraded after the first EHLO.
                if (J.S(settings, "smtp_security", "ssl") == "ssl") stream = Secure(stream, host);
                using (stream)
                {
                    // Both wrappers leave the stream open when disposed. This lets the STARTTLS
                    // branch drop them and build new ones over the secured stream without closing
                    // the connection.
                    var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
                    var writer = new StreamWriter(stream, Encoding.ASCII, 1024, true) { NewLine = "\r\n", AutoFlush = true };
                    Expect(reader, 220);
                    Command(writer, reader, "EHLO bravato-controller", 250);
                    if (J.S(settings, "smtp_security", "ssl") == "starttls")
                    {
                        // After a 220 reply the session switches to TLS on the same connection.
                        // EHLO is then repeated because SMTP discards the earlier session state
                        // once TLS starts.
                        Command(writer, reader, "STARTTLS", 220);
                        reader.Dispose();
                        writer.Dispose();
                        stream = Secure(stream, host);
                        reader = new StreamReader(stream, Encoding.ASCII, false, 1024, true);
                        writer = new StreamWriter(stream, Encoding.ASCII, 1024, true) { NewLine = "\r\n", AutoFlush = true };
                        Command(writer, reader, "EHLO bravato-controller", 250);
                    }
                    using (reader)
                    using (writer)
                    {
                        // AUTH LOGIN sends the user name and password as separate Base64 lines.
                        // The server answers 334 after the command and after the name, and 235
                        // after the password.
                        Command(writer, reader, "AUTH LOGIN", 334);
                        Command(writer, reader, Convert.ToBase64String(Encoding.UTF8.GetBytes(account)), 334);
                        Command(writer, reader, Convert.ToBase64String(Encoding.UTF8.GetBytes(password)), 235);
                        // The sender and the only recipient are the same account, so every mail
                        // goes to the configured mailbox.
                        Command(writer, reader, "MAIL FROM:<" + account + ">", 250);
                        Command(writer, reader, "RCPT TO:<" + account + ">", 250);
                        Command(writer, reader, "DATA", 354);
                        // The subject uses the MIME encoded-word form, so non-ASCII text survives
                        // the ASCII writer. WriteLine's own CRLF after the last header adds the
                        // blank line that ends the headers.
                        writer.WriteLine("From: <" + account + ">\r\nTo: <" + account + ">\r\nSubject: =?UTF-8?B?" +
                            Convert.ToBase64String(Encoding.UTF8.GetBytes(subject)) + "?=\r\nDate: " +
                            DateTime.UtcNow.ToString("r") + "\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=UTF-8\r\nContent-Transfer-Encoding: base64\r\n");
                        // Base64 is split into lines of at most 76 characters: for example, 100
                        // encoded characters go out as 76 and 24. Base64 never contains '.', so no
                        // line can be mistaken for the end-of-data marker.
                        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(body));
                        for (var offset = 0; offset < encoded.Length; offset += 76)
                            writer.WriteLine(encoded.Substring(offset, Math.Min(76, encoded.Length - offset)));
                        // The flag is set before the terminating dot, because once it is sent the
                        // server may accept the mail even if its reply never arrives.
                        submitting = true;
                        writer.WriteLine(".");
                        Expect(reader, 250);
                        accepted = true;
                        // The mail is already accepted at this point, so a failure while sending
                        // QUIT is ignored.
                        try { writer.WriteLine("QUIT"); }
                        catch (IOException) { }
                    }
                }
            }
        }

        private static Stream Secure(Stream stream, string host)
        {
            // Disposing the returned stream also closes the inner one. The handshake is limited to
            // TLS 1.2, checks certificate revocation, and validates the certificate against the
            // host name.
            var ssl = new SslStream(stream, false);
            ssl.AuthenticateAsClient(host, null, SslProtocols.Tls12, true);
            return ssl;
        }

        private static void Command(StreamWriter writer, StreamReader reader, string command, int code)
        {
            writer.WriteLine(command);
            Expect(reader, code);
        }

        private static void Expect(StreamReader reader, int expected)
        {
            // Reads reply lines until it finds one without a '-' after the code, which ends a
            // multi-line reply. For example, "250-a", "250-b", "250 ok" returns on the third line.
            // The loop gives up after 100 lines.
            for (var guard = 0; guard < 100; guard++)
            {
                var line = new StringBuilder();
                for (int value; (value = reader.Read()) != -1 && value != '\n'; )
                {
                    if (line.Length > 4096) throw new IOException("SMTP 应答过长");
                    if (value != '\r') line.Append((char)value);
                }
                var text = line.ToString();
                // End of stream ends the inner loop early, so a closed connection shows up as a
                // line shorter than three characters.
                if (text.Length < 3) throw new IOException("SMTP 连接中断");
                int code;
                // Any 4xx or 5xx code ends the session with Rejected, whatever code was expected.
                if (int.TryParse(text.Substring(0, 3), out code) && code >= 400 && code < 600)
                    throw new Rejected(code);
                if (!int.TryParse(text.Substring(0, 3), out code) || code != expected)
                    throw new IOException("SMTP 应答 " + (text.Length >= 3 ? text.Substring(0, 3) : "无效") + "，邮件未确认发送");
                // A bare three-digit code, with nothing after it, also ends the reply.
                if (text.Length == 3 || text[3] != '-') return;
            }
            throw new IOException("SMTP 应答超限");
        }

        /// <summary>
        /// Private, so callers outside MailSender can only catch it as an IOException. Send
        /// rethrows it unchanged so its code stays in the message.
        /// </summary>
        private sealed class Rejected : IOException
        {
            public Rejected(int code) : base("SMTP 拒绝邮件：" + code) { }
        }
    }
}
