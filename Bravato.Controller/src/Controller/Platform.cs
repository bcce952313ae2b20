/*
 * Two cooperating pieces move files to workers. FileTransferQueue keeps one row per worker and
 * target file, and persists the rows to a JSON journal. A one-second pump dispatches at most eight
 * rows at a time through Network.DispatchFiles and then tracks each row through the file_transfers
 * list that the worker reports. FileTransferStore stages a local or downloaded file into a cache
 * named by its SHA-256 hash and writes a metadata file under a random 64-hex key. Grant adds
 * client addresses to that metadata, and Serve streams the cached bytes over HTTP, with
 * single-range support, to those addresses only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Bravato.Controller {
    public sealed class FileTransferQueue : IDisposable {
        /// <summary>
        /// One transfer to one worker. Total of -1 means the size is unknown. Sends counts
        /// dispatches of the current attempt. Cancel makes later sends carry cancel_file instead of
        /// the stored command.
        /// </summary>
        sealed class Row {
            public string Key = Guid.NewGuid().ToString("N");
            public string Worker, Name, Actor;
            public string State = "queued", Message = "等待传输", Path = "";
            public Dictionary<string, object> Command;
            public long Bytes, Total = -1;
            public DateTime Sent, Changed = DateTime.UtcNow;
            public int Sends;
            public bool Cancel;
        }
        readonly Network network;
        readonly Fleet fleet;
        readonly object gate = new object();
        readonly List<Row> rows = new List<Row>();
        readonly string journal;
        readonly System.Threading.CancellationTokenSource stop = new System.Threading.CancellationTokenSource();
        readonly System.Threading.Tasks.Task pump;
        /// <summary>
        /// These are the states the pump polls and counts against the limit of eight. Locally
        /// "queued" is left out because it is not yet dispatched, so callers count it separately.
        /// </summary>
        static bool Active(string state) {
            return new[] { "waiting", "queued_client", "downloading", "verifying", "cancelling" }.Contains(state);
        }
        public FileTransferQueue(Network network, Fleet fleet, Settings settings) {
            this.network = network;
            this.fleet = fleet;
            journal = Path.Combine(settings.Root, "file-transfers", "tasks.json");
            try {
                if (File.Exists(journal))
                    foreach (var item in J.List(J.Read(File.ReadAllText(journal)))) {
                        var source = J.Map(item);
                        var state = J.S(source, "state", "");
                        // Send times and send counts are not persisted, so rows that were pending
                        // or in flight become interrupted instead of resuming. They only move
                        // again through Retry or Cancel.
                        if (state == "queued" || Active(state)) state = "interrupted";
                        rows.Add(new Row {
                            Key = J.S(source, "key", ""), Worker = J.S(source, "worker", ""), Name = J.S(source, "name", ""),
                            Command = J.Map(J.Get(source, "command")), State = state,
                            Message = state == "interrupted" ? "群控已重启，请重试或查看客户端文件" : J.S(source, "message", ""),
                            Path = J.S(source, "path", ""), Actor = J.S(source, "actor", ""),
                            Bytes = FileTransferStore.Number(J.Get(source, "bytes"), 0), Total = FileTransferStore.Number(J.Get(source, "total"), -1)
                        });
                    }
            } catch { rows.Clear(); }
            // The pump starts only after the journal is loaded. It and every public method work on
            // rows under gate.
            pump = System.Threading.Tasks.Task.Run(() => Loop());
        }
        /// <summary>
        /// The journal needs the full command so that Retry can resend it. Snapshot leaves the
        /// command out.
        /// </summary>
        Dictionary<string, object> Json(Row row, bool command) {
            var output = new Dictionary<string, object> {
                { "key", row.Key }, { "worker", row.Worker }, { "name", row.Name }, { "file", J.S(row.Command, "file_name", "") },
                { "state", row.State }, { "message", row.Message }, { "path", row.Path }, { "bytes", row.Bytes },
                { "total", row.Total }, { "actor", row.Actor }
            };
            if (command) output["command"] = row.Command;
            return output;
        }
        /// <summary>
        /// Every caller holds gate. The whole list is rewritten on each save.
        /// </summary>
        void Save() {
            J.Atomic(journal, J.Write(rows.Select(row => Json(row, true)).ToArray()));
        }
        public Dictionary<string, object>[] Snapshot() {
            lock (gate) return rows.Select(row => Json(row, false)).ToArray();
        }
        public void Add(IEnumerable<string> ids, Dictionary<string, object> command, string actor) {
            FileTransferStore.Validate(command);
            // Worker ids are de-duplicated without regard to case, so "A1" and "a1" produce one
            // row.
            var targets = ids.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            lock (gate) {
                // The cap counts pending plus new rows. With 1990 pending and 20 targets, 2010 >
                // 2000 throws before any row is added.
                if (rows.Count(row => row.State == "queued" || Active(row.State)) + targets.Length > 2000)
                    throw new InvalidOperationException("当前文件任务过多，请等待完成后再下发");
                // Only finished rows are dropped here. Queued and active rows are kept, so the
                // list can still grow past 3000.
                if (rows.Count + targets.Length > 3000)
                    rows.RemoveAll(row => !Active(row.State) && row.State != "queued");
                foreach (var id in targets) {
                    var worker = fleet.Find(id);
                    // Each row gets its own clone with a fresh attempt id, so Poll matches only
                    // this worker's report for this attempt.
                    var value = J.Clone(command);
                    value["transfer_attempt"] = Guid.NewGuid().ToString("N");
                    rows.Add(new Row { Worker = id, Name = worker == null ? id : worker.Name, Command = value, Actor = actor,
                        Total = FileTransferStore.Number(J.Get(value, "file_size"), -1) });
                }
                Save();
            }
        }
        /// <summary>
        /// Only finished rows that did not succeed are retried. The new attempt id makes Poll
        /// ignore reports left over from the previous attempt.
        /// </summary>
        public void Retry(IEnumerable<string> keys) {
            lock (gate) {
                foreach (var row in rows.Where(r => keys.Contains(r.Key) && !Active(r.State) && r.State != "queued" && r.State != "succeeded")) {
                    row.Command["transfer_attempt"] = Guid.NewGuid().ToString("N");
                    row.State = "queued"; row.Message = "等待重试"; row.Cancel = false; row.Sends = 0; row.Changed = DateTime.UtcNow;
                }
                Save();
            }
        }
        /// <summary>
        /// A locally queued row was never sent, so it is cancelled at once. The other listed states
        /// switch to cancelling. Cancelling is an active state, so the pump keeps polling the row.
        /// </summary>
        public void Cancel(IEnumerable<string> keys) {
            lock (gate) {
                foreach (var row in rows.Where(r => keys.Contains(r.Key))) {
                    if (row.State == "queued") { row.State = "cancelled"; row.Message = "已取消"; }
                    else if (Active(row.State) || row.State == "failed" || row.State == "interrupted") {
                        row.Cancel = true; row.State = "cancelling"; row.Message = "正在请求客户端取消"; row.Sends = 0;
                        // With Sent at MinValue, the ten-second check in Poll passes on the next
                        // tick, so cancel_file goes out immediately.
                        row.Sent = DateTime.MinValue;
                        row.Changed = DateTime.UtcNow;
                    }
                }
                Save();
            }
        }
        /// <summary>
        /// The stored command is cloned, so overriding cmd for a cancel never changes what a later
        /// Retry sends. The last argument is true on resends. A dispatch the network rejects fails
        /// the row at once.
        /// </summary>
        void Send(Row row, DateTime now) {
            var command = J.Clone(row.Command);
            if (row.Cancel) command["cmd"] = "cancel_file";
            var reply = network.DispatchFiles(new[] { row.Worker }, command, row.Actor, row.Sends > 0)[0];
            row.Sent = now; row.Sends++;
            if (!J.B(reply, "sent", false)) { row.State = "failed"; row.Message = J.S(reply, "error", ""); Save(); }
        }
        void Poll(Row row, DateTime now) {
            var worker = fleet.Find(row.Worker);
            // The worker's report is matched on both transfer_id and attempt, so a stale attempt
            // of the same transfer is ignored.
            var item = worker == null ? null : J.List(J.Get(worker.Data, "file_transfers")).Select(J.Map).FirstOrDefault(d =>
                J.S(d, "id", "") == J.S(row.Command, "transfer_id", "") && J.S(d, "attempt", "") == J.S(row.Command, "transfer_attempt", ""));
            if (item != null) {
                string state = J.S(item, "state", "");
                long bytes = FileTransferStore.Number(J.Get(item, "bytes"));
                // The client's "queued" is renamed so that it stays active and is not confused
                // with the local not-yet-sent state.
                if (state == "queued") state = "queued_client";
                // Changed feeds the 30-minute stall check. While cancelling, only byte movement
                // counts as progress, not a state change.
                if (row.Bytes != bytes || (!row.Cancel && row.State != state)) row.Changed = now;
                row.Bytes = bytes;
                row.Total = FileTransferStore.Number(J.Get(item, "total"), -1);
                row.Path = J.S(item, "path", "");
                // While cancelling, an active client state does not replace cancelling. A terminal
                // client state, such as cancelled or failed, is taken as is.
                if (!row.Cancel || !Active(state)) {
                    row.State = state;
                    row.Message = J.S(item, "message", "");
                }
                // Active progress is not saved on each tick. The journal catches up at the next
                // Save.
                if (!Active(row.State)) { Save(); return; }
            }
            // With no report, or while cancelling, the command is resent every ten seconds. The
            // first send sets Sends to 1, resends at 10, 20 and 30 seconds bring it to 4, and at
            // 40 seconds the row fails.
            if ((item == null || row.Cancel) && (now - row.Sent).TotalSeconds >= 10) {
                if (row.Sends < 4) { Send(row, now); return; }
                row.State = "failed"; row.Message = row.Cancel ? "取消尚未确认，请检查客户端并重试取消" : "未收到客户端确认，请检查连接后重试"; Save();
                return;
            }
            // A row that has shown no progress for more than 30 minutes is failed even while
            // reports still arrive.
            if ((now - row.Changed).TotalMinutes > 30) { row.State = "failed"; row.Message = "长时间未收到传输进度，请检查客户端后重试"; Save(); }
        }
        void Loop() {
            // The loop ticks about once a second until Dispose signals stop.
            while (!stop.Token.WaitHandle.WaitOne(1000)) {
                try {
                    lock (gate) {
                        var now = DateTime.UtcNow;
                        // Polling runs first so that rows finishing this tick free their slots
                        // before new dispatches.
                        foreach (var row in rows.Where(r => Active(r.State)).ToArray()) Poll(row, now);
                        // With 6 active rows, capacity is 2, so the first two queued rows in list
                        // order are dispatched. A negative capacity is clamped to 0.
                        var capacity = 8 - rows.Count(r => Active(r.State));
                        foreach (var row in rows.Where(r => r.State == "queued").Take(Math.Max(0, capacity)).ToArray()) {
                            row.State = "waiting"; row.Message = "等待客户端确认"; row.Changed = now; row.Sends = 0;
                            Send(row, now);
                        }
                    }
                } catch (Exception) { }
            }
        }
        /// <summary>
        /// Dispose stops the pump, waits up to four seconds for it, then writes a final journal
        /// under the lock.
        /// </summary>
        public void Dispose() {
            stop.Cancel();
            try { pump.Wait(4000); } catch (AggregateException) { }
            lock (gate) try { Save(); } catch { }
        }
    }
    /// <summary>
    /// The cache holds &lt;sha256&gt;.bin content files, shared by every staging of identical
    /// bytes, and one &lt;key&gt;.json metadata file per staged transfer.
    /// </summary>
    public sealed class FileTransferStore {
        readonly string root;
        readonly object gate = new object();
        public FileTransferStore(Settings settings) {
            root = Path.Combine(settings.Root, "file-transfers");
            Directory.CreateDirectory(root);
            PruneExpired();
        }
        /// <summary>
        /// Expired metadata is deleted. A .bin file is then deleted only if no remaining metadata
        /// references it and it was last written more than seven days ago. Names that are not 64
        /// hex characters, such as tasks.json or .part files, are skipped.
        /// </summary>
        void PruneExpired() {
            lock (gate) {
                try {
                    var referenced = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    var expire = DateTime.UtcNow;
                    foreach (var path in Directory.GetFiles(root, "*.json")) {
                        if (!Bravato.Transfers.TransferIO.Hex(Path.GetFileNameWithoutExtension(path), 64)) continue;
                        var source = J.Map(J.Read(File.ReadAllText(path)));
                        if (DateTime.TryParse(J.S(source, "expires", ""), out var temp) && temp.ToUniversalTime() < expire) { File.Delete(path); continue; }
                        referenced.Add(J.S(source, "sha256", ""));
                    }
                    foreach (var path in Directory.GetFiles(root, "*.bin")) {
                        if (Bravato.Transfers.TransferIO.Hex(Path.GetFileNameWithoutExtension(path), 64)
                            && !referenced.Contains(Path.GetFileNameWithoutExtension(path))
                            && File.GetLastWriteTimeUtc(path) < expire.AddDays(-7)) {
                            try { File.Delete(path); } catch (IOException) { }
                        }
                    }
                } catch { }
            }
        }
        /// <summary>
        /// Null or unconvertible values give the fallback. For example, "12" gives 12 and "abc"
        /// gives the fallback.
        /// </summary>
        public static long Number(object value, long fallback = 0) {
            try { return value == null ? fallback : Convert.ToInt64(value); } catch { return fallback; }
        }
        public Dictionary<string, object> Stage(string source, bool url, string name,
            System.Threading.CancellationToken token, Action<long, long> progress) {
            PruneExpired();
            name = Bravato.Transfers.TransferIO.FileName(name);
            // The .part file has a random name, and the finally block removes it on both success
            // and failure. After a Move it is already gone.
            string final, part = Path.Combine(root, Guid.NewGuid().ToString("N") + ".part");
            try {
                if (url) Bravato.Transfers.TransferIO.Download(source, part, -1, "", token, progress);
                else using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    Bravato.Transfers.TransferIO.Space(part, input.Length);
                    using (var output = File.Create(part)) {
                        var buffer = new byte[128 * 1024];
                        long total = input.Length, done = 0;
                        int size;
                        while ((size = input.Read(buffer, 0, buffer.Length)) > 0) {
                            // Cancellation is checked once per 128 KiB chunk.
                            token.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, size);
                            done += size;
                            if (progress != null) progress(done, total);
                        }
                        output.Flush(true);
                    }
                }
                string hash = Bravato.Transfers.TransferIO.Hash(part, token);
                long size2 = new FileInfo(part).Length;
                final = Path.Combine(root, hash + ".bin");
                // Under the lock, a new hash is moved into place. An existing file with the same
                // size and hash is kept, and the duplicate .part is deleted in finally. An
                // existing file that does not match is replaced.
                lock (gate)
                    if (!File.Exists(final)) File.Move(part, final);
                    else if (new FileInfo(final).Length != size2 || Bravato.Transfers.TransferIO.Hash(final, token) != hash) File.Replace(part, final, null);
                var random = new byte[32];
                using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(random);
                // 32 random bytes give 64 lowercase hex characters. This is the form that Read and
                // PruneExpired require of a key.
                string key = BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
                var meta = new Dictionary<string, object> {
                    { "key", key }, { "name", name }, { "sha256", hash }, { "size", size2 },
                    { "expires", DateTime.UtcNow.AddDays(7).ToString("o") }, { "addresses", new string[0] }
                };
                J.Atomic(Path.Combine(root, key + ".json"), J.Write(meta));
                // The 32-hex Guid transfer_id and 64-hex key and hash satisfy Validate's checks
                // for a controller source.
                return new Dictionary<string, object> {
                    { "cmd", "receive_file" }, { "transfer_id", Guid.NewGuid().ToString("N") }, { "file_source", "controller" },
                    { "transfer_key", key }, { "file_name", name }, { "file_size", size2 }, { "sha256", hash }
                };
            } finally { if (File.Exists(part)) File.Delete(part); if (File.Exists(part + ".http")) File.Delete(part + ".http"); }
        }
        /// <summary>
        /// Only the URL and name are checked. The size stays at -1 and the hash stays empty because
        /// the client fetches the URL itself.
        /// </summary>
        public static Dictionary<string, object> Direct(string url, string name) {
            Bravato.Transfers.TransferIO.Url(url);
            Bravato.Transfers.TransferIO.FileName(name);
            return new Dictionary<string, object> {
                { "cmd", "receive_file" }, { "transfer_id", Guid.NewGuid().ToString("N") }, { "file_source", "url" },
                { "file_url", url }, { "file_name", name }, { "file_size", -1L }, { "sha256", "" }
            };
        }
        Dictionary<string, object> Read(string key) {
            // The key is checked as 64 hex characters before a path is built, so it can only name
            // a plain file inside root.
            if (!Bravato.Transfers.TransferIO.Hex(key, 64)) throw new IOException("文件任务不存在");
            var path = Path.Combine(root, key + ".json");
            if (!File.Exists(path)) throw new IOException("文件缓存已移除，请重新选择文件");
            var meta = J.Map(J.Read(File.ReadAllText(path, Encoding.UTF8)));
            if (!DateTime.TryParse(J.S(meta, "expires", ""), out var expires) || expires.ToUniversalTime() < DateTime.UtcNow)
                throw new IOException("文件任务已过期，请重新选择文件");
            if (!Bravato.Transfers.TransferIO.Hex(J.S(meta, "sha256", ""), 64)) throw new IOException("文件缓存记录无效");
            return meta;
        }
        /// <summary>
        /// The command must match the cached hash and size before the address is recorded. The
        /// address is added once even if Grant is repeated.
        /// </summary>
        public void Grant(Dictionary<string, object> command, string address) {
            lock (gate) {
                string key = J.S(command, "transfer_key", "");
                var meta = Read(key);
                if (J.S(meta, "sha256", "") != J.S(command, "sha256", "")
                    || Number(J.Get(meta, "size")) != Number(J.Get(command, "file_size")))
                    throw new IOException("任务与群控缓存不一致");
                var addresses = J.List(J.Get(meta, "addresses")).Select(Convert.ToString).ToList();
                if (!addresses.Contains(address)) addresses.Add(address);
                meta["addresses"] = addresses.ToArray();
                J.Atomic(Path.Combine(root, key + ".json"), J.Write(meta));
            }
        }
        public static void Validate(Dictionary<string, object> command) {
            if (!Bravato.Transfers.TransferIO.Hex(J.S(command, "transfer_id", ""), 32)) throw new ArgumentException("文件任务编号无效");
            // A cancel only needs a valid transfer_id.
            if (J.S(command, "cmd", "") == "cancel_file") return;
            Bravato.Transfers.TransferIO.FileName(J.S(command, "file_name", ""));
            if (J.S(command, "file_source", "") == "url") {
                Bravato.Transfers.TransferIO.Url(J.S(command, "file_url", ""));
            } else if (J.S(command, "file_source", "") != "controller" || !Bravato.Transfers.TransferIO.Hex(J.S(command, "transfer_key", ""), 64)
                || !Bravato.Transfers.TransferIO.Hex(J.S(command, "sha256", ""), 64) || Number(J.Get(command, "file_size"), -1) < 0) throw new ArgumentException("文件来源或校验值无效");
            string target = J.S(command, "save_directory", "");
            // An empty value is allowed. Otherwise the value must start with a drive letter, a
            // colon and a backslash, as in D:\Files. Values such as "D:" or "/tmp", or any value
            // containing control characters, are rejected.
            if (target != "" && (target.Length < 3 || !char.IsLetter(target[0]) || target[1] != ':' || target[2] != '\\' || target.Any(char.IsControl)))
                throw new ArgumentException("客户端保存目录须为本地绝对路径，留空保存到桌面");
        }
        /// <summary>
        /// Returns false only for paths outside /transfers/, leaving those to the caller. Otherwise
        /// it always writes a response and returns true. The query string is ignored.
        /// </summary>
        public bool Serve(System.Net.Sockets.TcpClient client, string target, string headers, bool head) {
            var path = target.Split('?')[0];
            if (!path.StartsWith("/transfers/", StringComparison.Ordinal)) return false;
            var stream = client.GetStream();
            string key = path.Substring("/transfers/".Length);
            Dictionary<string, object> meta;
            // Bad keys, expired or missing metadata, and unlisted client addresses all produce the
            // same 404.
            try {
                lock (gate) {
                    meta = Read(key);
                    if (!J.List(J.Get(meta, "addresses")).Select(Convert.ToString)
                        .Contains(((System.Net.IPEndPoint)client.Client.RemoteEndPoint).Address.ToString()))
                        throw new UnauthorizedAccessException();
                }
            } catch { Reply(stream, "404 Not Found", 0, null); return true; }
            string file = Path.Combine(root, J.S(meta, "sha256", "") + ".bin");
            if (!File.Exists(file)) { Reply(stream, "404 Not Found", 0, null); return true; }
            using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                long size = input.Length, start = 0, end = size - 1;
                bool ranged = false;
                var range = headers.Split(new[] { "\r\n" }, StringSplitOptions.None)
                    .FirstOrDefault(line => line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase));
                if (range != null) {
                    // Only one range of the form bytes=N- or bytes=N-M is accepted. For a
                    // 1000-byte file, bytes=200- gives 200-999 and length 800, bytes=900-5000 is
                    // clamped to 999, and bytes=1000- or a suffix range like bytes=-500 gives 416.
                    var match = Regex.Match(range.Substring(range.IndexOf(':') + 1).Trim(), @"^bytes=(\d+)-(\d*)$");
                    if (!match.Success || !long.TryParse(match.Groups[1].Value, out start)
                        || (match.Groups[2].Value != "" && !long.TryParse(match.Groups[2].Value, out end))
                        || start >= size || end < start) {
                        Reply(stream, "416 Range Not Satisfiable", 0, "Content-Range: bytes */" + size + "\r\n"); return true;
                    }
                    end = Math.Min(end, size - 1);
                    ranged = true;
                }
                // For an empty file, end is -1, so the length is forced to 0. Any range on an
                // empty file already got 416 because start >= 0.
                long length = size == 0 ? 0 : end - start + 1;
                string extra = "Accept-Ranges: bytes\r\nETag: \"" + J.S(meta, "sha256", "") + "\"\r\n";
                if (ranged) extra += "Content-Range: bytes " + start + "-" + end + "/" + size + "\r\n";
                // For HEAD, only the headers are written.
                Reply(stream, ranged ? "206 Partial Content" : "200 OK", length, extra);
                if (!head) {
                    input.Position = start;
                    var buffer = new byte[128 * 1024];
                    while (length > 0) {
                        // Each read is capped at the bytes remaining, so a range stops exactly at
                        // end.
                        int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
                        if (read == 0) break;
                        stream.Write(buffer, 0, read);
                        length -= read;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Every response closes the connection. Error replies send a Content-Length of 0 and no
        /// body.
        /// </summary>
        static void Reply(System.IO.Stream stream, string code, long length, string extra) {
            var bytes = Encoding.ASCII.GetBytes("HTTP/1.1 " + code + "\r\nContent-Type: application/octet-stream\r\nContent-Length: "
                + length + "\r\nCache-Control: private, no-store\r\n" + (extra ?? "") + "Connection: close\r\n\r\n");
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
