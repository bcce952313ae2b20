using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
namespace Bravato.Client {
    /// <summary>
    /// Loads the mining core, gives it a COM-style object whose table slots receive readings, and
    /// publishes status snapshots until the stop file appears, the parent exits or the core stops.
    /// </summary>
    public sealed class AdapterHost {
        private readonly object gate = new object();
        /// <summary>
        /// Holds every delegate whose pointer sits in the table, so none is collected while native
        /// code can still call it.
        /// </summary>
        private readonly List<Delegate> roots = new List<Delegate>();
        private readonly Dictionary<string, object> sample = new Dictionary<string, object>();
        /// <summary>
        /// Sorted so status rows always come out in GPU id order.
        /// </summary>
        private readonly SortedDictionary<int, Dictionary<string, object>> gpus = new SortedDictionary<int, Dictionary<string, object>>();
        private nint module, table, obj;
        private int refs = 1;
        private SimpleFn stop, resume; private NameFn name; private MemoryFn memory;
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] private static extern nint LoadLibraryEx(string f, nint h, uint flags);
        [DllImport("kernel32", CharSet = CharSet.Ansi)] private static extern nint GetProcAddress(nint h, string name);
        [DllImport("kernel32")] private static extern bool FreeLibrary(nint h);
        /// <summary>
        /// When required is false, a missing export yields null and the caller must check before
        /// calling.
        /// </summary>
        private static T Function<T>(nint m, string n, bool required = true) where T : class {
            var p = GetProcAddress(m, n); if (p == IntPtr.Zero) { if (required) throw new MissingMethodException("缺少内核接口：" + n); return null; }
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int QueryFn(nint self, nint iid, nint obj);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int RefFn(nint self);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void IntFn(nint self, int v);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void DoubleFn(nint self, double v);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void FloatFn(nint self, float v);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void GpuFloatFn(nint self, int i, float v);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void GpuIntFn(nint self, int i, int v);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void NoFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate byte StartFn(byte kind, byte mode, string command, string exe, string wallet, string log, string unit, byte option, nint cb);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int VersionFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate byte SimpleFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)] private delegate byte NameFn(int i, StringBuilder b, int capacity);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate byte MemoryFn(int i, out int temp);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)] private delegate byte MoreFn(byte mode, byte kind, byte enabled, ref nint buffer, int capacity);
        private void Slot(int i, Delegate d) { roots.Add(d); Marshal.WriteIntPtr(table, i * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(d)); }
        private void Put(string k, object v) { lock (gate) sample[k] = v; }
        private void Gpu(int id, string key, object value) {
            // Ids outside 0..127 are dropped, which matches the range the name loop polls.
            if (id < 0 || id >= 128) return;
            lock (gate) {
                Dictionary<string, object> row;
                if (!gpus.TryGetValue(id, out row)) { row = new Dictionary<string, object>() { { "i", id } }; gpus[id] = row; }
                row[key] = value;
            }
        }
        /// <summary>
        /// The object is one pointer-sized word holding the table address, which is the COM layout
        /// the core is given as its callback.
        /// </summary>
        private void MakeTable() {
            table = Marshal.AllocHGlobal(32 * IntPtr.Size); obj = Marshal.AllocHGlobal(IntPtr.Size); Marshal.WriteIntPtr(obj, table);
            // Every slot first gets a no-op, so a call into an unassigned slot returns instead of
            // jumping through garbage.
            for (int i = 0; i < 32; i++) Slot(i, (NoFn)(() => { }));
            // Every interface query is refused with a null result and a failure HRESULT.
            Slot(0, (QueryFn)((s, iid, result) => { Marshal.WriteIntPtr(result, IntPtr.Zero); return -2147467262; }));
            // Reference counts are tracked but never free anything; the table lives until Run's
            // finally.
            Slot(1, (RefFn)((s) => Interlocked.Increment(ref refs)));
            Slot(2, (RefFn)((s) => Interlocked.Decrement(ref refs)));
            // A count of 0..128 is accepted, meaning up to 128 GPUs, while GPU ids stop at 127.
            Slot(7, (IntFn)((s, v) => { if (v >= 0 && v <= 128) Put("gpu_count", v); }));
            // The value passed is ignored; only the time of the call is recorded.
            Slot(9, (DoubleFn)((s, v) => Put("last_tick", DateTime.UtcNow.ToString("o"))));
            // NaN, infinite and negative rates are dropped so the status never shows them.
            Slot(10, (FloatFn)((s, v) => { if (!Single.IsNaN(v) && !Single.IsInfinity(v) && v >= 0) { Put("speed", v); Put("sample_at", DateTime.UtcNow.ToString("o")); } }));
            Slot(11, (GpuFloatFn)((s, i, v) => { if (!Single.IsNaN(v) && !Single.IsInfinity(v) && v >= 0) Gpu(i, "s", v); }));
            Slot(12, (GpuIntFn)((s, i, v) => Gpu(i, "f", v)));
            Slot(13, (GpuIntFn)((s, i, v) => Gpu(i, "t", v)));
            Slot(14, (GpuIntFn)((s, i, v) => Gpu(i, "p", v)));
            Slot(15, (IntFn)((s, v) => Put("shares", v)));
            Slot(16, (IntFn)((s, v) => Put("rejected", v)));
        }
        /// <summary>
        /// Copies are taken under the lock, so serializing and writing happen without holding it.
        /// </summary>
        private Dictionary<string, object> Snapshot(bool running) {
            lock (gate) {
                var copy = J.Clone(sample);
                var rows = new List<Dictionary<string, object>>();
                foreach (var row in gpus.Values) rows.Add(J.Clone(row));
                copy["gpu"] = rows; copy["running"] = running; copy["updated_at"] = DateTime.UtcNow.ToString("o");
                copy["host_pid"] = Process.GetCurrentProcess().Id;
                return copy;
            }
        }
        internal bool PublishStatus(string path, bool running, bool ready) {
            var payload = Snapshot(running); payload["ready"] = ready;
            // An IOException for which J.FileBusy holds returns false and skips this write; the
            // next poll retries, and other IO errors propagate.
            try { J.Atomic(path, J.Write(payload), false); return true; }
            catch (IOException ex) { if (!J.FileBusy(ex)) throw; return false; }
        }
        public int Run(string specFile) {
            var spec = J.Map(J.Read(File.ReadAllText(specFile, Encoding.UTF8)));
            string statusPath = J.S(spec, "status", ""); string stopPath = J.S(spec, "stop_file", "");
            bool started = false;
            try {
                // The job-object struct layout and the core both assume a 64-bit process.
                if (IntPtr.Size != 8) throw new PlatformNotSupportedException("bravato.dll 要求 64 位宿主");
                var job = NativeJob.ForCurrentProcess(); GC.KeepAlive(job);
                // An ABI version other than 100 is rejected below before any other export is
                // bound.
                module = LoadLibraryEx(J.S(spec, "dll", ""), IntPtr.Zero, 0x00001100U);
                if (module == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "加载内核 DLL 失败");
                var version = Function<VersionFn>(module, "dllGetVer"); if (version() != 100) throw new InvalidDataException("不支持的内核 ABI 版本");
                var start = Function<StartFn>(module, "dllStartMiner", true);
                stop = Function<SimpleFn>(module, "dllStopMiner", true); resume = Function<SimpleFn>(module, "dllResumeMiner", true);
                var more = Function<MoreFn>(module, "dllGetMoreAddParams", true);
                name = Function<NameFn>(module, "dllGetGpuName", false);
                memory = Function<MemoryFn>(module, "dllGetGpuMemoryTemperature", false);
                MakeTable();
                string command = J.S(spec, "command", "");
                // The 4096 zeroed bytes hold 2048 UTF-16 chars, the capacity passed, and the
                // zeroing always leaves a terminator.
                var add = Marshal.AllocHGlobal(4096); var written = add;
                try { for (int i = 0; i < 4096; i++) Marshal.WriteByte(add, i, 0);
                    // Extra parameters are used only when the call succeeds and the pointer still
                    // points at this buffer; a repointed result is ignored because only this
                    // buffer is read.
                    if (more(0, (byte)J.I(spec, "kind", 2), 1, ref written, 2048) != 0 && written == add) { var extra = Marshal.PtrToStringUni(add); if (!String.IsNullOrEmpty(extra)) command += " " + extra; }
                } finally { Marshal.FreeHGlobal(add); }
                // Captured after the extra parameters are added, so the readback sees the final
                // command line.
                var oc = MinerOcReadback.Capture(J.S(spec, "exe", ""), command);
                MinerOcReadback.DiscoverDevices(J.S(spec, "exe", ""), oc);
                Put("oc_command", oc);
                if (start((byte)J.I(spec,"kind",2), 0, command, J.S(spec,"exe",""), J.S(spec,"wallet",""), J.S(spec,"logfile",""), J.S(spec,"unit","H/s"), 100, obj) == 0) throw new IOException("内核 dllStartMiner 返回失败");
                // Set only after a successful start, so the finally block never stops a core that
                // did not start.
                started = true;
                DateTime startedAt = DateTime.UtcNow; oc["started_at"]=startedAt.ToString("o"); Put("oc_command", oc); Put("started_at", startedAt.ToString("o"));
                // A failure to write the script is recorded in the status and does not stop
                // mining.
                try { Put("script_path", NativeMinerScript.Write(J.S(spec,"desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)), J.S(spec,"exe",""), command)); }
                catch (Exception ex) { Put("script_error", ex.Message); }
                while (!File.Exists(stopPath)) {
                    // The loop also ends when the parent has exited or its pid no longer exists.
                    try { using (var parent = Process.GetProcessById(J.I(spec, "parent_pid", 0))) if (parent.HasExited) break; }
                    catch (ArgumentException) { break; }
                    // A zero result from resume is taken to mean the core process is gone.
                    if (resume() == 0) throw new IOException("核心进程已退出");
                    if (name != null) for (int i = 0; i < 128; i++) { var b = new StringBuilder(256); if (name(i, b, b.Capacity) != 0 && b.Length > 0) Gpu(i, "name", b.ToString()); }
                    if (memory != null) {
                        // Ids are copied under the lock so the native calls run outside it, and
                        // only GPUs already reported are queried.
                        int[] ids; lock(gate) { ids = new int[gpus.Count]; gpus.Keys.CopyTo(ids, 0); }
                        foreach (int id in ids) { int temp; if (memory(id, out temp) != 0) Gpu(id, "mt", temp); }
                    }
                    // Ready becomes true once the core has run for 3 seconds.
                    PublishStatus(statusPath, true, (DateTime.UtcNow - startedAt).TotalSeconds >= 3);
                    Thread.Sleep(500);
                }
                // Clearing started before the final publish keeps the finally block from calling
                // stop a second time.
                if (stop() == 0) throw new IOException("核心停止失败"); started = false; PublishStatus(statusPath, false, false);
                return 0;
            }
            catch (Exception ex) {
                Put("error", RuntimeMessages.Explain(ex.Message)); Put("error_detail", ex.ToString());
                // The error log goes beside the status file; its failures are swallowed so the
                // final status write still happens.
                try { File.AppendAllText(Path.Combine(Path.GetDirectoryName(statusPath), "adapter-error.log"), DateTime.Now.ToString("o") + " " + ex + Environment.NewLine, Encoding.UTF8); }
                catch (IOException) {} catch (UnauthorizedAccessException) {}
                try { PublishStatus(statusPath, false, false); } catch (IOException) {} catch (UnauthorizedAccessException) {}
                return 1; }
            finally {
                // The core is stopped before its library is unloaded, and the table is freed only
                // after unloading, so no late callback lands in freed memory.
                if (started && stop != null) stop();
                if (module != IntPtr.Zero) FreeLibrary(module);
                if (obj != IntPtr.Zero) Marshal.FreeHGlobal(obj); if (table != IntPtr.Zero) Marshal.FreeHGlobal(table);
                GC.KeepAlive(roots);
            }
        }
    }
}
