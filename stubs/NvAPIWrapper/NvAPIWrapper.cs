// Stand-in for NVIDIA's NvAPIWrapper library (the NVAPI driver interface), which can't be had here:
// only the members that HiveNvidia.cs, NvidiaControl.cs and startup-oc-safe.cs use. It is a device
// stand-in: it presents the GPUs listed in the JSON file named by the environment variable
// BRAVATO_NVAPI_GPUS (default: nvapi-gpus.json beside this DLL; no file, no GPUs) and keeps in that
// file what is set on them, so every process sees the same cards; the NVML stand-in (stubs/nvml/nvml.c)
// reads and writes the same file. stubs/nvapi-gpus.json is a sample
// with two GPUs. Units as the callers read them: clock deltas in kHz, power in per cent mille,
// temperatures in °C, fan levels in percent, fan policy 1 = manual. A GPU without a section
// ("core", "mem", "power", "thermal", "fans") doesn't support it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using NvAPIWrapper.Native.Exceptions;
using NvAPIWrapper.Native.General;
using NvAPIWrapper.Native.GPU;
using NvAPIWrapper.Native.GPU.Structures;
using NvAPIWrapper.Native.Interfaces.GPU;
using Map = System.Collections.Generic.Dictionary<string, object>;

namespace NvAPIWrapper {
public static class NVIDIA {
 /// <summary>
 /// Here Initialize only reads the GPU file, and a missing file gives no GPUs instead of an error;
 /// the library initializes NVAPI and throws when the driver interface can't be loaded.
 /// </summary>
 public static void Initialize() { Device.Load(); }
 /// <summary>
 /// Comes from the file's driver entry, 0 when it has none, rather than from the installed driver.
 /// </summary>
 public static uint DriverVersion => (uint)Device.I(Device.Load(), "driver");
}
internal static class Device {
 static readonly string file = Environment.GetEnvironmentVariable("BRAVATO_NVAPI_GPUS") ?? Path.Combine(Path.GetDirectoryName(typeof(Device).Assembly.Location), "nvapi-gpus.json");
 static readonly JavaScriptSerializer json = new JavaScriptSerializer();
 static readonly object gate = new object();
 internal static Map Load() { lock (gate) return File.Exists(file) ? (Map)json.DeserializeObject(File.ReadAllText(file)) : new Map(); }
 internal static Map[] Gpus(Map root) { object g; return root.TryGetValue("gpus", out g) ? ((object[])g).Cast<Map>().ToArray() : new Map[0]; }
 internal static int I(Map d, string key) { object v; return d.TryGetValue(key, out v) ? Convert.ToInt32(v) : 0; }
 static T Part<T>(Map root, PhysicalGPUHandle h, string part) where T : class {
  var gpus = Gpus(root); object v = null;
  if (h.Index < 1 || h.Index > gpus.Length) throw new NVIDIAApiException(Status.InvalidArgument, "no GPU with this handle");
  if (!gpus[h.Index - 1].TryGetValue(part, out v) || v == null) throw new NVIDIAApiException(Status.NotSupported, part + " not supported by this GPU");
  return (T)v;
 }
 internal static T Read<T, P>(PhysicalGPUHandle h, string part, Func<P, T> read) where P : class { return read(Part<P>(Load(), h, part)); }
 /// <summary>Loads, changes and saves the file whole (through a rename) under one lock.</summary>
 internal static void Change<P>(PhysicalGPUHandle h, string part, Action<P> change) where P : class {
  lock (gate) { var root = Load(); change(Part<P>(root, h, part)); File.WriteAllText(file + ".tmp", json.Serialize(root)); File.Replace(file + ".tmp", file, null); }
 }
 internal static void Range(string name, long value, long min, long max) { if (value < min || value > max) throw new NVIDIAApiException(Status.InvalidArgument, name + " " + value + " outside " + min + ".." + max); }
}
}
namespace NvAPIWrapper.GPU {
public sealed class PhysicalGPU {
 PhysicalGPU(int index, Map d) {
  Handle = new PhysicalGPUHandle(index); FullName = d.TryGetValue("name", out var name) ? (string)name : "";
  GPUId = (uint)Device.I(d, "id"); BusInformation = new GPUBusInformation(Device.I(d, "bus"), Device.I(d, "slot"));
  MemoryInformation = new GPUMemoryInformation((uint)Device.I(d, "memory_kb")); CoolerInformation = new GPUCoolerInformation(Handle);
 }
 public PhysicalGPUHandle Handle { get; }
 public string FullName { get; }
 public uint GPUId { get; }
 public GPUBusInformation BusInformation { get; }
 public GPUMemoryInformation MemoryInformation { get; }
 public GPUCoolerInformation CoolerInformation { get; }
 /// <summary>
 /// Each call rereads the GPU file and numbers the cards by their place in it, so the result
 /// follows the file; the library lists the cards the driver reports.
 /// </summary>
 public static PhysicalGPU[] GetPhysicalGPUs() { return Device.Gpus(Device.Load()).Select((d, i) => new PhysicalGPU(i + 1, d)).ToArray(); }
 /// <summary>The stand-in has no cards in TCC mode.</summary>
 public static PhysicalGPU[] GetTCCPhysicalGPUs() { return new PhysicalGPU[0]; }
}
public sealed class GPUBusInformation { internal GPUBusInformation(int bus, int slot) { BusId = bus; BusSlot = slot; } public int BusId { get; } public int BusSlot { get; } }
public sealed class GPUMemoryInformation { internal GPUMemoryInformation(uint kb) { PhysicalFrameBufferSizeInkB = kb; } public uint PhysicalFrameBufferSizeInkB { get; } }
public sealed class GPUCooler {
 internal GPUCooler(Map d) { CoolerId = Device.I(d, "id"); CurrentLevel = Device.I(d, "level"); DefaultMinimumLevel = Device.I(d, "min"); DefaultMaximumLevel = Device.I(d, "max"); CurrentPolicy = (CoolerPolicy)Device.I(d, "policy"); }
 public int CoolerId { get; }
 public int CurrentLevel { get; }
 public int DefaultMinimumLevel { get; }
 public int DefaultMaximumLevel { get; }
 public CoolerPolicy CurrentPolicy { get; }
}
public sealed class GPUCoolerInformation {
 readonly PhysicalGPUHandle handle;
 internal GPUCoolerInformation(PhysicalGPUHandle gpu) { handle = gpu; }
 public IEnumerable<GPUCooler> Coolers => Device.Read(handle, "fans", (object[] fans) => fans.Cast<Map>().Select(x => new GPUCooler(x)).ToArray());
 static Map Fan(object[] fans, int id) { return fans.Cast<Map>().FirstOrDefault(x => Device.I(x, "id") == id) ?? throw new NVIDIAApiException(Status.InvalidArgument, "no cooler " + id); }
 /// <summary>A manual level must lie within the cooler's range; the level is kept under any policy.</summary>
 public void SetCoolerSettings(int coolerId, CoolerPolicy policy, int level) {
  Device.Change(handle, "fans", (object[] fans) => { var fan = Fan(fans, coolerId);
   if (policy == CoolerPolicy.Manual) Device.Range("fan level", level, Device.I(fan, "min"), Device.I(fan, "max"));
   fan["policy"] = (int)policy; fan["level"] = level; });
 }
 /// <summary>Hands the coolers back to automatic control, keeping their last level.</summary>
 public void RestoreCoolerSettingsToDefault(params int[] coolerIds) {
  Device.Change(handle, "fans", (object[] fans) => { foreach (var id in coolerIds) Fan(fans, id)["policy"] = (int)CoolerPolicy.None; });
 }
}
}
namespace NvAPIWrapper.Native {
public static class GPUApi {
 static PerformanceStates20ClockEntryV1? Clock(Map gpu, string key, PublicClockDomain domain) {
  object v; if (!gpu.TryGetValue(key, out v)) return null; var d = (Map)v; object editable;
  return new PerformanceStates20ClockEntryV1(domain, new PerformanceStates20ParameterDelta(Device.I(d, "delta"), Device.I(d, "min"), Device.I(d, "max")), !d.TryGetValue("editable", out editable) || (bool)editable);
 }
 /// <summary>P0 with the graphics and memory deltas the GPU has; a GPU with neither doesn't support clocks.</summary>
 public static IPerformanceStates20Info GetPerformanceStates20(PhysicalGPUHandle h) {
  var gpu = Device.Gpus(Device.Load()).ElementAtOrDefault(h.Index - 1) ?? throw new NVIDIAApiException(Status.InvalidArgument, "no GPU with this handle");
  var clocks = new[] { Clock(gpu, "core", PublicClockDomain.Graphics), Clock(gpu, "mem", PublicClockDomain.Memory) }.Where(x => x != null).Select(x => x.Value).ToArray();
  if (clocks.Length == 0) throw new NVIDIAApiException(Status.NotSupported, "clocks not supported by this GPU");
  return new PerformanceStates20InfoV1(new[] { new PerformanceStates20InfoV1.PerformanceState20(PerformanceStateId.P0_3DPerformance, clocks, new PerformanceStates20BaseVoltageEntryV1[0]) }, (uint)clocks.Length, 0);
 }
 /// <summary>Every P0 delta is checked against the GPU before any is written.</summary>
 public static void SetPerformanceStates20(PhysicalGPUHandle h, IPerformanceStates20Info info) {
  var writes = info.Clocks.SelectMany(state => state.Value.Select(c => {
   if (state.Key != PerformanceStateId.P0_3DPerformance || (c.DomainId != PublicClockDomain.Graphics && c.DomainId != PublicClockDomain.Memory)) throw new NVIDIAApiException(Status.InvalidArgument, "only P0 graphics and memory deltas can be set");
   return Tuple.Create(c.DomainId == PublicClockDomain.Graphics ? "core" : "mem", c.FrequencyDeltaInkHz.DeltaValue); })).ToArray();
  foreach (var w in writes) Device.Read(h, w.Item1, (Map d) => { object editable;
   if (d.TryGetValue("editable", out editable) && !(bool)editable) throw new NVIDIAApiException(Status.InvalidArgument, w.Item1 + " clock is locked");
   Device.Range(w.Item1 + " delta kHz", w.Item2, Device.I(d, "min"), Device.I(d, "max")); return 0; });
  foreach (var w in writes) Device.Change(h, w.Item1, (Map d) => d["delta"] = w.Item2);
 }
 public static PrivatePowerPoliciesInfoV1 ClientPowerPoliciesGetInfo(PhysicalGPUHandle h) {
  return Device.Read(h, "power", (Map d) => new PrivatePowerPoliciesInfoV1(new PrivatePowerPoliciesInfoV1.PowerPolicyInfoEntry((uint)Device.I(d, "min"), (uint)Device.I(d, "max"), (uint)Device.I(d, "default"))));
 }
 public static PrivatePowerPoliciesStatusV1 ClientPowerPoliciesGetStatus(PhysicalGPUHandle h) {
  return Device.Read(h, "power", (Map d) => new PrivatePowerPoliciesStatusV1(new[] { new PrivatePowerPoliciesStatusV1.PowerPolicyStatusEntry((uint)Device.I(d, "target")) }));
 }
 public static void ClientPowerPoliciesSetStatus(PhysicalGPUHandle h, PrivatePowerPoliciesStatusV1 status) {
  foreach (var e in status.PowerPolicyStatusEntries) Device.Change(h, "power", (Map d) => { Device.Range("power target", e.PowerTargetInPCM, Device.I(d, "min"), Device.I(d, "max")); d["target"] = (int)e.PowerTargetInPCM; });
 }
 public static PrivateThermalPoliciesInfoV2 GetThermalPoliciesInfo(PhysicalGPUHandle h) {
  return Device.Read(h, "thermal", (Map d) => new PrivateThermalPoliciesInfoV2(new PrivateThermalPoliciesInfoV2.ThermalPoliciesInfoEntry(Device.I(d, "min"), Device.I(d, "max"), Device.I(d, "default"))));
 }
 public static PrivateThermalPoliciesStatusV2 GetThermalPoliciesStatus(PhysicalGPUHandle h) {
  // The entry's performance state and controller are always P0 and GPU here, and there is only
  // ever one entry. Only the target comes from the file, whereas the library reports what the
  // driver has.
  return Device.Read(h, "thermal", (Map d) => new PrivateThermalPoliciesStatusV2(new[] { new PrivateThermalPoliciesStatusV2.ThermalPoliciesStatusEntry(PerformanceStateId.P0_3DPerformance, ThermalController.GPU, Device.I(d, "target")) }));
 }
 public static void SetThermalPoliciesStatus(PhysicalGPUHandle h, PrivateThermalPoliciesStatusV2 status) {
  foreach (var e in status.ThermalPoliciesStatusEntries) Device.Change(h, "thermal", (Map d) => { Device.Range("temperature limit", e.TargetTemperature, Device.I(d, "min"), Device.I(d, "max")); d["target"] = e.TargetTemperature; });
 }
 public static PrivateFanCoolersControlV1 GetClientFanCoolersControl(PhysicalGPUHandle h) {
  return Device.Read(h, "fans", (object[] fans) => new PrivateFanCoolersControlV1(fans.Cast<Map>().Select(x => new PrivateFanCoolersControlV1.FanCoolersControlEntry((uint)Device.I(x, "id"), (uint)Device.I(x, "level"),
   Device.I(x, "policy") == (int)CoolerPolicy.Manual ? FanCoolersControlMode.Manual : FanCoolersControlMode.Auto)).ToArray()));
 }
}
}
namespace NvAPIWrapper.Native.General { public enum Status { Ok, InvalidArgument, NotSupported, NoImplementation, FunctionNotFound } }
namespace NvAPIWrapper.Native.Exceptions {
public class NVIDIAApiException : Exception { public NVIDIAApiException(Status status, string message) : base("NVAPI " + status + ": " + message) { Status = status; } public Status Status { get; } }
public class NVIDIANotSupportedException : NotSupportedException { public NVIDIANotSupportedException(string message) : base(message) { } }
}
namespace NvAPIWrapper.Native.GPU {
public enum PublicClockDomain { Graphics = 0, Memory = 4 }
public enum PerformanceStateId { P0_3DPerformance = 0 }
public enum CoolerPolicy { None = 0, Manual = 1 }
public enum FanCoolersControlMode { Auto = 0, Manual = 1 }
public enum ThermalController { None = 0, GPU = 1 }
/// <summary>Position of the GPU in the GPU file, from 1.</summary>
public struct PhysicalGPUHandle { internal PhysicalGPUHandle(int index) { Index = index; } internal readonly int Index; }
}
namespace NvAPIWrapper.Native.Interfaces.GPU {
public interface IPerformanceStates20ClockEntry { PublicClockDomain DomainId { get; } PerformanceStates20ParameterDelta FrequencyDeltaInkHz { get; } bool IsEditable { get; } }
public interface IPerformanceStates20Info { IReadOnlyDictionary<PerformanceStateId, IPerformanceStates20ClockEntry[]> Clocks { get; } }
}
// The structures NvidiaControl saves as bytes (PerformanceStates20InfoV1-V3, PrivatePowerPoliciesStatusV1,
// PrivateThermalPoliciesStatusV2) are blittable: fixed room for one performance state with two clocks,
// one power policy and one thermal policy, which is all the stand-in GPUs have.
namespace NvAPIWrapper.Native.GPU.Structures {
/// <summary>Fixed room for a blittable structure's entries: Fill checks and pads them, Used gives back the first count.</summary>
static class Slots {
 internal static T[] Fill<T>(T[] items, int room, string what) { if (items.Length > room) throw new ArgumentException("the stand-in holds " + room + " " + what); return items.Concat(Enumerable.Repeat(default(T), room)).ToArray(); }
 internal static T[] Used<T>(uint count, params T[] slots) { return slots.Take((int)count).ToArray(); }
}
[StructLayout(LayoutKind.Sequential)] public struct PerformanceStates20ParameterDelta {
 int minimum, maximum;
 public PerformanceStates20ParameterDelta(int deltaValue) : this(deltaValue, 0, 0) { }
 internal PerformanceStates20ParameterDelta(int deltaValue, int min, int max) { DeltaValue = deltaValue; minimum = min; maximum = max; }
 public int DeltaValue { get; }
 public ParameterRange DeltaRange => new ParameterRange { Minimum = minimum, Maximum = maximum };
 public struct ParameterRange { public int Minimum, Maximum; }
}
[StructLayout(LayoutKind.Sequential)] public struct PerformanceStates20ClockEntryV1 : IPerformanceStates20ClockEntry {
 uint editable;
 public PerformanceStates20ClockEntryV1(PublicClockDomain domain, PerformanceStates20ParameterDelta frequencyDeltaInkHz) : this(domain, frequencyDeltaInkHz, true) { }
 internal PerformanceStates20ClockEntryV1(PublicClockDomain domain, PerformanceStates20ParameterDelta frequencyDeltaInkHz, bool isEditable) { DomainId = domain; FrequencyDeltaInkHz = frequencyDeltaInkHz; editable = isEditable ? 1u : 0u; }
 public PublicClockDomain DomainId { get; }
 public PerformanceStates20ParameterDelta FrequencyDeltaInkHz { get; }
 public bool IsEditable => editable != 0;
}
/// <summary>The stand-in GPUs have no voltage entries.</summary>
public struct PerformanceStates20BaseVoltageEntryV1 { }
[StructLayout(LayoutKind.Sequential)] public struct PerformanceStates20InfoV1 : IPerformanceStates20Info {
 uint states, clocks; PerformanceState20 state;
 /// <summary>
 /// baseVoltageEntriesCount is ignored here and no voltage entries are kept, whereas the library's
 /// structure keeps that count.
 /// </summary>
 public PerformanceStates20InfoV1(PerformanceState20[] performanceStates, uint clockEntriesCount, uint baseVoltageEntriesCount) { states = (uint)performanceStates.Length; clocks = clockEntriesCount; state = Slots.Fill(performanceStates, 1, "performance state")[0]; }
 public IReadOnlyDictionary<PerformanceStateId, IPerformanceStates20ClockEntry[]> Clocks { get { var room = clocks; return Slots.Used(states, state).ToDictionary(x => x.StateId, x => Slots.Used(Math.Min(x.Count, room), x.First, x.Second).Cast<IPerformanceStates20ClockEntry>().ToArray()); } }
 [StructLayout(LayoutKind.Sequential)] public struct PerformanceState20 {
  /// <summary>
  /// baseVoltages is ignored here too.
  /// </summary>
  public PerformanceState20(PerformanceStateId stateId, PerformanceStates20ClockEntryV1[] clocks, PerformanceStates20BaseVoltageEntryV1[] baseVoltages) { var room = Slots.Fill(clocks, 2, "clocks a state"); StateId = stateId; Count = (uint)clocks.Length; First = room[0]; Second = room[1]; }
  public PerformanceStateId StateId { get; }
  internal uint Count { get; }
  internal PerformanceStates20ClockEntryV1 First { get; }
  internal PerformanceStates20ClockEntryV1 Second { get; }
 }
}
/// <summary>
/// These two have no constructor here and only wrap a V1, so a default one reports no clocks at
/// all; in the library each version has its own layout and constructors.
/// </summary>
[StructLayout(LayoutKind.Sequential)] public struct PerformanceStates20InfoV2 : IPerformanceStates20Info { PerformanceStates20InfoV1 info; public IReadOnlyDictionary<PerformanceStateId, IPerformanceStates20ClockEntry[]> Clocks => info.Clocks; }
[StructLayout(LayoutKind.Sequential)] public struct PerformanceStates20InfoV3 : IPerformanceStates20Info { PerformanceStates20InfoV1 info; public IReadOnlyDictionary<PerformanceStateId, IPerformanceStates20ClockEntry[]> Clocks => info.Clocks; }
/// <summary>
/// This class, and the thermal policy info and fan cooler control classes below, are structures in
/// the library; here they are classes that only this assembly can construct.
/// </summary>
public sealed class PrivatePowerPoliciesInfoV1 {
 internal PrivatePowerPoliciesInfoV1(params PowerPolicyInfoEntry[] entries) { PowerPolicyInfoEntries = entries; }
 public PowerPolicyInfoEntry[] PowerPolicyInfoEntries { get; }
 public struct PowerPolicyInfoEntry { internal PowerPolicyInfoEntry(uint min, uint max, uint def) { MinimumPowerInPCM = min; MaximumPowerInPCM = max; DefaultPowerInPCM = def; } public uint MinimumPowerInPCM { get; } public uint MaximumPowerInPCM { get; } public uint DefaultPowerInPCM { get; } }
}
[StructLayout(LayoutKind.Sequential)] public struct PrivatePowerPoliciesStatusV1 {
 uint count; PowerPolicyStatusEntry entry;
 public PrivatePowerPoliciesStatusV1(PowerPolicyStatusEntry[] powerPolicyStatusEntries) { count = (uint)powerPolicyStatusEntries.Length; entry = Slots.Fill(powerPolicyStatusEntries, 1, "power policy")[0]; }
 public PowerPolicyStatusEntry[] PowerPolicyStatusEntries => Slots.Used(count, entry);
 [StructLayout(LayoutKind.Sequential)] public struct PowerPolicyStatusEntry { public PowerPolicyStatusEntry(uint powerTargetInPCM) { PerformanceStateId = PerformanceStateId.P0_3DPerformance; PowerTargetInPCM = powerTargetInPCM; } public PerformanceStateId PerformanceStateId { get; } public uint PowerTargetInPCM { get; } }
}
public sealed class PrivateThermalPoliciesInfoV2 {
 internal PrivateThermalPoliciesInfoV2(params ThermalPoliciesInfoEntry[] entries) { ThermalPoliciesInfoEntries = entries; }
 public ThermalPoliciesInfoEntry[] ThermalPoliciesInfoEntries { get; }
 public struct ThermalPoliciesInfoEntry { internal ThermalPoliciesInfoEntry(int min, int max, int def) { MinimumTemperature = min; MaximumTemperature = max; DefaultTemperature = def; } public int MinimumTemperature { get; } public int MaximumTemperature { get; } public int DefaultTemperature { get; } }
}
[StructLayout(LayoutKind.Sequential)] public struct PrivateThermalPoliciesStatusV2 {
 uint count; ThermalPoliciesStatusEntry entry;
 public PrivateThermalPoliciesStatusV2(ThermalPoliciesStatusEntry[] thermalPoliciesStatusEntries) { count = (uint)thermalPoliciesStatusEntries.Length; entry = Slots.Fill(thermalPoliciesStatusEntries, 1, "thermal policy")[0]; }
 public ThermalPoliciesStatusEntry[] ThermalPoliciesStatusEntries => Slots.Used(count, entry);
 [StructLayout(LayoutKind.Sequential)] public struct ThermalPoliciesStatusEntry {
  public ThermalPoliciesStatusEntry(PerformanceStateId performanceStateId, ThermalController thermalController, int targetTemperature) { PerformanceStateId = performanceStateId; Controller = thermalController; TargetTemperature = targetTemperature; }
  public PerformanceStateId PerformanceStateId { get; }
  public ThermalController Controller { get; }
  public int TargetTemperature { get; }
 }
}
public sealed class PrivateFanCoolersControlV1 {
 internal PrivateFanCoolersControlV1(FanCoolersControlEntry[] entries) { FanCoolersControlEntries = entries; }
 public FanCoolersControlEntry[] FanCoolersControlEntries { get; }
 public struct FanCoolersControlEntry { internal FanCoolersControlEntry(uint id, uint level, FanCoolersControlMode mode) { CoolerId = id; Level = level; ControlMode = mode; } public uint CoolerId { get; } public uint Level { get; } public FanCoolersControlMode ControlMode { get; } }
}
}
// Namespaces the Client imports without using any of their members.
namespace NvAPIWrapper.DRS { internal static class Namespace { } }
namespace NvAPIWrapper.Native.DRS { internal static class Namespace { } }
namespace NvAPIWrapper.Native.DRS.Structures { internal static class Namespace { } }
namespace NvAPIWrapper.Native.DRS.SettingValues { internal static class Namespace { } }
namespace NvAPIWrapper.Native.Display { internal static class Namespace { } }
