using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller
{
    /// <summary>
    /// 远程控制: shows a Windows rig's screen through RemoteSession and sends mouse and keys back.
    /// Input commands: 11 move, 12/13 left down/up, 14/15 right down/up, 18/19 key down/up.
    /// </summary>
    public sealed class RemoteScreenForm : LightForm
    {
        public readonly DfmView View = new DfmView("frmScreenCtrl");
        readonly PictureBox screen = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Visible = false, BackColor = Color.Black };
        readonly RemoteSession session;

        public RemoteScreenForm(Worker w, Settings s, Func<Dictionary<string, object>, bool> send, Network n, bool preview)
        {
            Text = "远程控制 - " + w.Name; AutoScaleMode = AutoScaleMode.None; Font = View.Font; KeyPreview = true;
            ClientSize = View.Size; StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(View); View.Dock = DockStyle.Fill; View.Controls.Add(screen);
            // The picture fills the view below the bar.
            Control bar = View.Named["PanelBar"];
            View.Layout += (a, e) => screen.SetBounds(0, bar.Bottom, View.ClientSize.Width, Math.Max(0, View.ClientSize.Height - bar.Bottom));
            View.Get<Button>("RemoteClose").Click += (a, e) => Close();
            if (preview) { View.TextOf("lblHint", "离线预览：未连接矿机"); View.Named["ProgressBar1"].Visible = false; return; }
            session = new RemoteSession(s, w, n, send);
            session.Frame = image => Post(() => Display(image), image);
            session.Failed = message => Post(() => Disconnected(message), null);
            screen.MouseMove += (a, e) => Input(11, e.Location);
            screen.MouseDown += (a, e) => { if (e.Button != MouseButtons.Middle) Input(e.Button == MouseButtons.Right ? 14 : 12, e.Location); };
            screen.MouseUp += (a, e) => { if (e.Button != MouseButtons.Middle) Input(e.Button == MouseButtons.Right ? 15 : 13, e.Location); };
            KeyDown += (a, e) => { if (screen.Enabled && screen.Visible) { session.Input(18, e.KeyValue, 0); e.Handled = true; } };
            KeyUp += (a, e) => { if (screen.Enabled && screen.Visible) { session.Input(19, e.KeyValue, 0); e.Handled = true; } };
            Shown += (a, e) => session.Start();
            FormClosed += (a, e) => session.Dispose();
        }

        /// <summary>
        /// The local address that routes to the rig, which the rig connects back to.
        /// </summary>
        public static IPAddress LocalAddress(string address)
        {
            using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                probe.Connect(IPAddress.Parse(address), 9);
                return ((IPEndPoint)probe.LocalEndPoint).Address;
            }
        }

        /// <summary>
        /// Session callbacks arrive on worker threads; a frame that comes after the window closed is
        /// disposed.
        /// </summary>
        void Post(Action action, Bitmap owned)
        {
            try { if (!IsDisposed && IsHandleCreated) { BeginInvoke(action); return; } } catch (InvalidOperationException) { }
            if (owned != null) owned.Dispose();
        }

        void Display(Bitmap image)
        {
            if (IsDisposed || !screen.Enabled) { image.Dispose(); return; }
            Image old = screen.Image; screen.Image = image; if (old != null) old.Dispose();
            screen.Visible = true; View.Named["lblHint"].Visible = View.Named["ProgressBar1"].Visible = false;
        }

        void Disconnected(string message)
        {
            if (IsDisposed) return;
            screen.Visible = screen.Enabled = false; View.Named["ProgressBar1"].Visible = false;
            View.TextOf("lblHint", "远控断开：" + message); View.Named["lblHint"].Visible = true;
        }

        /// <summary>
        /// Maps a point on the zoomed picture to the rig's screen pixels.
        /// </summary>
        void Input(int command, Point p)
        {
            Size native = session.NativeSize; if (native.Width < 1 || native.Height < 1) return;
            float scale = Math.Min((float)screen.Width / native.Width, (float)screen.Height / native.Height);
            float left = (screen.Width - native.Width * scale) / 2, top = (screen.Height - native.Height * scale) / 2;
            session.Input(command, (int)Math.Max(0, Math.Min(native.Width - 1, (p.X - left) / scale)), (int)Math.Max(0, Math.Min(native.Height - 1, (p.Y - top) / scale)));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { if (session != null) session.Dispose(); if (screen.Image != null) screen.Image.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
