using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Bravato.Controller;

/// <summary>
/// Emails the user once per new software or core revision, at most one check per minute, and only
/// after a change has been pending for five minutes.
/// </summary>
public sealed class ReleaseMail
{
    static readonly string[] Events = { "software_update", "core_update" };
    readonly Settings settings;
    readonly Network network;
    readonly LogBook logs;
    readonly string file;
    DateTime next;
    DateTime lastError;
    int busy;

    public ReleaseMail(Settings settings, Network network, LogBook logs)
    {
        this.settings = settings;
        this.network = network;
        this.logs = logs;
        file = Path.Combine(settings.Root, "release-mail.json");
    }

    public void Tick(DateTime now, CancellationToken token)
    {
        // The busy flag keeps only one check running; the next check time is moved on before the
        // work starts, so a failing check is still retried only once a minute.
        if (now < next || Interlocked.CompareExchange(ref busy, 1, 0) != 0) return;
        next = now.AddMinutes(1);
        Task.Run(() =>
        {
            try { Check(now, token, MailSender.Send); }
            catch (Exception exception)
            {
                // Failures are logged at most once per 30 minutes and not at all after
                // cancellation.
                if (!token.IsCancellationRequested && now >= lastError.AddMinutes(30))
                {
                    lastError = now;
                    logs.Add("", "邮件通知", "更新邮件暂缓，稍后重试：" + UserText.Error(exception), 3);
                }
            }
            finally { Interlocked.Exchange(ref busy, 0); }
        });
    }

    static string Address(Dictionary<string, object> cfg)
    {
        string user = J.S(cfg, "mail_user", "").Trim().ToLowerInvariant();
        return user.Contains('@') ? user : user + "@qq.com";
    }

    /// <summary>
    /// Numeric parts are compared as numbers and a missing part counts as 0, so "1.2" equals
    /// "1.2.0" and "1.10" is above "1.9"; a letter suffix then decides, case-insensitively, and
    /// "1.2" is below "1.2a". Non-matching input throws, and so do parts too large for ulong.
    /// </summary>
    static int CompareRevision(string a, string b)
    {
        const string pattern = @"^(\d+(?:\.\d+)*)([A-Za-z]*)$";
        Match left = Regex.Match(a, pattern), right = Regex.Match(b, pattern);
        if (!left.Success || !right.Success) throw new InvalidDataException("版本号格式无效");
        string[] ax = left.Groups[1].Value.Split('.'), bx = right.Groups[1].Value.Split('.');
        for (int i = 0; i < Math.Max(ax.Length, bx.Length); i++)
        {
            ulong x = i < ax.Length ? ulong.Parse(ax[i], CultureInfo.InvariantCulture) : 0;
            ulong y = i < bx.Length ? ulong.Parse(bx[i], CultureInfo.InvariantCulture) : 0;
            if (x != y) return x.CompareTo(y);
        }
        return StringComparer.OrdinalIgnoreCase.Compare(left.Groups[2].Value, right.Groups[2].Value);
    }

