/*
 * Implements a Windows command-line tool that reads NVIDIA GPU state and applies clock, memory,
 * power and fan settings, printing results as JSON. Main parses the arguments into card filters
 * and requested values, then passes them to HiveNvidia, which reads the inventory, runs the writes
 * or restores the saved baseline. NvidiaOffsetReadback adjusts a card's memory-offset entries in
 * the shared card dictionary. Nvml loads the driver's NVML library once per process and turns its
 * native entry points into delegates, mapping nonzero status codes to exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Bravato.Overclock;

namespace Bravato.Client {
    public static class NvidiaOffsetReadback {
        /// <summary>
        /// Converts a driver readback in kHz to the stored offset by dividing by 500, so 1000000
        /// kHz becomes 2000. The previous memory_offset is kept under memory_offset_driver_raw, and
        /// any ambiguous flag is cleared because this value came from an independent read.
        /// </summary>
        public static void MergeMemory(Dictionary<string, object> c, int khz, string source) {
            c["memory_offset_driver_raw"] = J.Get(c, "memory_offset");
            c["memory_offset"] = khz / 500.0; c["memory_offset_driver_khz"] = khz;
            c["memory_offset_source"] = source; c["memory_offset_readback"] = true;
            c["memory_offset_independent"] = true;
            c.Remove("memory_offset_ambiguous");
        }
        /// <summary>
        /// Applies only to nvapi-sourced values that are not marked independent, when a positive
        /// memory lock is planned or saved and no nonzero memory offset is. The plan value takes
        /// priority over the saved one.
        /// </summary>
        public static void SuppressAmbiguousMemory(Dictionary<string, object> c) {
            if (J.B(c, "memory_offset_independent", false) || J.S(c, "memory_offset_source", "") != "nvapi") return;
            double saved = J.D(c, "memory_lock_plan", J.D(c, "memory_lock_saved", 0));
            if (saved <= 0 || J.D(c, "memory_offset_plan", J.D(c, "memory_offset_saved", 0)) != 0 || J.Get(c, "memory_offset") == null) return;
            // If the offset is twice the lock target and the current memory clock sits within 1 of
            // that target, the offset is treated as an echo of the lock rather than a real offset.
            // For example, lock 5000, offset 10000 and current 5000.4 match: the offset moves to
            // memory_offset_driver_raw and the entry is flagged ambiguous.
            if (Math.Abs(J.D(c, "memory_offset", 0) / 2.0 - saved) < 0.01 && Math.Abs(J.D(c, "memory_current", -1) - saved) < 1) {
                c["memory_offset_driver_raw"] = c["memory_offset"]; c.Remove("memory_offset");
                c["memory_offset_readback"] = false; c["memory_offset_ambiguous"] = true;
            }
        }
    }
    /// <summary>
    /// Holds the loaded NVML module; callers resolve entry points by name through Function and pass
    /// device handles to them.
    /// </summary>
    internal sealed class Nvml {
        /// <summary>
        /// Each delegate type gives a cdecl signature that Function binds to a named NVML export;
        /// an int return of 0 means success for Check.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Init();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Handle(uint index, out IntPtr device);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Count(out uint count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Read(IntPtr device, out uint value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int SignedRead(IntPtr device, out int value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Write(IntPtr device, uint value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int SignedWrite(IntPtr device, int value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Range(IntPtr device, out uint min, out uint max);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int SignedRange(IntPtr device, out int min, out int max);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int StringValue(IntPtr device, StringBuilder output, uint size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Clock(IntPtr device, uint kind, out uint value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int LockClock(IntPtr device, uint min, uint max);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int ClockOffsets(IntPtr device, ref ClockOffset value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int FanWrite(IntPtr device, uint fan, uint value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int Reset(IntPtr device);
        /// <summary>
        /// The struct layouts are sequential so that they marshal field by field into the native
        /// out parameters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] internal struct Memory { public ulong Total, Free, Used; }
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Ansi)] internal struct Pci {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=16)] public string Legacy;
            public uint Domain, Bus, Device, DeviceId, Subsystem;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst=32)] public string BusId;
        }
        [StructLayout(LayoutKind.Sequential)] internal struct ClockOffset { public uint Version, Type, PState; public int Offset, Minimum, Maximum; }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int MemoryInfo(IntPtr device, out Memory value);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate int PciInfo(IntPtr device, out Pci value);

        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
        [DllImport("kernel32.dll", CharSet=CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        private readonly IntPtr library;
        private static Nvml instance;

        // System32 is the normal driver location, with the NVSMI folder as fallback.
        private Nvml() {
            // The candidates are tried in order, and the first file that exists and loads wins.
            string[] paths = {
                Path.Combine(Environment.SystemDirectory, "nvml.dll"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVSMI", "nvml.dll")
            };
            foreach (string candidate in paths) {
                if (!File.Exists(candidate)) continue;
                // The flags are LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR and LOAD_LIBRARY_SEARCH_SYSTEM32,
                // so dependencies resolve from the DLL's own folder and System32.
                library = LoadLibraryEx(candidate, IntPtr.Zero, 0x00000100 | 0x00000800);
                if (library != IntPtr.Zero) break;
            }
            if (library == IntPtr.Zero) throw new DllNotFoundException("未找到 NVIDIA Windows NVML 驱动库");
            // NVML has to be initialised before any other entry point is called, so the
            // constructor fails entirely if init returns nonzero.
            Check(Function<Init>("nvmlInit_v2")(), "NVML 初始化");
        }
        /// <summary>
        /// Creates the instance on the first call and reuses it afterwards. If the constructor
        /// throws, instance stays null and the next call tries again.
        /// </summary>
        internal static Nvml Get() { return instance ?? (instance = new Nvml()); }
        /// <summary>
        /// Looks the symbol up on every call. A missing export raises
        /// GpuFeatureUnsupportedException, which separates old drivers from call failures; use Has
        /// to probe without throwing.
        /// </summary>
        internal T Function<T>(string name) where T : class {
            IntPtr symbol = GetProcAddress(library, name);
            if (symbol == IntPtr.Zero) throw new GpuFeatureUnsupportedException("当前驱动缺少 " + name);
            return Marshal.GetDelegateForFunctionPointer(symbol, typeof(T)) as T;
        }
        internal bool Has(string name) { return GetProcAddress(library, name) != IntPtr.Zero; }
        internal static void Check(int result, string action) {
            if (result == 0) return;
            // Status 3 gets its own exception type so callers can tell unsupported features apart.
            // Codes 4, 15 and 2 get specific messages, and any other code reports its number.
            if (result == 3) throw new GpuFeatureUnsupportedException(action + "：此显卡/驱动不支持");
            string reason = result == 4 ? "需要管理员权限"
                : result == 3 ? "此显卡/驱动不支持"
                : result == 15 ? "显卡已断开"
                : result == 2 ? "驱动拒绝此参数" : "显卡驱动错误 " + result;
            throw new InvalidOperationException(action + "：" + reason);
        }
        /// <summary>
        /// Calls the named export with the Read signature and returns the uint it writes, throwing
        /// through Check on failure.
        /// </summary>
        internal uint Number(string name, IntPtr gpu) { uint value; Check(Function<Read>(name)(gpu, out value), name); return value; }
        internal string String(string name, IntPtr gpu) {
            // Both the buffer capacity and the size passed to the driver are 96, so they must
            // change together.
            StringBuilder value = new StringBuilder(96);
            Check(Function<StringValue>(name)(gpu, value, 96), name);
            return value.ToString();
        }
    }
    public static class NvToolProgram {
        public static int Main(string[] args) {
            // UTF8Encoding(false) writes no byte-order mark, which keeps the JSON output
            // parseable.
            Console.OutputEncoding=new UTF8Encoding(false);
            try{
                if(args.Contains("--help")||args.Contains("-h")){ Console.WriteLine("Bravato NVIDIA Tool for Windows 0.2.2 (nvtool-compatible OC subset)\n-i/--index N (repeatable) | --pci PCI\n--setcoreoffset MHz  --setcore MHz  --setclocks MHz (alias)\n--setmemoffset MHz   --setmem MHz\n--setpl W            --setfan %\nZero resets; omitted values stay unchanged. Memory offset uses HiveOS units.\n--all / --json : read-only inventory\n--dry-run : validate a write without applying\n--data PATH : state and recovery directory\n--restore : restore this tool's saved baseline\nRequires the NVIDIA Windows driver; actual writes require administrator privileges.\nLock targets are accepted by NVML; there is no independent NVML locked-target getter.\nA first-time lock with an unknown prior target rolls back to automatic clocks."); return 0; }
                if(args.Contains("--version")||args.Contains("-v")){ Console.WriteLine("Bravato nvtool Windows 5.0.34"); return 0; }
                // State defaults to an nvtool-state folder beside the executable; --data overrides
                // it with a full path.
                string data=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"nvtool-state");
                var ids=new List<int>(); var pcis=new List<string>(); var req=new Dictionary<string,int>();
                bool dry=false,restore=false;
                for(int i=0;i<args.Length;i++){
                    string a=args[i];
                    // These flags are accepted for compatibility but change nothing, since the
                    // output is JSON either way.
                    if(new[]{"-a","--all","--json","-q","--quiet","--nodev","--nodaemon"}.Contains(a)) continue;
                    if(a=="--dry-run"){dry=true;continue;} if(a=="--restore"){restore=true;continue;}
                    // Every remaining flag takes a value, so a flag given last with nothing after
                    // it is an error.
                    if(i+1>=args.Length) throw new ArgumentException("参数缺少值："+a);
                    string v=args[++i];
                    if(a=="--data") data=Path.GetFullPath(v);
                    else if(a=="--index"||a=="-i"){int n;if(!int.TryParse(v,out n)||n<0)throw new ArgumentException("无效显卡编号");ids.Add(n);}
                    else if(a=="--pci") pcis.Add(OcData.Pci(v));
                    else{
                        // --setclocks maps onto the same key as --setcore, so giving both counts
                        // as a duplicate.
                        if(a=="--setclocks") a="--setcore";
                        var f=OcProfile.Fields.FirstOrDefault(x=>x.Flag==a); if(f==null) throw new ArgumentException("未实现参数："+a+"；请查看 --help");
                        // Each field's own Parse validates and converts the text value.
                        if(req.ContainsKey(f.Key)) throw new ArgumentException("重复参数："+a); req[f.Key]=f.Parse(v);
                    }
                }
                // Restore may not be mixed with dry-run, setting or filter arguments.
                if(restore){ if(dry||req.Count>0||ids.Count>0||pcis.Count>0) throw new ArgumentException("--restore 不可与写入/筛选参数混用"); HiveNvidia.RestoreOwned(data); Console.WriteLine("已恢复本工具记录的原设置；此前未知的锁频目标已恢复为自动。"); return 0; }
                var root=HiveNvidia.Read(data); var cards=J.List(J.Get(root,"gpu")).Select(J.Map).ToArray();
                // Every requested index and PCI address must match a card before anything is
                // selected.
                if(ids.Any(id=>!cards.Any(c=>J.I(c,"i",0)==id))||pcis.Any(pci=>!cards.Any(c=>J.S(c,"pci","")==pci))) throw new ArgumentException("显卡编号或 PCI 地址不存在");
                // With no filters every card is selected; otherwise the selection is the union, so
                // -i 0 --pci X selects card 0 and the card at X.
                var selected=cards.Where(c=>ids.Count==0&&pcis.Count==0||ids.Contains(J.I(c,"i",0))||pcis.Contains(J.S(c,"pci",""))).ToArray();
                // With no requested values the tool only prints the inventory, narrowed to the
                // selected cards.
                if(req.Count==0){root["gpu"]=selected;Console.WriteLine(J.Write(root));return 0;}
                // Requested values go into Defaults, and each selected card gets an empty entry
                // keyed by its PCI address.
                var p=new OcProfile{All=false,Defaults=req}; foreach(var c in selected) p.Cards.Add(J.S(c,"pci",""),new Dictionary<string,int>());
                Console.WriteLine(J.Write(HiveNvidia.Run(data,p.ToCommand(),dry,null)));return 0;
            }catch(Exception e){Console.Error.WriteLine(J.Write(OcData.Obj(new object[]{"error",e.Message})));return 1;}
        }
    }
}
