namespace Bravato.Controller {
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Windows.Forms;
    using Bravato.Overclock;

    public static class Program {
        /// <summary>
        /// Name of the value under the current user's Run key that SettingsDialog writes for autorun.
        /// </summary>
        public const string AutorunName = "BravatoController";
        static string Arg(string[] args, string key, string fallback = "") {
            // The fallback is used when the key is absent or is the last argument.
            int i = Array.IndexOf(args, key); return i < 0 || i + 1 >= args.Length ? fallback : args[i + 1];
        }
        /// <summary>
        /// Saves a PNG of the control's client area as shown on screen. A form that is not shown yet
        /// is shown at the screen's corner first and hidden again afterwards.
        /// </summary>
        public static void Render(Control control, string path) {
            var form = control as Form; bool hidden = form != null && !form.Visible;
            if (hidden) { form.StartPosition = FormStartPosition.Manual; form.Location = Point.Empty; form.Show(); }
            if (form != null) form.Activate();
            Application.DoEvents(); control.Refresh(); Application.DoEvents();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var bitmap = new Bitmap(Math.Max(1, control.ClientSize.Width), Math.Max(1, control.ClientSize.Height))) {
                using (var g = Graphics.FromImage(bitmap)) g.CopyFromScreen(control.PointToScreen(Point.Empty), Point.Empty, bitmap.Size);
                bitmap.Save(path, ImageFormat.Png);
            }
            if (hidden) form.Hide();
        }
        [STAThread] public static int Main(string[] args) {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Exceptions on the UI thread reach the catch below instead of the Windows Forms dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string exe = AppDomain.CurrentDomain.BaseDirectory;
            string root = Path.GetFullPath(Arg(args, "--data", Path.Combine(exe, "userdata")));
            string stage = Arg(args, "--apply-update");
            // An update failure is logged under the data root the update job names.
            if (stage != "") root = SelfUpdate.ErrorDataRoot(stage, root);
            try {
                if (stage != "") return SelfUpdate.Apply(stage);
                if (Array.IndexOf(args, "--self-test") >= 0) return AdvancedTests.Run(Arg(args, "--self-test", Path.Combine(root, "test-results.txt")));
                if (Array.IndexOf(args, "--oc-test") >= 0) return HiveOcTests.Run(Arg(args, "--oc-test"), HiveOcControllerTests.Run);
                LegacyMigration.Import(exe, root);
                string page = Arg(args, "--ui-page"), render = Arg(args, "--render");
                // Preview pages run offline, without the network or a login.
                bool offline = Array.IndexOf(args, "--offline") >= 0 || page != "" || render != "";
                var settings = new Settings(root); var fleet = new Fleet(settings); var logs = new LogBook(root); var catalog = new Catalog(settings, false);
                // Fleet notices (a rig comes online, a switch goes unconfirmed) go to the log.
                fleet.Notice = (id, text, kind) => logs.Add(id, (fleet.Find(id) ?? new Worker { Id = id }).Name, text, kind);
                var access = new AccessControl(settings);
                if (!offline && !access.PromptLogin(null)) return 0;
                if (page != "" || render != "") fleet.Receive(new Dictionary<string, object> { { "cmd", "broadcast" }, { "pcid", "demo-0" }, { "worker", "demo-0" }, { "app_ver", "5.0.34" },
                    { "running", 1 }, { "stats_valid", true }, { "speed", 120.5 }, { "unit", "MH/s" }, { "bill", "PRL" }, { "gpu_count", 2 }, { "mac", "01:23:45:67:89:ab" },
                    { "gpu", new object[] { new Dictionary<string, object> { { "i", 0 }, { "s", 60.2 }, { "t", 62 }, { "f", 55 }, { "p", 150 } }, new Dictionary<string, object> { { "i", 1 }, { "s", 60.3 }, { "t", 64 }, { "f", 57 }, { "p", 152 } } } } },
                    new IPEndPoint(IPAddress.Loopback, 9168), false);
                var network = offline ? null : new Network(settings, fleet, logs, catalog); Exception failed = null;
                using (var form = new MainForm(settings, fleet, logs, catalog, network, offline, access)) {
                    if (network != null) try { network.Start(); } catch (Exception x) { form.Shown += delegate { form.ShowStartupError(UserText.Error(x)); }; }
                    // Mono hands no exception of BeginInvoke to Run, so a failed preview closes the window and is thrown after it.
                    if (page != "" || render != "") form.Shown += delegate { form.BeginInvoke((Action)delegate { try {
                        Form shown = VisualPreview.Page(page == "" ? "main" : page, settings, fleet, catalog, form);
                        if (render != "") { Render(shown, render); form.Close(); }
                        else if (shown != form) using (shown) shown.ShowDialog(form);
                    } catch (Exception x) { failed = x; form.Close(); } }); };
                    Application.Run(form);
                }
                if (failed != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failed).Throw();
                return 0;
            } catch (Exception ex) {
                Directory.CreateDirectory(root);
                File.AppendAllText(Path.Combine(root, "fatal.log"), DateTime.Now.ToString("o") + " " + ex + Environment.NewLine, Encoding.UTF8);
                // Test and update runs have no window, so their error goes only to fatal.log.
                if (stage == "" && Array.IndexOf(args, "--self-test") < 0 && Array.IndexOf(args, "--oc-test") < 0 && Arg(args, "--render") == "" && Arg(args, "--ui-page") == "")
                    Bravato.Ui.LightMessageBox.Show(ex.Message, "轻松群控", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                return 1;
            }
        }
    }
}
