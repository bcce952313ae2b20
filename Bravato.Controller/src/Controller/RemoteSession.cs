/*
 * Runs one remote-screen session with a worker device over one of three routes: a cloud portal
 * polled over HTTP, a relay object that delivers frames, or a local TCP listener that the device
 * connects back to after a screen_ctrl command is dispatched. Start launches Run on a background
 * task. Frames flow through Render to the Frame callback, and errors flow through Fail to the
 * network's screen result and the Failed callback. Input packets can be queued from any thread;
 * WriteInput drains them, or on the cloud route they are batched into each poll. The closed flag,
 * the cancellation source and the gate lock are shared so that Dispose tears down whichever
 * listener, peer or relay exists, exactly once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;

namespace Bravato.Controller
{
    // 连接地址必须等于矿机地址，避免变成邻网远控跳板。
    public sealed class RemoteSession : IDisposable
    {
        private readonly Settings settings;
        private readonly Worker worker;
        private readonly Network network;
        private readonly Func<Dictionary<string, object>, bool> dispatch;
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly ConcurrentQueue<byte[]> input = new ConcurrentQueue<byte[]>();
        private readonly object gate = new object();
        private readonly int portOverride;
        private TcpListener listener;
        private TcpClient peer;
        private RelayScreen relay;
        /// <summary>
        /// Set to 1 once by Dispose through Interlocked.Exchange; entry points check it so no work
        /// continues after teardown.
        /// </summary>
        private int closed;
        /// <summary>
        /// Becomes 1 on the first rendered frame, which makes Connected true and limits the success
        /// report to one.
        /// </summary>
        private int received;
        public Size NativeSize;
        private string cloudSession = "";
        private int cloudClosed;
        /// <summary>
        /// The default disposes the bitmap because Render hands ownership of each frame to this
        /// callback.
        /// </summary>
        public Action<Bitmap> Frame = image => image.Dispose();
        public Action<string> Failed = _ => { };

        public bool Connected { get { return received != 0 && closed == 0; } }

        // port 为 -1 时使用设置中的远控端口。
        public RemoteSession(Settings s, Worker w, Network n, Func<Dictionary<string, object>, bool> send, int port = -1)
        {
            settings = s;
            worker = w;
            network = n;
            dispatch = send;
            portOverride = port;
        }

        /// <summary>
        /// Returns at once; errors from Run are never thrown to the caller but reported through
        /// Fail.
        /// </summary>
        public void Start() { Task.Run((Action)Run); }

        private void Run()
        {
            try
            {
                if (worker.Route == "cloud")
                {
                    Cloud();
                    return;
                }
                if (worker.Route == "relay")
                {
                    // Creating the relay under gate means a concurrent Dispose either sees it and
                    // disposes it, or has already set closed and the session stops here.
                    lock (gate)
                    {
                        if (closed != 0) return;
                        relay = new RelayScreen(network, worker);
                        relay.Frame = Render;
                        relay.Status = Fail;
                    }
                    // On the relay route WriteInput runs on this thread, so Run stays here until
                    // cancellation or a send error.
                    Request(123);
                    Input(20, 2, 0);
                    WriteInput();
                    return;
                }
                // A constructor port of 0 or more wins; otherwise screen_port from settings,
                // defaulting to 9165.
                int port = portOverride >= 0 ? portOverride : J.I(settings.Snapshot(), "screen_port", 9165);
                lock (gate)
                {
                    if (closed != 0) return;
                    IPAddress address = IPAddress.Parse(J.S(settings.Snapshot(), "listen_address", "0.0.0.0"));
                    listener = new TcpListener(address, port);
                    listener.ExclusiveAddressUse = true;
                    try { listener.Start(4); }
                    catch (SocketException ex)
                    {
                        // Only a busy fixed port is retried, on an OS-chosen port; port 0 and
                        // other socket errors go to the catch below.
                        if (ex.SocketErrorCode != SocketError.AddressAlreadyInUse || port == 0) throw;
                        listener.Stop();
                        listener = new TcpListener(address, 0);
                        listener.ExclusiveAddressUse = true;
                        listener.Start(4);
                    }
                    // Reads back the bound port so the request sends the real one when the OS
                    // chose it.
                    port = ((IPEndPoint)listener.LocalEndpoint).Port;
                }
                Request(port);
                // The device gets 20 seconds to connect back; polling Pending every 50 ms lets
                // Dispose's cancellation end the wait quickly.
                DateTime deadline = DateTime.UtcNow.AddSeconds(20);
                while (!cancel.IsCancellationRequested && DateTime.UtcNow < deadline)
                {
                    if (!listener.Pending())
                    {
                        if (cancel.Token.WaitHandle.WaitOne(50)) return;
                        continue;
                    }
                    TcpClient candidate = listener.AcceptTcpClient();
                    if (!((IPEndPoint)candidate.Client.RemoteEndPoint).Address.Equals(IPAddress.Parse(worker.Address)))
                    {
                        candidate.Close();
                        continue;
                    }
                    lock (gate)
                    {
                        // If Dispose already ran it would not see this client, so it is closed
                        // here instead of being stored.
                        if (closed != 0)
                        {
                            candidate.Close();
                            return;
                        }
                        peer = candidate;
                    }
                    break;
                }
                // A cancelled wait throws here; a deadline passing with no peer throws the timeout
                // below, and the catch reports either one.
                cancel.Token.ThrowIfCancellationRequested();
                if (peer == null) throw new IOException("连接超时，未收到矿机回连，请检查设备网络和远控端口");
                peer.NoDelay = true;
                peer.ReceiveTimeout = 30000;
                peer.SendTimeout = 3000;
                Input(20, 2, 0);
                // Input is written on its own task while this thread reads frames until
                // cancellation or a read error.
                Task.Run((Action)WriteInput);
                using (ScreenFrames reader = new ScreenFrames())
                {
                    while (!cancel.IsCancellationRequested) Render(reader.Read(peer.GetStream()));
                }
            }
            catch (Exception e)
            {
                // Errors raised after disposal, such as those caused by Dispose closing the
                // socket, are not reported.
                if (closed == 0) Fail(UserText.Error(e));
            }
            finally
            {
                // The relay route leaves disposal to Fail or the caller; CloseCloud does nothing
                // unless a cloud session was opened.
                if (worker.Route != "relay") Dispose();
                CloseCloud();
            }
        }

        /// <summary>
        /// Throws if cancelled, or if dispatch is null or returns false; the request carries the
        /// local address that faces the worker.
        /// </summary>
        private void Request(int port)
        {
            cancel.Token.ThrowIfCancellationRequested();
            if (dispatch == null || !dispatch(new Dictionary<string, object>
            {
                { "cmd", "screen_ctrl" },
                { "ip", RemoteScreenForm.LocalAddress(worker.Address).ToString() },
                { "port", port }, { "timeout", 5000 }, { "screen_protocol", 2 }
            }))
                throw new IOException("远控请求未发送，请检查设备是否在线");
        }

        /// <summary>
        /// Called from the TCP reader, the relay callback or the cloud loop.
        /// </summary>
        private void Render(Bitmap image)
        {
            if (closed != 0)
            {
                image.Dispose();
                return;
            }
            // The cloud route sets NativeSize from the reported dimensions before calling here, so
            // it is not overwritten.
            if (worker.Route != "cloud") NativeSize = image.Size;
            // The first frame swaps received from 0 to 1 and reports success; later frames get 1
            // back and skip the report.
            if (Interlocked.Exchange(ref received, 1) == 0 && network != null) network.ScreenResult(worker, true, "已连接，画面已收到");
            Frame(image);
        }

        private void Fail(string message)
        {
            // Disposing before reporting sets closed, so later failures return early here.
            if (closed != 0) return;
            Dispose();
            if (network != null) network.ScreenResult(worker, false, message);
            Failed(message);
        }
        public void Input(int command, int x, int y)
        {
            if (closed != 0) return;
            // The queue is capped at 256 packets; command 11 is dropped silently when full, and
            // any other command fails the session.
            if (input.Count >= 256)
            {
                if (command == 11) return;
                Fail("键鼠操作发送拥堵，请重新连接");
                return;
            }
            // The packet holds the command in byte 0 and x and y as little-endian 16-bit values in
            // bytes 1–4, as read back below; for example x = 300 gives bytes 44 and 1, and 44 | (1
            // << 8) = 300.
            input.Enqueue(ScreenFrames.Input((byte)command, x, y));
        }

        /// <summary>
        /// Sleeps 15 ms when the queue is empty; each packet goes to the relay if one exists,
        /// otherwise raw to the peer stream.
        /// </summary>
        private void WriteInput()
        {
            try
            {
                while (!cancel.IsCancellationRequested)
                {
                    byte[] packet;
                    if (input.TryDequeue(out packet))
                    {
                        if (relay != null) relay.Input(packet[0], packet[1] | (packet[2] << 8), packet[3] | (packet[4] << 8));
                        else
                        {
                            TcpClient active = peer;
                            // With no TCP peer the writer simply exits.
                            if (active == null) return;
                            active.GetStream().Write(packet, 0, packet.Length);
                        }
                    }
                    else cancel.Token.WaitHandle.WaitOne(15);
                }
            }
            catch (Exception e)
            {
                if (closed == 0) Fail("键鼠发送失败：" + UserText.Error(e));
            }
        }

        // 云端路径只接收 JPEG 画面；35 秒内没有新画面即超时关闭会话。
        private void Cloud()
        {
            // The open call must return a session id, which every later poll and the final close
            // use.
            Dictionary<string, object> response = PortalTransport.Call(settings, worker, "/api/screen", new Dictionary<string, object> { { "action", "open" } }, cancel.Token);
            cloudSession = J.S(response, "session", "");
            if (cloudSession == "") throw new IOException("云端没有返回远控会话，请更新设备所在的本地群控");
            DateTime deadline = DateTime.UtcNow.AddSeconds(35);
            while (!cancel.IsCancellationRequested)
            {
                string image = J.S(response, "image", "");
                if (image.StartsWith("data:image/jpeg;base64,", StringComparison.Ordinal))
                {
                    // The data URL is capped at 1048576 characters before decoding.
                    if (image.Length > 1048576) throw new IOException("远控画面大小超限");
                    int width = J.I(response, "width", 0), height = J.I(response, "height", 0);
                    // Each side must be 1 to 8192 and the area at most 16777216; 4096×4096 passes,
                    // 8192×4096 (33554432) fails.
                    if (width < 1 || height < 1 || width > 8192 || height > 8192 || (long)width * height > 16777216L)
                        throw new IOException("远控画面尺寸无效");
                    byte[] jpeg = Convert.FromBase64String(image.Substring(image.IndexOf(',') + 1));
                    using (MemoryStream stream = new MemoryStream(jpeg))
                    using (Image decoded = Image.FromStream(stream))
                    {
                        NativeSize = new Size(width, height);
                        // The Bitmap copy outlives the stream and decoded image disposed here, and
                        // Render takes ownership of it.
                        Render(new Bitmap(decoded));
                    }
                    // Each frame restarts the 35-second window; messages starting with 正在等待 count
                    // as waiting, any other message fails.
                    deadline = DateTime.UtcNow.AddSeconds(35);
                }
                else if (J.S(response, "message", "") != "" && !J.S(response, "message", "").StartsWith("正在等待"))
                    throw new IOException(J.S(response, "message", ""));
                if (DateTime.UtcNow >= deadline) throw new IOException("连接超时，未收到矿机画面");
                List<object> inputs = new List<object>();
                byte[] packet;
                // Sends at most 64 queued inputs per poll; with none, it waits 150 ms and asks for
                // a frame instead.
                while (inputs.Count < 64 && input.TryDequeue(out packet))
                    inputs.Add(new Dictionary<string, object> { { "command", packet[0] }, { "x", packet[1] | (packet[2] << 8) }, { "y", packet[3] | (packet[4] << 8) } });
                // Cancellation during the wait ends the loop without another call.
                if (inputs.Count == 0 && cancel.Token.WaitHandle.WaitOne(150)) return;
                response = PortalTransport.Call(settings, worker, "/api/screen", new Dictionary<string, object>
                {
                    { "action", inputs.Count == 0 ? "frame" : "input" }, { "session", cloudSession }, { "inputs", inputs.ToArray() }
                }, cancel.Token);
            }
        }

        public void Dispose()
        {
            // Only the first call proceeds, so Dispose is safe to reach from Fail, Run's finally
            // and the owner.
            if (Interlocked.Exchange(ref closed, 1) != 0) return;
            cancel.Cancel();
            lock (gate)
            {
                if (listener != null) listener.Stop();
                if (peer != null) peer.Close();
                if (relay != null) relay.Dispose();
            }
            CloseCloud();
        }

        private void CloseCloud()
        {
            // Closes at most once and only for an opened session; the close runs in the background
            // with a 5-second limit and ignores errors.
            if (cloudSession == "" || Interlocked.Exchange(ref cloudClosed, 1) != 0) return;
            string session = cloudSession;
            Task.Run(() =>
            {
                using (CancellationTokenSource close = new CancellationTokenSource(5000))
                {
                    try
                    {
                        PortalTransport.Call(settings, worker, "/api/screen", new Dictionary<string, object> { { "action", "close" }, { "session", session } }, close.Token);
                    }
                    catch { }
                }
            });
        }
    }
}
