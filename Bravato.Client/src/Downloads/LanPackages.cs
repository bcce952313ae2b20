/*
 * Provides a content-addressed download cache and the LAN protocols for sharing it. Files are
 * stored as "<md5>.bak" and are checked against MD5 and, optionally, SHA-256 before they are used
 * or kept. Acquire serializes work per hash and returns a verified cached copy if one exists.
 * Otherwise it tries controllers (a package-status poll, then HTTP), then peers found by UDP
 * broadcast, then internet URLs. Each attempt is verified, and Keep moves the first good copy into
 * the cache and prunes old entries. Reply, ControllerReply and Serve answer the discovery and HTTP
 * requests that Peers, FindControllers and CopyHttp make from other machines, and they answer only
 * private-range senders on an attached subnet.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Bravato.Downloads {
    public static class LanPackages {
        /// <summary>
        /// One semaphore per cache key, created on first use and never removed. Acquire uses it so
        /// that concurrent calls for the same hash download only once.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> locks = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a cache path to the stamp it had when its digests last matched. A matching stamp
        /// lets Cached skip rehashing a file of up to 1 GiB.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> checkedFiles = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// 1 GiB. This is the largest file Cached accepts and the default download limit in
        /// Acquire.
        /// </summary>
        private const long Limit = 1024L * 1024 * 1024;

        /// <summary>
        /// True only for a non-null string of exactly `length` hex digits, in either case. The
        /// default of 32 fits an MD5 hex digest, and 64 fits SHA-256.
        /// </summary>
        public static bool Hash(string value, int length = 32) { return value != null && value.Length == length && value.All(Uri.IsHexDigit); }
        /// <summary>
        /// Returns the MD5 or, with sha set, the SHA-256 of the file as lowercase hex without
        /// dashes, so it can be compared to Hash-checked input ignoring case.
        /// </summary>
        public static string Digest(string path, bool sha = false) { using (FileStream stream = File.OpenRead(path)) using (HashAlgorithm hash = sha ? (HashAlgorithm)SHA256.Create() : MD5.Create()) return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Creates root/download-cache if needed and refuses it when it is a reparse point, so
        /// cache writes and deletes stay inside the real folder.
        /// </summary>
        private static string DirectoryFor(string root) {
            string directory = Path.Combine(root, "download-cache");
            Directory.CreateDirectory(directory);
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("下载缓存目录不能是链接");
            return directory;
        }
        /// <summary>
        /// Returns the cache path for hash only if the file exists, is not a link, is 1 byte to 1
        /// GiB, and matches hash (and sha when non-empty). Otherwise it returns null, including for
        /// a malformed hash.
        /// </summary>
        public static string Cached(string root, string hash, string sha = "") {
            if (!Hash(hash, 32)) return null;
            string path = Path.Combine(DirectoryFor(root), hash.ToLowerInvariant() + ".bak");
            FileInfo info = new FileInfo(path);
            if (!File.Exists(path) || (info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length <= 0 || info.Length > Limit) return null;
            // The stamp includes sha, so a file first checked by MD5 alone is hashed again when a
            // later call also asks for SHA-256. Any change in size or timestamps also forces a
            // recheck.
            string stamp = info.Length + ":" + info.LastWriteTimeUtc.Ticks + ":" + info.CreationTimeUtc.Ticks + ":" + sha;
            string checkedStamp;
            if (checkedFiles.TryGetValue(path, out checkedStamp) && checkedStamp == stamp) return path;
            // A non-empty sha that is not 64 hex digits rejects the file rather than being
            // ignored.
            if (!Digest(path).Equals(hash, StringComparison.OrdinalIgnoreCase) || (sha != "" && (!Hash(sha, 64) || !Digest(path, true).Equals(sha, StringComparison.OrdinalIgnoreCase)))) return null;
            checkedFiles[path] = stamp;
            return path;
        }
        public static string Keep(string root, string source, string hash, string sha = "") {
            // Verifies the source before anything touches the cache. Acquire calls this on a file
            // it has already checked, so this second pass also guards direct callers.
            if (!Hash(hash, 32) || !Digest(source).Equals(hash, StringComparison.OrdinalIgnoreCase) || (sha != "" && (!Hash(sha, 64) || !Digest(source, true).Equals(sha, StringComparison.OrdinalIgnoreCase)))) throw new InvalidDataException("下载文件校验失败");
            string destination = Path.Combine(DirectoryFor(root), hash.ToLowerInvariant() + ".bak");
            // If the source already is the cache entry, there is nothing to copy and no pruning
            // happens.
            if (Path.GetFullPath(source).Equals(destination, StringComparison.OrdinalIgnoreCase)) return destination;
            // The copy goes to a uniquely named .part file beside the destination and is then
            // swapped in by Replace or Move. Readers never see a half-written .bak, and two
            // writers never share a temp file.
            string temp = destination + "." + Guid.NewGuid().ToString("N") + ".part";
            try { File.Copy(source, temp); if (File.Exists(destination)) File.Replace(temp, destination, null); else File.Move(temp, destination); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            Trim(root, destination);
            return destination;
        }
        /// <summary>
        /// Prunes the cache, walking entries from newest to oldest by write time. The running total
        /// counts every file seen, deleted or not. For example, with 5, 4 and 3 GiB files the
        /// totals are 5, 9 and 12, so the two older files go once 8 GiB is passed. Files older than
        /// 30 days also go. `keep` is never deleted, and I/O failures are ignored, so pruning never
        /// fails the caller.
        /// </summary>
        private static void Trim(string root, string keep) {
            try {
                // Only names that are 32 hex digits are considered. Other .bak files and links in
                // the folder are left alone.
                var files = new DirectoryInfo(DirectoryFor(root)).GetFiles("*.bak").Where(f => Hash(Path.GetFileNameWithoutExtension(f.Name)) && (f.Attributes & FileAttributes.ReparsePoint) == 0).OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
                long total = 0;
                foreach (FileInfo file in files) {
                    total += file.Length;
                    if (file.FullName == keep) continue;
                    if (total > 8L * 1024 * 1024 * 1024 || file.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-30)) {
                        try { file.Delete(); } catch (IOException) { }
                    }
                }
            } catch (IOException) { }
        }
        public static bool Local(IPAddress ip) {
            if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) return false;
            if (IPAddress.IsLoopback(ip)) return true;
            byte[] a = ip.GetAddressBytes();
            if (!(a[0] == 10 || (a[0] == 172 && a[1] >= 16 && a[1] <= 31) || (a[0] == 192 && a[1] == 168) || (a[0] == 169 && a[1] == 254))) return false;
            foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
                if (network.OperationalStatus == OperationalStatus.Up)
                    foreach (UnicastIPAddressInformation unicast in network.GetIPProperties().UnicastAddresses)
                        if (unicast.Address.AddressFamily == AddressFamily.InterNetwork && unicast.IPv4Mask != null) { byte[] n = unicast.Address.GetAddressBytes(), m = unicast.IPv4Mask.GetAddressBytes(); if (a.Where((v, i) => (v & m[i]) != (n[i] & m[i])).Count() == 0) return true; }
            return false;
        }
        public static IEnumerable<IPAddress> Broadcasts() {
            HashSet<IPAddress> values = new HashSet<IPAddress>();
            foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces()) {
                if (network.OperationalStatus != OperationalStatus.Up || network.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (UnicastIPAddressInformation unicast in network.GetIPProperties().UnicastAddresses) {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask == null) continue;
                    byte[] address = unicast.Address.GetAddressBytes(), mask = unicast.IPv4Mask.GetAddressBytes();
                    for (int i = 0; i < 4; i++) address[i] |= (byte)~mask[i];
                    values.Add(new IPAddress(address));
                }
            }
            return values;
        }
        /// <summary>
        /// Builds the UDP answer to a peer query from Peers. It returns null (send nothing) for
        /// oversized or non-local packets, a bad port, a malformed request, or a hash not in the
        /// local verified cache. The answer echoes the hash and request id so the asker can match
        /// it, and adds the HTTP port that Serve listens on.
        /// </summary>
        public static byte[] Reply(string root, byte[] packet, IPEndPoint from, int httpPort) {
            if (packet.Length > 160 || !Local(from.Address) || httpPort < 1 || httpPort > 65535) return null;
            string[] fields = Encoding.ASCII.GetString(packet).Split(' ');
            // The request has the form "BRAVATO-FILE/1? <md5> <32-hex request id>".
            if (fields.Length != 3 || fields[0] != "BRAVATO-FILE/1?" || !Hash(fields[1]) || !Hash(fields[2])) return null;
            if (Cached(root, fields[1]) == null) return null;
            return Encoding.ASCII.GetBytes("BRAVATO-FILE/1! " + fields[1] + " " + fields[2] + " " + httpPort);
        }
        public static List<string> Peers(string hash, int port, CancellationToken token, IEnumerable<IPAddress> targets = null, int waitMilliseconds = 800) {
            var result = new List<string>();
            if (!Hash(hash) || port < 1 || port > 65535) return result;
            using (UdpClient socket = new UdpClient(AddressFamily.InterNetwork)) {
                socket.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                // The 100 ms receive timeout keeps the loop checking the clock and the token
                // instead of blocking on Receive.
                socket.Client.ReceiveTimeout = 100;
                socket.EnableBroadcast = true;
                // A fresh random id per call, so replies to an earlier query or to another caller
                // are ignored.
                string request = Guid.NewGuid().ToString("N");
                byte[] packet = Encoding.ASCII.GetBytes("BRAVATO-FILE/1? " + hash + " " + request);
                foreach (IPAddress target in (targets ?? Broadcasts()).Distinct()) try { socket.Send(packet, packet.Length, new IPEndPoint(target, port)); } catch (SocketException) { }
                Stopwatch watch = Stopwatch.StartNew();
                while (watch.ElapsedMilliseconds < waitMilliseconds && result.Count < 8) {
                    token.ThrowIfCancellationRequested();
                    try {
                        IPEndPoint remote = null;
                        byte[] data = socket.Receive(ref remote);
                        if (data.Length > 160 || !Local(remote.Address)) continue;
                        string[] fields = Encoding.ASCII.GetString(data).Split(' ');
                        int tcp;
                        if (fields.Length != 4 || fields[0] != "BRAVATO-FILE/1!" || fields[1] != hash || fields[2] != request || !int.TryParse(fields[3], out tcp) || tcp < 1 || tcp > 65535) continue;
                        string url = "http://" + remote.Address + ":" + tcp + "/package-cache/" + hash + ".bak";
                        if (!result.Contains(url)) result.Add(url);
                    } catch (SocketException error) { if (error.SocketErrorCode != SocketError.TimedOut) break; }
                }
            }
            return result;
        }
        /// <summary>
        /// Answers a controller search from FindControllers with the echoed 32-hex request id and
        /// this host's HTTP port. Anything malformed, oversized or non-local gets null.
        /// </summary>
        public static byte[] ControllerReply(byte[] packet, IPEndPoint from, int httpPort) {
            if (packet == null || packet.Length > 80 || from == null || !Local(from.Address) || httpPort < 1 || httpPort > 65535) return null;
            string[] fields = Encoding.ASCII.GetString(packet).Split(' ');
            if (fields.Length != 2 || fields[0] != "BRAVATO-DOWNLOAD/1?" || !Hash(fields[1])) return null;
            return Encoding.ASCII.GetBytes("BRAVATO-DOWNLOAD/1! " + fields[1] + " " + httpPort);
        }
        public static List<string> FindControllers(int port, CancellationToken token, IEnumerable<IPAddress> targets = null, int waitMilliseconds = 1800) {
            var result = new List<string>();
            if (port < 1 || port > 65535) return result;
            IPAddress[] destinations = (targets ?? Broadcasts()).Where(a => a.AddressFamily == AddressFamily.InterNetwork).Distinct().ToArray();
            if (destinations.Length == 0) return result;
            using (UdpClient socket = new UdpClient(AddressFamily.InterNetwork)) {
                socket.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                socket.Client.ReceiveTimeout = 100;
                socket.EnableBroadcast = true;
                string request = Guid.NewGuid().ToString("N");
                byte[] packet = Encoding.ASCII.GetBytes("BRAVATO-DOWNLOAD/1? " + request);
                Stopwatch watch = Stopwatch.StartNew();
                long nextSend = 0;
                long firstAnswer = -1;
                while (watch.ElapsedMilliseconds < waitMilliseconds && result.Count < 8) {
                    token.ThrowIfCancellationRequested();
                    if (watch.ElapsedMilliseconds >= nextSend) {
                        foreach (IPAddress target in destinations) try { socket.Send(packet, packet.Length, new IPEndPoint(target, port)); } catch (SocketException) { }
                        nextSend = watch.ElapsedMilliseconds + 750;
                    }
                    try {
                        IPEndPoint remote = null;
                        byte[] data = socket.Receive(ref remote);
                        if (data.Length > 80 || remote.Port != port || !Local(remote.Address)) continue;
                        string[] fields = Encoding.ASCII.GetString(data).Split(' ');
                        int tcp;
                        if (fields.Length != 3 || fields[0] != "BRAVATO-DOWNLOAD/1!" || fields[1] != request || !int.TryParse(fields[2], out tcp) || tcp < 1 || tcp > 65535) continue;
                        string url = "http://" + remote.Address + ":" + tcp;
                        if (!result.Contains(url)) result.Add(url);
                        if (firstAnswer < 0) firstAnswer = watch.ElapsedMilliseconds;
                    } catch (SocketException error) { if (error.SocketErrorCode != SocketError.TimedOut) break; }
                    // Once one controller has answered, others get 150 ms to reply, then the
                    // search ends early instead of waiting out the full 1.8 s default.
                    if (firstAnswer >= 0 && watch.ElapsedMilliseconds - firstAnswer >= 150) break;
                }
                // Cancellation during the last wait is reported as cancellation, not as an empty
                // result.
                token.ThrowIfCancellationRequested();
            }
            return result;
        }
        /// <summary>
        /// Streams one HTTP(S) GET into output, with at most max bytes. URLs with user info or
        /// other schemes are refused. Redirects are followed by hand so each hop can be checked: at
        /// most six requests are made, so a chain needing more fails. With lan set, redirects are
        /// refused and the connect timeout is 3 s instead of 15 s. idleMilliseconds limits each
        /// read.
        /// </summary>
        public static void CopyHttp(string url, Stream output, long max, CancellationToken token, Action<long, long> progress = null, bool lan = false, int idleMilliseconds = 120000) {
            Uri current;
            if (!Uri.TryCreate(url, UriKind.Absolute, out current) || current.UserInfo != "" || (current.Scheme != "http" && current.Scheme != "https")) throw new InvalidDataException("下载地址无效");
            for (int redirects = 0; redirects < 6; redirects++) {
                token.ThrowIfCancellationRequested();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(current);
                // No proxy is used, so LAN addresses are reached directly.
                request.Proxy = null;
                request.AllowAutoRedirect = false;
                request.Timeout = lan ? 3000 : 15000;
                request.ReadWriteTimeout = idleMilliseconds;
                request.UserAgent = "Bravato-Downloads/1";
                try {
                    // Cancelling the token aborts the request, which unblocks GetResponse or Read.
                    using (CancellationTokenRegistration stop = token.Register(request.Abort)) using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                        int code = (int)response.StatusCode;
                        if (code >= 300 && code < 400) {
                            if (lan) throw new IOException("局域网下载不允许跳转");
                            Uri next = new Uri(current, response.Headers["Location"]);
                            // A hop from https to http is rejected, so a secure download cannot be
                            // downgraded by a redirect.
                            if (next.UserInfo != "" || (next.Scheme != "http" && next.Scheme != "https") || (current.Scheme == "https" && next.Scheme != "https")) throw new IOException("下载重定向不合法");
                            current = next;
                            continue;
                        }
                        // ContentLength is -1 when the server sends none. That passes this check,
                        // and the running total below enforces max instead.
                        if (code != 200 || response.ContentLength > max) throw new IOException("下载响应或文件大小无效");
                        using (Stream input = response.GetResponseStream()) {
                            byte[] buffer = new byte[65536];
                            long total = 0, read;
                            if (progress != null) progress(0, response.ContentLength);
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                                token.ThrowIfCancellationRequested();
                                total += read;
                                if (total > max) throw new IOException("下载文件过大");
                                output.Write(buffer, 0, (int)read);
                                if (progress != null) progress(total, response.ContentLength);
                            }
                            // A body of zero bytes, or one shorter or longer than the declared
                            // length, is treated as a failed transfer.
                            if (total == 0 || (response.ContentLength >= 0 && total != response.ContentLength)) throw new IOException("下载文件不完整");
                        }
                        return;
                    }
                } catch (WebException) { token.ThrowIfCancellationRequested(); throw; }
            }
            throw new IOException("下载重定向次数过多");
        }
        /// <summary>
        /// Buffers a small response, up to max bytes with a 15 s idle limit, for status polling.
        /// </summary>
        public static byte[] Fetch(string url, int max, CancellationToken token, bool lan = false) {
            using (MemoryStream memory = new MemoryStream()) { CopyHttp(url, memory, max, token, null, lan, 15000); return memory.ToArray(); }
        }
        /// <summary>
        /// Polls the controller's package-status every 750 ms until it reports "ready". A 404 means
        /// the controller offers no status for this package, so the method returns and the caller
        /// tries the download anyway. States other than downloading or queued fail. A stall is a
        /// (state, bytes) pair that has not changed for 10 minutes.
        /// </summary>
        private static void ControllerReady(string controller, string kind, string hash, int os, CancellationToken token, Action<string, long, long> progress) {
            string lastState = "";
            Stopwatch stalled = Stopwatch.StartNew();
            while (true) {
                token.ThrowIfCancellationRequested();
                string url = controller + "/package-status?type=" + Uri.EscapeDataString(kind) + "&hash=" + hash + "&os=" + os;
                Dictionary<string, object> status;
                try {
                    string json = Encoding.UTF8.GetString(Fetch(url, 32768, token, true));
                    status = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                } catch (WebException error) {
                    HttpWebResponse response = error.Response as HttpWebResponse;
                    if (response != null && response.StatusCode == HttpStatusCode.NotFound) {
                        response.Close();
                        return;
                    }
                    throw;
                }
                string state = Convert.ToString(status["state"]);
                if (state == "ready") return;
                if (state != "downloading" && state != "queued") throw new IOException("群控暂时没有可用安装包");
                long bytes = Convert.ToInt64(status["bytes"]);
                long total = Convert.ToInt64(status["total"]);
                string marker = state + ":" + bytes;
                if (marker != lastState) { lastState = marker; stalled.Restart(); }
                if (progress != null) progress("controller", bytes, total);
                if (stalled.Elapsed > TimeSpan.FromMinutes(10)) throw new IOException("群控下载长时间没有进展");
                // WaitOne returns true only when the token is cancelled, so the delay also serves
                // as a cancellable sleep.
                if (token.WaitHandle.WaitOne(750)) token.ThrowIfCancellationRequested();
            }
        }
        /// <summary>
        /// Returns the path of a verified cached copy of hash, downloading it if needed. Sources
        /// are tried in order: each controller, then up to 8 peers, then each internet URL. The
        /// first download whose digests match is kept. Every failure is recorded, and only the last
        /// one is reported if all sources fail. Cancellation always propagates.
        /// </summary>
        public static string Acquire(string root, string kind, string hash, string sha, IEnumerable<string> controllers, IEnumerable<string> internet, int peerPort, int os, CancellationToken token, Action<string> log = null, Action<string, long, long> progress = null, Func<List<string>> discover = null) {
            if (!Hash(hash) || (sha != "" && !Hash(sha, 64))) throw new InvalidDataException("下载包摘要无效");
            hash = hash.ToLowerInvariant();
            string key = Path.Combine(DirectoryFor(root), hash);
            // Taken before the cache check, so a second caller for the same hash waits and then
            // finds the first caller's result in the cache.
            SemaphoreSlim gate = locks.GetOrAdd(key, k => new SemaphoreSlim(1));
            gate.Wait(token);
            try {
                string cached = Cached(root, hash, sha);
                if (cached != null) { if (log != null) log("使用本机已校验的下载缓存"); return cached; }
                // One temp file serves every attempt in this call. FileMode.Create truncates it
                // each time, and the outer finally removes it.
                string part = key + "." + Guid.NewGuid().ToString("N") + ".part";
                Exception last = null;
                // Tries one URL into the temp file and reports success as true. Failures,
                // including a digest mismatch, are stored in `last` and return false, so the next
                // source can be tried. "client" packages are capped at 128 MiB and others at 1
                // GiB. Every phase but "cloud" uses the strict LAN rules in CopyHttp.
                Func<string, string, bool> copy = (url, phase) => {
                    try {
                        token.ThrowIfCancellationRequested();
                        if (log != null) log(phase == "lan" ? "正在从群控下载文件" : phase == "peer" ? "正在从局域网设备下载文件" : "正在从网络下载文件");
                        using (FileStream output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None)) CopyHttp(url, output, kind == "client" ? 134217728 : Limit, token, (n, t) => { if (progress != null) progress(phase, n, t); }, phase != "cloud", 120000);
                        if (!Digest(part).Equals(hash, StringComparison.OrdinalIgnoreCase) || (sha != "" && !Digest(part, true).Equals(sha, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("下载文件校验失败，尝试其他来源");
                        return true;
                    } catch (OperationCanceledException) { throw; } catch (Exception error) { last = error; return false; }
                };
                try {
                    foreach (string controller in controllers.Distinct()) {
                        try {
                            if (log != null) log("正在向群控请求下载文件");
                            ControllerReady(controller, kind, hash, os, token, progress);
                            // Controllers serve the file at "<base>/<hash>.bak", unlike peers,
                            // whose URLs already hold the /package-cache/ path.
                            if (copy(controller + "/" + hash + ".bak", "lan")) return Keep(root, part, hash, sha);
                        } catch (OperationCanceledException) { throw; } catch (Exception error) { last = error; }
                    }
                    if (log != null) log("正在查找局域网设备缓存");
                    List<string> peers;
                    // A custom discover function replaces the UDP search. If discovery fails, the
                    // peer phase is skipped rather than the whole call.
                    try { peers = discover == null ? Peers(hash, peerPort, token) : discover(); } catch (OperationCanceledException) { throw; } catch (Exception error) { last = error; peers = new List<string>(); }
                    foreach (string peer in peers.Take(8)) if (copy(peer, "peer")) return Keep(root, part, hash, sha);
                    foreach (string url in internet.Where(u => !string.IsNullOrWhiteSpace(u)).Distinct()) if (copy(url, "cloud")) return Keep(root, part, hash, sha);
                    throw new IOException("下载失败：群控、局域网和网络来源均不可用" + (last == null ? "" : "；" + last.Message), last);
                } finally { if (File.Exists(part)) File.Delete(part); }
            } finally { gate.Release(); }
        }
        /// <summary>
        /// Handles an HTTP request path for the cache. It returns false when the path is not under
        /// /package-cache/, so the caller can route it elsewhere. It returns true after writing a
        /// full response itself. Paths that do not end in .bak, bad hashes, unverified files and
        /// non-local clients all get an empty 404. HEAD sends headers only. The stream is not
        /// disposed here.
        /// </summary>
        public static bool Serve(string root, string path, bool head, TcpClient client, CancellationToken token) {
            if (!path.StartsWith("/package-cache/", StringComparison.Ordinal)) return false;
            // For "/package-cache/<32hex>.bak", this takes the text between the 15-character
            // prefix and the 4-character ".bak" suffix. Anything else yields "", which Cached
            // rejects.
            string hash = path.EndsWith(".bak", StringComparison.Ordinal) ? path.Substring("/package-cache/".Length, path.Length - "/package-cache/".Length - 4) : "";
            bool allowed = Local(((IPEndPoint)client.Client.RemoteEndPoint).Address);
            string file = allowed ? Cached(root, hash) : null;
            NetworkStream stream = client.GetStream();
            using (Stream input = file == null ? null : File.OpenRead(file)) {
                long length = input == null ? 0 : input.Length;
                byte[] header = Encoding.ASCII.GetBytes("HTTP/1.1 " + (input == null ? "404 Not Found" : "200 OK") + "\r\nContent-Type: application/octet-stream\r\nContent-Length: " + length + "\r\nConnection: close\r\n\r\n");
                stream.Write(header, 0, header.Length);
                if (input != null && !head) {
                    // Large files may take a while, so each write is allowed up to 120 s before
                    // the send fails.
                    client.SendTimeout = 120000;
                    byte[] buffer = new byte[65536];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); stream.Write(buffer, 0, read); }
                }
            }
            return true;
        }
    }
}