    internal void Check(DateTime now, CancellationToken token, Action<Dictionary<string, object>, string, string> sendMail)
    {
        var cfg = settings.Snapshot();
        int[] selected = J.List(J.Get(cfg, "notify_options")).Select(Convert.ToInt32).ToArray();
        bool web = J.B(cfg, "enable_kwqk", false) && J.S(cfg, "user_name", "").Trim() != "";
        string address = Address(cfg);
        string cloud = J.S(cfg, "cloud_url", "").TrimEnd('/');
        // The state is bound to the cloud, the mailbox and, when the portal is used, the portal
        // and user; changing any of these discards the recorded revisions.
        string scope = J.Digest(cloud + "\n" + address + "\n" + (web
            ? J.S(cfg, "portal_url", "") + "\n" + J.S(cfg, "user_name", "").Trim().ToLowerInvariant() : ""));
        var state = File.Exists(file) ? J.Map(J.Read(File.ReadAllText(file, Encoding.UTF8)))
            : new Dictionary<string, object>();
        if (J.S(state, "scope", "") != scope) state = new Dictionary<string, object> { ["scope"] = scope };
        string before = J.Write(state);
        // A retry or confirmation left by an earlier run is settled first, and the file is saved
        // right after each request, so a crash doesn't repeat it.
        if (web && J.S(state, "retry", "") != "")
        {
            network.ReleaseMailRequest(new Dictionary<string, object> { ["action"] = "retry", ["token"] = J.S(state, "retry", "") }, token);
            state.Remove("retry");
            J.Atomic(file, J.Write(state));
        }
        if (web && J.S(state, "ack", "") != "")
        {
            Confirm(J.S(state, "ack", ""), token);
            state.Remove("ack");
            J.Atomic(file, J.Write(state));
        }
        string[] selectedEvents = Events
            .Where((name, i) => J.B(cfg, "enable_mail", false) && selected.Contains(i)).ToArray();
        // Dropping unselected events means re-enabling one records the current revisions as a
        // baseline instead of mailing them.
        foreach (string key in Events.Except(selectedEvents)) state.Remove(key);
        if (selectedEvents.Length == 0)
        {
            state.Remove("since");
            if (File.Exists(file) && before != J.Write(state)) J.Atomic(file, J.Write(state));
            return;
        }
        byte[] data = Packages.DownloadBytes(cloud + "/mail-releases.json", 1024 * 1024, token);
        var manifest = J.Map(J.Read(Encoding.UTF8.GetString(data)));
        var pending = new List<string>();
        foreach (string name in selectedEvents)
        {
            var remote = J.Get(manifest, name) as Dictionary<string, object>;
            if (remote == null) throw new InvalidDataException("更新清单不完整");
            var local = J.Get(state, name) as Dictionary<string, object>;
            // An event seen for the first time is only recorded; a key missing locally compares
            // against "0".
            if (local == null) state[name] = remote;
            else foreach (var item in remote)
                if (CompareRevision(J.S(remote, item.Key, ""), J.S(local, item.Key, "0")) > 0)
                    pending.Add(name + "\n" + item.Key + "\n" + J.S(remote, item.Key, ""));
        }
        token.ThrowIfCancellationRequested();
        if (pending.Count == 0) state.Remove("since");
        else if (!state.ContainsKey("since")) state["since"] = now.Ticks.ToString(CultureInfo.InvariantCulture);
        if (J.Write(state) != before) J.Atomic(file, J.Write(state));
        // "since" marks when pending changes were first seen; nothing is sent until five minutes
        // after that.
        if (pending.Count == 0 || now.Ticks - long.Parse(J.S(state, "since", ""), CultureInfo.InvariantCulture)
            < TimeSpan.FromMinutes(5).Ticks) return;
        var current = settings.Snapshot();
        // If any mail-related setting changed during the check, nothing is sent this time.
        foreach (string field in new[]
        {
            "enable_mail", "notify_options", "mail_user", "mail_password", "enable_kwqk",
            "user_name", "portal_url", "cloud_url"
        })
            if (J.Write(J.Get(current, field)) != J.Write(J.Get(cfg, field))) return;
        pending.Sort(StringComparer.Ordinal);
        string[] send = pending.ToArray();
        string ack = "";
        if (web)
        {
            var reply = network.ReleaseMailRequest(new Dictionary<string, object>
            {
                ["action"] = "claim", ["mailbox"] = address, ["keys"] = send
            }, token);
            // The portal decides which of the pending keys this device mails; it may return fewer,
            // and any key outside the pending list is rejected.
            if (J.B(reply, "wait", false)) return;
            ack = J.S(reply, "token", "");
            if (ack.Length != 64 || !(J.Get(reply, "send") is object[])) throw new IOException("网页群控发送确认无效");
            send = J.List(J.Get(reply, "send")).Select(Convert.ToString).Distinct().ToArray();
            if (send.Except(pending).Any()) throw new IOException("网页群控返回未知更新");
        }
        // This snapshot is what gets restored if sending fails, so the revisions are not yet
        // marked as sent.
        string before_send = J.Write(state);
        if (web && send.Length > 0)
            network.ReleaseMailRequest(new Dictionary<string, object>
            {
                ["action"] = "submit", ["token"] = ack, ["count"] = send.Length
            }, token);
        // Every pending revision is marked as sent, including those the portal left out of the
        // send list.
        foreach (string item in pending)
        {
            var parts = item.Split('\n');
            J.Map(state[parts[0]])[parts[1]] = parts[2];
        }
        state.Remove("since");
        // The token is saved before mailing, so a crash after the mail still confirms it on the
        // next check.
        if (web && send.Length > 0) state["ack"] = ack;
        J.Atomic(file, J.Write(state));
        if (send.Length > 0)
        {
            IEnumerable<string> lines = send.Select(key =>
            {
                string[] parts = key.Split('\n');
                return parts[0] == Events[0] ? "软件更新：" + parts[1] + " " + parts[2]
                    : "内核更新：" + parts[1] + "（发布修订 " + parts[2] + "）";
            });
            try { sendMail(cfg, "轻松矿工 · 版本更新通知", string.Join(Environment.NewLine, lines)); }
            catch (MailUnconfirmedException) { throw; }
            catch
            {
                // On any other failure the revisions go back to unsent, and the portal is asked to
                // retry on the next check.
                var rollback = J.Map(J.Read(before_send));
                if (web) rollback["retry"] = ack;
                J.Atomic(file, J.Write(rollback));
                throw;
            }
        }
        if (state.ContainsKey("ack"))
        {
            Confirm(ack, token);
            state.Remove("ack");
            J.Atomic(file, J.Write(state));
        }
        if (send.Length > 0)
            logs.Add("", "邮件通知", "已合并发送 " + send.Length + " 项版本更新", 2);
    }

    void Confirm(string token, CancellationToken cancellation)
    {
        network.ReleaseMailRequest(new Dictionary<string, object> { ["action"] = "sent", ["token"] = token }, cancellation);
    }
}
