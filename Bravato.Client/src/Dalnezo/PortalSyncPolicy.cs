/*
 * Decides when device status goes to a portal and shrinks each upload by sending references or
 * patches against data the server has already acknowledged. Callers check Due or WaitSeconds for
 * timing and call Prepare to build the device list, which stages entries in pending. After that
 * they call Accept with the reply, which commits staged entries into cache under the server's
 * hashes, or Failed, which clears everything and raises the retry backoff. The reply's
 * sync_protocol gates the savings: below 2 every device is sent in full, 2 allows unchanged
 * references, and 3 also allows deltas. Compress gzips a payload only when that makes it smaller,
 * and Viewing reports whether this process owns the foreground window.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace Dalnezo {
    sealed class PortalSyncPolicy {
        /// <summary>
        /// Local hashes the metadata hash plus data JSON, Meta hashes the metadata alone, and
        /// Remote is the server-acknowledged hash. Data is the parsed data used for diffing, and
        /// Full is the time a full upload was last counted from.
        /// </summary>
        sealed class Entry {
            internal string Local;
            internal string Meta;
            internal string Remote;
            internal object Data;
            internal DateTime Full;
        }
        readonly Dictionary<string, Entry> cache = new Dictionary<string, Entry>();
        readonly Dictionary<string, Entry> pending = new Dictionary<string, Entry>();
        /// <summary>
        /// Holds the ids sent in full during the current round, so Accept can restart their
        /// full-upload clock.
        /// </summary>
        readonly HashSet<string> full = new HashSet<string>();
        readonly JavaScriptSerializer parser = new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 128 };
        readonly Func<object, string> json;
        DateTime last = DateTime.MinValue;
        int interval = 3, failures = 0;
        bool force = true, planned = false;
        readonly Random jitter = new Random(Guid.NewGuid().GetHashCode());
        internal PortalSyncPolicy(Func<object, string> serialize) { json = serialize; }
        internal bool Supported { get; private set; }
        internal bool DeltaSupported { get; private set; }
        internal bool Due(DateTime now) {
            // The check is always due before support is known or when forced. A clock that moved
            // backwards (now < last) also counts as due.
            return !Supported || force || now < last || (now - last).TotalSeconds >= interval;
        }
        internal void Force() { force = true; }
        internal void Reset() {
            Supported = DeltaSupported = false;
            cache.Clear(); pending.Clear(); full.Clear(); planned = false;
            last = DateTime.MinValue; interval = 3; force = true;
        }
        internal void Failed() { Reset(); failures = Math.Min(5, failures + 1); }
        internal int RetryMilliseconds {
            // With failures from 1 to 5 the delay is 3000, 6000, 12000, 24000, then 30000 (capped
            // from 48000) ms, plus 0–1000 ms of jitter. With zero failures it is a flat 3000.
            get { return failures == 0 ? 3000 : Math.Min(30000, 3000 << (failures - 1)) + jitter.Next(0, 1001); }
        }
        internal int WaitSeconds(DateTime now) {
            // Only with delta support and the 30-second interval. It gives the seconds until the
            // next due time minus a 3-second margin, clamped to 0–25; for example, last sent 10 s
            // ago gives 30-10-3 = 17.
            return DeltaSupported && interval > 3 && !Due(now) ? Math.Max(0, Math.Min(25, (int)(last.AddSeconds(interval) - now).TotalSeconds - 3)) : 0;
        }
        static string Digest(string value) {
            using (SHA256 digest = SHA256.Create()) return Convert.ToBase64String(digest.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }
        /// <summary>
        /// Removed keys become path plus remove entries, and new or changed keys become path plus
        /// value entries. Nested maps on both sides are recursed; for example, {a:{b:1}} to
        /// {a:{b:2}} yields path [a,b] with value 2.
        /// </summary>
        void Diff(Dictionary<string, object> before, Dictionary<string, object> after, List<string> path, List<object> changes) {
            foreach (string oldKey in before.Keys) if (!after.ContainsKey(oldKey)) {
                List<string> key = new List<string>(path); key.Add(oldKey);
                changes.Add(new Dictionary<string, object> { { "path", key.ToArray() }, { "remove", true } });
            }
            foreach (var item in after) {
                List<string> point = new List<string>(path); point.Add(item.Key);
                object old;
                if (before.TryGetValue(item.Key, out old)) {
                    var oldMap = old as Dictionary<string, object>;
                    var newMap = item.Value as Dictionary<string, object>;
                    // Once the path reaches 12 keys, nested maps stop being recursed and are
                    // compared, and sent, whole.
                    if (oldMap != null && newMap != null && point.Count < 12) { Diff(oldMap, newMap, point, changes); continue; }
                    if (json(old) == json(item.Value)) continue;
                }
                changes.Add(new Dictionary<string, object> { { "path", point.ToArray() }, { "value", item.Value } });
            }
        }
        internal object[] Prepare(IEnumerable<Dictionary<string, object>> devices, DateTime now) {
            // The planned flag tells Accept that pending holds a batch it should commit.
            planned = true; pending.Clear(); full.Clear();
            List<object> output = new List<object>();
            var present = new HashSet<string>();
            foreach (var device in devices) {
                string id = Convert.ToString(device["id"]); present.Add(id);
                // age_seconds and data are excluded, so an age change alone does not alter the
                // metadata hash.
                var meta = new Dictionary<string, object>(device); meta.Remove("age_seconds"); meta.Remove("data");
                string raw = json(device["data"]);
                string metaHash = Digest(json(meta)), localHash = Digest(metaHash + raw);
                // The data is re-parsed from its JSON, so Diff always sees plain dictionaries.
                Entry current = new Entry { Local = localHash, Meta = metaHash, Data = parser.DeserializeObject(raw) };
                pending[id] = current;
                Entry old;
                cache.TryGetValue(id, out old);
                // Reuse also requires the last full upload to be newer than 300 s with deltas or
                // 60 s without, which forces a periodic full send.
                bool reusable = Supported && !force && old != null && old.Meta == metaHash && (now - old.Full).TotalSeconds < (DeltaSupported ? 300 : 60) && now >= old.Full;
                if (reusable && old.Local == localHash) {
                    var reference = new Dictionary<string, object>(meta);
                    reference["age_seconds"] = device.ContainsKey("age_seconds") ? device["age_seconds"] : (object)0;
                    // The device is identical to what the server holds, so only metadata, age and
                    // the server hash are sent.
                    reference["unchanged"] = old.Remote; output.Add(reference); continue;
                }
                if (reusable && DeltaSupported && old.Data is Dictionary<string, object> && current.Data is Dictionary<string, object>) {
                    List<object> changes = new List<object>();
                    Diff((Dictionary<string, object>)old.Data, (Dictionary<string, object>)current.Data, new List<string>(), changes);
                    var patch = new Dictionary<string, object> { { "base", old.Remote }, { "changes", changes.ToArray() } };
                    // A patch is used only with 1–512 changes and only if its JSON plus 32 bytes
                    // is smaller than the full data; otherwise the device falls through to a full
                    // send.
                    if (changes.Count > 0 && changes.Count <= 512 && Encoding.UTF8.GetByteCount(json(patch)) + 32 < Encoding.UTF8.GetByteCount(raw)) {
                        var item = new Dictionary<string, object>(meta);
                        item["age_seconds"] = device.ContainsKey("age_seconds") ? device["age_seconds"] : (object)0;
                        item["delta"] = patch;
                        output.Add(item); continue;
                    }
                }
                output.Add(device); full.Add(id);
            }
            // Cache entries for devices no longer reported are dropped.
            foreach (string stale in Array.FindAll(new List<string>(cache.Keys).ToArray(), delegate(string id) { return !present.Contains(id); })) {
                cache.Remove(stale);
            }
            return output.ToArray();
        }
        internal void Accept(Dictionary<string, object> reply, DateTime now) {
            failures = 0; object value;
            int protocol = reply.TryGetValue("sync_protocol", out value) ? Convert.ToInt32(value) : 0;
            // A server without sync protocol 2 gets full uploads every time.
            if (protocol < 2) { Reset(); return; }
            Supported = true; DeltaSupported = protocol >= 3;
            var acknowledged = reply.TryGetValue("device_hashes", out value) ? value as Dictionary<string, object> : null;
            if (planned) {
                foreach (var item in pending) {
                    object hash;
                    // Only a 64-character hash is accepted. Anything else drops the cache entry,
                    // so that device is sent in full next round.
                    if (acknowledged != null && acknowledged.TryGetValue(item.Key, out hash) && Convert.ToString(hash).Length == 64) {
                        Entry committed = item.Value, previous;
                        // Reference and delta sends keep the earlier full time, and full sends
                        // restart it, so the 60/300 s limit counts from the last full upload.
                        committed.Full = cache.TryGetValue(item.Key, out previous) && !full.Contains(item.Key) ? previous.Full : now;
                        committed.Remote = Convert.ToString(hash);
                        cache[item.Key] = committed;
                    } else cache.Remove(item.Key);
                }
                last = now; force = false;
            }
            int webInterval = reply.TryGetValue("status_interval_seconds", out value) ? Convert.ToInt32(value) : 3;
            // The interval snaps to 3 or 30 seconds; for example, 10 becomes 3 and 45 becomes 30.
            webInterval = webInterval >= 30 ? 30 : 3;
            // A shorter interval makes the next check due right away rather than waiting out the
            // old one.
            if (webInterval < interval) force = true;
            interval = webInterval;
            if (reply.TryGetValue("resync_devices", out value) && value is IEnumerable)
                foreach (object id in (IEnumerable)value) { cache.Remove(Convert.ToString(id)); force = true; }
            // An Accept without a preceding Prepare only updates protocol, interval and resync
            // requests.
            planned = false; pending.Clear(); full.Clear();
        }
        internal static byte[] Compress(byte[] raw, bool enabled, out bool compressed) {
            compressed = false;
            if (!enabled || raw.Length < 1024) return raw;
            using (MemoryStream output = new MemoryStream()) {
                // The stream is left open so the packed bytes can be read after disposing the gzip
                // stream, which writes its trailer.
                using (GZipStream zip = new GZipStream(output, CompressionLevel.Fastest, true)) zip.Write(raw, 0, raw.Length);
                byte[] packed = output.ToArray();
                if (packed.Length >= raw.Length) return raw;
                compressed = true; return packed;
            }
        }
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
        internal static bool Viewing() {
            // This compares the process id owning the foreground window with this process's id.
            uint process; GetWindowThreadProcessId(GetForegroundWindow(), out process);
            return (int)process == Process.GetCurrentProcess().Id;
        }
    }
}
