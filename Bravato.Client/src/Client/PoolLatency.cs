/*
 * Measures TCP connect latency to the selected pool server in the background and returns text for
 * display, so a caller can poll it often without waiting on the network. Each Poll call first
 * notices a server change, cancelling any running probe and resetting state. It then picks up a
 * finished Measure result, and starts a new probe when none is running and a minute has passed.
 * Measure resolves and connects with a five-second cap and returns either elapsed milliseconds or
 * an error text. Failures counts consecutive timeout or unreachable results.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Bravato.Client {
    sealed class PoolLatency {
        readonly Stopwatch interval = new Stopwatch();
        string server;
        string display = "-";
        Task<string> pending;
        CancellationTokenSource probe;
        public int Failures { get; private set; }
        public void ResetFailures() { Failures = 0; }
        public string Poll(string selectedServer) {
            // Null becomes empty and whitespace is trimmed, so padding alone never counts as a
            // server change.
            selectedServer = (selectedServer ?? "").Trim();
            if (!string.Equals(server, selectedServer, StringComparison.OrdinalIgnoreCase)) {
                // The old probe's result is dropped because pending is cleared on the next line.
                if (probe != null) { probe.Cancel(); probe.Dispose(); probe = null; }
                server = selectedServer; Failures = 0; pending = null;
                // Resetting the stopwatch leaves it not running, so the check below starts a probe
                // on this same call.
                interval.Reset(); display = server.Length == 0 ? "-" : "检测中";
            }
            if (server.Length == 0) return display;
            if (pending != null && pending.IsCompleted) {
                // A faulted or cancelled probe shows the same text as an unreachable server.
                display = pending.Status == TaskStatus.RanToCompletion ? pending.Result : "无法连接";
                // Only timeout or unreachable results extend the streak; a latency reading or an
                // invalid-address result resets it to zero.
                Failures = display == "无法连接" || display == "超时" ? Failures + 1 : 0;
                pending = null; probe.Dispose(); probe = null;
            }
            // Only one probe runs at a time, and probes are spaced one minute apart, counted from
            // when each probe started.
            if (pending == null && (!interval.IsRunning || interval.Elapsed >= TimeSpan.FromMinutes(1))) {
                interval.Restart();
                // Copied into a local so the lambda keeps the address this probe was started for.
                string address = server;
                probe = new CancellationTokenSource();
                CancellationToken token = probe.Token;
                pending = Task.Run(() => Measure(address, token), token);
            }
            return display;
        }

        internal static async Task<string> Measure(string address, CancellationToken token) {
            Uri endpoint;
            // A bare "host:3333" gets a scheme so Uri can split host and port. Without a port this
            // scheme has no default, so Port is not positive and the address is rejected.
            string value = address.Contains("://") ? address : "stratum://" + address;
            if (!Uri.TryCreate(value, UriKind.Absolute, out endpoint) || endpoint.Host.Length == 0 || endpoint.Port <= 0) return "地址无效";
            using (SocketAsyncEventArgs args = new SocketAsyncEventArgs()) {
                try {
                    args.RemoteEndPoint = new System.Net.DnsEndPoint(endpoint.DnsSafeHost.Trim('[', ']'), endpoint.Port);
                    TaskCompletionSource<bool> completed = new TaskCompletionSource<bool>();
                    args.Completed += (sender, e) => completed.TrySetResult(true);
                    // Timing starts before the connect, so DNS resolution is included in the
                    // reported latency.
                    Stopwatch timer = Stopwatch.StartNew();
                    token.ThrowIfCancellationRequested();
                    // When this returns false, the connect finished synchronously, Completed never
                    // fires, and args already holds the result.
                    if (Socket.ConnectAsync(SocketType.Stream, ProtocolType.Tcp, args)) {
                        using (token.Register(() => Socket.CancelConnectAsync(args))) {
                            Task finished = await Task.WhenAny(completed.Task, Task.Delay(5000)).ConfigureAwait(false);
                            if (finished != completed.Task) {
                                // The connect is cancelled and its completion awaited, so args is
                                // not disposed while the socket still uses it.
                                Socket.CancelConnectAsync(args);
                                await completed.Task.ConfigureAwait(false);
                                return "超时";
                            }
                        }
                    }
                    if (args.SocketError == SocketError.TimedOut) return "超时";
                    // The result is floored at 1, so a sub-millisecond connect shows "1 ms", not
                    // "0 ms".
                    return args.SocketError == SocketError.Success ? Math.Max(1, timer.ElapsedMilliseconds) + " ms" : "无法连接";
                } catch (SocketException) {
                    return "无法连接";
                } catch (ArgumentException) {
                    return "地址无效";
                } finally {
                    // The connected socket is closed at once because only reachability and time
                    // are measured.
                    if (args.ConnectSocket != null) args.ConnectSocket.Dispose();
                }
            }
        }
    }
}
