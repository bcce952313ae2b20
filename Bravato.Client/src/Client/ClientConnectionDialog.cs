/*
 * Lets the user or the command line choose how the client reaches a group controller: automatic
 * LAN discovery, a given LAN address, or a web portal account with a password. Startup checks the
 * arguments first. It then calls ClientPortal.Lan or ClientPortal.Login directly, shows the dialog
 * when interaction is allowed, or does nothing. The dialog fills its fields from a settings
 * snapshot, and its save button runs the chosen ClientPortal call on a worker thread. A
 * cancellation source is shared by Save and the closing handler, so a result that arrives after
 * the form closes is ignored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Client
{
internal sealed class ClientConnectionDialog : LightForm
{
    private readonly Settings settings;
    private readonly ComboBox mode = new ComboBox();
    private readonly TextBox target = new LightTextBox(), password = new LightTextBox();
    private readonly Label targetLabel = new Label(), passwordLabel = new Label(), message = new Label();
    private readonly Button save = new LightButton();
    /// <summary>
    /// Cancelled in FormClosing; Save checks it after the worker finishes, and Login receives its
    /// token so a portal login can stop early.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        internal ClientConnectionDialog(Settings s, string initialAccount = null)
        {
            settings = s;
            // The snapshot is taken once, and the mode handler reloads defaults from it on every
            // selection change, so text typed before switching modes is replaced.
            Dictionary<string, object> d = s.Snapshot();
            OriginalChrome = true;
            Text = "群控连接";
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("微软雅黑", 12f, FontStyle.Regular, GraphicsUnit.Pixel);
            ClientSize = new Size(414, 254);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Controls.Add(new Label { Text = "连接方式", Bounds = new Rectangle(18, 24, 78, 24) });
            mode.DropDownStyle = ComboBoxStyle.DropDownList;
            mode.Items.AddRange(new object[] { "自动寻找局域网群控", "指定局域网群控", "直连网页群控" });
            mode.SetBounds(104, 20, 286, 25);
            Controls.Add(mode);
            targetLabel.SetBounds(18, 65, 80, 24); Controls.Add(targetLabel);
            target.SetBounds(104, 61, 286, 25); Controls.Add(target);
            passwordLabel.Text = "网页密码"; passwordLabel.SetBounds(18, 104, 80, 24); Controls.Add(passwordLabel);
            password.UseSystemPasswordChar = true; password.SetBounds(104, 100, 286, 25); Controls.Add(password);
            message.SetBounds(18, 140, 374, 60); Controls.Add(message);
            save.Text = "保存并连接";
            save.SetBounds(204, 212, 100, 27);
            save.Click += async delegate
            {
                await Save();
            };
            Controls.Add(save);
            LightButton b = new LightButton
            {
                Text = "取消",
                DialogResult = DialogResult.Cancel,
                Bounds = new Rectangle(314, 212, 76, 27)
            };
            Controls.Add(b);
            AcceptButton = save;
            CancelButton = b;
            // Index 0 is automatic discovery, 1 is an explicit LAN address and 2 is the web
            // portal; the target box is hidden only for 0 and the password only for 0 and 1.
            mode.SelectedIndexChanged += delegate
            {
                bool portal = mode.SelectedIndex == 2;
                bool explicitTarget = mode.SelectedIndex == 1;
                target.Visible = targetLabel.Visible = portal || explicitTarget;
                password.Visible = passwordLabel.Visible = portal;
                targetLabel.Text = portal ? "网页账号" : "群控 IP";
                target.Text = portal ? (initialAccount ?? J.S(d, "portal_login_name", ""))
                    : J.S(d, "DefaultSvrIp", "") + (J.I(d, "controller_port", 9169) == 9169 ? "" : ":" + J.I(d, "controller_port", 0));
                message.Text = portal ? "使用 portal.example 注册的账号和密码。\r\n客户端直接上线，无需 Windows 局域网群控。"
                    : explicitTarget ? "填写群控电脑的局域网 IP，可附加 :端口。\r\n地址留空则自动寻找局域网群控。"
                    : "不需要填写地址或账号。\r\n同网段的 Windows 群控启动后会自动发现矿机。";
            };
            // Assigning the index after the handler is attached fires it and fills the fields.
            // Portal mode wins when an account was passed in or portal_enabled is set; otherwise a
            // saved DefaultSvrIp selects explicit LAN.
            mode.SelectedIndex = initialAccount != null || J.B(d, "portal_enabled", false) ? 2
                : (J.S(d, "DefaultSvrIp", "") != "" ? 1 : 0);
            FormClosing += delegate
            {
                // Lets a Save still running on the worker see that the form has gone, and clearing
                // the password removes the typed secret from the box.
                cancellation.Cancel();
                password.Clear();
            };
        }

        /// <summary>
        /// Fields are read on the UI thread before the await because the worker must not touch
        /// controls; the inputs stay disabled meanwhile, so a second click cannot start another
        /// save.
        /// </summary>
        private async Task Save()
        {
            int selected = mode.SelectedIndex;
            string address = target.Text.Trim();
            string secret = password.Text;
            // Portal mode needs both account and password; if either is empty, a hint is shown and
            // nothing is disabled or saved.
            if (selected == 2 && (address == "" || secret == ""))
            {
                message.Text = "请填写网页群控账号和密码；不使用账号时请选择自动寻找。";
                return;
            }
            save.Enabled = mode.Enabled = target.Enabled = password.Enabled = false;
            message.Text = "正在保存连接…";
            try
            {
                await Task.Run(delegate
                {
                    if (selected == 2) ClientPortal.Login(settings, address, secret, cancellation.Token);
                    else ClientPortal.Lan(settings, selected == 0 ? "" : address);
                });
                // Drops the result if the form closed while the worker ran, instead of setting
                // DialogResult on a closed form.
                if (cancellation.IsCancellationRequested || IsDisposed) return;
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception failure)
            {
                if (!IsDisposed && !cancellation.IsCancellationRequested) message.Text = failure.Message;
            }
            finally
            {
                secret = null;
                // On success, Close raises FormClosing, which cancels, so the controls stay
                // disabled rather than flashing back on.
                if (!IsDisposed && !cancellation.IsCancellationRequested) save.Enabled = mode.Enabled = target.Enabled = password.Enabled = true;
            }
        }

        /// <summary>
        /// interactive allows a dialog at all; fresh shows it even without --configure-connection.
        /// </summary>
        internal static void Startup(Settings settings, string[] args, bool interactive, bool fresh)
        {
            if (!File.Exists(settings.FileName)) settings.Update(delegate { });
            // Flags count by presence alone, so --controller with no value still picks LAN mode
            // with an empty address, which means discovery.
            bool lanOption = Array.IndexOf(args, "--controller") >= 0;
            bool portalOption = Array.IndexOf(args, "--portal-account") >= 0;
            bool discoverOption = Array.IndexOf(args, "--auto-discover") >= 0;
            string account = Program.Arg(args, "--portal-account", "").Trim();
            string controller = Program.Arg(args, "--controller", "").Trim();
            if ((account != "" && controller != "") || (discoverOption && (account != "" || controller != "")))
                throw new ArgumentException("请选择一种群控连接方式");
            if (account != "")
            {
                string passwordFile = Program.Arg(args, "--portal-password-file", "");
                string secret = Environment.GetEnvironmentVariable("DALNEZO_PORTAL_PASSWORD");
                // A password file overrides the environment variable. Files over 4096 bytes are
                // refused, and only trailing CR and LF are trimmed, so other whitespace stays part
                // of the password.
                if (passwordFile != "")
                {
                    if (new FileInfo(passwordFile).Length > 4096) throw new IOException("密码文件过大");
                    secret = File.ReadAllText(passwordFile).TrimEnd('\r', '\n');
                }
                if (!string.IsNullOrEmpty(secret)) { ClientPortal.Login(settings, account, secret, CancellationToken.None); return; }
                // With no secret, unattended runs fail, and interactive runs open the dialog
                // preset to portal mode with the account filled in.
                if (!interactive) throw new ArgumentException("无人值守连接网页群控需要 --portal-password-file 或 DALNEZO_PORTAL_PASSWORD");
                using (ClientConnectionDialog dialog = new ClientConnectionDialog(settings, account)) dialog.ShowDialog();
                return;
            }
            // A --portal-account with an empty value also ends up here and is treated as LAN
            // discovery.
            if (lanOption || portalOption || discoverOption) { ClientPortal.Lan(settings, discoverOption ? "" : controller); return; }
            if (interactive && (fresh || Array.IndexOf(args, "--configure-connection") >= 0))
                using (ClientConnectionDialog dialog = new ClientConnectionDialog(settings)) dialog.ShowDialog();
        }
    }
}
