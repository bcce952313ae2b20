/*
 * Reads and changes NVIDIA GPU clock offsets, power and thermal targets and fan settings through
 * NvAPIWrapper, with every driver call in this class made while one shared lock is held. Probe
 * builds a per-card dictionary of current values and driver ranges, and Cached starts a single
 * background probe and hands out the last stored inventory. Apply and ApplyFan check every card
 * against its driver ranges before writing anything. They then save the prior state to a baseline
 * file under the data root and pass per-card apply, restore and verify steps to OcTransaction
 * before re-probing. RestoreOwned replays that baseline through Restore, and Matches compares a
 * fresh probe with a requested profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NvAPIWrapper;
using NvAPIWrapper.GPU;
using NvAPIWrapper.Native;
using NvAPIWrapper.Native.GPU;
using NvAPIWrapper.Native.GPU.Structures;
using NvAPIWrapper.Native.Interfaces.GPU;
namespace Bravato.Client {
public sealed class NvidiaControl {
 /// <summary>
 /// Every public entry point below takes this lock, and it also guards the static inventory field.
 /// Monitor locks are reentrant, so Apply can call Devices and RefreshInventory, which reach Probe
 /// and lock again, on the same thread.
 /// </summary>
 internal static readonly object DriverGate=new object();
 /// <summary>
 /// In this file, Devices is only reached while DriverGate is held, which keeps the one-time
 /// initialisation from running twice. inventoryTask is set once and never cleared, so only one
 /// background probe ever runs.
 /// </summary>
 private static bool initialized; private static System.Threading.Tasks.Task inventoryTask;
 /// <summary>
 /// The initial value has an empty gpu array, so Cached returns a well-formed result before the
 /// first probe finishes.
 /// </summary>
 private static Dictionary<string,object> inventory=new Dictionary<string,object>{{"gpu",new object[0]}};
 /// <summary>
 /// The baseline file lives at root/overclock/baseline.json.
 /// </summary>
 private readonly string root; public NvidiaControl(string data){root=data;}
 /// <summary>
 /// Returns null instead of throwing when bus information cannot be read; Devices uses the result
 /// only for ordering.
 /// </summary>
 internal static int? Bus(PhysicalGPU gpu){try{return gpu.BusInformation.BusId;}catch{return null;}}
 /// <summary>
 /// The driver API is initialised lazily on first use.
 /// </summary>
 internal static PhysicalGPU[] Devices(){if(!initialized){NVIDIA.Initialize();initialized=true;}
  var all=PhysicalGPU.GetPhysicalGPUs().ToList();
  // TCC-mode GPUs are added when that query works; if it throws, the standard list is used alone.
  try{all.AddRange(PhysicalGPU.GetTCCPhysicalGPUs());}catch{}
  // A card can appear in both lists, so duplicates by handle are dropped, keeping the first. Cards
  // are then sorted by bus id with unreadable buses last; buses 3, null, 1 come out as 1, 3, null.
  return all.GroupBy(x=>x.Handle).Select(x=>x.First()).OrderBy(x=>Bus(x)??int.MaxValue).ToArray();}
 /// <summary>
 /// Builds the "pci" key used to match cards across probes, profiles and baselines. Bus 10, slot 0
 /// and GPU id 0x1234 give "0a:00:00001234", always in lowercase hex. Unlike Bus, this throws if
 /// bus information is unreadable.
 /// </summary>
 private static string Key(PhysicalGPU gpu){return gpu.BusInformation.BusId.ToString("x2")+":"+
   gpu.BusInformation.BusSlot.ToString("x2")+":"+gpu.GPUId.ToString("x8");}
 /// <summary>
 /// The first call starts the background probe and returns immediately with whatever inventory is
 /// stored. The task runs after this lock is released and takes it again only to store its result.
 /// On failure, it stores an empty gpu list with the error message.
 /// </summary>
 public static Dictionary<string,object> Cached(){lock(DriverGate){
  if(inventoryTask==null)inventoryTask=System.Threading.Tasks.Task.Run(delegate(){
   try{var data=Probe();lock(DriverGate){inventory=data;}}
   catch(Exception ex){lock(DriverGate){inventory=new Dictionary<string,object>{{"gpu",new object[0]},{"error",ex.Message}};}}});
  return J.Clone(inventory);}}
 /// <summary>
 /// DriverGate is held for the whole probe. Each feature is read in its own try block, so one
 /// failing feature only adds a *_error key and the rest are still reported. "i" is the card's
 /// position in Devices' sorted order.
 /// </summary>
 public static Dictionary<string,object> Probe(){lock(DriverGate){var cards=new List<Dictionary<string,object>>();
  // memory_mb uses integer division from kB; 8388608 kB gives 8192. The key is left out if the
  // read fails.
  foreach(var gpu in Devices()){var d=new Dictionary<string,object>{{"i",cards.Count},{"pci",Key(gpu)},
   {"name",gpu.FullName},{"vendor","NVIDIA"}};try{d["memory_mb"]=gpu.MemoryInformation.PhysicalFrameBufferSizeInkB/1024;}catch{}
   // Only P0 clock entries are read: graphics becomes "core", memory becomes "mem" and other
   // domains are skipped. Deltas and ranges go from kHz to MHz as doubles, so 150000 becomes
   // 150.0.
   try{var info=GPUApi.GetPerformanceStates20(gpu.Handle);var clocks=info.Clocks[PerformanceStateId.P0_3DPerformance];
    foreach(var clock in clocks){var name=clock.DomainId==PublicClockDomain.Graphics?"core":clock.DomainId==PublicClockDomain.Memory?"mem":"";
     if(name=="")continue;var delta=clock.FrequencyDeltaInkHz;d[name]=delta.DeltaValue/1000.0;
     d[name+"_min"]=delta.DeltaRange.Minimum/1000.0;d[name+"_max"]=delta.DeltaRange.Maximum/1000.0;
     d[name+"_editable"]=clock.IsEditable;}}catch(Exception ex){d["clocks_error"]=ex.Message;}
   // Only the first power policy entry is used. PCM values divided by 1000 give percent, so 100000
   // becomes 100.0.
   try{var limits=GPUApi.ClientPowerPoliciesGetInfo(gpu.Handle).PowerPolicyInfoEntries.First();
    var status=GPUApi.ClientPowerPoliciesGetStatus(gpu.Handle).PowerPolicyStatusEntries.First();
    d["power"]=status.PowerTargetInPCM/1000.0;d["power_min"]=limits.MinimumPowerInPCM/1000.0;
    d["power_max"]=limits.MaximumPowerInPCM/1000.0;d["power_default"]=limits.DefaultPowerInPCM/1000.0;}
   catch(Exception ex){d["power_error"]=ex.Message;}
   // Only the first thermal policy entry is used, and temperatures are stored as the driver
   // reports them.
   try{var policy=GPUApi.GetThermalPoliciesInfo(gpu.Handle).ThermalPoliciesInfoEntries.First();
    var status=GPUApi.GetThermalPoliciesStatus(gpu.Handle).ThermalPoliciesStatusEntries.First();
    d["temp"]=status.TargetTemperature;d["temp_min"]=policy.MinimumTemperature;
    d["temp_max"]=policy.MaximumTemperature;d["temp_default"]=policy.DefaultTemperature;}
   catch(Exception ex){d["temp_error"]=ex.Message;}
   // On failure, "fans" is still set, to an empty array, so later readers always find the key.
   try{d["fans"]=gpu.CoolerInformation.Coolers.Select(x=> (Dictionary<string,object>)new Dictionary<string,object>{
    {"id",x.CoolerId},{"level",x.CurrentLevel},{"min",x.DefaultMinimumLevel},{"max",x.DefaultMaximumLevel},
    {"policy",(int)x.CurrentPolicy}}).ToArray();}catch(Exception ex){d["fans"]=new object[0];d["fan_error"]=ex.Message;}
   cards.Add(d);}
  // The driver version is divided by 100, so 53741 becomes 537.41. "at" is the UTC time in
  // round-trip ("o") format.
  return new Dictionary<string,object>{{"driver",NVIDIA.DriverVersion/100.0},{"gpu",cards.ToArray()},
   {"read_only",true},{"at",DateTime.UtcNow.ToString("o")}};}}
 /// <summary>
 /// Any of the seven keys that is present must parse as an integer from its string form. The bounds
 /// below are coarse checks; per-card driver ranges are checked later through Range.
 /// </summary>
 public static void ValidateValues(Dictionary<string,object> p){string[] ints={"power","temp","core","mem","fan","corevolt","memvolt"};
  foreach(var name in ints){int tmp;if(J.Get(p,name)!=null&&!int.TryParse(J.S(p,name,""),out tmp))
   throw new System.ArgumentException("超频参数必须为整数："+name);}
  // Power must be 0–200, temp and fan 0–100, |core| at most 3000 and |mem| at most 5000. Core and
  // mem are widened to long before Math.Abs, which would throw on int.MinValue.
  if(J.I(p,"power",0)<0||J.I(p,"power",0)>200||J.I(p,"temp",0)<0||J.I(p,"temp",0)>100||
    J.I(p,"fan",0)<0||J.I(p,"fan",0)>100||Math.Abs((long)J.I(p,"core",0))>3000||Math.Abs((long)J.I(p,"mem",0))>5000)
   throw new System.ArgumentException("超频参数超出范围");
  // Any non-zero voltage is rejected, and no code here ever writes voltages.
  if(J.I(p,"corevolt",0)!=0||J.I(p,"memvolt",0)!=0)throw new NotSupportedException("NVIDIA 电压锁定尚未接入，请将电压保留为 0");}
 /// <summary>
 /// Bounds are inclusive. An inverted range (min &gt; max) reported by the driver also fails,
 /// whatever the value.
 /// </summary>
 public static void Range(string name,double value,double min,double max){
  if(min>max||value<min||value>max)throw new System.ArgumentException(name+" 超出此显卡驱动允许范围 "+min+"–"+max);}
 /// <summary>
 /// Marshals a driver struct into unmanaged memory, copies its bytes out and tags them with the
 /// runtime type name. Value reverses this, and the buffer is freed even if marshalling throws.
 /// </summary>
 private static Dictionary<string,object> Bytes(object value){int size=Marshal.SizeOf(value);IntPtr p=Marshal.AllocHGlobal(size);
  try{Marshal.StructureToPtr(value,p,false);byte[] bytes=new byte[size];Marshal.Copy(p,bytes,0,size);
   return new Dictionary<string,object>{{"type",value.GetType().Name},{"data",Convert.ToBase64String(bytes)}};}
  finally{Marshal.FreeHGlobal(p);}}
 /// <summary>
 /// Only the five listed type names are accepted. The decoded length must equal the marshalled size
 /// of that type, so truncated or mismatched data is rejected before PtrToStructure.
 /// </summary>
 private static object Value(Dictionary<string,object> d){Type type;switch(J.S(d,"type","")){
  case "PerformanceStates20InfoV1":type=typeof(PerformanceStates20InfoV1);break;
  case "PerformanceStates20InfoV2":type=typeof(PerformanceStates20InfoV2);break;
  case "PerformanceStates20InfoV3":type=typeof(PerformanceStates20InfoV3);break;
  case "PrivatePowerPoliciesStatusV1":type=typeof(PrivatePowerPoliciesStatusV1);break;
  case "PrivateThermalPoliciesStatusV2":type=typeof(PrivateThermalPoliciesStatusV2);break;
  default:throw new InvalidDataException("不支持的 NVIDIA 备份类型");}
  byte[] b=Convert.FromBase64String(J.S(d,"data",""));
  if(b.Length!=Marshal.SizeOf(type))throw new InvalidDataException("NVIDIA 备份长度不符");
  IntPtr p=Marshal.AllocHGlobal(b.Length);
  try{Marshal.Copy(b,0,p,b.Length);return Marshal.PtrToStructure(p,type);}
  finally{Marshal.FreeHGlobal(p);}}
 /// <summary>
 /// Builds a P0 request carrying only graphics and memory deltas, in kHz; core 150 becomes 150000.
 /// The 2u matches the two clock entries and the 0u matches the empty voltage array. The
 /// multiplication is checked.
 /// </summary>
 private static PerformanceStates20InfoV1 Clocks(int core,int mem){
  return new PerformanceStates20InfoV1(new[]{new PerformanceStates20InfoV1.PerformanceState20(PerformanceStateId.P0_3DPerformance,
   new[]{new PerformanceStates20ClockEntryV1(PublicClockDomain.Graphics,new PerformanceStates20ParameterDelta(checked(core*1000))),
   new PerformanceStates20ClockEntryV1(PublicClockDomain.Memory,new PerformanceStates20ParameterDelta(checked(mem*1000)))},
   new PerformanceStates20BaseVoltageEntryV1[0])},2u,0u);}
 /// <summary>
 /// Parts are restored in the order fans, thermal, power, clocks, and parts missing from the
 /// snapshot are skipped. A failing part is recorded and the rest are still tried; all failures are
 /// then reported in one IOException.
 /// </summary>
 private static void Restore(PhysicalGPU gpu,Dictionary<string,object> snapshot){var failures=new List<string>();
  foreach(string part in new[]{"fans","thermal","power","clocks"}){if(J.Get(snapshot,part)==null)continue;
   try{
    // Fans are written first and only then re-read. A fan counts as restored when its policy
    // matches and, for manual policy, its level is within 1 of the saved level.
    if(part=="fans"){var fans=J.List(J.Get(snapshot,"fans")).Select(J.Map).ToArray();
     foreach(var fan in fans)gpu.CoolerInformation.SetCoolerSettings(J.I(fan,"id",0),(CoolerPolicy)J.I(fan,"policy",0),J.I(fan,"level",0));
     var actual=gpu.CoolerInformation.Coolers.ToArray();
     foreach(var fan in fans){var c=actual.FirstOrDefault(x=>x.CoolerId==J.I(fan,"id",0));
      if(c==null||(int)c.CurrentPolicy!=J.I(fan,"policy",0)||
        (c.CurrentPolicy==CoolerPolicy.Manual&&Math.Abs(c.CurrentLevel-J.I(fan,"level",0))>1))throw new IOException("风扇恢复读回不符");}}
    else{object info=Value(J.Map(J.Get(snapshot,part)));
     // Only the graphics and memory deltas from the saved struct are re-sent, with the entry count
     // set to how many were found. After writing, each re-sent domain must read back with exactly
     // the same delta.
     if(part=="clocks"){var clocks=((IPerformanceStates20Info)info).Clocks[PerformanceStateId.P0_3DPerformance];
      var only=clocks.Where(x=>x.DomainId==PublicClockDomain.Graphics||x.DomainId==PublicClockDomain.Memory).ToArray();
      var restore=new PerformanceStates20InfoV1(new[]{new PerformanceStates20InfoV1.PerformanceState20(PerformanceStateId.P0_3DPerformance,only.Select(x=>
        new PerformanceStates20ClockEntryV1(x.DomainId,new PerformanceStates20ParameterDelta(x.FrequencyDeltaInkHz.DeltaValue))).ToArray(),
        new PerformanceStates20BaseVoltageEntryV1[0])},(uint)only.Length,0u);
      GPUApi.SetPerformanceStates20(gpu.Handle,restore);
      var actual=GPUApi.GetPerformanceStates20(gpu.Handle).Clocks[PerformanceStateId.P0_3DPerformance];
      if(only.Any(x=>!actual.Any(y=>y.DomainId==x.DomainId&&y.FrequencyDeltaInkHz.DeltaValue==x.FrequencyDeltaInkHz.DeltaValue)))throw new IOException("频率恢复读回不符");}
     else if(part=="power"){var expected=(PrivatePowerPoliciesStatusV1)info;GPUApi.ClientPowerPoliciesSetStatus(gpu.Handle,expected);
      var actual=GPUApi.ClientPowerPoliciesGetStatus(gpu.Handle).PowerPolicyStatusEntries;
      if(expected.PowerPolicyStatusEntries.Any(x=>!actual.Any(y=>x.PerformanceStateId==y.PerformanceStateId&&x.PowerTargetInPCM==y.PowerTargetInPCM)))throw new IOException("功耗恢复读回不符");}
     else{var expected=(PrivateThermalPoliciesStatusV2)info;GPUApi.SetThermalPoliciesStatus(gpu.Handle,expected);
      var actual=GPUApi.GetThermalPoliciesStatus(gpu.Handle).ThermalPoliciesStatusEntries;
      if(expected.ThermalPoliciesStatusEntries.Any(x=>!actual.Any(y=>x.PerformanceStateId==y.PerformanceStateId&&x.Controller==y.Controller && x.TargetTemperature==y.TargetTemperature)))throw new IOException("温度上限恢复读回不符");}}}
   catch(Exception ex){failures.Add(part+": "+ex.Message);}}
  if(failures.Count>0)throw new IOException(string.Join("; ",failures));}
 /// <summary>
 /// Counts must be equal, no pci value may repeat (ignoring case) and every pci must be one of the
 /// current keys, so each present card has its own entry.
 /// </summary>
 public static void ValidateCards(Dictionary<string,object>[] cards,string[] keys){
  if(cards.Length!=keys.Length||cards.Select(x=>J.S(x,"pci","")).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=cards.Length||
     cards.Any(x=>!keys.Contains(J.S(x,"pci",""),StringComparer.OrdinalIgnoreCase)))throw new ArgumentException("单卡配置与当前显卡不一致，请重新读取显卡列表");}
 /// <summary>
 /// Assigns inventory without locking itself; every caller in this file already holds DriverGate.
 /// </summary>
 private static void RefreshInventory(){try{inventory=Probe();}catch(Exception ex){inventory=new Dictionary<string,object>{{"gpu",new object[0]},{"error",ex.Message}};}}
 /// <summary>
 /// Prefers the client fan-cooler control query. There, fan 0 needs every entry in auto mode, and
 /// any other value needs every entry in manual mode at exactly that level. If that query throws,
 /// legacy cooler data is used, where a level within 1 is accepted. All is true on an empty list.
 /// </summary>
 internal static bool FanMatches(PhysicalGPU gpu,int fan){try{
   return GPUApi.GetClientFanCoolersControl(gpu.Handle).FanCoolersControlEntries.All(x=>
    fan==0?x.ControlMode==FanCoolersControlMode.Auto:x.ControlMode==FanCoolersControlMode.Manual&&(int)x.Level==fan);
  }catch{return gpu.CoolerInformation.Coolers.All(x=>fan==0?x.CurrentPolicy!=CoolerPolicy.Manual
    :x.CurrentPolicy==CoolerPolicy.Manual&&Math.Abs(x.CurrentLevel-fan)<=1);}}
 /// <summary>
 /// Merges by pci key. A new card is appended, and an existing card only gains keys it lacked, so
 /// the earliest captured state survives repeated applies. For example, a later Apply with temp set
 /// adds "thermal" to a baseline first written by ApplyFan.
 /// </summary>
 private void SaveBaseline(List<Dictionary<string,object>> backups){var path=Path.Combine(root,"overclock","baseline.json");
  var old=File.Exists(path)?J.List(J.Read(File.ReadAllText(path))).Select(J.Map).ToList():new List<Dictionary<string,object>>();
  foreach(var backup in backups){var prior=old.FirstOrDefault(x=>J.S(x,"pci","")==J.S(backup,"pci",""));
   if(prior==null)old.Add(backup);else foreach(var key in backup.Keys)if(!prior.ContainsKey(key))prior[key]=backup[key];}
  J.Atomic(path,J.Write(old),true);}
 /// <summary>
 /// Applies a FromSettings profile to every card, or card by card through adv_oc2 when oc_adv is
 /// set. Every value is checked against the card's driver ranges first, and dryRun stops there with
 /// the number of cards checked. Otherwise the state before is kept as the baseline, each card is
 /// written and read back, and a failing card rolls all of them back. Power 0 is the driver
 /// default, temp 0 leaves the limit alone and fan 0 is automatic.
 /// </summary>
 public int Apply(Dictionary<string,object> profile,bool dryRun){ValidateValues(profile);
  // The loop only validates and queues steps; no driver write happens until OcTransaction.Execute
  // after the loop.
  lock(DriverGate){var gpus=Devices();if(gpus.Length==0)throw new InvalidOperationException("未发现 NVIDIA 显卡");
   // adv_oc2 is always read but used only when oc_adv is set.
   bool each=J.B(profile,"oc_adv",false);var cards=J.List(J.Get(profile,"adv_oc2")).Select(J.Map).ToArray();
   if(each)ValidateCards(cards,gpus.Select(Key).ToArray());
   var steps=new List<OcStep>();var backups=new List<Dictionary<string,object>>();
   // Each per-card profile is validated again, because the top-level check does not cover adv_oc2
   // entries. First finds a match here because ValidateCards has already passed.
   foreach(var gpu in gpus){var p=each?cards.First(x=>J.S(x,"pci","").Equals(Key(gpu),StringComparison.OrdinalIgnoreCase)):profile;ValidateValues(p);
    int core=J.I(p,"core",0),mem=J.I(p,"mem",0),power=J.I(p,"power",0),temp=J.I(p,"temp",0),fan=J.I(p,"fan",0);
    var clocks=GPUApi.GetPerformanceStates20(gpu.Handle);
    // Both clock domains must exist and be editable even when the requested offset is 0.
    foreach(var domain in new[]{PublicClockDomain.Graphics,PublicClockDomain.Memory}){var clock=clocks.Clocks[PerformanceStateId.P0_3DPerformance].FirstOrDefault(x=>x.DomainId==domain);
     if(clock==null||!clock.IsEditable)throw new GpuFeatureUnsupportedException(gpu.FullName+" 不支持频率偏移");
     Range(gpu.FullName+(domain==PublicClockDomain.Graphics?" 核心偏移 MHz":" 显存偏移 MHz"),domain==PublicClockDomain.Graphics?core:mem,clock.FrequencyDeltaInkHz.DeltaRange.Minimum/1000.0,clock.FrequencyDeltaInkHz.DeltaRange.Maximum/1000.0);}
    var limits=GPUApi.ClientPowerPoliciesGetInfo(gpu.Handle).PowerPolicyInfoEntries.First();
    if(power>0)Range(gpu.FullName+" 功耗 %",power,limits.MinimumPowerInPCM/1000.0,limits.MaximumPowerInPCM/1000.0);
    // Power 0 takes the driver default; otherwise percent is scaled to PCM, so 110 becomes 110000.
    // A power of 0 is never range-checked.
    uint target=power==0?limits.DefaultPowerInPCM:checked((uint)power*1000);
    if(temp>0){var policy=GPUApi.GetThermalPoliciesInfo(gpu.Handle).ThermalPoliciesInfoEntries.First();Range(gpu.FullName+" 温度上限",temp,policy.MinimumTemperature,policy.MaximumTemperature);}
    var coolers=gpu.CoolerInformation.Coolers.ToArray();
    // Fan range is checked against each cooler's default minimum and maximum.
    if(fan>0&&coolers.Length==0)throw new GpuFeatureUnsupportedException(gpu.FullName+" 不支持风扇设置");
    if(fan>0)foreach(var cooler in coolers)Range("风扇",fan,cooler.DefaultMinimumLevel,cooler.DefaultMaximumLevel);
    // A dry run queues no backups and no steps, so the driver and the baseline file are untouched.
    if(dryRun)continue;
    // The backup is read before any write. It holds the full clock struct, the power status and
    // the fans; thermal is kept only when temp is being changed.
    var backup=new Dictionary<string,object>{{"pci",Key(gpu)},{"name",gpu.FullName},{"clocks",Bytes(clocks)},{"power",Bytes(GPUApi.ClientPowerPoliciesGetStatus(gpu.Handle))},
     {"fans",coolers.Select(x=>(Dictionary<string,object>)new Dictionary<string,object>{{"id",x.CoolerId},{"level",x.CurrentLevel},{"policy",(int)x.CurrentPolicy}}).ToArray()}};
    if(temp>0)backup["thermal"]=Bytes(GPUApi.GetThermalPoliciesStatus(gpu.Handle));
    backups.Add(backup);
    // Thermal writes keep each live entry's performance state and controller and replace only the
    // target. Fan 0 resets coolers to defaults rather than setting a level.
    steps.Add(new OcStep{Name=gpu.FullName,Apply=delegate(){GPUApi.SetPerformanceStates20(gpu.Handle,Clocks(core,mem));
      GPUApi.ClientPowerPoliciesSetStatus(gpu.Handle,new PrivatePowerPoliciesStatusV1(new[]{new PrivatePowerPoliciesStatusV1.PowerPolicyStatusEntry(target)}));
      if(temp>0)GPUApi.SetThermalPoliciesStatus(gpu.Handle,new PrivateThermalPoliciesStatusV2(GPUApi.GetThermalPoliciesStatus(gpu.Handle).ThermalPoliciesStatusEntries.Select(x=>new PrivateThermalPoliciesStatusV2.ThermalPoliciesStatusEntry(x.PerformanceStateId,x.Controller,temp)).ToArray()));
      foreach(var cooler in coolers){if(fan==0)gpu.CoolerInformation.RestoreCoolerSettingsToDefault(new[]{cooler.CoolerId});else gpu.CoolerInformation.SetCoolerSettings(cooler.CoolerId,CoolerPolicy.Manual,fan);}},
     Restore=delegate(){Restore(gpu,backup);},
     Verify=delegate(){var now=GPUApi.GetPerformanceStates20(gpu.Handle).Clocks[PerformanceStateId.P0_3DPerformance];
      return now.Any(x=>x.DomainId==PublicClockDomain.Graphics&&x.FrequencyDeltaInkHz.DeltaValue==core*1000)&&now.Any(x=>x.DomainId==PublicClockDomain.Memory&&x.FrequencyDeltaInkHz.DeltaValue==mem*1000)&&
       GPUApi.ClientPowerPoliciesGetStatus(gpu.Handle).PowerPolicyStatusEntries.First().PowerTargetInPCM==target&&
       (temp==0||GPUApi.GetThermalPoliciesStatus(gpu.Handle).ThermalPoliciesStatusEntries.All(x=>x.TargetTemperature==temp))&&(coolers.Length==0||FanMatches(gpu,fan));}});
   }
   if(dryRun)return gpus.Length;
   // The baseline is written before Execute, so it is on disk even if Execute throws.
   SaveBaseline(backups);OcTransaction.Execute(steps);RefreshInventory();return steps.Count;}}
 /// <summary>Sets every cooler to a fixed percentage, or back to automatic at 0, and verifies the driver's fan state.</summary>
 public int ApplyFan(int percent){if(percent<0||percent>100)throw new ArgumentException("风扇须为 0–100，0 为自动");
  lock(DriverGate){var gpus=Devices();if(gpus.Length==0)throw new InvalidOperationException("未发现 NVIDIA 显卡");
   var steps=new List<OcStep>();var backups=new List<Dictionary<string,object>>();
   foreach(var gpu in gpus){var coolers=gpu.CoolerInformation.Coolers.ToArray();
    if(coolers.Length==0)throw new GpuFeatureUnsupportedException(gpu.FullName+" 不支持风扇设置");
    if(percent>0)foreach(var cooler in coolers)Range("风扇",percent,cooler.DefaultMinimumLevel,cooler.DefaultMaximumLevel);
    // Only fans are captured here, so a baseline first written by this method restores just the
    // fans.
    var backup=new Dictionary<string,object>{{"pci",Key(gpu)},{"name",gpu.FullName},{"fans",coolers.Select(x=>
      (Dictionary<string,object>)new Dictionary<string,object>{{"id",x.CoolerId},{"level",x.CurrentLevel},{"policy",(int)x.CurrentPolicy}}).ToArray()}};
    backups.Add(backup);
    steps.Add(new OcStep{Name=gpu.FullName+" 风扇",Apply=delegate(){foreach(var fan in coolers){
      if(percent==0)gpu.CoolerInformation.RestoreCoolerSettingsToDefault(new[]{fan.CoolerId});
      else gpu.CoolerInformation.SetCoolerSettings(fan.CoolerId,CoolerPolicy.Manual,percent);}},
       Restore=delegate(){Restore(gpu,backup);},Verify=delegate(){return FanMatches(gpu,percent);}});
   }SaveBaseline(backups);OcTransaction.Execute(steps);RefreshInventory();return steps.Count;}}
 /// <summary>Restores only this program's own overclock baseline, then archives the baseline file.</summary>
 public void RestoreOwned(){lock(DriverGate){
  // Does nothing when no baseline exists.
  var path=Path.Combine(root,"overclock","baseline.json");if(!File.Exists(path))return;
  var saved=J.List(J.Read(File.ReadAllText(path))).Select(J.Map).ToArray();var gpus=Devices();
  // Rows are matched by exact pci key. A missing card or a failing Restore stops the loop, and the
  // file stays in place for another attempt.
  foreach(var row in saved){var gpu=gpus.FirstOrDefault(x=>Key(x)==J.S(row,"pci",""));if(gpu==null)
    throw new IOException("无法恢复已移除的显卡："+J.S(row,"name",""));Restore(gpu,row);}
  // The archive name uses UTC ticks, so earlier archives are not overwritten.
  File.Move(path,Path.Combine(root,"overclock","restored-"+DateTime.UtcNow.Ticks+".json"));RefreshInventory();}}
 /// <summary>Maps the app's one standard overclock dialog onto the NVIDIA implementation.</summary>
 public static Dictionary<string,object> FromSettings(Dictionary<string,object> settings){var std=J.Map(J.Get(settings,"std_oc"));
  var profile=new Dictionary<string,object>{{"cmd","overclock"},{"overclock",J.B(settings,"oc",false)},
   {"using_msi",J.B(settings,"oc_using_msi",false)},{"oc_adv",J.B(std,"oc_adv",false)},{"adv_oc2",J.Get(std,"adv_oc2")}};
  foreach(var name in new[]{"power","temp","core","mem","fan","corevolt","memvolt"})profile[name]=J.I(std,"oc_"+name,0);return profile;}
 /// <summary>True only when a resumable job's live NVIDIA clocks match its requested result.</summary>
 public bool Matches(Dictionary<string,object> profile){lock(DriverGate){var det=Probe();
  var gpus=J.List(J.Get(det,"gpu")).Select(J.Map).ToArray();if(gpus.Length==0)return false;
  var cards=J.List(J.Get(profile,"adv_oc2")).Select(J.Map).ToArray();
  if(gpus.Any(delegate(Dictionary<string,object> gpu){
   // In per-card mode, a card without its own entry gets a null profile, which counts as a
   // mismatch.
   var p=J.B(profile,"oc_adv",false)?cards.FirstOrDefault(x=>J.S(x,"pci","")==J.S(gpu,"pci","")):profile;
   // Core and mem must equal the request exactly in MHz. Power 0 is compared with the card's
   // power_default, and any power within 0.01 passes. Temp is checked only when requested.
   if(p==null)return true;if(J.Get(gpu,"core")==null||J.Get(gpu,"mem")==null||J.D(gpu,"core",0)!=J.I(p,"core",0)||J.D(gpu,"mem",0)!=J.I(p,"mem",0)||
     (J.Get(gpu,"power")==null||Math.Abs(J.D(gpu,"power",0)-(J.I(p,"power",0)==0?J.D(gpu,"power_default",0):J.I(p,"power",0)))>.01)||(J.I(p,"temp",0)>0&&J.I(gpu,"temp",0)!=J.I(p,"temp",0)))return true;
   var fans=J.List(J.Get(gpu,"fans")).Select(J.Map);
   // Policy values are compared with 1. A request of 0 fails if any fan has policy 1; otherwise
   // each fan needs policy 1 and a level within 1 of the request.
   if(J.I(p,"fan",0)==0)return fans.Any(x=>J.I(x,"policy",0)==1);
   return fans.Any(x=>J.I(x,"policy",0)!=1||Math.Abs(J.I(x,"level",0)-J.I(p,"fan",0))>1);}))return false;
  return true;}}}}
