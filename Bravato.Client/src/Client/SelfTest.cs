/*
 * Runs a built-in self-test suite over pool command building, failover, wire encoding, form
 * loading, settings, virtual memory planning, GPU overclock transactions and recovery policy, then
 * writes a pass/fail report. Run creates a unique temporary directory, stores it in a Fixture, and
 * passes each case to Test. Test catches any exception raised by the Equal and Reject assertion
 * helpers, or by the code under test, and records the outcome in a shared static report list and
 * counters. The Fixture methods share that one directory, so settings written by an earlier case
 * are visible to later ones. At the end Run appends a summary line, writes the report through
 * J.Atomic, and returns 1 if any case failed, else 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Client {
public static class SelfTest {
    /// <summary>
    /// Report lines in execution order, each "PASS name" or "FAIL name message"; the summary line
    /// is appended last and the lines are joined with newlines for the output file.
    /// </summary>
    static readonly List<string> report = new List<string>();
    /// <summary>
    /// Incremented once per case by Test; failed alone decides Run's return code.
    /// </summary>
    static int passed, failed;
    /// <summary>
    /// A case passes only if its delegate returns normally. The first failing assertion throws and
    /// unwinds the whole delegate, so later checks in the same case are skipped and only that
    /// exception's message is recorded.
    /// </summary>
    static void Test(string name, Action run) {
        try { run(); passed++; report.Add("PASS " + name); } catch (Exception ex) { failed++; report.Add("FAIL " + name + " " + ex.Message); }
    }
    /// <summary>
    /// Compares with object.Equals on boxed values, so the runtime types must match as well as the
    /// values: Equal(packet[0], (byte)35) passes for a byte 35, but a boxed int 35 would not equal
    /// a boxed byte 35. Two nulls compare equal, which the null-speed and missing-series checks
    /// rely on.
    /// </summary>
    static void Equal(object a, object b) {
        // The first argument is the actual value and the second the expected one, matching the
        // message text.
        if (!Equals(a, b)) throw new Exception("Expected " + b + ", got " + a);
    }
    /// <summary>
    /// Passes if the action throws anything at all, so it cannot tell a deliberate validation
    /// rejection from an unrelated exception.
    /// </summary>
    static void Reject(Action a) {
        bool rejected = false;
        try { a(); } catch { rejected = true; }
        if (!rejected) throw new Exception("Invalid input accepted");
    }
    /// <summary>
    /// Builds a fake engine reading that is running and ready, with the sample timestamp set to
    /// clock in round-trip "o" format and the given speed, for the RecoveryPolicy cases.
    /// </summary>
    static Dictionary<string, object> Reading(DateTime clock, double speed) {
        return new Dictionary<string, object> { { "running", true }, { "ready", true }, { "started_at", "2026-01-01T00:00:00Z" }, { "sample_at", clock.ToString("o") }, { "speed", speed } };
    }
    /// <summary>
    /// Returns 1 if any case failed and 0 otherwise; output is the path the report is written to.
    /// </summary>
    public static int Run(string output) {
        Fixture fixture = new Fixture();
        // A GUID in "N" format (32 hex digits, no hyphens) gives each run its own directory, so
        // concurrent or repeated runs do not share settings files.
        fixture.root = Path.Combine(Path.GetTempPath(), "bravato-replica-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(fixture.root);
        // Each core name selects a backup syntax that BackupPool.Template appends to the template.
        // The {server} placeholder is left for later substitution, and native reports whether a
        // backup fragment was added.
        Test("backup pool templates and input validation", delegate {
            var task = new Dictionary<string, object> { { "pool_server", "first.test:1234" }, { "backup_pool_server", "ssl://backup.test:443" }, { "corename", "peakminer_2.20" } };
            var core = new Dictionary<string, object> { { "task", task } };
            string template = "{exe} -o {server}";
            bool native;
            Equal(BackupPool.Template(core, template, out native), template + " -o ssl://backup.test:443");
            Equal(native, true);
            task["corename"] = "fl4shminer_linux_1.7";
            Equal(BackupPool.Template(core, template, out native), template + " --pool2 ssl://backup.test:443");
            task["corename"] = "onezerominer_1.8";
            Equal(BackupPool.Template(core, template, out native), template + ",ssl://backup.test:443");
            // A core name with no known backup syntax leaves the template unchanged and reports
            // native false.
            task["corename"] = "single_1";
            Equal(BackupPool.Template(core, template, out native), template);
            Equal(native, false);
            // A core-level backup_template overrides the name-based rule, so the same unrecognized
            // core now gets "--second ..." and native true.
            core["backup_template"] = "--second {server}";
            Equal(BackupPool.Template(core, template, out native), template + " --second ssl://backup.test:443");
            Equal(native, true);
            // An empty backup server yields no fragment and native false, even though
            // backup_template is still set.
            task["backup_pool_server"] = "";
            Equal(BackupPool.Template(core, template, out native), template);
            Equal(native, false);
            // Validate must reject a backup that equals the main pool once scheme and letter case
            // are ignored, and an entry that carries extra command-line text after the address.
            Reject(delegate { BackupPool.Validate("stratum+tcp://FIRST.test:1234", "first.test:1234"); });
            Reject(delegate { BackupPool.Validate("other:33 --flag", "first.test:1234"); });
        });
        // The comma-joined backup list is expected only from release 0.2.31 onward. The release
        // table maps each core name to the native flag expected for it.
        Test("odbminer native pool list starts at release 0.2.31", delegate {
            var task = new Dictionary<string, object> { { "pool_server", "tcp://one.test:444" }, { "backup_pool_server", "ssl://two.test:555" }, { "corever", 999 }, { "wallet", "wallet" } };
            var core = new Dictionary<string, object> { { "task", task }, { "exe", "C:\\test\\miner.exe" }, { "template", "\"{exe}\" -o \"{server}\" -u {wallet} -w {worker}" }, { "backup_template", "--unused {server}" } };
            var settings = new Dictionary<string, object> { { "worker", "rig01" } };
            // Versions are expected to compare numerically per component: 0.2.9 is below 0.2.31
            // because 9 < 31, although "0.2.9" sorts after "0.2.31" as text, and 0.10.0 qualifies
            // because 10 > 2. A pre-release suffix and an unparsable version do not qualify.
            var releases = new Dictionary<string, bool> { { "odbminer_0.2.9", false }, { "odbminer_0.2.30", false }, { "odbminer_unknown", false }, { "odbminer_0.2.31-rc1", false }, { "odbminer_0.2.31", true }, { "odbsminer_0.2.32", true }, { "odbminer_0.10.0", true }, { "odbminer_1.0.0", true } };
            bool native;
            // Every row checks both the native flag and the full command from Catalog.Command. The
            // core's "--unused" backup_template never appears in any expected command, so for
            // these names the version rule alone decides.
            foreach (KeyValuePair<string, bool> release in releases) {
                task["corename"] = release.Key;
                // The returned template is discarded here; only the native flag is compared.
                BackupPool.Template(core, J.S(core, "template", ""), out native);
                Equal(native, release.Value);
                Equal(Catalog.Command(core, settings), "\"C:\\test\\miner.exe\" -o \"tcp://one.test:444" + (release.Value ? ",ssl://two.test:555" : "") + "\" -u wallet -w rig01");
            }
            task["corename"] = "odbminer_0.2.31";
            // With a qualifying release but no backup, the command must hold only the main server
            // and native must be false.
            task["backup_pool_server"] = "";
            bool withoutBackup;
            BackupPool.Template(core, J.S(core, "template", ""), out withoutBackup);
            Equal(withoutBackup, false);
            Equal(Catalog.Command(core, settings), "\"C:\\test\\miner.exe\" -o \"tcp://one.test:444\" -u wallet -w rig01");
        });
        // The backup field is a comma list. Whitespace after commas is trimmed, order is kept, and
        // each entry keeps its own scheme.
        Test("ordered backup pools preserve protocol and core limits", delegate {
            var task = new Dictionary<string, object> { { "corename", "odbminer_0.2.31" }, { "pool_server", "main:1" }, { "backup_pool_server", "ssl://third:3, second:2" } };
            var core = new Dictionary<string, object> { { "task", task } };
            bool native;
            Equal(BackupPool.Template(core, "{exe} -o {server}", out native), "{exe} -o {server},ssl://third:3,second:2");
            Equal(native, true);
            task["corename"] = "fl4shminer_1";
            // This core takes only a single backup option, so with two backups it gets nothing and
            // native false, rather than a truncated list.
            Equal(BackupPool.Template(core, "{exe} -o {server}", out native), "{exe} -o {server}");
            Equal(native, false);
            task["corename"] = "invminer_1";
            // The repeated-flag form emits one "-o" per backup, in list order.
            Equal(BackupPool.Template(core, "{exe} -o {server}", out native), "{exe} -o {server} -o ssl://third:3 -o second:2");
            core["backup_template"] = "--b {server}";
            // backup_templates gives one template per backup position and takes precedence over
            // the single backup_template.
            core["backup_templates"] = new string[] { "--b {server}", "--c {server}" };
            Equal(BackupPool.Template(core, "{exe} -o {server}", out native), "{exe} -o {server} --b ssl://third:3 --c second:2");
            // With the array removed, this core name falls back to the comma form even though
            // backup_template is still set.
            core.Remove("backup_templates");
            task["corename"] = "forgeminer_1";
            Equal(BackupPool.Template(core, "{exe} -o {server}", out native), "{exe} -o {server},ssl://third:3,second:2");
            Equal(native, true);
            task["corename"] = "odbminer_0.2.31";
            // Seven entries, a through g, are accepted in full. Appending an eighth (h:8) drops
            // every backup and sets native false, so the limit for this core is seven.
            task["backup_pool_server"] = "a:1,b:2,c:3,d:4,e:5,f:6,g:7";
            Equal(BackupPool.Template(core, "{exe} -o {server}", out native), "{exe} -o {server}," + J.S(task, "backup_pool_server", ""));
            Equal(native, true);
            task["backup_pool_server"] = J.S(task, "backup_pool_server", "") + ",h:8";
            Equal(BackupPool.Template(core, "{exe} -o {server}", out native), "{exe} -o {server}");
            Equal(native, false);
            // Duplicates inside the list are caught after ignoring scheme and case, and so is any
            // entry that matches the main pool.
            Reject(delegate { BackupPool.Validate("a:1,tcp://A:1", "main:1"); });
            Reject(delegate { BackupPool.Validate("a:1,MAIN:1", "main:1"); });
        });
        // ReachableAlternate(pools, current, token) is expected to return the index of the first
        // connectable pool other than current, in priority order, or -1. Listeners on port 0 get
        // free ports from the OS.
        Test("software failover skips an offline backup and follows priority", delegate {
            TcpListener first = new TcpListener(IPAddress.Loopback, 0);
            TcpListener second = new TcpListener(IPAddress.Loopback, 0);
            // The middle endpoint is bound but never listening, so connections to it are refused.
            // This gives an offline address on a port no other listener can be using.
            using (Socket closed = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
                try {
                    first.Start();
                    second.Start();
                    closed.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                    string[] pools = { first.LocalEndpoint.ToString(), closed.LocalEndPoint.ToString(), second.LocalEndpoint.ToString() };
                    CancellationToken token = CancellationToken.None;
                    // From index 0, index 1 is refused, so 2 is returned. From index 2, index 0
                    // comes first in priority and is returned. After the first listener stops,
                    // both others fail and the result is -1.
                    Equal(Engine.ReachableAlternate(pools, 0, token), 2);
                    Equal(Engine.ReachableAlternate(pools, 2, token), 0);
                    first.Stop();
                    Equal(Engine.ReachableAlternate(pools, 2, token), -1);
                } finally {
                    first.Stop();
                    second.Stop();
                }
            }
        });
        // These cases share fixture.root, so the settings files written in it carry over between
        // cases.
        Test("backup pool ignores old logs and unrelated endpoints", fixture.BackupPoolLogs);
        Test("portal direct connection and accurate execution receipts", ClientPortalTests.Run);
        Test("worker whitespace rejected and legacy config retained", WorkerNameTests.Run);
        // ValidateIdentity must return the account when it has exactly six digits. The expected
        // value is an int literal, so under Equal the result must box as an Int32 to match.
        Test("portal identity must be a native six digit ID", delegate {
            Equal(PortalLoginDialog.ValidateIdentity(new Dictionary<string, object> { { "account", 234567 } }), 234567);
            // 12345 has five digits and 1234567 has seven; both must be refused, as must a missing
            // account key.
            Reject(delegate { PortalLoginDialog.ValidateIdentity(new Dictionary<string, object> { { "account", 12345 } }); });
            Reject(delegate { PortalLoginDialog.ValidateIdentity(new Dictionary<string, object> { { "account", 1234567 } }); });
            Reject(delegate { PortalLoginDialog.ValidateIdentity(new Dictionary<string, object>()); });
        });
        // The emoji lies outside the Basic Multilingual Plane and is a surrogate pair in UTF-16,
        // so the roundtrip checks that pairs survive encoding and compression, along with a double
        // value.
        Test("UTF-16 zlib Chinese/emoji roundtrip", delegate {
            var message = new Dictionary<string, object> { { "cmd", "start_batch" }, { "worker", "测试机😀" }, { "speed", 123.25 } };
            Dictionary<string, object> decoded = Wire.Decode(Wire.Encode(message));
            Equal(J.S(decoded, "worker", ""), "测试机😀");
            Equal(J.D(decoded, "speed", 0d), 123.25);
        });
        Test("zlib checksum rejection", delegate {
            byte[] data = Wire.Encode(new Dictionary<string, object> { { "cmd", "stop" } });
            // Flipping the lowest bit of the final byte must make Decode throw, rather than return
            // altered data.
            data[data.Length - 1] ^= 1;
            Reject(delegate { Wire.Decode(data); });
        });
        // Three bytes must be refused as too short to be a valid datagram.
        Test("truncated datagram rejection", delegate {
            Reject(delegate { Wire.Decode(new byte[] { 1, 2, 3 }); });
        });
        Test("decompression limit", delegate {
            // 100000 zero bytes compress to a small stream. Inflate with a 1000-byte limit must
            // throw rather than expand it, which bounds how much memory a small packet can demand.
            byte[] packed = Wire.Compress(new byte[100000]);
            Reject(delegate { Wire.Inflate(packed, 1000); });
        });
        // Pins the total length and five byte positions for fixed inputs, so any change in field
        // order or encoding alters at least one checked byte.
        Test("registration exact 53 byte layout", delegate {
            byte[] packet = Wire.Registration(123456, "0123456789abcdef0123456789abcdef", 17185);
            Equal(packet.Length, 53);
            Equal(packet[0], (byte)35);
            Equal(packet[2], (byte)145);
            Equal(packet[35], (byte)1);
            Equal(packet[51], (byte)33);
            Equal(packet[52], (byte)67);
        });
        Test("original resource geometry", delegate {
            // Reads the main form's definition and checks its stored client area of 744 by 492.
            Dictionary<string, object> props = J.Map(J.Get(DfmView.Definition("frmBravatoClientMain"), "props"));
            Equal(J.I(props, "ClientWidth", 0), 744);
            Equal(J.I(props, "ClientHeight", 0), 492);
        });
        Test("all 17 reference forms parse", delegate {
            string[] forms = { "frmAddCores", "frmAddPools", "frmAdvSet", "frmBest", "frmBiosMgr", "frmDownloadProgress", "frmHelp", "frmModiPool", "frmOverClockSet", "frmBravatoClientMain", "frmBravatoLoading", "frmSelBill", "frmSelCore", "frmSelPool", "frmStartLoading", "frmStatus", "frmVMemAdvSet" };
            foreach (string form in forms) {
                // Constructing a view parses its form, and the view is disposed at once; a parse
                // exception on any form fails the whole case.
                using (DfmView view = new DfmView(form)) { }
            }
        });
        // ConfigRoundtrip's check that no .bak exists after its first update relies on no earlier
        // case having saved settings into root.
        Test("archive traversal blocked", fixture.ArchiveTraversal);
        Test("archive symlink blocked", fixture.ArchiveSymlink);
        Test("normal archive accepted", fixture.NormalArchive);
        Test("atomic config and unknown property roundtrip", fixture.ConfigRoundtrip);
        Test("bad configuration does not overwrite", fixture.BadConfiguration);
        Test("task preserves original per-coin settings", fixture.TaskSettings);
        Test("Windows quoting trailing slash and quotes", fixture.Quoting);
        Test("native core command placeholders", fixture.Command);
        Test("idle status never invents hashrate", fixture.IdleStatus);
        Test("low hashrate requires 180 continuous fresh seconds", fixture.Low);
        Test("stale and recovered hashrate reset low-speed duration", fixture.Stale);
        Test("manual stop never restarts or reboots", fixture.User);
        Test("scheduled restart once after configured mining hours", fixture.Timed);
        Test("failed core recovery uses bounded backoff", fixture.Backoff);
        Test("busy switch suspends automatic recovery", fixture.Busy);
        Test("virtual memory shrink uses actual allocation for automatic and grown pagefiles", delegate {
            var state = new Dictionary<string, object> { { "automatic", true }, { "files", new object[0] }, { "usage", new object[] { new Dictionary<string, object> { { "name", "c:\\PAGEFILE.SYS" }, { "allocated_mb", 73728 } } } } };
            // SizeMB(60) is 61440 MB and SizeMB(72) is 73728 MB. With 73728 MB already allocated
            // on C (the name matches regardless of case), shrinking to 61440 needs no extra space,
            // so 2 GiB free passes.
            VirtualMemory.ValidateSpace("C:\\pagefile.sys", VirtualMemory.SizeMB(60), 2147483648L, state);
            state["automatic"] = false;
            state["files"] = new object[] { new Dictionary<string, object> { { "name", "C:\\pagefile.sys" }, { "initial_mb", 4096 }, { "maximum_mb", 81920 } } };
            // The configured initial size of 4096 MB is not taken as the current size; the actual
            // allocation of 73728 MB is, so both 60 and 72 GiB pass with zero free bytes.
            VirtualMemory.ValidateSpace("C:\\pagefile.sys", VirtualMemory.SizeMB(60), 0L, state);
            VirtualMemory.ValidateSpace("C:\\pagefile.sys", VirtualMemory.SizeMB(72), 0L, state);
            state["files"] = new object[] { new Dictionary<string, object> { { "name", "C:\\pagefile.sys" }, { "initial_mb", 73728 }, { "maximum_mb", 73728 } } };
            VirtualMemory.ValidateSpace("C:\\pagefile.sys", VirtualMemory.SizeMB(72), 268435456L, state);
        });
        Test("virtual memory growth checks additional bytes with disk reserve", delegate {
            var state = new Dictionary<string, object> { { "usage", new object[] { new Dictionary<string, object> { { "name", "C:\\pagefile.sys" }, { "allocated_mb", 61440 } } } } };
            // Growing from 61440 to 73728 MB adds 12288 MB, or 12884901888 bytes. Passing at
            // 13421772800 and failing one byte lower puts the disk reserve at 536870912 bytes (512
            // MiB).
            VirtualMemory.ValidateSpace("C:\\pagefile.sys", VirtualMemory.SizeMB(72), 13421772800L, state);
            Reject(delegate { VirtualMemory.ValidateSpace("C:\\pagefile.sys", VirtualMemory.SizeMB(72), 13421772799L, state); });
            Reject(delegate { VirtualMemory.ValidateSpace("C:\\pagefile.sys", VirtualMemory.SizeMB(72), 536870912L, state); });
            // A configured size of 102400 MB does not replace the actual allocation of 61440 MB,
            // so the growth check still fails with only the reserve free.
            state["files"] = new object[] { new Dictionary<string, object> { { "name", "C:\\pagefile.sys" }, { "initial_mb", 102400 }, { "maximum_mb", 102400 } } };
            Reject(delegate { VirtualMemory.ValidateSpace("C:\\pagefile.sys", VirtualMemory.SizeMB(72), 536870912L, state); });
        });
        Test("virtual memory space belongs to the selected drive and supports large sizes", delegate {
            // Usage on D gives no credit to C, so C needs its full size. The top-level
            // allocated_mb in state does not count toward C either.
            var state = new Dictionary<string, object> { { "allocated_mb", 73728 }, { "usage", new object[] { new Dictionary<string, object> { { "name", "D:\\pagefile.sys" }, { "allocated_mb", 73728 } } } } };
            Reject(delegate { VirtualMemory.ValidateSpace("C:\\pagefile.sys", VirtualMemory.SizeMB(60), 2147483648L, state); });
            VirtualMemory.ValidateSpace("D:\\pagefile.sys", VirtualMemory.SizeMB(60), 0L, state);
            var empty = new Dictionary<string, object>();
            // With no current allocation, 61440 MB is 64424509440 bytes; adding the 536870912
            // reserve gives exactly 64961380352, and one byte less is rejected.
            VirtualMemory.ValidateSpace("C:\\pagefile.sys", VirtualMemory.SizeMB(60), 64961380352L, empty);
            Reject(delegate { VirtualMemory.ValidateSpace("C:\\pagefile.sys", VirtualMemory.SizeMB(60), 64961380351L, empty); });
            // SizeMB(4096) is 4194304 MB, or 4398046511104 bytes plus the reserve. The product
            // exceeds the int range, so the check has to use 64-bit arithmetic.
            VirtualMemory.ValidateSpace("C:\\pagefile.sys", VirtualMemory.SizeMB(4096), 4398583382016L, empty);
        });
        Test("virtual memory preserves other drives and replaces only target entries", delegate {
            string[] current = { "c:\\pagefile.sys 128 102400", "I:\\pagefile.sys 65536 65536", "C:\\PAGEFILE.SYS 100 100" };
            string[] plan = VirtualMemory.PlanFiles(current, "C:\\pagefile.sys", 61440, new Dictionary<string, object>());
            Equal(string.Join("|", plan), "C:\\pagefile.sys 61440 61440|I:\\pagefile.sys 65536 65536");
            // The input array must not be modified.
            Equal(current[0], "c:\\pagefile.sys 128 102400");
            // With no matching entry, the target is appended after the existing entries.
            plan = VirtualMemory.PlanFiles(new string[] { "D:\\custom pagefile.sys 0 0" }, "C:\\pagefile.sys", 1024, new Dictionary<string, object>());
            Equal(string.Join("|", plan), "D:\\custom pagefile.sys 0 0|C:\\pagefile.sys 1024 1024");
        });
        Test("virtual memory automatic mode retains other active pagefiles", delegate {
            var state = new Dictionary<string, object> { { "automatic", true }, { "usage", new object[] { new Dictionary<string, object> { { "name", "C:\\pagefile.sys" }, { "allocated_mb", 73728 } }, new Dictionary<string, object> { { "name", "D:\\pagefile.sys" }, { "allocated_mb", 1024 } } } } };
            // The "?:" entry stands for automatic mode. Other drives with active usage are kept as
            // "0 0" entries, and the target goes last.
            string[] plan = VirtualMemory.PlanFiles(new string[] { "?:\\pagefile.sys" }, "C:\\pagefile.sys", 61440, state);
            Equal(string.Join("|", plan), "D:\\pagefile.sys 0 0|C:\\pagefile.sys 61440 61440");
            // An explicit D entry keeps its own sizes instead of the "0 0" form.
            plan = VirtualMemory.PlanFiles(new string[] { "?:\\pagefile.sys", "D:\\pagefile.sys 2048 4096" }, "C:\\pagefile.sys", 61440, state);
            Equal(string.Join("|", plan), "D:\\pagefile.sys 2048 4096|C:\\pagefile.sys 61440 61440");
        });
        Test("virtual memory target and size validation", delegate {
            // Drive upper-cases a bare drive letter and adds the root backslash. UNC paths and
            // paths with a directory are refused.
            Equal(VirtualMemory.Drive("d:"), "D:\\");
            Equal(VirtualMemory.SizeMB(16), 16384);
            Reject(delegate { VirtualMemory.Drive("\\\\server\\share"); });
            Reject(delegate { VirtualMemory.Drive("C:\\other"); });
            Reject(delegate { VirtualMemory.SizeMB(0); });
            // Zero is refused, and so is int.MaxValue, whose product with 1024 would overflow an
            // int.
            Reject(delegate { VirtualMemory.SizeMB(int.MaxValue); });
        });
        Test("native overclock mode list populated", delegate {
            using (DfmView view = new DfmView("frmOverClockSet")) {
                ComboBox mode = view.Get<ComboBox>("cbbMode");
                // The mode list must hold two items with the first selected, and its text must
                // match the first item.
                Equal(mode.Items.Count, 2);
                Equal(mode.SelectedIndex, 0);
                Equal(mode.Text, "内置超频");
            }
        });
        Test("custom pool rename replaces row and deletes cleanly", fixture.PoolRename);
        Test("NVIDIA invalid and unsupported voltage input rejected", delegate {
            // In-range integer values pass. int.MinValue for core, a string carrying shell
            // characters, fan 101 and any corevolt key must each be refused.
            NvidiaControl.ValidateValues(new Dictionary<string, object> { { "power", 65 }, { "core", -100 }, { "mem", 800 }, { "fan", 60 } });
            Reject(delegate { NvidiaControl.ValidateValues(new Dictionary<string, object> { { "core", int.MinValue } }); });
            Reject(delegate { NvidiaControl.ValidateValues(new Dictionary<string, object> { { "power", "65 & bad" } }); });
            Reject(delegate { NvidiaControl.ValidateValues(new Dictionary<string, object> { { "fan", 101 } }); });
            Reject(delegate { NvidiaControl.ValidateValues(new Dictionary<string, object> { { "corevolt", 900 } }); });
            // The Range call whose middle argument is a fractional value is expected to throw.
            Reject(delegate { NvidiaControl.Range("功耗", 25d, 27.027, 100d); });
        });
        Test("NVIDIA failed partial write rolls back all modified GPUs", delegate {
            int first = 10;
            int second = 20;
            List<string> order = new List<string>();
            Reject(delegate {
                // Execute applies and verifies each step in turn. Here GPU1 writes and then
                // throws, so the case expects GPU1 itself to be restored, then GPU0, in reverse
                // order, before the exception is rethrown.
                OcTransaction.Execute(new OcStep[] {
                    new OcStep { Name = "GPU0", Apply = delegate { first = 11; }, Verify = delegate { return first == 11; }, Restore = delegate { first = 10; order.Add("GPU0"); } },
                    new OcStep { Name = "GPU1", Apply = delegate { second = 21; throw new IOException("driver rejected"); }, Verify = delegate { return true; }, Restore = delegate { second = 20; order.Add("GPU1"); } } });
            });
            Equal(first, 10);
            Equal(second, 20);
            Equal(string.Join(",", order), "GPU1,GPU0");
        });
        Test("NVIDIA mismatched readback is not reported as success", delegate {
            int value = 1;
            Reject(delegate {
                // A Verify result of false counts as a failure: the step is restored and Execute
                // throws.
                OcTransaction.Execute(new OcStep[] {
                    new OcStep { Name = "GPU", Apply = delegate { value = 2; }, Verify = delegate { return false; }, Restore = delegate { value = 1; } } });
            });
            Equal(value, 1);
        });
        Test("NVIDIA successful writes require readback for every card", delegate {
            int writes = 0;
            int reads = 0;
            // On success every step is written once and read back once, and Restore throws so that
            // any unexpected undo would fail the case.
            OcTransaction.Execute(new OcStep[] {
                new OcStep { Name = "GPU0", Apply = delegate { writes++; }, Verify = delegate { reads++; return true; }, Restore = delegate { throw new Exception("unexpected undo"); } },
                new OcStep { Name = "GPU1", Apply = delegate { writes++; }, Verify = delegate { reads++; return true; }, Restore = delegate { throw new Exception("unexpected undo"); } } });
            Equal(writes, 2);
            Equal(reads, 2);
        });
        Test("NVIDIA original config maps to controller profile", delegate {
            // Expects oc to map to overclock and the std_oc oc_* fields to map to power, core and
            // mem.
            Dictionary<string, object> goal = NvidiaControl.FromSettings(new Dictionary<string, object> { { "oc", true }, { "std_oc", new Dictionary<string, object> { { "oc_power", 65 }, { "oc_core", -125 }, { "oc_mem", 850 } } } });
            Equal(J.B(goal, "overclock", false), true);
            Equal(J.I(goal, "power", 0), 65);
            Equal(J.I(goal, "core", 0), -125);
            Equal(J.I(goal, "mem", 0), 850);
        });
        Test("NVIDIA per-card profile rejects missing duplicate and foreign devices", delegate {
            var first = new Dictionary<string, object> { { "pci", "01:00:100" } };
            var second = new Dictionary<string, object> { { "pci", "07:00:700" } };
            string[] keys = { J.S(first, "pci", ""), J.S(second, "pci", "") };
            // Each card's pci key must match exactly one expected key. A duplicated card, a
            // missing card, or a key not present on any card is refused.
            NvidiaControl.ValidateCards(new Dictionary<string, object>[] { first, second }, keys);
            Reject(delegate { NvidiaControl.ValidateCards(new Dictionary<string, object>[] { first, first }, keys); });
            Reject(delegate { NvidiaControl.ValidateCards(new Dictionary<string, object>[] { first }, keys); });
            Reject(delegate {
                Dictionary<string, object>[] cards = { first, second };
                NvidiaControl.ValidateCards(cards, new string[] { J.S(first, "pci", ""), "foreign" });
            });
        });
        Test("restart resume ticket is confined and consumed once", fixture.RestartTicket);
        Test("mixed-alpha image list preserves wallet visibility", delegate {
            Bitmap icon = (Bitmap)LightStyle.Asset("frmStatus.ImageList1.20");
            // Scans every pixel and passes if at least one has non-zero alpha, so the image must
            // not load fully transparent.
            Equal(Enumerable.Range(0, icon.Width).Any(x => Enumerable.Range(0, icon.Height).Any(y => icon.GetPixel(x, y).A > 0)), true);
        });
        Test("native version array separates Windows and orders newest first", delegate {
            // The entry with os 1 is dropped and the rest are ordered by verint, highest first, so
            // versions[0] has verint 2.
            List<Dictionary<string, object>> versions = ClientVersions.Parse(J.Read("[{\"os\":0,\"verint\":1},{\"os\":1,\"verint\":99},{\"os\":0,\"verint\":2,\"log\":[\"one\",\"two\"]}]"));
            Equal(versions.Count, 2);
            Equal(J.I(versions[0], "verint", 0), 2);
            // Notes joins the log array with Environment.NewLine.
            Equal(ClientVersions.Notes(versions[0]), "one" + Environment.NewLine + "two");
        });
        Test("chart GPU selection retains history and aggregates metrics", delegate {
            using (RateChart chart = new RateChart()) {
                DateTime now = DateTime.Now;
                var gpu0 = new Dictionary<string, object> { { "i", 0 }, { "s", 10 }, { "f", 40 }, { "p", 100 }, { "t", 50 } };
                var gpu1 = new Dictionary<string, object> { { "i", 1 }, { "s", 20 }, { "f", 60 }, { "p", 120 }, { "t", 70 }, { "mt", 88 } };
                // Before a GPU is selected, series 0 is the passed total of 30, series 1 is 50
                // (the mean of fans 40 and 60), and series 2 is 220 (the sum of power 100 and
                // 120).
                chart.Add(now, 30d, new Dictionary<string, object>[] { gpu0, gpu1 });
                Equal(chart.LatestValue(0), 30d);
                Equal(chart.LatestValue(1), 50d);
                Equal(chart.LatestValue(2), 220d);
                // After GPU 0 is selected, series 0 shows its own speed of 10. GPU 0 has no mt
                // field, and series 4 returns null. The sample count stays at 1, so selection
                // keeps history.
                chart.SelectGpu(0);
                Equal(chart.LatestValue(0), 10d);
                Equal(chart.LatestValue(4), null);
                Equal(chart.SampleCount, 1);
                // A sample 25 hours later pushes the earlier one out, leaving one sample, so the
                // retained window is shorter than 25 hours.
                chart.Add(now.AddHours(25d), 40d, new Dictionary<string, object>[] { gpu0, gpu1 });
                Equal(chart.SampleCount, 1);
            }
        });
        Test("active core cannot uninstall and inactive uninstall is recoverable", fixture.Uninstall);
        Test("system menu plans keep distinct enable disable values without writes", delegate {
            // Every disable item plans value 0 and every enable item value 1; no values are
            // written here.
            Equal(OriginalSystemMenu.Plan("mmiFireWallDisable").All(x => x.Value == 0), true);
            Equal(OriginalSystemMenu.Plan("mmiFireWallEnable").All(x => x.Value == 1), true);
            Equal(OriginalSystemMenu.Plan("mmiBlueScreenRebootDisable")[0].Value, 0);
        });
        report.Add(passed + " passed, " + failed + " failed");
        // The report is written even when cases failed, before the exit code is chosen.
        J.Atomic(output, string.Join(Environment.NewLine, report), true);
        if (failed != 0) return 1;
        return 0;
    }
    /// <summary>
    /// Root is set by Run before any case; the methods take no parameters so they can be passed
    /// directly to Test.
    /// </summary>
    sealed class Fixture {
        public string root;
        public void BackupPoolLogs() {
            string path = Path.Combine(root, "pool-health.log");
            // The watcher counts failure lines that mention its pool's host. The log line only
            // needs "first.test", not the scheme or port.
            PoolLogHealth watcher = new PoolLogHealth(path, "ssl://first.test:444");
            DateTime start = DateTime.UtcNow;
            // The unrelated host line must not count.
            File.WriteAllText(path, "other.test connection failed\n");
            watcher.Poll(start);
            Equal(watcher.Failures, 0);
            for (int i = 1; i <= 3; i++) {
                File.AppendAllText(path, "first.test connection failed\n");
                // Three matching lines polled 11 seconds apart raise the count to 3; a poll at 45
                // seconds with no new lines keeps it at 3.
                watcher.Poll(start.AddSeconds(i * 11));
            }
            Equal(watcher.Failures, 3);
            watcher.Poll(start.AddSeconds(45));
            Equal(watcher.Failures, 3);
            // A period of stable operation clears the accumulated failure state.
            watcher.Poll(start.AddMinutes(5));
            Equal(watcher.Failures, 0);
        }
        public void ArchiveTraversal() {
            // Parent traversal, a rooted absolute path, and a name with a colon (an alternate data
            // stream on NTFS) must all be refused.
            Reject(delegate { J.ChildPath(root, "..\\outside.exe"); });
            Reject(delegate { J.ChildPath(root, "C:\\outside.exe"); });
            Reject(delegate { J.ChildPath(root, "evil:stream"); });
        }
        /// <summary>
        /// The listing text is "Key = Value" lines; an entry with a Symbolic Link target pointing
        /// outside must be refused.
        /// </summary>
        public void ArchiveSymlink() { Reject(delegate { Catalog.ValidateArchive("Path = core/link\nSymbolic Link = ../../escape", root); }); }
        public void NormalArchive() { Catalog.ValidateArchive("Path = exts/core/miner.exe\nSize = 10\nAttributes = A", root); }
        public void ConfigRoundtrip() {
            Settings s = new Settings(root);
            // An unknown key holding an array must survive a save and a reload in a fresh Settings
            // instance.
            s.Update(delegate(Dictionary<string, object> p) { p["worker"] = "test"; p["original_unknown"] = new object[] { 1, "原版" }; });
            Dictionary<string, object> b = new Settings(root).Snapshot();
            Equal(J.S(b, "worker", ""), "test");
            Equal(J.List(J.Get(b, "original_unknown")).Length, 2);
            // No .bak exists after the first write; one appears after the second, once there is a
            // previous file to copy.
            Equal(File.Exists(s.FileName + ".bak"), false);
            s.Update(delegate(Dictionary<string, object> p) { p["worker"] = "changed"; });
            Equal(File.Exists(s.FileName + ".bak"), true);
        }
        public void BadConfiguration() {
            Settings s = new Settings(root);
            // A negative port must make Update throw and leave the stored file unchanged, so a
            // reload still yields 9168.
            Reject(delegate { s.Update(delegate(Dictionary<string, object> p) { p["listen_port"] = -1; }); });
            Equal(J.I(new Settings(root).Snapshot(), "listen_port", 0), 9168);
        }
        public void TaskSettings() {
            Settings s = new Settings(root);
            s.Update(delegate(Dictionary<string, object> p) { p["prl"] = new Dictionary<string, object> { { "oc_core", 125 } }; });
            // Saving a task for bill "prl" must keep the "prl" per-coin block written just before
            // it.
            s.SaveTask(new Dictionary<string, object> { { "bill", "prl" }, { "corename", "fixture" }, { "wallet", "test" } });
            Equal(J.I(J.Map(J.Get(s.Snapshot(), "prl")), "oc_core", 0), 125);
            Equal(J.S(s.Task(), "corename", ""), "fixture");
        }
        public void IdleStatus() {
            Settings s = new Settings(root);
            // With the engine idle, the status must omit speed rather than report zero, and it
            // must mark the stats as invalid.
            using (Engine e = new Engine(s, new Catalog(s), false)) {
                var st = Network.Status(s, e);
                Equal(J.Get(st, "speed"), null);
                Equal(J.B(st, "stats_valid", false), false);
                Equal(J.B(st, "os", false), false);
            }
        }
        public void PoolRename() {
            Settings s = new Settings(root);
            Catalog c = new Catalog(s);
            var p = new Dictionary<string, object> { { "bill", "test" }, { "name", "Pool One" }, { "server", "localhost:1" }, { "ap", "--tls" } };
            // A null first argument adds a pool; passing the stored row as the first argument
            // replaces that row instead of adding one.
            c.SavePool(null, p);
            var all = c.Pools("test");
            Equal(all.Count, 1);
            // Working on a clone keeps the stored row intact as the match key, and the clone
            // carries "ap" through the rename.
            var updated = J.Clone(all[0]);
            updated["name"] = "Pool Two";
            c.SavePool(all[0], updated);
            all = c.Pools("test");
            Equal(all.Count, 1);
            Equal(J.S(all[0], "ap", ""), "--tls");
            Equal(J.S(all[0], "name", ""), "Pool Two");
            c.DeletePool(all[0]);
            Equal(c.Pools("test").Count, 0);
            // Deleting a pool that is no longer stored must throw.
            Reject(delegate { c.DeletePool(p); });
        }
        public void RestartTicket() {
            // The ticket lives under root/runtime. Consume succeeds once, and a second call on the
            // same marker must throw.
            string marker = Path.Combine(root, "runtime", "restart-test.json");
            J.Atomic(marker, J.Write(new Dictionary<string, object> { { "root", root }, { "created", DateTime.UtcNow.ToString("o") }, { "resume", true } }), true);
            Equal(ClientRestart.Consume(marker, root), true);
            Reject(delegate { ClientRestart.Consume(marker, root); });
            string outside = Path.Combine(root, "restart-outside.json");
            J.Atomic(outside, "{}", true);
            // A ticket under root but outside runtime must be refused.
            Reject(delegate { ClientRestart.Consume(outside, root); });
        }
        public void Uninstall() {
            Settings s = new Settings(Path.Combine(root, "uninstall"));
            Catalog c = new Catalog(s);
            string hash = new string('a', 32);
            // Installed is expected to be true for a cache directory named by the hash that holds
            // a .verified file.
            string dir = Path.Combine(s.Root, "cache", hash);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, ".verified"), hash);
            File.WriteAllText(Path.Combine(dir, "fixture.txt"), "fixture");
            var core = new Dictionary<string, object> { { "hash", hash }, { "corename", "fixture" } };
            Equal(c.Installed(core), true);
            // Passing the core's own hash as the second argument marks it active, so the uninstall
            // must throw and the directory must stay in place.
            Reject(delegate { c.Uninstall(core, hash); });
            Equal(Directory.Exists(dir), true);
            c.Uninstall(core, "");
            Equal(c.Installed(core), false);
            // The uninstalled files are expected to be moved under cache/uninstalled, where
            // fixture.txt is found exactly once.
            Equal(Directory.GetFiles(Path.Combine(s.Root, "cache", "uninstalled"), "fixture.txt", SearchOption.AllDirectories).Length, 1);
        }
        public void Quoting() {
            // Follows the Windows command-line convention: a trailing backslash is doubled before
            // the closing quote, so "a b\" becomes "a b\\" in quotes, and an embedded quote is
            // escaped with a backslash.
            Equal(J.Quote("a b\\"), "\"a b\\\\\"");
            Equal(J.Quote("a\"b"), "\"a\\\"b\"");
        }
        public void Command() {
            // This local root shadows the Fixture field and holds the core map. Backticks become
            // double quotes, [workerdot] becomes "." before a worker, and {add} takes the task's
            // params.
            var root = new Dictionary<string, object> { { "exe", "C:\\cores\\miner.exe" }, { "root", "C:\\cores" }, { "template", "`{exe}` -o {server} -u {wallet}[workerdot]{worker} {add}" }, { "task", new Dictionary<string, object> { { "wallet", "wallet" }, { "pool_server", "stratum+tcp://localhost:1" }, { "params", "--x 2" } } } };
            string c = Catalog.Command(root, new Dictionary<string, object> { { "worker", "rig" } });
            Equal(c, "\"C:\\cores\\miner.exe\" -o stratum+tcp://localhost:1 -u wallet.rig --x 2");
        }
        public void Low() {
            DateTime t = DateTime.UtcNow;
            RecoveryPolicy p = new RecoveryPolicy();
            var settings = new Dictionary<string, object> { { "RebootSpeed", 10 } };
            // Speed 5 is below RebootSpeed 10. The first low reading starts the timer, and 179
            // seconds is still not enough.
            var r = Reading(t, 5);
            Equal(p.Evaluate(settings, r, true, false, t), "");
            r = Reading(t.AddSeconds(179), 5);
            Equal(p.Evaluate(settings, r, true, false, t.AddSeconds(179)), "");
            r = Reading(t.AddSeconds(180), 5);
            // At 180 seconds the decision fires once; at 181 it is empty again, so the low-speed
            // duration resets after firing.
            Equal(p.Evaluate(settings, r, true, false, t.AddSeconds(180)).StartsWith("低算力"), true);
            Equal(p.Evaluate(settings, r, true, false, t.AddSeconds(181)), "");
        }
        public void Stale() {
            DateTime t = DateTime.UtcNow;
            RecoveryPolicy p = new RecoveryPolicy();
            var settings = new Dictionary<string, object> { { "RebootSpeed", 10 } };
            var r = Reading(t, 5);
            p.Evaluate(settings, r, true, false, t);
            // The sample timestamp is still t, so at 180 seconds the reading is stale and must not
            // trigger, and the low-speed duration restarts.
            Equal(p.Evaluate(settings, r, true, false, t.AddSeconds(180)), "");
            r = Reading(t.AddSeconds(181), 20);
            p.Evaluate(settings, r, true, false, t.AddSeconds(181));
            r = Reading(t.AddSeconds(360), 5);
            // Speed 20 at 181 seconds clears the low state, so the low reading at 360 seconds is a
            // fresh start and returns empty.
            Equal(p.Evaluate(settings, r, true, false, t.AddSeconds(360)), "");
        }
        public void User() {
            DateTime t = DateTime.UtcNow;
            RecoveryPolicy p = new RecoveryPolicy();
            var settings = new Dictionary<string, object> { { "RebootSpeed", 10 }, { "RebootInterval2", 1 } };
            p.Evaluate(settings, Reading(t, 5), true, false, t);
            // With the third argument false and an empty reading, nothing fires even two hours
            // past the one-hour interval.
            Equal(p.Evaluate(settings, new Dictionary<string, object>(), false, false, t.AddHours(2)), "");
        }
        public void Timed() {
            DateTime t = DateTime.UtcNow;
            RecoveryPolicy p = new RecoveryPolicy();
            var settings = new Dictionary<string, object> { { "RebootInterval2", 2 } };
            p.Evaluate(settings, Reading(t, 5), true, false, t);
            // RebootInterval2 is 2 hours: 119 minutes gives nothing, 2 hours fires once, and 3
            // hours gives nothing because the count restarts after firing.
            Equal(p.Evaluate(settings, Reading(t, 5), true, false, t.AddMinutes(119)), "");
            Equal(p.Evaluate(settings, Reading(t, 5), true, false, t.AddHours(2)).StartsWith("定时"), true);
            Equal(p.Evaluate(settings, Reading(t, 5), true, false, t.AddHours(3)), "");
        }
        public void Backoff() {
            DateTime t = DateTime.UtcNow;
            RecoveryPolicy p = new RecoveryPolicy();
            var settings = new Dictionary<string, object>();
            // An empty reading while running is expected counts as a failed core. Restarts come at
            // 5, 20 and 80 seconds, with gaps of 5, 15 and 60, and the next due point at 140
            // returns pause, which bounds the attempts.
            Equal(p.Evaluate(settings, settings, true, false, t), "");
            Equal(p.Evaluate(settings, settings, true, false, t.AddSeconds(5)), "restart");
            Equal(p.Evaluate(settings, settings, true, false, t.AddSeconds(6)), "");
            Equal(p.Evaluate(settings, settings, true, false, t.AddSeconds(20)), "restart");
            Equal(p.Evaluate(settings, settings, true, false, t.AddSeconds(80)), "restart");
            Equal(p.Evaluate(settings, settings, true, false, t.AddSeconds(140)), "pause");
        }
        public void Busy() {
            // A true fourth argument suppresses recovery even for a failing reading.
            Equal(new RecoveryPolicy().Evaluate(new Dictionary<string, object>(), new Dictionary<string, object>(), true, true, DateTime.UtcNow), "");
        }
    }
}
}
