/*
 * Shows a settings form built from the "frmServerSet" resource and edits a Settings object through
 * it. The constructor copies a Settings snapshot into `pending`, fills the controls from it and
 * wires the handlers. The OK handler copies the controls back into `pending`, validates them, can
 * update the per-user Run registry key, and then writes every key except the portal_ ones into
 * Settings. The portal login section saves credentials at once, restarts the portal through a
 * callback and waits up to 30 seconds for a result, while a 500 ms timer refreshes the status
 * line. Above 125% scaling, OnLoad puts the content in a scrolling panel above a fixed footer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Bravato.Ui;

namespace Bravato.Controller
{
    public sealed class SettingsDialog : ResourceDialog
    {
        /// <summary>
        /// Client height, in the units passed to UiDpi.Px, used by the constructor and as the upper
        /// limit on the dialog's height in FitHighDpi.
        /// </summary>
        const int SettingsHeight = 570;
        /// <summary>
        /// Vertical offset of the footer row in the resource layout. FitHighDpi subtracts it from
        /// the footer controls' Top to place them in the actions panel, and uses it as the height
        /// of the scrolled view.
        /// </summary>
        const int SettingsFooter = 524;

        readonly Settings settings;
        /// <summary>
        /// Working copy of the settings. The OK handler fills it from the controls, and LoginPortal
        /// writes the login keys into it so that a later OK does not bring back the old values.
        /// </summary>
        Dictionary<string, object> pending;
        /// <summary>
        /// Set on the first run so a second OnLoad does not reparent the view again.
        /// </summary>
        bool dpiFitted;

        Button portalLogin;
        Label portalHint;
        Timer portalTimer;
        /// <summary>
        /// True while LoginPortal is awaiting. It blocks a second login and switches the button and
        /// hint to their busy texts.
        /// </summary>
        bool portalBusy;
        /// <summary>
        /// An empty string means no error. Any other value replaces the connection status in the
        /// hint until it is cleared.
        /// </summary>
        string portalError;
        Action restartPortal;
        Func<Network> currentPortal;

        /// <summary>
        /// Widens labels and check boxes to fit their measured text. It then moves View into a
        /// scrollable panel and the OK/Cancel/bevel row into a panel docked at the bottom.
        /// </summary>
        void FitHighDpi()
        {
            // At exactly 1.25 nothing is changed. The flag is set before any work begins.
            if (dpiFitted || UiDpi.Factor <= 1.25f) return;
            dpiFitted = true;
            foreach (var label in View.Named.Values.OfType<VclLabel>())
                if (!label.WordWrap)
                {
                    var width = TextRenderer.MeasureText(label.Text, label.Font, Size.Empty,
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                    // Math.Max means a control can only grow. A label whose width already fits its
                    // text keeps that width.
                    label.Width = Math.Max(label.Width, width + UiDpi.Px(2));
                }
            foreach (var check in View.Named.Values.OfType<CheckBox>())
            {
                var w = TextRenderer.MeasureText(check.Text, check.Font, Size.Empty,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                // The extra width leaves room for the box beside the check box's text.
                check.Width = Math.Max(check.Width, w + UiDpi.Px(18));
            }
            // Only top-level controls whose stored Visible property is not false count here. The
            // controls the constructor hides therefore do not widen the content.
            var contentWidth = Math.Max(UiDpi.Px(371), View.Named.Values
                .Where(c => c.Parent == View && J.B(View.Properties[c.Name], "Visible", true))
                .Select(c => c.Right + UiDpi.Px(8)).Max());
            var actions = new Panel
            {
                Name = "SettingsActions", Dock = DockStyle.Bottom,
                Height = UiDpi.Px(46)
            };
            foreach (var name in new[] { "btnOK", "btnCancel", "bvl1" })
            {
                var control = View.Named[name];
                // Rebases the footer control into the new panel. For example, if Px(524) is 786
                // and the button's Top is 800, its Top inside the panel becomes 14.
                var y = control.Top - UiDpi.Px(SettingsFooter);
                actions.Controls.Add(control);
                control.Top = y;
            }
            var content = new Panel
            {
                Name = "SettingsContent",
                Dock = DockStyle.Fill,
                AutoScroll = true
            };
            // View is detached and given a fixed size so that the panel's AutoScrollMinSize can
            // make it scroll when the window is shorter.
            Controls.Remove(View);
            View.Dock = DockStyle.None;
            View.Location = Point.Empty;
            View.Size = new Size(contentWidth, UiDpi.Px(SettingsFooter));
            content.Controls.Add(View);
            content.AutoScrollMinSize = View.Size;
            // The Fill panel is added before the Bottom panel, so the footer takes its strip and
            // the content fills whatever space remains.
            Controls.Add(content);
            Controls.Add(actions);
            // Sizing waits for Load because only then are the screen and the frame thickness
            // (Height − ClientSize.Height) known. OnLoad subscribes this handler before
            // base.OnLoad raises Load, so it runs on this load.
            Load += (sender, e) =>
            {
                var workingArea = Screen.FromControl(this).WorkingArea;
                var frame = Height - ClientSize.Height;
                // Example with Px as identity: a 700 working height and a 40 frame give 644, so
                // the height is capped at 570. A 500 working height gives 444, and the width then
                // gains a scroll bar's width.
                var height = Math.Min(
                    UiDpi.Px(SettingsHeight),
                    Math.Max(UiDpi.Px(180), workingArea.Height - frame - UiDpi.Px(16)));
                var desired = contentWidth + (
                    height < UiDpi.Px(SettingsHeight) ? SystemInformation.VerticalScrollBarWidth : 0);
                ClientSize = new Size(
                    Math.Min(desired, workingArea.Width - UiDpi.Px(16)),
                    height);
                // Repositions only when the top-left corner lies inside the working area, then
                // clamps the window so its right and bottom edges stay on screen.
                if (Left >= workingArea.Left && Top >= workingArea.Top)
                    Location = new Point(
                        Math.Max(workingArea.Left, Math.Min(Left, workingArea.Right - Width)),
                        Math.Max(workingArea.Top, Math.Min(Top, workingArea.Bottom - Height)));
            };
        }

        /// <summary>
        /// When writeSystem is false, the autorun and test-mail controls are disabled and the Run
        /// key is never touched. Without `restart`, the portal login button stays disabled.
        /// </summary>
        public SettingsDialog(Settings s, bool writeSystem = true,
            Action restart = null, Func<Network> connection = null) : base("frmServerSet")
        {
            portalError = "";
            ClientSize = new Size(UiDpi.Px(371), UiDpi.Px(SettingsHeight));
            StartPosition = FormStartPosition.CenterScreen;
            this.settings = s;
            // A snapshot, so nothing reaches Settings until OK or a portal login.
            pending = s.Snapshot();
            View.Get<CheckBox>("chkAutoRun").Checked = J.B(pending, "autorun");
            View.Get<CheckBox>("cbAutoDetectServer").Checked = J.B(pending, "auto_detect_server");
            View.Get<CheckBox>("chkEnableKwqk").Checked = J.B(pending, "enable_kwqk");
            View.TextOf("edtUserName", J.S(pending, "user_name"));
            // Starts empty. On OK an empty box keeps the stored password_dpapi.
            View.TextOf("edtPassword", "");
            View.TextOf("edtRefreshInterval", J.I(pending, "refresh_interval").ToString());
            View.TextOf("edtWarnTemp", J.I(pending, "warn_temp", 80).ToString());
            View.TextOf("edtWarnCpuUsage", J.I(pending, "warn_cpu", 80).ToString());
            foreach (var c in new[] { new[] { "chkEnableMail", "enable_mail" }, new[] { "chkLogHashDiff", "log_hash" },
                new[] { "chkTargetHash", "target_hash" }, new[] { "chkAutoStart", "auto_task" } })
                View.Get<CheckBox>(c[0]).Checked = J.B(pending, c[1]);
            View.TextOf("edtMailUser", J.S(pending, "mail_user"));
            // The stored mail password is protected. An unreadable value shows as an empty box
            // instead of raising an error.
            View.TextOf("edtMailPassword", ReadMailPassword(J.S(pending, "mail_password")));
            View.Get<CheckListEdit>("cldNotifyOption").Selected =
                J.List(J.Get(pending, "notify_options")).Select(Convert.ToInt32).ToArray();
            // The stored value is clamped to the three entries: 5 becomes 2 and −1 becomes 0.
            View.Get<ComboBox>("cb10MinNoSPeed").SelectedIndex =
                Math.Max(0, Math.Min(2, J.I(pending, "no_speed_action")));
            View.Get<ComboBox>("cbHangAction").SelectedIndex = Math.Max(0, Math.Min(2, J.I(pending, "hang_action")));
            // Every label whose text contains "测试" becomes a clickable test-mail sender. It uses
            // MailDraft, so unsaved mail entries are tested. Each IsDisposed check covers the
            // dialog being closed while the send is awaited.
            foreach (var label in View.Named.Values.OfType<Label>().Where(x => x.Text.Contains("测试")))
            {
                label.Cursor = Cursors.Hand;
                label.Click += async (a, e) =>
                {
                    try
                    {
                        var draft = MailDraft();
                        label.Enabled = false;
                        await Task.Run(() => MailSender.Send(draft, "轻松矿工 - 测试邮件", "这是一封群控测试邮件。"));
                        if (!IsDisposed)
                            LightMessageBox.Show(this, "测试邮件已发送", "", MessageBoxButtons.OK,
                                MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                            LightMessageBox.Show(this, UserText.Error(ex), "", MessageBoxButtons.OK,
                                MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
                    }
                    finally
                    {
                        // Restores the same enabled rule that syncEnabled applies to lblTestMail.
                        if (!IsDisposed)
                            label.Enabled = writeSystem && View.Get<CheckBox>("chkEnableMail").Checked;
                    }
                };
            }
            // The mail fields are always enabled. The test label needs both the mail box ticked
            // and writeSystem. The portal credential fields follow the portal check box.
            Action syncEnabled = () =>
            {
                var mail = View.Get<CheckBox>("chkEnableMail").Checked;
                var kwqk = View.Get<CheckBox>("chkEnableKwqk").Checked;
                foreach (var name in new[] { "lblMailUser", "lblMailPassword", "edtMailUser", "edtMailPassword" })
                    View.Named[name].Enabled = true;
                View.Named["lblTestMail"].Enabled = mail && writeSystem;
                foreach (var name in new[] { "lblUserName", "lblPassword", "edtUserName", "edtPassword" })
                    View.Named[name].Enabled = kwqk;
            };
            View.Get<CheckBox>("chkEnableMail").CheckedChanged += (a, e) => syncEnabled();
            View.Get<CheckBox>("chkEnableKwqk").CheckedChanged += (a, e) => syncEnabled();
            syncEnabled();
            // Runs before the hiding below and before OK is wired, because it moves controls and
            // changes the stored Top values.
            SetupPortalLogin(writeSystem, restart, connection);
            if (!writeSystem) Disabled("chkAutoRun", "lblTestMail");
            Disabled("cbHangAction");
            foreach (var name in new[] { "cbHangAction", "Label8", "chkTargetHash" })
            {
                View.Named[name].Visible = false;
                // Both the live and the stored Visible are cleared, so FitHighDpi's width
                // calculation also ignores these controls.
                View.Properties[name]["Visible"] = false;
            }
            // With the combo hidden and reset here, OK always saves hang_action as 0.
            View.Get<ComboBox>("cbHangAction").SelectedIndex = 0;
            // Each check can throw ArgumentException. Every throw happens before the registry
            // write and before settings.Update, so invalid input persists nothing.
            Ok("btnOK", () =>
            {
                foreach (var c in new[] { new[] { "chkEnableMail", "enable_mail" }, new[] { "chkLogHashDiff", "log_hash" },
                    new[] { "chkTargetHash", "target_hash" }, new[] { "chkAutoStart", "auto_task" } })
                    pending[c[1]] = View.Get<CheckBox>(c[0]).Checked;
                pending["no_speed_action"] = View.Get<ComboBox>("cb10MinNoSPeed").SelectedIndex;
                pending["hang_action"] = View.Get<ComboBox>("cbHangAction").SelectedIndex;
                pending["notify_options"] = View.Get<CheckListEdit>("cldNotifyOption").Selected;
                var mail = MailDraft();
                pending["mail_user"] = J.S(mail, "mail_user");
                pending["mail_password"] = J.S(mail, "mail_password");
                // When mail is enabled, both the user and the protected password must be
                // non-empty.
                if (J.B(pending, "enable_mail") && (J.S(pending, "mail_user") == "" ||
                    J.S(pending, "mail_password") == "")) throw new ArgumentException("请填写邮箱和授权码");
                pending["autorun"] = View.Get<CheckBox>("chkAutoRun").Checked;
                pending["auto_detect_server"] = View.Get<CheckBox>("cbAutoDetectServer").Checked;
                pending["enable_kwqk"] = View.Get<CheckBox>("chkEnableKwqk").Checked;
                pending["user_name"] = View.TextOf("edtUserName").Trim();
                // Each field must parse as an integer within an inclusive range. For example, "0"
                // fails for the refresh interval (1–300).
                pending["refresh_interval"] = Parse("edtRefreshInterval", 1, 300);
                pending["warn_temp"] = Parse("edtWarnTemp", 0, 120);
                pending["warn_cpu"] = Parse("edtWarnCpuUsage", 0, 105);
                // Only a typed password replaces the stored protected password. An empty box keeps
                // the previous one.
                if (View.TextOf("edtPassword") != "")
                    pending["password_dpapi"] = Settings.ProtectPassword(View.TextOf("edtPassword"));
                // Validate on the complete user-visible draft before changing the
                // process-wide autorun registration.
                if (J.B(pending, "enable_kwqk") && J.S(pending, "password_dpapi") == "")
                    throw new ArgumentException("请填写群控端密码");
                // Whole-draft validation runs last, just before the process-wide Run key is
                // changed.
                Settings.Validate(pending);
                if (writeSystem)
                    using (var run = Registry.CurrentUser.CreateSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Run"))
                    {
                        // The value is the quoted executable path followed by --data and the
                        // quoted settings root. DeleteValue with false does not throw when the
                        // value is absent.
                        if (J.B(pending, "autorun"))
                            run.SetValue(Program.AutorunName, J.Quote(
                                System.Windows.Forms.Application.ExecutablePath) + " --data " + J.Quote(settings.Root));
                        else run.DeleteValue(Program.AutorunName, false);
                    }
                settings.Update(d =>
                {
                    // A separate SettingsDialog opened while this one is awaiting
                    // its login must not overwrite a newly protected portal secret.
                    foreach (var pair in pending)
                        if (!pair.Key.StartsWith("portal_", StringComparison.Ordinal)) d[pair.Key] = pair.Value;
                });
            });
        }

        protected override void OnLoad(EventArgs e)
        {
            // Must come before base.OnLoad, which raises Load and so runs the sizing handler that
            // FitHighDpi subscribes.
            FitHighDpi();
            base.OnLoad(e);
        }

        /// <summary>
        /// Returns "" for an empty stored value or when Secrets.Read throws CryptographicException.
        /// The dialog still opens with an empty box.
        /// </summary>
        static string ReadMailPassword(string value)
        {
            try { return value == "" ? "" : Secrets.Read(value); }
            catch (System.Security.Cryptography.CryptographicException) { return ""; }
        }

        /// <summary>
        /// Returns a clone of `pending` with the mail fields taken from the boxes. A blank password
        /// box keeps the stored protected password, so editing only the user does not erase it.
        /// </summary>
        Dictionary<string, object> MailDraft()
        {
            var d = J.Clone(pending);
            d["mail_user"] = View.TextOf("edtMailUser").Trim();
            if (View.TextOf("edtMailPassword") != "")
                d["mail_password"] = Secrets.Protect(View.TextOf("edtMailPassword"));
            return d;
        }

        int Parse(string name, int min, int max)
        {
            int v;
            // Fails on non-numeric text and on values outside [min, max]. The message shows the
            // range and the rejected text.
            if (!int.TryParse(View.TextOf(name), out v) || v < min || v > max)
                throw new ArgumentException("数值须在 " + min + "–" + max + "：" + View.TextOf(name));
            return v;
        }

        /// <summary>
        /// Pushes controls at or below Px(205) down by Px(32) to make room for the hint at 195,
        /// then adds the login button, the hint and the link. Edits to the credentials or the check
        /// box clear portalError, and the timer keeps polling the connection every 500 ms until the
        /// form closes.
        /// </summary>
        void SetupPortalLogin(bool enabled, Action restart, Func<Network> current)
        {
            restartPortal = restart;
            currentPortal = current;
            View.SuspendLayout();
            foreach (var pair in View.Named)
            {
                var c = pair.Value;
                if (c.Parent != View || c.Top < UiDpi.Px(205)) continue;
                c.Top += UiDpi.Px(32);
                // The live Top moves by Px(32), while the stored Top gains the plain 32.
                View.Properties[pair.Key]["Top"] = J.I(View.Properties[pair.Key], "Top", 0) + 32;
            }
            ClientSize = new Size(UiDpi.Px(377), UiDpi.Px(SettingsHeight));
            portalLogin = new LightButton
            {
                Name = "btnPortalLogin", Text = "登录", Font = Font
            };
            portalLogin.SetBounds(UiDpi.Px(315), UiDpi.Px(165), UiDpi.Px(56), UiDpi.Px(25));
            portalHint = new Label
            {
                Name = "lblPortalStatus", Font = Font, AutoSize = false, UseMnemonic = false
            };
            portalHint.SetBounds(UiDpi.Px(50), UiDpi.Px(195), UiDpi.Px(315), UiDpi.Px(34));
            var link = new LinkLabel
            {
                Name = "lnkPortal", Text = "网页群控", AutoSize = true, Font = Font,
                Location = new Point(UiDpi.Px(200), UiDpi.Px(115))
            };
            link.LinkClicked += (a, e) =>
            {
                try
                {
                    // If the link fails to open, the error is shown in the hint instead of being
                    // raised.
                    Process.Start(new ProcessStartInfo("https://portal.example") { UseShellExecute = true });
                }
                catch (Exception ex) { portalError = UserText.Error(ex); UpdatePortalStatus(enabled); }
            };
            View.Controls.Add(portalLogin);
            View.Controls.Add(portalHint);
            View.Controls.Add(link);
            View.ResumeLayout();
            View.TextOf("lblPassword", "登录密码");
            // The async handler needs no try block because LoginPortal catches its own exceptions.
            portalLogin.Click += async (a, e) => await LoginPortal(enabled);
            EventHandler clearError = (a, e) => { portalError = ""; UpdatePortalStatus(enabled); };
            foreach (var name in new[] { "edtUserName", "edtPassword" }) View.Named[name].TextChanged += clearError;
            View.Get<CheckBox>("chkEnableKwqk").CheckedChanged += (a, e) =>
            {
                portalError = "";
                UpdatePortalStatus(enabled);
            };
            portalTimer = new Timer { Interval = 500 };
            portalTimer.Tick += (a, e) => UpdatePortalStatus(enabled);
            portalTimer.Start();
            // The timer is stopped and disposed on close. UpdatePortalStatus also returns early
            // once the form is disposed.
            FormClosed += (a, e) => { portalTimer.Stop(); portalTimer.Dispose(); };
            UpdatePortalStatus(enabled);
        }

        /// <summary>
        /// True only when the typed user matches the saved user_name, ignoring case and surrounding
        /// spaces, and the password box is empty. Typing any password counts as changed
        /// credentials.
        /// </summary>
        bool SamePortalCredentials()
        {
            var snapshot = settings.Snapshot();
            return string.Equals(
                View.TextOf("edtUserName").Trim(),
                J.S(snapshot, "user_name"), StringComparison.OrdinalIgnoreCase)
                && View.TextOf("edtPassword") == "";
        }

        void UpdatePortalStatus(bool enabled)
        {
            if (IsDisposed) return;
            var enabledKwqk = View.Get<CheckBox>("chkEnableKwqk").Checked;
            var connection = currentPortal == null ? null : currentPortal();
            var sameCredentials = SamePortalCredentials();
            // Authenticated only if the portal check box is ticked, the credentials are unchanged,
            // a connection exists and it reports connected.
            var authenticated = enabledKwqk && sameCredentials && connection != null && connection.PortalConnected;
            if (authenticated) portalError = "";
            portalLogin.Text = portalBusy ? "登录中" : authenticated ? "已登录" : "登录";
            // Disabled while logging in, after authentication, without a restart callback, or when
            // writeSystem is false.
            portalLogin.Enabled = enabled && enabledKwqk && !authenticated && !portalBusy && restartPortal != null;
            portalHint.ForeColor = authenticated
                ? SystemColors.ControlText : SystemColors.GrayText;
            // Priority order: busy, then error, then disabled portal, then changed credentials,
            // then the connection's own status, then a prompt to log in.
            portalHint.Text = portalBusy ? "离线 · 正在登录…"
                : portalError != "" ? portalError
                : !enabledKwqk ? "离线 · 未启用网页群控"
                : !sameCredentials ? "离线 · 账号或密码已修改，请点击登录。"
                : connection != null ? connection.PortalStatus
                : "离线 · 填写账号和密码后点击登录。";
        }

        /// <summary>
        /// Builds its draft from the saved settings rather than from `pending`, so other unsaved
        /// edits are not persisted by a login. It saves the three login keys at once, mirrors them
        /// into `pending`, clears the password box and restarts the portal.
        /// </summary>
        async Task LoginPortal(bool enabled)
        {
            if (portalBusy || restartPortal == null) return;
            try
            {
                var draft = settings.Snapshot();
                draft["enable_kwqk"] = true;
                draft["user_name"] = View.TextOf("edtUserName").Trim();
                var password = View.TextOf("edtPassword");
                if (password != "") draft["password_dpapi"] = Settings.ProtectPassword(password);
                // Fails only when no password is typed and none is stored.
                if (J.S(draft, "password_dpapi") == "") throw new ArgumentException("请填写平台登录密码");
                Settings.Validate(draft);
                // Set only after validation, so a bad draft never locks the fields. The finally
                // block clears it on every path.
                portalBusy = true;
                portalError = "";
                UpdatePortalStatus(enabled);
                foreach (var name in new[]
                    { "edtUserName", "edtPassword", "chkEnableKwqk", "btnOK" })
                    View.Named[name].Enabled = false;
                settings.Update(d =>
                {
                    d["enable_kwqk"] = true;
                    d["user_name"] = J.S(draft, "user_name");
                    d["password_dpapi"] = J.S(draft, "password_dpapi");
                });
                foreach (var name in new[] { "enable_kwqk", "user_name", "password_dpapi" })
                    pending[name] = draft[name];
                // Clearing the box makes SamePortalCredentials true again, so the status tracks
                // the new connection.
                View.TextOf("edtPassword", "");
                restartPortal();
                // Fetched after the restart so that it refers to the restarted connection.
                var connection = currentPortal();
                var authentication = connection.PortalLoginResult;
                var waiter = Task.WhenAny(authentication, Task.Delay(30000));
                await waiter;
                // WhenAny yields whichever task finished first. A timeout leaves portalError
                // empty, and the hint then falls back to the connection's status.
                if (ReferenceEquals(waiter.Result, authentication))
                {
                    var result = await authentication;
                    // An empty result means the login succeeded.
                    if (result != "") portalError = "离线 · " + result;
                }
                else portalError = "";
                // The reconnected worker stores the provider identity under these
                // exact outer-settings keys. The dialog holds a complete draft and
                // must retain that later, separate persistence rather than erase it.
                var after = settings.Snapshot();
                foreach (var key in new[]
                    { "portal_account_id", "portal_account_login",
                        "portal_account_credential", "portal_log_account",
                        "portal_log_since", "portal_identity" })
                    if (after.ContainsKey(key)) pending[key] = after[key];
            }
            catch (Exception ex)
            {
                portalError = "离线 · " + UserText.Error(ex);
            }
            finally
            {
                // Runs on success, failure and timeout alike, re-enabling the locked fields and
                // refreshing the status.
                portalBusy = false;
                if (!IsDisposed)
                {
                    foreach (var name in new[]
                        { "edtUserName", "edtPassword", "chkEnableKwqk", "btnOK" })
                        View.Named[name].Enabled = true;
                    UpdatePortalStatus(enabled);
                }
            }
        }
    }
}
