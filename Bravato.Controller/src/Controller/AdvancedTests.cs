/*
 * Runs an end-to-end self-check of the controller against loopback fixtures and writes one PASS or
 * FAIL line per assertion to the output file. Run creates a unique runtime directory next to that
 * file and gives a fresh Settings five distinct free loopback ports. It then works through access
 * rights, parameter validation, screen decoding, relay fragments, hash history, recovery, task
 * expansion, UDP dispatch, HTTP package serving, dialogs, downloads, self-update and rendering.
 * Each assertion goes through Check, which records into the shared results list and throws on the
 * first failure, so nothing after a failure runs. Many steps reuse the same settings, worker and
 * session that earlier steps left behind, so the order of the steps matters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Bravato.Controller {
    public static class AdvancedTests {
        /// <summary>
        /// Holds one line per Check in call order. Run writes the list out on both the success path
        /// and the failure path, and nothing in this class clears it.
        /// </summary>
        private static readonly List<string> results = new List<string>();
        /// <summary>
        /// Ports already handed out by Port. Skipping them keeps the five settings ports distinct,
        /// even though each candidate's sockets are closed again before it is returned.
        /// </summary>
        private static readonly HashSet<int> fixturePorts = new HashSet<int>();

        /// <summary>
        /// Records the line before throwing, so a failing assertion appears in the report as a FAIL
        /// line. The exception text that Run's catch appends after it carries the same name.
        /// </summary>
        private static void Check(string name, bool ok) {
            results.Add((ok ? "PASS " : "FAIL ") + name);
            if (!ok) throw new Exception(name);
        }

        /// <summary>
        /// Any exception type counts as a rejection, and an action that completes counts as
        /// accepted. An unrelated error inside the action therefore also yields true.
        /// </summary>
        private static bool Reject(Action action) {
            try {
                action();
                return false;
            } catch {
                return true;
            }
        }

        /// <summary>
        /// Random.Next's upper bound is exclusive, so candidates fall in 15000..44999. Seeding from
        /// a Guid hash gives back-to-back calls different sequences instead of a shared clock seed.
        /// </summary>
        private static int Port() {
            Random random = new Random(Guid.NewGuid().GetHashCode());
            for (int attempt = 0; attempt < 200; attempt++) {
                int port = random.Next(15000, 45000);
                if (fixturePorts.Contains(port)) continue;
                // A port counts as free only if both a TCP listener and a UDP socket can bind it
                // on loopback. The using block and the finally release both sockets before the
                // value is returned, so the controller can bind the port later.
                TcpListener tcp = new TcpListener(IPAddress.Loopback, port);
                try {
                    tcp.Start();
                    using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port))) {
                        fixturePorts.Add(port);
                        return port;
                    }
                } catch (SocketException) {
                } finally {
                    tcp.Stop();
                }
            }
            // Reached only after 200 candidates were taken, already issued, or failed to bind. The
            // exception ends Run through its catch.
            throw new IOException("No free TCP/UDP fixture port");
        }

        /// <summary>
        /// Builds a command with "cmd" first and then treats pairs as alternating key and value.
        /// Keys must be strings or the cast throws, an odd count throws on pairs[index + 1], and a
        /// repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, object> Command(string cmd, params object[] pairs) {
            var command = new Dictionary<string, object>{{"cmd", cmd}};
            for (int index = 0; index < pairs.Length; index += 2) command[(string)pairs[index]] = pairs[index + 1];
            return command;
        }

        /// <summary>
        /// Fresh fixture device on every call. Recovery and network tests reassign the local worker
        /// from this so that mutations made by earlier steps do not leak into them; Seen is the
        /// supplied time.
        /// </summary>
        private static Worker Worker(DateTime time) {
            return new Worker {Id = "isolated", Address = "127.0.0.1", Port = 9168, Seen = time,
                Data = Command("broadcast", "worker", "测试矿机", "app_ver", "4.6.1", "running", 1,
                               "speed", 10, "unit", "MH/s", "bill", "fixture", "run_time", 10, "set_autorun", true,
                               "gpu_count", 1, "stats_valid", true)};
        }

        /// <summary>
        /// Builds a 58-byte 1x1 24-bit BMP: a 14-byte file header, a 40-byte info header, then one
        /// pixel row padded to 4 bytes. The fields set are the file size at 2, the pixel offset 54
        /// at 10, header size 40, width 1, height 1, planes 1, 24 bits and an image size of 4. The
        /// pixel is stored as blue, green, red at 54..56.
        /// </summary>
        private static byte[] Bmp(byte red, byte green, byte blue) {
            byte[] image = new byte[58];
            image[0] = (byte)'B'; image[1] = (byte)'M';
            Buffer.BlockCopy(BitConverter.GetBytes(58), 0, image, 2, 4);
            image[10] = 54; image[14] = 40; image[18] = 1; image[22] = 1; image[26] = 1;
            image[28] = 24; image[34] = 4; image[54] = blue; image[55] = green; image[56] = red;
            return image;
        }

        /// <summary>
        /// Works on a clone so the caller's array stays as it was. The patch buffer below is edited
        /// and compressed again, and masking it in place would corrupt the second use.
        /// </summary>
        private static byte[] Compressed(byte[] bytes) {
            byte[] copy = (byte[])bytes.Clone();
            // XORs up to the first eight bytes with index*index (0, 1, 4, 9, 16, 25, 36, 49), so
            // byte 0 is unchanged and byte 1 flips its low bit. The decoder checks below expect to
            // recover the original bitmap from this masked, compressed form.
            for (int index = 0; index < Math.Min(8, copy.Length); index++) copy[index] = (byte)(copy[index] ^ (byte)(index * index));
            return Wire.Compress(copy);
        }

        /// <summary>
        /// Emulates one TCP screen message: a kind byte, a 4-byte payload length in BitConverter
        /// order, then the masked compressed bitmap. For a payload of n bytes the frame is n + 5
        /// bytes.
        /// </summary>
        private static byte[] Frame(byte kind, byte[] bitmap) {
            byte[] payload = Compressed(bitmap);
            byte[] frame = new byte[payload.Length + 5];
            frame[0] = kind;
            Buffer.BlockCopy(BitConverter.GetBytes(payload.Length), 0, frame, 1, 4);
            Buffer.BlockCopy(payload, 0, frame, 5, payload.Length);
            return frame;
        }

        /// <summary>
        /// Keeps the WinForms message loop running through DoEvents every 10 ms until done returns
        /// true or timeout milliseconds pass. Socket callbacks can only reach controls while
        /// messages are pumped.
        /// </summary>
        private static void Pump(Func<bool> done, int timeout = 6000) {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            while (!done() && DateTime.UtcNow < deadline) {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // Tests done once more after the deadline, so a condition that became true during the
            // last sleep still passes. Otherwise the TimeoutException ends Run as a failure.
            if (!done()) throw new TimeoutException("UI operation timed out");
        }

        /// <summary>
        /// Returns 0 when every check passed and 1 after the first failure. The report is written
        /// to output in both cases, as UTF-8 without a byte-order mark.
        /// </summary>
        public static int Run(string output) {
            // Each run gets its own GUID-named folder under "runtime" beside the report. Settings,
            // packages, logs and history from different runs therefore never share files.
            string root = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(output)), "runtime",
                "advanced-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try {
                // Both calls must come before any window is created.
                // SetCompatibleTextRenderingDefault throws once a window exists.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Settings settings = new Settings(root);
                // Every port key gets its own Port call, so the listen, client, log, HTTP and
                // screen endpoints never coincide.
                settings.Update(d => {
                    d["listen_address"] = "127.0.0.1"; d["listen_port"] = Port();
                    d["client_port"] = Port(); d["log_port"] = Port();
                    d["http_port"] = Port(); d["screen_port"] = Port();
                    d["auto_detect_server"] = false;
                });
                // A fixed UTC instant keeps the minute-based history and recovery checks
                // deterministic. The network section later switches to the wall clock.
                DateTime now = new DateTime(2026, 10, 16, 8, 0, 0, DateTimeKind.Utc);
                Worker worker = Worker(now);
                TreeNode[] rights = OriginalResourceTrees.Read("frmRightMgr", "chkRightTree");
                // Expects 14 top-level nodes and 17 nodes when counting one level of children,
                // which means three child nodes across the tree.
                Check("native rights hierarchy has separate start stop and upgrade children", rights.Length == 14 && rights.Sum(n => 1 + n.Nodes.Count) == 17);
                // Rights must match the action name exactly. "start" does not grant "stop", while
                // "upgrade" grants the "upgrade_client" action.
                Check("fine grained rights do not grant adjacent actions",
                      AccessControl.Grants(new[] {"start"}, "start") && !AccessControl.Grants(new[] {"start"}, "stop") &&
                      !AccessControl.Grants(new[] {"parameters"}, "overclock") && AccessControl.Grants(new[] {"upgrade"}, "upgrade_client"));
                // The third argument enables mapping the old broad "mining" right onto "start".
                // Without it the same right grants nothing there.
                Check("legacy broad mining permission maps only during migration",
                      AccessControl.Grants(new[] {"mining"}, "start", true) && !AccessControl.Grants(new[] {"mining"}, "start"));
                // Flattens every group's choice list (Item2) into one array. Single throws if
                // "firewall" is missing or appears twice, and Run reports that as a failure.
                ParameterChoice[] choices = NativeParameters.Groups().SelectMany(g => g.Item2).ToArray();
                // The first native label must map to false and the second to true, the reverse of
                // the setting's wording.
                Check("native disable setting inverts the wire boolean", !(bool)NativeParameters.Value(choices.Single(p => p.Key == "firewall"), "是") && (bool)NativeParameters.Value(choices.Single(p => p.Key == "firewall"), "否"));
                Check("overclock fields cannot enter generic settings", Reject(() => Commands.Validate(Command("set", "oc_core", 100), false)));
                // Both 7 and 4096 must be refused. The values in between are not probed here.
                Check("virtual memory native minimum and upper bound", Reject(() => Commands.Validate(Command("set_vmem", "vmem_size", 7), false)) && Reject(() => Commands.Validate(Command("set_vmem", "vmem_size", 4096), false)));
                Check("system command rejects embedded NUL", Reject(() => Commands.Validate(Command("exec", "str", "echo\0bad"), false)));
                byte[] magic = Commands.MagicPacket("01:23:45:67:89:ab");
                // A wake-on-LAN packet is six 0xFF bytes followed by the MAC repeated 16 times,
                // which is 6 + 16 * 6 = 102 bytes. BitConverter.ToString yields uppercase,
                // hyphen-separated pairs, hence the expected "01-23-45-67-89-AB".
                Check("wake-on-LAN complete magic packet", magic.Length == 102 && magic.Take(6).All(b => b == 0xff) && Enumerable.Range(0, 16).All(i => BitConverter.ToString(magic, 6 + i * 6, 6) == "01-23-45-67-89-AB"));
                Check("wake-on-LAN invalid MAC rejected", Reject(() => Commands.MagicPacket("00:00:00:00:00:00")));

                // Independent screen stream decoder: full BMP plus rectangular update.
                using (var frames = new ScreenFrames()) {
                    // Kind 1 carries a whole bitmap. The ScreenFrames instance keeps the latest
                    // image between Apply calls, and the kind 2 updates below depend on that.
                    using (Bitmap full = frames.Apply(1, Compressed(Bmp(255, 0, 0)))) {
                        Check("native compressed full BMP frame", full.Width == 1 && full.Height == 1 && full.GetPixel(0, 0).R == 255);
                    }
                    // The update payload is 74 bytes: a 16-byte header followed by the 58-byte BMP
                    // at offset 16. The 32-bit fields at offsets 8 and 12 are set to 1, and the
                    // first eight bytes stay zero.
                    byte[] patch = new byte[74];
                    Buffer.BlockCopy(BitConverter.GetBytes(1), 0, patch, 8, 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(1), 0, patch, 12, 4);
                    Buffer.BlockCopy(Bmp(0, 255, 0), 0, patch, 16, 58);
                    using (Bitmap updated = frames.Apply(2, Compressed(patch))) Check("native rectangle update replaces pixel", updated.GetPixel(0, 0).G == 255);
                    // Changes the field at offset 8 from 1 to 2. The check expects this to place
                    // the update outside the 1x1 image.
                    patch[8] = 2;
                    Check("out-of-bounds screen update rejected", Reject(() => frames.Apply(2, Compressed(patch))));
                    // An empty payload must not replace the image. The green pixel from the
                    // earlier accepted update is still expected.
                    using (Bitmap preserved = frames.Apply(2, Compressed(new byte[0]))) Check("malformed update preserves previous image", preserved.GetPixel(0, 0).G == 255);
                    // The header declares kind 1 and a length of 0x7FFFFFFF (bytes ff ff ff 7f,
                    // little-endian), with nothing after it. Read must throw from the length alone
                    // instead of allocating about 2 GB.
                    Check("oversized screen payload rejected before allocation", Reject(() => frames.Read(new MemoryStream(new byte[] {1, 0xff, 0xff, 0xff, 0x7f}))));
                }
                // 22136 is 0x5678. The vector is therefore the kind byte followed by two
                // little-endian 16-bit values: 0B, 34 12, 78 56.
                Check("native mouse/key five-byte vectors", BitConverter.ToString(ScreenFrames.Input(11, 0x1234, 22136)) == "0B-34-12-78-56" && BitConverter.ToString(ScreenFrames.Input(18, 0x41, 0)) == "12-41-00-00-00");

                ScreenFragments fragments = new ScreenFragments();
                byte[] image = Compressed(Bmp(10, 20, 30));
                int split = image.Length / 2;
                // The variable names are swapped on purpose: "second" holds the first half with
                // index 1, and "first" holds the tail with index 2 and is delivered first. For an
                // image of L bytes the split is L/2.
                byte[] second = Fragment(1, 42, 1, 2, image.Take(split).ToArray());
                byte[] first = Fragment(1, 42, 2, 2, image.Skip(split).ToArray());
                // Index 2 alone leaves serial 42 incomplete. One second later, Missing reports
                // exactly one absent piece.
                Check("relay out-of-order fragments wait for missing piece", fragments.Add(first, now) == null && fragments.Missing(now.AddSeconds(1)) == 1);
                // A self-contained kind 2 fragment with serial 43 must return null while the kind
                // 1 frame with serial 42 is still waiting.
                Check("relay partial frames cannot erase incomplete full frame", fragments.Add(Fragment(2, 43, 1, 1, new byte[] {1}), now) == null);
                // Adding index 1 completes serial 42. The result is a tuple of kind and payload,
                // joined by index and not by arrival order.
                var completed = fragments.Add(second, now.AddSeconds(1));
                Check("relay compressed frame reassembles in index order", completed != null && completed.Item1 == 1 && completed.Item2.SequenceEqual(image));
                // Re-sending an already completed fragment, or a full frame with the older serial
                // 41, must both return null.
                Check("relay duplicate and old frames are ignored", fragments.Add(second, now) == null && fragments.Add(Fragment(1, 41, 1, 1, image), now) == null);
                Check("relay forged size and invalid fragment index rejected",
                      Reject(() => fragments.Add(new byte[36], now)) && Reject(() => fragments.Add(Fragment(1, 44, 0, 2, image), now)));
                // The relay input packet opens with the same four-byte marker as Fragment, then
                // kind 18 at byte 4 and 0x41 as a 16-bit value at byte 6. Bytes 10 and 11 are 01
                // 01, and the fourth argument lands in byte 10, as 3 shows for kind 103.
                Check("native relay key and retransmit request header", BitConverter.ToString(ScreenFragments.Input(18, 0x41, 0, 0).Take(12).ToArray()) == "E4-E3-F4-F3-12-00-41-00-00-00-01-01" && ScreenFragments.Input(103, 0, 0, 3)[10] == 3);

                AccessControl access = new AccessControl(settings);
                access.SaveUser("1", "管理员", "test-password", new[] {"admin"});
                access.SaveUser("2", "查看者", "test-password", new string[0]);
                // Logging out first means the following Login is tested from a signed-out state,
                // not from the session SaveUser may have opened.
                access.Logout();
                Check("login requires correct password", !access.Login("1", "wrong", now) && access.Login("1", "test-password", now));
                Check("last admin cannot be removed", Reject(() => access.Delete("1")));
                // User 1 is the only admin. Saving it with an empty rights list must throw even
                // though the other fields are valid.
                Check("last admin cannot lose admin permission", Reject(() => access.SaveUser("1", "管理员", "", new string[0])));
                access.Login("2", "test-password", now);
                // With the rights-less user signed in, actions are denied, and SaveUser must throw
                // when a non-admin tries to grant admin.
                Check("viewer cannot issue commands or change users", !access.Can("actExec") && !access.Can("actStartBatch") && !access.Can("actExport") && Reject(() => access.SaveUser("3", "Other", "test-password", new[] {"admin"})));
                access.Logout(); Check("locked session rejects mutations", !access.Can("N15"));
                // Signing the admin back in leaves an admin session for the rest of Run, including
                // the rights dialog rendered at the end.
                access.Login("1", "test-password", now);
                string persisted = File.ReadAllText(settings.FileName);
                // The raw settings file must not contain the password text anywhere.
                Check("passwords never stored in plaintext", !persisted.Contains("test-password"));

                HashHistory history = new HashHistory(settings);
                settings.Update(d => d["target_hash"] = true);
                // The target of 12 is taken in the worker's unit at that moment, MH/s. The check
                // expects it back as 0.012 once the worker reports in GH/s.
                history.Target(worker, 12);
                history.Sample(new[] {worker}, now);
                worker.Seen = now.AddMinutes(1);
                worker.Data["speed"] = 0.02;
                worker.Data["unit"] = "GH/s";
                // The two samples are 10 MH/s and 0.02 GH/s, which is 20 MH/s. Their mean of 15
                // MH/s must appear as avg_speed 0.015 in the worker's latest unit, GH/s.
                history.Sample(new[] {worker}, now.AddMinutes(1));
                history.Enrich(new[] {worker}, now.AddMinutes(1));
                Check("history normalizes units and computes daily average", Math.Abs(J.D(worker.Data, "target_speed", 0) - 0.012) < 1e-9 && Math.Abs(J.D(worker.Data, "avg_speed", 0) - 0.015) < 1e-9);
                history.Save();
                // A new HashHistory reading the same settings root must load both samples that
                // Save wrote.
                Check("history restores across controller restarts", new HashHistory(settings).Samples(worker.Id).Count == 2);

                Recovery recovery = new Recovery(settings);
                settings.Update(d => d["no_speed_action"] = 2);
                // A fresh fixture resets the worker that the history steps changed, since recovery
                // must see a zero speed in MH/s from a known Seen time.
                worker = Worker(now);
                worker.Data["speed"] = 0;
                // At zero minutes of no speed, nothing may be issued yet.
                Check("no-speed recovery waits full five minutes", recovery.Evaluate(new[] {worker}, now).Count == 0);
                worker.Seen = now.AddMinutes(5);
                var commands = recovery.Evaluate(new[] {worker}, now.AddMinutes(5));
                // Each result is a pair whose Item2 is the command dictionary. After five minutes
                // exactly one "reboot_app" is expected.
                Check("five-minute recovery restarts software", commands.Count == 1 && J.S(commands[0].Item2, "cmd") == "reboot_app");
                worker.Seen = now.AddMinutes(6);
                // One minute after the restart, the same condition must not produce a second
                // command.
                Check("recovery cooldown prevents repeated restarts", recovery.Evaluate(new[] {worker}, now.AddMinutes(6)).Count == 0);
                worker.Seen = now;
                // Seen stays at the start while the clock is an hour later. A worker that stale
                // must produce no commands.
                Check("offline device cannot trigger recovery", recovery.Evaluate(new[] {worker}, now.AddHours(1)).Count == 0);

                // A stopped client is restarted, then receives the current task on first start and after each software restart.
                settings.Update(d => {
                    d["auto_task"] = true;
                    // The saved task is keyed by the worker id, so Recovery only looks it up for
                    // that device.
                    d["worker_tasks"] = new Dictionary<string, object> {{worker.Id, Command("start")}};
                });
                worker.Data["running"] = 0; worker.Seen = now.AddHours(2);
                // A new Recovery starts with no memory of this worker, so its next evaluation
                // counts as a first start.
                recovery = new Recovery(settings);
                // The first evaluation after startup sends the task once. Ten seconds later the
                // same state sends nothing.
                Check("task is sent on new client startup only", recovery.Evaluate(new[] {worker}, worker.Seen).Count == 1 && recovery.Evaluate(new[] {worker}, worker.Seen.AddSeconds(10)).Count == 0);
                // SoftwareStarted marks a client restart, so the next evaluation two minutes later
                // must send the saved task again.
                recovery.SoftwareStarted(worker.Id); worker.Seen = worker.Seen.AddMinutes(2);
                Check("software restart log reapplies saved task", recovery.Evaluate(new[] {worker}, worker.Seen).Count == 1);

                Dictionary<string, object> multi = Command("start_batch", "task_options", new Dictionary<string, object> {
                    {"backups", new object[] {new Dictionary<string, object> {{"template", ""}, {"server", "backup:443"}, {"scheme", "ssl://"}}}}});
                worker.Data["backup_pool_supported"] = true;
                Catalog.ExpandTask(multi, worker);
                Check("single-pool backup sent as structured endpoint", J.S(multi, "backup_pool_server") == "ssl://backup:443" && J.S(multi, "params") == "");
                var multiTarget = Command("start_batch", "task_options", new Dictionary<string, object> {
                    {"backups", new object[] {
                        new Dictionary<string, object> {{"server", "third:3"}, {"scheme", "ssl://"}},
                        new Dictionary<string, object> {{"server", "second:2"}}
                    }}});
                // J.Clone lets the failing call mutate a copy, so multiTarget is still intact for
                // the supported expansion below.
                Check("multi-pool request refuses single-pool client", Reject(() => Catalog.ExpandTask(J.Clone(multiTarget), worker)));
                worker.Data["multi_backup_pool_supported"] = true;
                Catalog.ExpandTask(multiTarget, worker);
                Check("multi-pool command preserves checked order", J.S(multiTarget, "backup_pool_server") == "ssl://third:3,second:2" && J.S(multiTarget, "params") == "");
                // Removing both support flags forces the template path in the next expansion.
                worker.Data.Remove("multi_backup_pool_supported");
                worker.Data.Remove("backup_pool_supported");
                Dictionary<string, object> templated = Command("start_batch", "params", "--base", "wallet", "wallet", "task_options", new Dictionary<string, object> {{"backups", new object[] {new Dictionary<string, object> {{"template", "-pool2 {server} -user {wallet}.{worker}"}, {"server", "backup:123"}}}}, {"dual_template", "-o2 {dserver} -u2 {dwallet}.{worker}"}, {"dual_server", "dual:456"}, {"dual_wallet", "dual-wallet"}});
                Catalog.ExpandTask(templated, worker);
                // Each template is filled with the backup or dual values and the worker's "worker"
                // name, then appended to "--base" with spaces. task_options must be gone
                // afterwards.
                Check("dual and backup templates use each target worker", J.S(templated, "params") == "--base -pool2 backup:123 -user wallet.测试矿机 -o2 dual:456 -u2 dual-wallet.测试矿机" && !templated.ContainsKey("task_options"));
                Dictionary<string, object> dualMain = Command("start_batch", "pool_server", "main:789", "task_options", new Dictionary<string, object> {{"dual_template", "-o {server} -o2 {dserver}"}, {"dual_server", "dual:456"}});
                Catalog.ExpandTask(dualMain, worker);
                // Inside the dual template, {server} takes the command's own pool_server and
                // {dserver} takes the dual server.
                Check("dual template's {server} is the main pool", J.S(dualMain, "params") == "-o main:789 -o2 dual:456");

                Fleet fleet = new Fleet(settings);
                LogBook logs = new LogBook(root);
                Catalog catalog = new Catalog(settings, false);
                // This worker is stamped with the wall clock, not the fixed test instant.
                worker = Worker(DateTime.UtcNow);
                var identityArrival = J.Clone(worker.Data);
                identityArrival["pcid"] = worker.Id;
                // Feeding the fleet a broadcast with pcid from the loopback client port records
                // where this worker lives, so Dispatch can address it by id.
                fleet.Receive(identityArrival, new IPEndPoint(IPAddress.Loopback, J.I(settings.Snapshot(), "client_port")), false);
                // The peer socket is bound to client_port, so it receives whatever the controller
                // sends to the endpoint recorded above.
                using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, J.I(settings.Snapshot(), "client_port")))) {
                    using (Network network = new Network(settings, fleet, logs, catalog)) {
                        network.Start();
                        // A receive that waits longer than two seconds throws SocketException.
                        // That exception is not caught by the loop, so it ends Run as a failure.
                        peer.Client.ReceiveTimeout = 2000;
                        var results2 = network.Dispatch(new[] {worker.Id}, Command("set", "adv_params", "--unchanged-autorun"));
                        Dictionary<string, object> packet = null; IPEndPoint remote = null;
                        // Dispatch can receive an earlier passive rediscovery before its own sent result.  Consume
                        // datagrams until the command packet exists, using the client's native set name.
                        for (int attempt = 0; attempt < 10; attempt++) {
                            try {
                                // Datagrams that do not decode are skipped. If ten tries pass
                                // without a "set" command, packet holds the last decoded one and
                                // the check fails.
                                packet = Wire.Decode(peer.Receive(ref remote));
                                if (J.S(packet, "cmd") == "set") break;
                            } catch (InvalidDataException) {
                            }
                        }
                        // The fixture reports set_autorun true, so the outgoing "set" must carry
                        // autorun true along with the unchanged adv_params.
                        Check("native set preserves autorun and parameter field", J.B(results2[0], "sent") && J.B(packet, "autorun") && J.S(packet, "adv_params") == "--unchanged-autorun");
                        Packages packages = new Packages(settings);
                        byte[] payload = Encoding.UTF8.GetBytes("isolated package bytes"); string hash;
                        using (MD5 md5 = MD5.Create()) hash = BitConverter.ToString(md5.ComputeHash(payload)).Replace("-", "").ToLowerInvariant();
                        // Stages a package the way the HTTP server expects: "<md5>.bak" holds the
                        // bytes and "<md5>.client.json" marks its type. The md5 is lowercase hex
                        // with no separators.
                        string packageRoot = Path.Combine(root, "packages"); File.WriteAllBytes(Path.Combine(packageRoot, hash + ".bak"), payload); J.Atomic(Path.Combine(packageRoot, hash + ".client.json"), "{}");
                        string url = "http://127.0.0.1:" + J.I(settings.Snapshot(), "http_port");
                        using (WebClient client = new WebClient()) {
                            Check("native queryfile accepts staged matching package type", client.DownloadString(url + "/queryfile?type=client&hash=" + hash) == "OK");
                            Check("native hash.bak serves exact staged package bytes", client.DownloadData(url + "/" + hash + ".bak").SequenceEqual(payload));
                            // WebClient throws WebException on any non-success status, which is
                            // how a refusal from the server is detected here.
                            Check("queryfile rejects mismatched package type", Reject(() => client.DownloadData(url + "/queryfile?type=driver&hash=" + hash)));
                            // %2e%2e is a percent-encoded parent segment. It must not reach the
                            // settings file in the runtime root.
                            Check("HTTP refuses traversal into settings", Reject(() => client.DownloadData(url + "/%2e%2e/bravato_server.cfg")));
                        }
                    }
                }

                using (WorkerSettingsDialog dialog = new WorkerSettingsDialog(worker, null)) {
                    // Pressing the confirm button with no edits must leave only the "cmd" entry in
                    // the resulting command.
                    dialog.Show(); Application.DoEvents(); dialog.View.Get<Button>("BitBtn1").PerformClick();
                    Check("unchanged device settings send no changes", dialog.Command.Count == 1);
                }
                using (WorkerSettingsDialog dialog = new WorkerSettingsDialog(worker, null)) {
                    // After renaming, the command holds exactly "cmd" and "worker".
                    dialog.Show(); Application.DoEvents(); dialog.View.TextOf("edtWorker", "另一个矿工"); dialog.View.Get<Button>("BitBtn1").PerformClick();
                    Check("device settings modify only changed fields", dialog.Command.Count == 2 && J.S(dialog.Command, "worker") == "另一个矿工");
                }
                using (SettingsDialog dialog = new SettingsDialog(settings, true, null, null)) {
                    Check("mail checklist and NVIDIA scope controls", dialog.View.Get<CheckListEdit>("cldNotifyOption") != null && !dialog.View.Named["cbHangAction"].Enabled);
                }
                string settingsBefore = File.ReadAllText(settings.FileName);
                // Closing without confirming must leave the settings file byte-for-byte unchanged.
                using (SettingsDialog dialog = new SettingsDialog(settings, true, null, null)) { dialog.View.TextOf("edtMailUser", "unused@example.invalid"); dialog.Close(); }
                Check("cancel settings does not persist edits", File.ReadAllText(settings.FileName) == settingsBefore);

                // Device-owned backup content belongs in start_batch.task_options, not command.params.
                worker.Data["bill"] = catalog.Bills().First();
                // Two saved addresses, only the first with a scheme, test that the start dialog
                // restores both of them in order.
                worker.Data["backup_pool_server"] = "tls://previous.test:3030,other.test:4040";
                using (StartDialog dialog = new StartDialog(settings, catalog, new[]{worker.Id}, worker, false, null)) {
                    var restored = dialog.View.Get<CheckListEdit>("cbBakPool");
                    Check("start dialog restores both custom addresses in saved order", string.Join(",", restored.SelectedText) == J.S(worker.Data, "backup_pool_server"));
                    var all = Command("start_batch", "bill", J.S(worker.Data, "bill"), "corename", J.S(catalog.Cores(J.S(worker.Data, "bill")).First(), "corename"));
                    // Options rebuilds the task from the restored selection. The support flags set
                    // next let ExpandTask emit the structured backup field instead of a template.
                    catalog.Options(all, restored.SelectedText, "", "", "", 0);
                    worker.Data["multi_backup_pool_supported"] = true;
                    worker.Data["backup_pool_supported"] = true; Catalog.ExpandTask(all, worker);
                    Check("restored custom addresses survive LAN task dispatch", J.S(all, "backup_pool_server") == J.S(worker.Data, "backup_pool_server"));
                }
                RemoteLoopback(settings, worker);
                RelayLoopback(settings, fleet, logs, catalog, worker);
                DownloadTests(settings);
                // The update archive reuses the running executable's bytes under "release/". Its
                // manifest lists the path without that prefix, with the byte count and the SHA-256
                // of the bytes.
                string upgradeZip = Path.Combine(root, "self-update.zip"); byte[] current = File.ReadAllBytes(Application.ExecutablePath);
                using (ZipArchive zip = ZipFile.Open(upgradeZip, ZipArchiveMode.Create)) {
                    using (Stream stream = zip.CreateEntry("release/bravato-controller.exe").Open()) stream.Write(current, 0, current.Length);
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry("release/FILES-SHA256.json").Open())) writer.Write(J.Write(new object[] { new Dictionary<string, object> { {"path", "bravato-controller.exe"}, {"bytes", current.Length}, {"sha256", SelfUpdate.Sha256(current)} } }));
                }
                // Prepare returns a directory, and the check requires the executable to exist
                // inside it.
                string upgrade = SelfUpdate.Prepare(upgradeZip, root, null);
                Check("replica self-update validates manifest and executable identity", File.Exists(Path.Combine(upgrade, "bravato-controller.exe")));
                string evilZip = Path.Combine(root, "invalid-update.zip");
                // This archive has only a manifest, and its path climbs out with "../" toward the
                // user data settings file. Prepare must throw.
                using (ZipArchive zip = ZipFile.Open(evilZip, ZipArchiveMode.Create)) using (StreamWriter writer = new StreamWriter(zip.CreateEntry("FILES-SHA256.json").Open())) writer.Write("[{\"path\":\"../userdata/bravato_server.cfg\",\"bytes\":0,\"sha256\":\"bad\"}]");
                Check("self-update rejects data overwrite and zip traversal", Reject(() => SelfUpdate.Prepare(evilZip, root, null)));
                // With smtp_security set to "none", Send must throw instead of authenticating. The
                // password is wrapped by Secrets.Protect the way real settings store it.
                Check("mail refuses plaintext authentication", Reject(() => MailSender.Send(new Dictionary<string, object> {{"smtp_security", "none"}, {"mail_user", "nobody@example.invalid"}, {"mail_password", Secrets.Protect("test")}}, "test", "test")));

                // The other suites receive this Check, so their lines share the report and their
                // first failure aborts Run.
                FleetOverviewTests.Run(Check); WorkerNameTests.Run(Check); OsMaintenanceReceiptTests.Run(Check); PortalConnectionTests.Run(Check, settings); PortalHostTelemetryTests.Run(Check, settings);
                // The rendered dialog images go to a folder beside the report, not into the
                // per-run runtime root.
                string artefacts = Path.Combine(Path.GetDirectoryName(output), "evidence-v02"); Directory.CreateDirectory(artefacts);
                using (WorkerSettingsDialog dialog = new WorkerSettingsDialog(worker, null)) Program.Render(dialog, Path.Combine(artefacts, "worker-settings.png"));
                using (BatchParameterDialog batch = new BatchParameterDialog(null, false, null)) Program.Render(batch, Path.Combine(artefacts, "batch-parameter.png"));
                using (RightsDialog rightsDialog = new RightsDialog(access)) Program.Render(rightsDialog, Path.Combine(artefacts, "permissions.png"));
                using (HistoryDialog dialog = new HistoryDialog(history, worker)) Program.Render(dialog, Path.Combine(artefacts, "history.png"));
            } catch (Exception ex) {
                results.Add(ex.ToString());
                // The report's directory may not exist yet, so it is created before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
                File.WriteAllLines(output, results, new UTF8Encoding(false));
                return 1;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
            File.WriteAllLines(output, results, new UTF8Encoding(false));
            return 0;
        }

        /// <summary>
        /// Builds a relay datagram: a 36-byte header, then the payload. The header holds the marker
        /// at 0..3, kind at 4, serial at 6..9, a one-byte index at 10, a one-byte count at 11, and
        /// the low two bytes of the payload length at 34..35. Bytes 12..33 stay zero unless a
        /// caller fills them, as RelayLoopback does with the account at 16.
        /// </summary>
        private static byte[] Fragment(byte kind, uint serial, int index, int count, byte[] payload) {
            byte[] datagram = new byte[36 + payload.Length];
            Buffer.BlockCopy(new byte[] {0xE4, 0xE3, 0xF4, 0xF3}, 0, datagram, 0, 4); datagram[4] = kind;
            Buffer.BlockCopy(BitConverter.GetBytes(serial), 0, datagram, 6, 4); datagram[10] = (byte)index; datagram[11] = (byte)count;
            Buffer.BlockCopy(BitConverter.GetBytes(payload.Length), 0, datagram, 34, 2);
            Buffer.BlockCopy(payload, 0, datagram, 36, payload.Length);
            return datagram;
        }

        /// <summary>
        /// One-shot HTTP server on an OS-assigned port. It answers the first connection with 200
        /// and the given bytes, whatever the path, then closes. If no client ever connects,
        /// stopping the listener makes AcceptTcpClient throw and Dispose rethrows it, so each
        /// fixture expects exactly one request.
        /// </summary>
        private sealed class FixtureHttp : IDisposable {
            private readonly TcpListener listener;
            private readonly Task task;
            public readonly string Url;
            public FixtureHttp(byte[] bytes) {
                listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
                task = Task.Run(() => {
                    using (TcpClient client = listener.AcceptTcpClient()) {
                        client.ReceiveTimeout = 3000; NetworkStream stream = client.GetStream();
                        StringBuilder request = new StringBuilder();
                        // Reads one byte at a time until the blank line that ends the headers, or
                        // 8192 characters. A closed connection before that throws.
                        while (request.Length < 8192 && !request.ToString().EndsWith("\r\n\r\n")) {
                            int value = stream.ReadByte(); if (value < 0) throw new EndOfStreamException(); request.Append((char)value);
                        }
                        byte[] headers = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
                        stream.Write(headers, 0, headers.Length); stream.Write(bytes, 0, bytes.Length);
                    }
                });
            }
            /// <summary>
            /// Stopping first releases a pending accept. A task still running after three seconds
            /// is reported as a timeout.
            /// </summary>
            public void Dispose() { listener.Stop(); if (!task.Wait(3000)) throw new TimeoutException("HTTP fixture did not exit"); }
        }

        /// <summary>
        /// Stages packages over HTTP from loopback fixtures and checks digest handling, the
        /// installer command fields and the metadata filtering. It then continues with the Linux OS
        /// update cases.
        /// </summary>
        private static void DownloadTests(Settings settings) {
            byte[] content = Encoding.UTF8.GetBytes("isolated installation package fixture"); string hash;
            using (MD5 md5 = MD5.Create()) hash = BitConverter.ToString(md5.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
            Packages packages = new Packages(settings);
            using (FixtureHttp server = new FixtureHttp(content)) {
                Dictionary<string, object> row = new Dictionary<string, object> {
                    {"hash", hash}, {"ext", "exe"}, {"url", server.Url + "/fixture"}, {"params", "/quiet"},
                    {"company", "n"}, {"reboot", true}, {"name", "Fixture"}, {"exe", "fixture.exe"}};
                bool progress = false;
                // The callback overwrites progress on every report, so only the final report
                // decides it. That report must show n and total both equal to the content length.
                string path = packages.Stage("driver", row, CancellationToken.None, (n, total) => progress = n == content.Length && total == content.Length);
                Dictionary<string, object> command = packages.Command("driver", row);
                // The staged file must hold exactly the served bytes, and Resolve must map the
                // hash and type to that same path.
                Check("driver download checks digest before publishing", File.ReadAllBytes(path).SequenceEqual(content) && packages.Resolve(hash, "driver") == path && progress);
                Check("driver command preserves native installer fields", J.S(command, "cmd") == "install_app" && J.S(command, "cmdstr") == "/quiet" && J.B(command, "reboot") && J.I(command, "httpport") == J.I(settings.Snapshot(), "http_port"));
            }
            string wrongHash = new string('0', 32);
            // The served bytes cannot match a digest of 32 zeros. Staging must throw, Resolve must
            // find nothing, and no *.part file may remain in the packages directory.
            using (FixtureHttp server = new FixtureHttp(content)) Check("wrong package digest never becomes downloadable", Reject(() => packages.Stage("client", new Dictionary<string, object> {{"hash", wrongHash}, {"ext", "zip"}, {"url", server.Url + "/fixture"}}, CancellationToken.None, null)) && packages.Resolve(wrongHash, null) == null && !Directory.GetFiles(Path.Combine(settings.Root, "packages"), "*.part").Any());
            byte[] list = Encoding.UTF8.GetBytes("[{\"ver\":\"NVIDIA\",\"company\":\"n\",\"os\":0},{\"ver\":\"AMD\",\"company\":\"a\",\"os\":0},{\"ver\":\"Linux\",\"os\":1}]");
            using (FixtureHttp server = new FixtureHttp(list)) {
                // Pointing cloud_url at the fixture makes List fetch the three metadata rows from
                // it. Only the NVIDIA Windows row may come back.
                settings.Update(d => d["cloud_url"] = server.Url);
                var rows = packages.List("driver", false, new CancellationToken());
                Check("native driver metadata filters NVIDIA Windows", rows.Count == 1 && J.S(rows[0], "ver") == "NVIDIA");
            }
            LinuxPackages(settings, packages, content, hash);
        }

        /// <summary>
        /// Checks how Linux and Windows targets are told apart and that an OS package keeps its
        /// version and hash. It also checks that the OS list and the driver list stay separate.
        /// </summary>
        private static void LinuxPackages(Settings settings, Packages packages, byte[] content, string hash) {
            Worker updating = new Worker{Data = new Dictionary<string, object>{{"app_ver", "0.7.0"}, {"update_state", "downloading"}, {"update_progress", 42}}};
            // Column 26 of the fleet grid must show the 42% progress, and the failed state must
            // show its failure text.
            Check("OS update progress and failure visible in version column", FleetGrid.Value(updating, 26).Contains("42%") && FleetGrid.UpdateText(new Dictionary<string, object>{{"update_state", "failed"}}).Contains("失败"));
            Worker linux = new Worker{Data = new Dictionary<string, object>{{"os", 1}}};
            Worker windows = new Worker{Data = new Dictionary<string, object>{{"os", 0}}};
            // LinuxTargets is true for all-Linux selections, false for all-Windows ones, and
            // throws for a mix.
            Check("OS upgrades reject mixed platform selection", Packages.LinuxTargets(new[]{linux}) && !Packages.LinuxTargets(new[]{windows}) && Reject(() => Packages.LinuxTargets(new[]{linux, windows})));
            // Round-tripping through Wire.Encode and Wire.Decode gives "os" the form it has when a
            // real client reports it as a boolean.
            Worker nativeLinux = new Worker{Data = Wire.Decode(Wire.Encode(new Dictionary<string, object>{{"os", true}, {"app_ver", "0.8.11"}}))};
            Worker nativeWindows = new Worker{Data = new Dictionary<string, object>{{"os", false}}};
            Check("native boolean Linux report selects OS update list", Packages.LinuxTargets(new[]{nativeLinux}) && Packages.LinuxTargets(new[]{nativeLinux, linux}));
            Check("native boolean mixed targets cannot receive Windows update", !Packages.LinuxTargets(new[]{nativeWindows}) && Reject(() => Packages.LinuxTargets(new[]{nativeLinux, windows})) && Reject(() => Packages.LinuxTargets(new[]{linux, nativeWindows})));
            // Appending " Linux" makes this a different package, so its MD5 differs from the
            // driver package staged earlier.
            content = content.Concat(Encoding.UTF8.GetBytes(" Linux")).ToArray(); string osHash; using (MD5 md5 = MD5.Create()) osHash = BitConverter.ToString(md5.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
            using (FixtureHttp server = new FixtureHttp(content)) {
                Dictionary<string, object> row = new Dictionary<string, object> {{"os", 1}, {"ver", "0.7.0"}, {"hash", osHash}, {"ext", "deb"}, {"url", server.Url + "/client.deb"}};
                packages.Stage("client", row, CancellationToken.None, null);
                Dictionary<string, object> command = packages.Command("client", row);
                // ValidatePackage must accept the generated update command. A throw here ends Run.
                Packages.ValidatePackage(command);
                Check("OS update preserves selected version and package hash", J.S(command, "cmd") == "start_update" && J.S(command, "version") == "0.7.0" && J.S(command, "hash") == osHash && J.S(command, "ext") == "deb");
                // The same row, whose os is 1, must not stage as a Windows driver.
                Check("OS package cannot become Windows driver", Reject(() => packages.Stage("driver", row, CancellationToken.None, null)));
            }
            byte[] metadata = Encoding.UTF8.GetBytes("[{\"os\":0,\"ver\":\"4.6.1\",\"ext\":\"exe\"},{\"os\":1,\"ver\":\"0.7.0\",\"ext\":\"deb\"}]");
            using (FixtureHttp server = new FixtureHttp(metadata)) {
                settings.Update(d => d["cloud_url"] = server.Url);
                // With the true argument, only the os 1 row, version 0.7.0, may be listed.
                var rows = packages.List("client", true, new CancellationToken());
                Check("OS version list excludes Windows installers", rows.Count == 1 && J.S(rows[0], "ver") == "0.7.0");
            }
        }

        /// <summary>
        /// The holder socket plays the relay server on an ephemeral loopback port. Settings are
        /// switched to relay mode with an account number and a protected password before the
        /// Network starts.
        /// </summary>
        private static void RelayLoopback(Settings settings, Fleet fleet, LogBook logs, Catalog catalog, Worker worker) {
            using (UdpClient holder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
                int port = ((IPEndPoint)holder.Client.LocalEndPoint).Port;
                settings.Update(d => {
                    d["enable_kwqk"] = true; d["relay_host"] = "127.0.0.1"; d["relay_port"] = port;
                    d["user_name"] = 234567; d["password_dpapi"] = Settings.ProtectPassword("test-password");
                });
                // A copy keeps the caller's worker unchanged while the route, address and port are
                // set to a remote client reached through the relay.
                worker = worker.Copy(); worker.Route = "relay"; worker.Address = "198.51.100.12"; worker.Port = 53001;
                using (Network network = new Network(settings, fleet, logs, catalog)) {
                    network.Start();
                    using (RelayScreen dialog = new RelayScreen(network, worker)) {
                        // Sending the quality input makes the network emit relay traffic. The loop
                        // below skips datagrams that ScreenFragments.Header does not recognize as
                        // relay headers.
                        dialog.Input(20, 2, 0);
                        holder.Client.ReceiveTimeout = 3000; IPEndPoint from = null; byte[] control;
                        do control = holder.Receive(ref from); while (!ScreenFragments.Header(control));
                        // The control header must carry the account as a 32-bit value at 16, the
                        // client's IPv4 address at 22..25 and its port as a 16-bit value at 26.
                        Check("relay controls carry native account and client endpoint",
                              BitConverter.ToInt32(control, 16) == 234567 && new IPAddress(control.Skip(22).Take(4).ToArray()).ToString() == worker.Address &&
                              BitConverter.ToUInt16(control, 26) == worker.Port);

                        // Bmp(10, 20, 30) stores blue 30, so seeing 30 at the pixel proves this
                        // frame was decoded. The callback disposes each bitmap it is given.
                        bool seen = false; dialog.Frame = b => { seen = b.GetPixel(0, 0).B == 30; b.Dispose(); };
                        byte[] datagram = Fragment(1, 51, 1, 1, Compressed(Bmp(10, 20, 30)));
                        // Writing the account at offset 16 makes the datagram look like it came
                        // from the registered relay session. It is sent back to the endpoint the
                        // controller used.
                        Buffer.BlockCopy(BitConverter.GetBytes(234567), 0, datagram, 16, 4);
                        holder.Send(datagram, datagram.Length, from);
                        Pump(() => seen);
                        Check("registered relay screen packet reaches renderer", seen);

                        long rejected = network.Rejected;
                        // Identical bytes from a new socket, which has a different source port,
                        // must raise the network's Rejected counter instead of rendering.
                        using (UdpClient spoof = new UdpClient()) spoof.Send(datagram, datagram.Length, from);
                        Pump(() => network.Rejected > rejected);
                        Check("screen packets from non-relay source rejected", network.Rejected > rejected);
                    }
                }
                // Relay mode is switched off again before the holder socket closes.
                settings.Update(d => d["enable_kwqk"] = false);
            }
        }

        /// <summary>
        /// The form's send callback receives the screen_ctrl request. A background task then acts
        /// as the client: it connects back, expects the 5-byte quality packet, and writes one kind
        /// 1 frame in 3-byte pieces so the reader must reassemble partial reads.
        /// </summary>
        private static void RemoteLoopback(Settings settings, Worker worker) {
            TcpClient peer = null; Task sender = null;
            using (RemoteScreenForm form = new RemoteScreenForm(worker, settings, command => {
                Check("remote control requests expected reverse connection", J.S(command, "cmd") == "screen_ctrl" && J.I(command, "timeout") == 5000 && J.S(command, "ip") == "127.0.0.1");
                sender = Task.Run(() => {
                    peer = new TcpClient(); peer.Connect(IPAddress.Loopback, J.I(command, "port")); peer.ReceiveTimeout = 5000;
                    byte[] quality = ScreenFrames.ReadExact(peer.GetStream(), 5);
                    if (!quality.SequenceEqual(ScreenFrames.Input(20, 2, 0))) throw new Exception("remote quality packet");
                    byte[] frame = Frame(1, Bmp(10, 20, 30));
                    for (int offset = 0; offset < frame.Length; offset += 3) peer.GetStream().Write(frame, offset, Math.Min(3, frame.Length - offset));
                });
                // Returning true tells the form the request was delivered. The reverse connection
                // then arrives on the port named in the command.
                return true;
            }, null, false)) {
                form.Show();
                // Waits for both the sender task and the picture box image, pumping messages so
                // the form can accept and decode the stream.
                Pump(() => sender != null && sender.IsCompleted && form.View.Controls.OfType<PictureBox>().First().Image != null);
                // Wait rethrows any exception from the sender task, including a wrong quality
                // packet.
                sender.Wait();
                PictureBox screen = form.View.Controls.OfType<PictureBox>().First();
                // The expected red value of 10 comes from Bmp(10, 20, 30).
                Check("chunked reverse TCP screen frame renders", screen.Image.Width == 1 && ((Bitmap)screen.Image).GetPixel(0, 0).R == 10);
                form.ClientSize = new Size(700, 400);

                peer.Close();
                // Closing the client socket must make the form show its hint label. The check then
                // requires the close button, the hidden and disabled screen, and the hidden
                // progress bar.
                Pump(() => form.View.Get<Label>("lblHint").Visible);
                Label status = form.View.Get<Label>("lblHint");
                Check("remote disconnect keeps its close button and stops input", status.Text.StartsWith("远控断开") && form.FormBorderStyle != FormBorderStyle.None && form.Controls.Find("RemoteClose", true).Single().Visible && status.Visible && !screen.Visible && !screen.Enabled && !form.View.Get<ProgressBar>("ProgressBar1").Visible);
                form.Close();
            }
            // TcpListener.Start throws SocketException if the port is still bound, so reaching
            // this Check proves the closed form released screen_port.
            using (new TcpListenerHandle(J.I(settings.Snapshot(), "screen_port"))) Check("remote close releases listener", true);
        }

        private sealed class TcpListenerHandle : IDisposable {
            private readonly TcpListener listener;
            public TcpListenerHandle(int port) { listener = new TcpListener(IPAddress.Loopback, port); listener.Start(); }
            public void Dispose() { listener.Stop(); }
        }
    }
}
