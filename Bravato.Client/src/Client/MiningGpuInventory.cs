/*
 * Lists the GPUs a miner launch would see, with index, name and, for driver sources, a PCI
 * address. Read picks the source by miner family. SRBMiner, and WildRig when not the NG variant,
 * are run with their device-listing flag and their text output is parsed. Other cores, or a
 * missing executable, query the NVIDIA driver directly: NVML for forgeminer, CUDA otherwise.
 * Failures come back in MiningGpuList.Error rather than as exceptions, except cancellation.
 * Validate uses Read to check a configured device selection before calling Catalog.Command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;

namespace Bravato.Client {
    /// <summary>
    /// Pci stays null for cards parsed from miner output. Label gives, for example, "0 · GeForce
    /// RTX 3080".
    /// </summary>
    public sealed class MiningGpu { public int Index; public string Name; public string Pci; public string Label { get { return Index + " · " + Name; } } }
    /// <summary>
    /// Defaults of an empty array and empty strings let callers read the fields without null
    /// checks.
    /// </summary>
    public sealed class MiningGpuList { public MiningGpu[] Cards = new MiningGpu[0]; public string Error = ""; public string Source = ""; }
    public static class MiningGpuInventory {
        public static bool IsWildRigNG(Dictionary<string, object> launch) {
            // Checks the task corename and the exe file name together, lowercased with '_' turned
            // into '-', so "WildRig_NG.exe" matches.
            string text = (J.S(J.Map(J.Get(launch, "task")), "corename") + " " + Path.GetFileName(J.S(launch, "exe"))).ToLowerInvariant().Replace('_', '-');
            return text.Contains("wildrig-ng");
        }
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate int Init(uint flags);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate int Count(out int count);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate int Device(out int device, int ordinal);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)] delegate int Name(StringBuilder value, int size, int device);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)] static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32.dll")] static extern bool FreeLibrary(IntPtr module);
        /// <summary>
        /// A missing export throws with its name in the message; otherwise the address is wrapped
        /// as a delegate of type T.
        /// </summary>
        static T Function<T>(IntPtr lib, string name) where T : class {
            var p = GetProcAddress(lib, name);
            if (p == IntPtr.Zero) throw new InvalidOperationException("显卡驱动缺少 " + name);
            return Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }
        /// <summary>
        /// CUDA driver calls return 0 on success; any other code becomes an exception carrying that
        /// code.
        /// </summary>
        static void Check(int result) { if (result != 0) throw new InvalidOperationException("CUDA 显卡枚举失败（" + result + "），请检查驱动。"); }
        static MiningGpu[] Cuda() {
            // Loads nvcuda.dll by full path from the system directory. The library is freed in
            // finally, so no delegate may outlive this method.
            var lib = LoadLibraryEx(Path.Combine(Environment.SystemDirectory, "nvcuda.dll"), IntPtr.Zero, 0x00000800 | 0x00000100);
            if (lib == IntPtr.Zero) throw new InvalidOperationException("未找到 NVIDIA CUDA 驱动。");
            try {
                // cuInit must come before every other driver call. The device count is then
                // bounded to 0–256.
                Check(Function<Init>(lib, "cuInit")(0));
                int count; Check(Function<Count>(lib, "cuDeviceGetCount")(out count));
                if (count < 0 || count > 256) throw new InvalidOperationException("显卡驱动返回的数量无效。");
                var cards = new List<MiningGpu>();
                for (int i = 0; i < count; i++) {
                    // Index is the CUDA ordinal i. Names use a 256-character buffer and PCI bus
                    // ids a 32-character one.
                    int device; Check(Function<Device>(lib, "cuDeviceGet")(out device, i));
                    var name = new StringBuilder(256); Check(Function<Name>(lib, "cuDeviceGetName")(name, 256, device));
                    var pci = new StringBuilder(32); Check(Function<Name>(lib, "cuDeviceGetPCIBusId")(pci, 32, device));
                    cards.Add(new MiningGpu { Index = i, Name = name.ToString(), Pci = pci.ToString() });
                }
                return cards.ToArray();
            } finally { FreeLibrary(lib); }
        }
        static MiningGpu[] NvmlCards() {
            // Every NVML call here runs under NvidiaControl.DriverGate, which serialises it with
            // any other code that locks the same gate.
            lock (NvidiaControl.DriverGate) {
                var lib = Nvml.Get(); uint count;
                Nvml.Check(lib.Function<Nvml.Count>("nvmlDeviceGetCount_v2")(out count), "读取显卡数量");
                if (count > 256) throw new InvalidOperationException("显卡数量无效");
                var cards = new List<MiningGpu>();
                for (uint i = 0; i < count; i++) {
                    IntPtr handle;
                    Nvml.Check(lib.Function<Nvml.Handle>("nvmlDeviceGetHandleByIndex_v2")(i, out handle), "读取显卡");
                    Nvml.Pci pci;
                    Nvml.Check(lib.Function<Nvml.PciInfo>("nvmlDeviceGetPciInfo_v3")(handle, out pci), "读取显卡位置");
                    cards.Add(new MiningGpu { Index = (int)i, Name = lib.String("nvmlDeviceGetName", handle), Pci = pci.BusId });
                }
                return cards.ToArray();
            }
        }
        /// <summary>
        /// ANSI colour and cursor escapes are stripped first, then three line formats are tried in
        /// turn. A line is kept only if its name mentions a known GPU brand and it does not say
        /// "disabled by default". A repeated index throws, because indexes would then be ambiguous.
        /// The result is sorted by index.
        /// </summary>
        public static MiningGpu[] ParseMinerList(string output) {
            output = Regex.Replace(output ?? "", "\\x1b\\[[0-?]*[ -/]*[@-~]", "");
            var cards = new Dictionary<int, MiningGpu>();
            foreach (string raw in output.Split('\n')) {
                string line = raw.Trim();
                if (line.IndexOf("disabled by default", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // For example, "GPU0 [x][y] : NVIDIA GeForce RTX 3080 [..]" takes the name up to
                // the next '['.
                var m = Regex.Match(line, "^GPU\\s*(?<id>\\d{1,3})\\s+(?:\\[[^\\]]+\\]\\s*)+\\s*:\\s*(?<name>[^\\[]+)", RegexOptions.IgnoreCase);
                // Covers forms such as "GPU #1: ...", "[1] Radeon RX 6800" or text after a closing
                // bracket.
                if (!m.Success) m = Regex.Match(line, "(?:^|\\]\\s*)(?:GPU\\s*[#:]?\\s*|\\[)(?<id>\\d{1,3})(?:\\]|\\s|:|\\))\\s*[:\\-]?\\s*(?<name>.*)", RegexOptions.IgnoreCase);
                if (!m.Success) m = Regex.Match(line, "^\\s*(?<id>\\d{1,3})\\s*[:.)-]\\s*(?<name>.*)");
                if (!m.Success || !Regex.IsMatch(m.Groups["name"].Value, "NVIDIA|GeForce|RTX|GTX|CMP|Radeon|AMD|Intel|Arc\\b", RegexOptions.IgnoreCase)) continue;
                int index = int.Parse(m.Groups["id"].Value);
                // \d{1,3} allows up to 999, but indexes above 255 are dropped.
                if (index > 255) continue;
                string name = m.Groups["name"].Value.Trim();
                // Cuts trailing details: "GeForce RTX 3070 (busID: 01:00.0)" becomes "GeForce RTX
                // 3070". Underscores then become spaces and runs of whitespace collapse.
                name = Regex.Split(name, "\\s*(?:\\(|\\[)?(?:busID|pci|memory|mem:)\\b", RegexOptions.IgnoreCase)[0].TrimEnd(' ', '[', '(');
                name = Regex.Replace(name.Replace('_', ' '), "\\s+", " ");
                if (name == "") continue;
                if (cards.ContainsKey(index)) throw new InvalidOperationException("核心返回了重复的显卡编号，请检查核心设备列表。");
                cards[index] = new MiningGpu { Index = index, Name = name };
            }
            return cards.Values.OrderBy(x => x.Index).ToArray();
        }

        /// <summary>
        /// Captures stdout and stderr line by line into one buffer. Appending stops once the buffer
        /// reaches 1 &lt;&lt; 20 characters; the check comes before the append, so the last line
        /// may push past it. The wait polls every 50 ms to honour cancellation and an 8-second
        /// timeout. finally kills a still-running process.
        /// </summary>
        static string ReadMiner(string exe, string args, CancellationToken token) {
            using (var process = new Process()) {
                var output = new StringBuilder();
                object gate = new object();
                // Output events arrive on pool threads, so appends and the final read share the
                // gate lock.
                DataReceivedEventHandler capture = (s, e) => { if (e.Data != null) lock (gate) { if (output.Length < 1 << 20) output.AppendLine(e.Data); } };
                process.StartInfo = new ProcessStartInfo(exe, args) {
                    UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe),
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                process.OutputDataReceived += capture;
                process.ErrorDataReceived += capture;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                try {
                    Stopwatch wait = Stopwatch.StartNew();
                    while (!process.WaitForExit(50)) {
                        token.ThrowIfCancellationRequested();
                        if (wait.ElapsedMilliseconds > 8000) throw new TimeoutException("读取核心显卡列表超时，请检查驱动或稍后重试。");
                    }
                    // The untimed WaitForExit also waits for the redirected streams to finish, so
                    // no late lines are lost.
                    process.WaitForExit();
                    lock (gate) return output.ToString();
                } finally {
                    if (!process.HasExited) { process.Kill(); process.WaitForExit(2000); }
                }
            }
        }
        /// <summary>
        /// A cancellation is rethrown; any other exception becomes Error. A missing executable for
        /// SRBMiner or WildRig falls through to the NVIDIA driver path.
        /// </summary>
        public static MiningGpuList Read(Dictionary<string, object> launch, CancellationToken token) {
            string core = MinerDeviceSelection.Family(J.S(J.Map(J.Get(launch, "task")), "corename"));
            string exe = J.S(launch, "exe");
            var read = new MiningGpuList();
            try {
                token.ThrowIfCancellationRequested();
                if (core == "srbminer" || (core == "wildrig" && !IsWildRigNG(launch))) {
                    if (File.Exists(exe)) {
                        read.Source = "核心设备列表";
                        read.Cards = ParseMinerList(ReadMiner(exe, core == "srbminer" ? "--list-devices" : "--print-devices", token));
                        string platform = J.S(launch, "platform");
                        // Platform "n" keeps NVIDIA-named cards and "a" keeps AMD-named ones; any
                        // other value keeps all.
                        if (platform == "n") read.Cards = read.Cards.Where(x => Regex.IsMatch(x.Name, "NVIDIA|GeForce|RTX|GTX|CMP", RegexOptions.IgnoreCase)).ToArray();
                        else if (platform == "a") read.Cards = read.Cards.Where(x => Regex.IsMatch(x.Name, "AMD|Radeon", RegexOptions.IgnoreCase)).ToArray();
                        // A list that ends up empty is returned with Source set and an error
                        // message.
                        if (read.Cards.Length == 0) read.Error = "核心未返回可用显卡，请检查驱动和核心支持的显卡。";
                        return read;
                    }
                }
                read.Source = core == "forgeminer" ? "NVIDIA NVML" : "NVIDIA CUDA";
                read.Cards = core == "forgeminer" ? NvmlCards() : Cuda();
            } catch (OperationCanceledException) { throw; }
            catch (Exception x) { read.Error = x.Message; }
            return read;
        }
        /// <summary>
        /// Does nothing when the selection parses to no devices. A read error throws, and so does
        /// ValidateAvailable when its check fails against the indexes Read found. Catalog.Command
        /// is reached only after both checks pass.
        /// </summary>
        public static void Validate(Dictionary<string, object> launch, Dictionary<string, object> config, CancellationToken token) {
            string devices = J.S(config, "devices");
            if (MinerDeviceSelection.Parse(devices).Length == 0) return;
            var read = Read(launch, token);
            if (read.Error != "") throw new InvalidOperationException("无法核对工作显卡：" + read.Error);
            MinerDeviceSelection.ValidateAvailable(devices, read.Cards.Select(x => x.Index));
            Catalog.Command(launch, config);
        }
    }
}
