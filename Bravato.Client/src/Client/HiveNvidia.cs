/*
 * Reads, changes and restores NVIDIA GPU overclock settings (clock offsets, power limit, fan speed
 * and locked clocks) through NvAPIWrapper and through NVML entry points looked up by name. The
 * constructor lists GPUs via NVML and pairs each one with an NvAPIWrapper device by PCI address.
 * Writes follow a prepare, apply, verify and rollback sequence driven by OcExecutor. Before each
 * hardware write, the prior value is recorded in baseline.json, and requested targets go into
 * desired.json under the data root. The static entry points serialize all driver access on
 * NvidiaControl.DriverGate and share a 15-second probe cache.
 */
using System.Linq;

namespace Bravato.Client {
/// <summary>
/// Each instance holds its own NVML device handles and a list of prepared plans. The static members
/// below keep the shared probe cache.
/// </summary>
public sealed class HiveNvidia : Bravato.Overclock.IOcBackend {
  private readonly string root;
  /// <summary>
  /// Holds the first-seen value for each key touched by Apply, per PCI address. RestoreOwned and
  /// Run's failure path rely on this file.
  /// </summary>
  private string Baseline { get { return System.IO.Path.Combine(root,"overclock-v2","baseline.json"); } }
  /// <summary>
  /// Holds the values the client asked for, with a per-key "_at" UTC timestamp. Probe reports these
  /// as saved targets, and Prepare uses them as the prior value for clock locks.
  /// </summary>
  private string Desired { get { return System.IO.Path.Combine(root,"overclock-v2","desired.json"); } }
  private readonly Nvml nvml;
  /// <summary>
  /// Fixed at construction in NVML index order. The PCI string is the key used by every file and
  /// every plan.
  /// </summary>
  private readonly OcGpu[] gpus;
  public HiveNvidia(string data):this(data,null){}
  /// <summary>
  /// Every plan returned by Prepare is appended here and never removed within the instance's
  /// lifetime.
  /// </summary>
  private readonly System.Collections.Generic.List<OcWrite> prepared=new System.Collections.Generic.List<OcWrite>();
  /// <summary>
  /// apiOverride replaces the NvAPIWrapper device list. When it is null, NvidiaControl.Devices() is
  /// queried. Any NVML failure while counting or reading devices is raised through Nvml.Check and
  /// aborts construction.
  /// </summary>
  internal HiveNvidia(string data, NvAPIWrapper.GPU.PhysicalGPU[] apiOverride){
    root=data;
    nvml=Nvml.Get();
    uint count;
    Nvml.Check(nvml.Function<Nvml.Count>("nvmlDeviceGetCount_v2").Invoke(out count),"读取显卡数量");
    NvAPIWrapper.GPU.PhysicalGPU[] apis;string apiError="";
    // An NvAPIWrapper failure is not fatal. The list becomes empty and every GPU later gets this
    // error text as its MappingError, so only NVML paths stay usable.
    try{apis=apiOverride??NvidiaControl.Devices();}
    catch(System.Exception e){apis=new NvAPIWrapper.GPU.PhysicalGPU[0];apiError="显卡控制接口初始化失败："+e.Message;}
    System.Collections.Generic.List<OcGpu> found=new System.Collections.Generic.List<OcGpu>();
    for(uint i=0;i<count;i++){
      nint handle;Nvml.Check(nvml.Function<Nvml.Handle>("nvmlDeviceGetHandleByIndex_v2").Invoke(i,out handle),"读取显卡");
      Nvml.Pci pci;Nvml.Check(nvml.Function<Nvml.PciInfo>("nvmlDeviceGetPciInfo_v3").Invoke(handle,out pci),"读取 PCI 地址");
      found.Add(new OcGpu{Index=(int)i,Pci=Bravato.Overclock.OcData.Pci(pci.BusId),Name=nvml.String("nvmlDeviceGetName",handle),Uuid=nvml.String("nvmlDeviceGetUUID",handle),Nvml=handle});
    }
    // NvidiaAddress.Match compares the GPU's PCI string against all NVML PCI rows and all
    // NvAPIWrapper bus numbers. A negative result means no single match, so Api stays null and
    // MappingError explains why.
    gpus=found.ToArray();
    {string[] pciRows=gpus.Select(g=>g.Pci).ToArray();int?[] busRows=apis.Select(NvidiaControl.Bus).ToArray();foreach(OcGpu gpu in gpus){int map=NvidiaAddress.Match(gpu.Pci,pciRows,busRows);if(map>=0)gpu.Api=apis[map];
    else gpu.MappingError=apiError!=""?apiError:"显卡控制接口未唯一匹配，使用独立驱动接口："+gpu.Pci;}}
  }
  /// <summary>
  /// Returns PCI strings in NVML index order. OcProfile.Expand maps requested settings onto these
  /// keys.
  /// </summary>
  public string[] Inventory(){return gpus.Select(x=>x.Pci).ToArray();}
  /// <summary>
  /// Checks the current Windows identity, not the process's elevation state as reported by any
  /// other API. Run, RestoreOwned and ResetDefaults refuse to write without it.
  /// </summary>
  private static bool Admin(){return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);}
  /// <summary>
  /// Reads the P0 (3D performance) performance-state clocks and returns the first entry for the
  /// graphics or memory domain. First throws if the driver lists no such domain.
  /// </summary>
  private static NvAPIWrapper.Native.Interfaces.GPU.IPerformanceStates20ClockEntry Clock(OcGpu gpu,bool memory){
    if(gpu.Api==null)throw new System.NotSupportedException("此显卡未映射到 NVAPI："+gpu.Pci);
    return NvAPIWrapper.Native.GPUApi.GetPerformanceStates20(gpu.Api.Handle).Clocks[NvAPIWrapper.Native.GPU.PerformanceStateId.P0_3DPerformance]
      .First(x=>x.DomainId==(memory?NvAPIWrapper.Native.GPU.PublicClockDomain.Memory:NvAPIWrapper.Native.GPU.PublicClockDomain.Graphics));
  }
  /// <summary>
  /// Writes a P0 delta for one clock domain only, with no base-voltage entries, so other domains
  /// are not part of the request. khz goes to the driver as given, with no rounding to a step size.
  /// </summary>
  private static void SetOffset(OcGpu gpu,bool memory,int khz){
    var clock=new NvAPIWrapper.Native.GPU.Structures.PerformanceStates20ClockEntryV1(memory?NvAPIWrapper.Native.GPU.PublicClockDomain.Memory:NvAPIWrapper.Native.GPU.PublicClockDomain.Graphics,new NvAPIWrapper.Native.GPU.Structures.PerformanceStates20ParameterDelta(khz));
    var info=new NvAPIWrapper.Native.GPU.Structures.PerformanceStates20InfoV1(new[]{new NvAPIWrapper.Native.GPU.Structures.PerformanceStates20InfoV1.PerformanceState20(NvAPIWrapper.Native.GPU.PerformanceStateId.P0_3DPerformance,new[]{clock},new NvAPIWrapper.Native.GPU.Structures.PerformanceStates20BaseVoltageEntryV1[0])},1,0);
    NvAPIWrapper.Native.GPUApi.SetPerformanceStates20(gpu.Api.Handle,info);
  }
  /// <summary>
  /// Tries NVAPI, then NVML, then legacy NVML, unless backend names one of them. Each failure
  /// message is collected, and the call throws only when every attempted path failed. With writable
  /// set, an NVAPI entry that reads fine but is not editable falls through to the NVML paths.
  /// </summary>
  private OcOffset Offset(OcGpu gpu,bool memory,bool writable=false,string backend=null){
    System.Collections.Generic.List<string> locked=new System.Collections.Generic.List<string>();
    if(backend==null||backend=="nvapi")try{
      var clock=Clock(gpu,memory);
      var result=new OcOffset{Backend="nvapi",Khz=clock.FrequencyDeltaInkHz.DeltaValue,Minimum=clock.FrequencyDeltaInkHz.DeltaRange.Minimum,Maximum=clock.FrequencyDeltaInkHz.DeltaRange.Maximum,Editable=clock.IsEditable};
      if(!writable||result.Editable)return result;
    }catch(System.Exception e){locked.Add(e.Message);}
    // NVML reports offsets in steps, scaled here to kHz: 500 kHz per step for memory, 1000 for
    // core. For example, a memory step value of 2000 becomes 1,000,000 kHz.
    int unit=memory?500:1000;string suffix=memory?"Mem":"Gpc";
    if(backend==null||backend=="nvml")try{
      // Version packs the struct's marshalled size together with 1 shifted into bit 24. Type 2
      // selects memory and 0 selects graphics, both for P-state 0.
      var offset=new Nvml.ClockOffset{Version=(uint)(System.Runtime.InteropServices.Marshal.SizeOf(typeof(Nvml.ClockOffset))|(1<<24)),Type=(uint)(memory?2:0),PState=0};
      Nvml.Check(nvml.Function<Nvml.ClockOffsets>("nvmlDeviceGetClockOffsets").Invoke(gpu.Nvml,ref offset),"读取频率偏移");
      bool editable=nvml.Has("nvmlDeviceSetClockOffsets");
      if(writable&&!editable)throw new System.NotSupportedException("驱动没有偏移写入接口");
      // checked makes a step count whose kHz value would overflow int throw. That exception is
      // caught below and the legacy path is tried next.
      return new OcOffset{Backend="nvml",Khz=checked(offset.Offset*unit),Minimum=checked(offset.Minimum*unit),Maximum=checked(offset.Maximum*unit),Editable=editable};
    }catch(System.Exception e){locked.Add(e.Message);}
    // The legacy functions have separate Mem and Gpc names, built from suffix. They return the
    // current value and the range in the same step units as above.
    if(backend==null||backend=="nvml_legacy")try{
      int signed;int min,max;
      Nvml.Check(nvml.Function<Nvml.SignedRead>("nvmlDeviceGet"+suffix+"ClkVfOffset").Invoke(gpu.Nvml,out signed),"读取频率偏移");
      Nvml.Check(nvml.Function<Nvml.SignedRange>("nvmlDeviceGet"+suffix+"ClkMinMaxVfOffset").Invoke(gpu.Nvml,out min,out max),"读取偏移范围");
      bool editable=nvml.Has("nvmlDeviceSet"+suffix+"ClkVfOffset");
      if(writable&&!editable)throw new System.NotSupportedException("驱动没有偏移写入接口");
      return new OcOffset{Backend="nvml_legacy",Khz=checked(signed*unit),Minimum=checked(min*unit),Maximum=checked(max*unit),Editable=editable};
    }catch(System.Exception e){locked.Add(e.Message);}
    // Reached only when every attempted path threw. The message joins each path's error, in the
    // order the paths were tried.
    throw new System.NotSupportedException((memory?"显存":"核心")+"偏移不可用："+string.Join("；",locked.ToArray()));
  }
  /// <summary>
  /// backend must be the one recorded when the value was read, so the value is written through the
  /// same interface. For NVAPI, the kHz value is sent unchanged.
  /// </summary>
  private void WriteOffset(OcGpu gpu,bool memory,int khz,string backend){
    if(backend=="nvapi"){SetOffset(gpu,memory,khz);return;}
    // NVML takes whole steps, so kHz must divide exactly. For example, 250,000 kHz on memory gives
    // 500 steps, but 250,100 is rejected before anything is written.
    int unit=memory?500:1000;if(khz%unit!=0)throw new System.ArgumentException("驱动无法精确表示此偏移，未写入");
    if(backend=="nvml"){
      var offset=new Nvml.ClockOffset{Version=(uint)(System.Runtime.InteropServices.Marshal.SizeOf(typeof(Nvml.ClockOffset))|(1<<24)),Type=(uint)(memory?2:0),PState=0,Offset=khz/unit};
      Nvml.Check(nvml.Function<Nvml.ClockOffsets>("nvmlDeviceSetClockOffsets").Invoke(gpu.Nvml,ref offset),memory?"设置显存偏移":"设置核心偏移");
    }else{
      Nvml.Check(nvml.Function<Nvml.SignedWrite>(memory?"nvmlDeviceSetMemClkVfOffset":"nvmlDeviceSetGpcClkVfOffset").Invoke(gpu.Nvml,khz/unit),memory?"设置显存偏移":"设置核心偏移");
    }
  }
  /// <summary>
  /// Returns one dictionary per fan with id, level, min, max, policy (1 for manual, 0 otherwise)
  /// and backend. Apply, Verify and Restore read the backend tag to choose the matching write and
  /// readback path.
  /// </summary>
  private System.Collections.Generic.Dictionary<string,object>[] Fans(OcGpu gpu,string backend=null){
    if(backend==null||backend=="nvapi")try{
      if(gpu.Api!=null){
        var result=gpu.Api.CoolerInformation.Coolers.Select(x=>Bravato.Overclock.OcData.Obj("id",(int)x.CoolerId,"level",x.CurrentLevel,"min",x.DefaultMinimumLevel,"max",x.DefaultMaximumLevel,"policy",(int)x.CurrentPolicy,"backend","nvapi")).ToArray();
        // The client fan-coolers control data, when exactly one entry matches a fan id, replaces
        // that fan's level and policy, with Manual mapped to 1. Any failure here keeps the
        // cooler-information values.
        try{var detailed=NvAPIWrapper.Native.GPUApi.GetClientFanCoolersControl(gpu.Api.Handle).FanCoolersControlEntries;foreach(var fan in result){var match=detailed.Where(t=>(long)t.CoolerId==J.I(fan,"id",0)).ToArray();if(match.Length==1){fan["level"]=match[0].Level;fan["policy"]=match[0].ControlMode==NvAPIWrapper.Native.GPU.FanCoolersControlMode.Manual?1:0;}}}catch{}
        if(result.Length>0)return result;
      }
    }catch{if(backend=="nvapi")throw;}
    // Reached when NVAPI was requested but the GPU has no mapping or reported zero coolers.
    if(backend=="nvapi")throw new System.NotSupportedException("显卡风扇控制接口不可用");
    uint count=nvml.Number("nvmlDeviceGetNumFans",gpu.Nvml);
    uint min,max;Nvml.Check(nvml.Function<Nvml.Range>("nvmlDeviceGetMinMaxFanSpeed").Invoke(gpu.Nvml,out min,out max),"读取风扇范围");
    // The range call runs before this check, so a failing range read surfaces as the error even
    // when there are no fans. Counts above 32 are treated the same as no fans.
    if(count==0||count>32)throw new System.NotSupportedException("此显卡没有可控制的风扇");
    var fans=new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object>>();
    for(uint i=0;i<count;i++){
      uint level,policy;
      Nvml.Check(nvml.Function<Nvml.Clock>("nvmlDeviceGetTargetFanSpeed").Invoke(gpu.Nvml,i,out level),"读取风扇目标");
      Nvml.Check(nvml.Function<Nvml.Clock>("nvmlDeviceGetFanControlPolicy_v2").Invoke(gpu.Nvml,i,out policy),"读取风扇策略");
      fans.Add(Bravato.Overclock.OcData.Obj("id",i,"level",level,"min",min,"max",max,"policy",policy==0?0:1,"backend","nvml"));
    }
    return fans.ToArray();
  }
  /// <summary>
  /// A percent of 0 means "return to automatic", not 0% speed, on both paths. Any other value sets
  /// that fan to manual at that percentage.
  /// </summary>
  private void WriteFan(OcGpu gpu,System.Collections.Generic.Dictionary<string,object> fan,int percent){
    if(J.S(fan,"backend","")=="nvml"){
      if(percent==0)Nvml.Check(nvml.Function<Nvml.Write>("nvmlDeviceSetDefaultFanSpeed_v2").Invoke(gpu.Nvml,(uint)J.I(fan,"id",0)),"恢复自动风扇");
      else Nvml.Check(nvml.Function<Nvml.FanWrite>("nvmlDeviceSetFanSpeed_v2").Invoke(gpu.Nvml,(uint)J.I(fan,"id",0),(uint)percent),"设置风扇");
      return;
    }
    if(percent==0)gpu.Api.CoolerInformation.RestoreCoolerSettingsToDefault(new[]{J.I(fan,"id",0)});
    else gpu.Api.CoolerInformation.SetCoolerSettings(J.I(fan,"id",0),NvAPIWrapper.Native.GPU.CoolerPolicy.Manual,percent);
  }
  /// <summary>
  /// A missing file yields an empty map. A present but unreadable file throws, which is why Probe
  /// wraps this call.
  /// </summary>
  private System.Collections.Generic.Dictionary<string,object> Owned(){
    if(!System.IO.File.Exists(Desired))return new System.Collections.Generic.Dictionary<string,object>();
    return J.Map(J.Read(System.IO.File.ReadAllText(Desired)));
  }
  /// <summary>
  /// Fills core_offset or memory_offset fields in display units, where kHz is divided by the same
  /// 500 or 1000 unit used for NVML steps. On failure it records an _error field and marks the
  /// field unsupported instead of throwing.
  /// </summary>
  private void ReadOffset(OcGpu gpu,bool memory,System.Collections.Generic.Dictionary<string,object> row){
    string field=memory?"memory_offset":"core_offset";double unit=memory?500.0:1000.0;
    row["offset_display_units"]="windows_mhz";
    try{
      var current=Offset(gpu,memory);
      // Example: an NVML core offset of 150 steps gives Khz 150,000, which is displayed as 150 and
      // stored raw in core_offset_driver_khz.
      row[field]=current.Khz/unit;row[field+"_driver_khz"]=current.Khz;row[field+"_min"]=current.Minimum/unit;row[field+"_max"]=current.Maximum/unit;row[field+"_source"]=current.Backend;row[field+"_supported"]=current.Editable;row[field+"_readback"]=true;
      // When memory comes from NVAPI, the raw NVAPI kHz is also kept. The first NVML reader that
      // succeeds is then merged in through NvidiaOffsetReadback.MergeMemory, and later readers are
      // skipped.
      if(memory&&current.Backend=="nvapi"){
        row["memory_offset_nvapi_khz"]=current.Khz;
        foreach(string reader in new[]{"nvml","nvml_legacy"})try{var control=Offset(gpu,true,false,reader);NvidiaOffsetReadback.MergeMemory(row,control.Khz,reader);break;}catch{}
      }
    }catch(System.Exception e){row[field+"_error"]=e.Message;row[field+"_supported"]=false;}
  }
  /// <summary>
  /// Builds a read-only snapshot: one row per GPU plus schema version, administrator flag and UTC
  /// time. Each reading sits in its own try block, so one failing query only removes or marks that
  /// field and never drops the GPU's row.
  /// </summary>
  public System.Collections.Generic.Dictionary<string,object> Probe(){
    // A corrupt desired.json must not break status reporting, so it is treated as having no saved
    // targets.
    System.Collections.Generic.Dictionary<string,object> owned;try{owned=Owned();}catch{owned=new System.Collections.Generic.Dictionary<string,object>();}
    var rows=new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string,object>>();
    foreach(OcGpu gpu in gpus){
      var row=Bravato.Overclock.OcData.Obj("i",gpu.Index,"pci",gpu.Pci,"uuid",gpu.Uuid,"name",gpu.Name,"nvapi_mapped",gpu.Api!=null,"mapping_detail",gpu.MappingError??"");
      foreach(bool memory in new[]{false,true})ReadOffset(gpu,memory,row);
      try{row["power_w"]=nvml.Number("nvmlDeviceGetPowerManagementLimit",gpu.Nvml)/1000.0;row["power_default_w"]=nvml.Number("nvmlDeviceGetPowerManagementDefaultLimit",gpu.Nvml)/1000.0;uint min,max;Nvml.Check(nvml.Function<Nvml.Range>("nvmlDeviceGetPowerManagementLimitConstraints").Invoke(gpu.Nvml,out min,out max),"功耗范围");row["power_min_w"]=min/1000.0;row["power_max_w"]=max/1000.0;}
      catch(System.Exception e){row["power_error"]=e.Message;}
      // The summary "fan" value is the first fan's level only when every fan is in manual policy,
      // otherwise 0. For example, levels 60 and 65 both manual give 60, while one automatic fan
      // gives 0.
      try{var fans=Fans(gpu);row["fans"]=fans;row["fan_supported"]=fans.Length>0;if(fans.Length>0)row["fan"]=fans.All(x=>J.I(x,"policy",0)==1)?J.I(fans[0],"level",0):0;}
      catch(System.Exception e){row["fan_error"]=e.Message;}
      // This runs only when the per-fan read above threw or returned no "fan" key. A success here
      // removes the earlier fan_error.
      if(!row.ContainsKey("fan")){
        // Some notebook drivers expose one aggregated fan target but reject the per-fan getter.
        // Report that legacy target honestly instead of claiming the control path is unsupported.
        try{uint fanLevel;uint fanPolicy;Nvml.Check(nvml.Function<Nvml.Clock>("nvmlDeviceGetTargetFanSpeed").Invoke(gpu.Nvml,0,out fanLevel),"读取风扇目标");Nvml.Check(nvml.Function<Nvml.Clock>("nvmlDeviceGetFanControlPolicy_v2").Invoke(gpu.Nvml,0,out fanPolicy),"读取风扇策略");row["fan"]=fanPolicy==0?0:fanLevel;row.Remove("fan_error");}catch{}
      }
      // These readings are optional. NVML power is in milliwatts, so it is divided by 1000 for
      // watts, and memory total bytes are divided by 1,048,576 for MiB.
      try{uint current;Nvml.Check(nvml.Function<Nvml.Clock>("nvmlDeviceGetTemperature").Invoke(gpu.Nvml,0,out current),"读取温度");row["temperature"]=current;}catch{}
      try{row["power_draw_w"]=nvml.Number("nvmlDeviceGetPowerUsage",gpu.Nvml)/1000.0;}catch{}
      try{row["fan_current"]=nvml.Number("nvmlDeviceGetFanSpeed",gpu.Nvml);}catch{}
      try{Nvml.Memory memory;Nvml.Check(nvml.Function<Nvml.MemoryInfo>("nvmlDeviceGetMemoryInfo").Invoke(gpu.Nvml,out memory),"读取显存");row["memory_mb"]=memory.Total/1048576UL;}catch{}
      try{row["vbios"]=nvml.String("nvmlDeviceGetVbiosVersion",gpu.Nvml);}catch{}
      // Saved targets come from desired.json for this PCI address. Only keys listed in
      // OcProfile.Fields are copied, each with its timestamp.
      var saved=J.Map(J.Get(owned,gpu.Pci));
      foreach(Bravato.Overclock.OcField field in Bravato.Overclock.OcProfile.Fields){string k=field.Key;
        if(saved.ContainsKey(k)){row[k+"_saved"]=saved[k];row[k+"_target_source"]="客户端";row[k+"_target_at"]=J.Get(saved,k+"_at");}
      }
      foreach(bool memory in new[]{false,true}){
        string field=memory?"memory_lock":"core_lock";
        // Lock support is reported only by whether the NVML setter exists. No locked-clock value
        // is read back, so _readback stays false.
        row[field+"_api"]=nvml.Has(memory?"nvmlDeviceSetMemoryLockedClocks":"nvmlDeviceSetGpuLockedClocks");
        row[field+"_readback"]=false;
        try{uint current;Nvml.Check(nvml.Function<Nvml.Clock>("nvmlDeviceGetClockInfo").Invoke(gpu.Nvml,(uint)(memory?2:0),out current),"当前频率");row[memory?"memory_current":"core_current"]=current;}catch{}
      }
      // Runs after both offsets have been read, so it sees all memory offset fields, including any
      // merged NVML reading.
      NvidiaOffsetReadback.SuppressAmbiguousMemory(row);
      rows.Add(row);
    }
    // read_only is always true here because Probe never writes hardware or files.
    return Bravato.Overclock.OcData.Obj("oc_schema",2,"gpu",rows.ToArray(),"read_only",true,"administrator",Admin(),"at",System.DateTime.UtcNow.ToString("o"));
  }
  /// <summary>
  /// The static cache is shared by every caller for any data root. All access to it goes through
  /// NvidiaControl.DriverGate.
  /// </summary>
  private static System.Collections.Generic.Dictionary<string,object> cached=new System.Collections.Generic.Dictionary<string,object>{{"gpu",new object[0]}};
  private static System.DateTime cachedAt=System.DateTime.MinValue;
  private static string cachedRoot="";
  /// <summary>
  /// Always probes fresh and then refreshes the cache. An exception from construction or probing
  /// propagates and leaves the cache unchanged.
  /// </summary>
  public static System.Collections.Generic.Dictionary<string,object> Read(string data){
    lock(NvidiaControl.DriverGate){cached=new HiveNvidia(data).Probe();cachedRoot=System.IO.Path.GetFullPath(data);cachedAt=System.DateTime.UtcNow;return J.Clone(cached);}
  }
  /// <summary>
  /// Resets the timestamp so the next Cached call finds the entry stale and probes again.
  /// </summary>
  public static void Invalidate(){
    lock(NvidiaControl.DriverGate){cachedAt=System.DateTime.MinValue;}
  }
  /// <summary>
  /// Serves the cache when the same full path was probed less than 15 seconds ago. Otherwise it
  /// probes and stores either the result or an error object.
  /// </summary>
  public static System.Collections.Generic.Dictionary<string,object> Cached(string data){
    lock(NvidiaControl.DriverGate){
    if(cachedRoot==System.IO.Path.GetFullPath(data)&&(System.DateTime.UtcNow-cachedAt).TotalSeconds<15)return J.Clone(cached);
    // The root and timestamp are set before probing, so a failed probe's error object is also
    // served for the next 15 seconds.
    cachedRoot=System.IO.Path.GetFullPath(data);cachedAt=System.DateTime.UtcNow;
    try{cached=new HiveNvidia(data).Probe();}catch(System.Exception e){cached=Bravato.Overclock.OcData.Obj("oc_schema",2,"gpu",new object[0],"error",e.Message);}
    return J.Clone(cached);}
  }
  /// <summary>
  /// Validates a request for one GPU without writing anything, and records the current value of
  /// each key in Before for rollback. Single throws if the PCI string matches no GPU or more than
  /// one.
  /// </summary>
  public object Prepare(string pci,System.Collections.Generic.Dictionary<string,int> values){
    var gpu=gpus.Single(x=>x.Pci==pci);
    var before=Bravato.Overclock.OcData.Obj("pci",pci,"name",gpu.Name);
    var owned=J.Map(J.Get(Owned(),pci));
    foreach(var item in values){
      string key=item.Key;int value=item.Value;
      // OcProfile field parsing acts only as validation here. Its result is discarded, and an
      // unknown key makes First throw.
      Bravato.Overclock.OcProfile.Fields.First(x=>x.Key==key).Parse(value);
      if(key=="core_offset"||key=="memory_offset"){
        bool memory=key=="memory_offset";var current=Offset(gpu,memory,true);
        if(!current.Editable)throw new System.NotSupportedException(gpu.Name+" 不支持"+Bravato.Overclock.OcProfile.Fields.First(x=>x.Key==key).Label);
        double unit=memory?500.0:1000.0;
        // The request is compared in display units. Example: NVML memory range minimum -1000 steps
        // and maximum 3000 steps become -500,000 kHz and 1,500,000 kHz, then -1000 and 3000 after
        // dividing by 500.
        NvidiaControl.Range(gpu.Name+" "+(memory?"显存偏移 MHz":"核心偏移 MHz"),value,current.Minimum/unit,current.Maximum/unit);
        before[key]=current.Khz;before[key+"_backend"]=current.Backend;
      }
      else if(key=="power_w"){
        uint minimum,maximum;Nvml.Check(nvml.Function<Nvml.Range>("nvmlDeviceGetPowerManagementLimitConstraints").Invoke(gpu.Nvml,out minimum,out maximum),"读取功耗范围");
        // A value of 0 selects the driver's default limit. Otherwise watts become milliwatts under
        // checked arithmetic, so 300 becomes 300,000.
        uint target=value==0?nvml.Number("nvmlDeviceGetPowerManagementDefaultLimit",gpu.Nvml):checked((uint)value*1000);
        NvidiaControl.Range(gpu.Name+" 功耗 W",target/1000.0,minimum/1000.0,maximum/1000.0);
        before[key]=nvml.Number("nvmlDeviceGetPowerManagementLimit",gpu.Nvml);
      }
      else if(key=="fan"){
        var fans=Fans(gpu);if(fans.Length==0)throw new System.NotSupportedException(gpu.Name+" 不支持风扇设置");
        // Range is checked for every fan against its own min and max, but only for a manual value.
        // A value of 0 means automatic and skips the check.
        foreach(var fan in fans)if(value>0)NvidiaControl.Range("风扇",value,J.I(fan,"min",0),J.I(fan,"max",0));
        if(J.S(fans[0],"backend","")=="nvml"&&(!nvml.Has("nvmlDeviceSetFanSpeed_v2")||!nvml.Has("nvmlDeviceSetDefaultFanSpeed_v2")))throw new System.NotSupportedException("驱动没有风扇写入接口");
        before[key]=fans;
      }
      else{
        bool memory=key=="memory_lock";string setter=memory?"nvmlDeviceSetMemoryLockedClocks":"nvmlDeviceSetGpuLockedClocks",reset=memory?"nvmlDeviceResetMemoryLockedClocks":"nvmlDeviceResetGpuLockedClocks";
        if(!nvml.Has(setter)||!nvml.Has(reset))throw new System.NotSupportedException(gpu.Name+" 驱动不提供锁频接口");
        // The architecture check runs only when the driver exports the query. Memory locking
        // requires a higher architecture number than core locking.
        if(nvml.Has("nvmlDeviceGetArchitecture")){uint arch=nvml.Number("nvmlDeviceGetArchitecture",gpu.Nvml);if(arch<(memory?7UL:5UL))throw new System.NotSupportedException(gpu.Name+" 不支持"+(memory?"显存":"核心")+"锁定");}
        if(value>0){uint maximum;Nvml.Check(nvml.Function<Nvml.Clock>("nvmlDeviceGetMaxClockInfo").Invoke(gpu.Nvml,(uint)(memory?2:0),out maximum),"读取频率范围");if(value>maximum)throw new System.ArgumentException(gpu.Name+" 锁定值超过驱动最大频率 "+maximum+" MHz");}
        // For locks, the prior value is the last requested lock from desired.json, or null when
        // none was saved. Restore treats null as "reset".
        before[key]=owned.ContainsKey(key)?owned[key]:null;
      }
    }
    // Values is taken as a separate dictionary so later changes to the caller's map do not affect
    // Apply or Verify.
    var p=new OcWrite{Gpu=gpu,Values=new System.Collections.Generic.Dictionary<string,int>(values),Before=before};prepared.Add(p);return p;
  }
  /// <summary>
  /// Reads the whole baseline file, updates this GPU's entry and writes it back atomically before
  /// the hardware write that follows in Apply.
  /// </summary>
  private void Backup(OcWrite plan,string key){
    var all=System.IO.File.Exists(Baseline)?J.Map(J.Read(System.IO.File.ReadAllText(Baseline))):new System.Collections.Generic.Dictionary<string,object>();
    var old=J.Map(J.Get(all,plan.Gpu.Pci));
    // An existing entry is never overwritten, so the baseline keeps the value from before the
    // first change. Repeated applies cannot replace it with an already overclocked value.
    if(!old.ContainsKey(key)){old[key]=plan.Before[key];if(plan.Before.ContainsKey(key+"_backend"))old[key+"_backend"]=plan.Before[key+"_backend"];}
    old["pci"]=plan.Gpu.Pci;old["name"]=plan.Gpu.Name;all[plan.Gpu.Pci]=old;
    J.Atomic(Baseline,J.Write(all),true);
  }
  /// <summary>
  /// Value 0 resets the lock. Any other value passes the same MHz as both minimum and maximum,
  /// pinning the clock to that single frequency.
  /// </summary>
  private void Lock(OcGpu gpu,bool mem,int value){
    string fn=value==0?(mem?"nvmlDeviceResetMemoryLockedClocks":"nvmlDeviceResetGpuLockedClocks"):(mem?"nvmlDeviceSetMemoryLockedClocks":"nvmlDeviceSetGpuLockedClocks");
    int rc=value==0?nvml.Function<Nvml.Reset>(fn).Invoke(gpu.Nvml):nvml.Function<Nvml.LockClock>(fn).Invoke(gpu.Nvml,(uint)value,(uint)value);
    Nvml.Check(rc,(mem?"显存":"核心")+(value==0?"解除锁定":"锁定"));
  }
  /// <summary>
  /// Keys are applied in this fixed order, whatever order Values has. Each key is backed up and
  /// marked touched before its write, so Rollback also covers a write that failed partway.
  /// </summary>
  public void Apply(object plan){
    var p=(OcWrite)plan;
    foreach(string key in new[]{"power_w","core_offset","memory_offset","fan","core_lock","memory_lock"}){
      int value;if(!p.Values.TryGetValue(key,out value))continue;
      // Backup must precede the write. If the baseline cannot be saved, this throws before any
      // hardware change for the key.
      Backup(p,key);p.Touched.Add(key);
      if(key=="power_w")Nvml.Check(nvml.Function<Nvml.Write>("nvmlDeviceSetPowerManagementLimit").Invoke(p.Gpu.Nvml,value==0?nvml.Number("nvmlDeviceGetPowerManagementDefaultLimit",p.Gpu.Nvml):checked((uint)value*1000)),"功耗限制");
      else if(key=="core_offset"||key=="memory_offset")WriteOffset(p.Gpu,key=="memory_offset",Bravato.Overclock.OcProfile.OffsetKilohertz(key,value),J.S(p.Before,key+"_backend",""));
      else if(key=="fan")foreach(var fan in J.List(p.Before[key]).Select(J.Map))WriteFan(p.Gpu,fan,value);
      else Lock(p.Gpu,key=="memory_lock",value);
    }
  }
  /// <summary>
  /// Throws IOException on the first key that reads back differently. Lock keys have no branch here
  /// and pass without readback.
  /// </summary>
  public void Verify(object plan){
    var p=(OcWrite)plan;
    foreach(var item in p.Values){
      bool ok=true;string key=item.Key;
      // The offset is read through the same backend used for the write and compared in kHz after
      // OcProfile converts the requested value.
      if(key=="core_offset"||key=="memory_offset")ok=Offset(p.Gpu,key=="memory_offset",false,J.S(p.Before,key+"_backend","")).Khz==Bravato.Overclock.OcProfile.OffsetKilohertz(key,item.Value);
      else if(key=="power_w")ok=(int)nvml.Number("nvmlDeviceGetPowerManagementLimit",p.Gpu.Nvml)==(item.Value==0?(int)nvml.Number("nvmlDeviceGetPowerManagementDefaultLimit",p.Gpu.Nvml):item.Value*1000);
      else if(key=="fan")ok=Fans(p.Gpu,J.S(J.Map(J.List(p.Before[key])[0]),"backend","")).All(f=>item.Value==0?J.I(f,"policy",0)!=1:(J.I(f,"policy",0)==1&&System.Math.Abs(J.I(f,"level",0)-item.Value)<=1));
      if(!ok)throw new System.IO.IOException(p.Gpu.Name+" "+Bravato.Overclock.OcProfile.Fields.First(x=>x.Key==key).Label+" 读回不符");
    }
  }
  /// <summary>
  /// Restores only keys Apply reached, plus their "_backend" companions. The 8 characters removed
  /// are the length of "_backend", so "core_offset_backend" maps back to "core_offset".
  /// </summary>
  public void Rollback(object plan){var p=(OcWrite)plan;Restore(p.Gpu,p.Before.Where(x=>p.Touched.Contains(x.Key)||x.Key.EndsWith("_backend")&&p.Touched.Contains(x.Key.Substring(0,x.Key.Length-8))).ToDictionary(x=>x.Key,x=>x.Value));}
  /// <summary>
  /// Restores in the reverse of Apply's order, locks first and power last. It continues after each
  /// failure and throws once with every failed key's message joined together.
  /// </summary>
  private void Restore(OcGpu gpu,System.Collections.Generic.Dictionary<string,object> before){
    var failures=new System.Collections.Generic.List<string>();
    // Each key is written and then read back. A mismatch counts as that key's failure but does not
    // stop the remaining keys.
    foreach(string key in new[]{"memory_lock","core_lock","fan","memory_offset","core_offset","power_w"})if(before.ContainsKey(key))try{
      if(key=="power_w"){uint target=System.Convert.ToUInt32(before[key]);Nvml.Check(nvml.Function<Nvml.Write>("nvmlDeviceSetPowerManagementLimit").Invoke(gpu.Nvml,target),"恢复功耗");if(nvml.Number("nvmlDeviceGetPowerManagementLimit",gpu.Nvml)!=target)throw new System.IO.IOException("恢复功耗读回不符");}
      else if(key=="memory_offset"||key=="core_offset"){int target=System.Convert.ToInt32(before[key]);string backend=J.S(before,key+"_backend","nvapi");WriteOffset(gpu,key=="memory_offset",target,backend);if(Offset(gpu,key=="memory_offset",false,backend).Khz!=target)throw new System.IO.IOException("恢复偏移读回不符");}
      else if(key=="fan"){var fans=J.List(before[key]).Select(J.Map).ToArray();foreach(var fan in fans)if(J.S(fan,"backend","")=="nvml")WriteFan(gpu,fan,J.I(fan,"policy",0)==1?J.I(fan,"level",0):0);else gpu.Api.CoolerInformation.SetCoolerSettings(J.I(fan,"id",0),(NvAPIWrapper.Native.GPU.CoolerPolicy)J.I(fan,"policy",0),J.I(fan,"level",0));var current=Fans(gpu,fans.Length>0?J.S(fans[0],"backend","nvapi"):null);foreach(var fan in fans){var match=current.Single(x=>J.I(x,"id",0)==J.I(fan,"id",0));if(J.I(match,"policy",0)!=J.I(fan,"policy",0)||(J.I(fan,"policy",0)==1&&J.I(match,"level",0)!=J.I(fan,"level",0)))throw new System.IO.IOException("恢复风扇策略读回不符");}}
      else Lock(gpu,key=="memory_lock",before[key]==null?0:System.Convert.ToInt32(before[key]));
    }catch(System.Exception e){failures.Add(key+": "+e.Message);}
    // Reached only after every present key has been attempted.
    if(failures.Count>0)throw new System.IO.IOException(string.Join("；",failures.ToArray()));
  }
  /// <summary>
  /// A null snapshot means the file did not exist beforehand, so restoring deletes it. Otherwise
  /// the saved text is written back atomically.
  /// </summary>
  private static void RestoreFile(string path,string before){
    if(before==null){if(System.IO.File.Exists(path))System.IO.File.Delete(path);}else J.Atomic(path,before,true);
  }
  /// <summary>
  /// Parses and expands a command across all GPUs, and unless dryRun is set, writes hardware and
  /// the desired file through OcExecutor. The whole run holds DriverGate, which also guards the
  /// cache fields.
  /// </summary>
  public static System.Collections.Generic.Dictionary<string,object> Run(string data,System.Collections.Generic.Dictionary<string,object> command,bool dryRun,System.Action<System.Collections.Generic.Dictionary<string,object>> commit=null){
    lock(NvidiaControl.DriverGate){
    var profile=Bravato.Overclock.OcProfile.Parse(command);
    if(!dryRun&&!Admin())throw new System.UnauthorizedAccessException("请以管理员身份运行客户端或 nvtool.exe 后应用超频");
    var backend=new HiveNvidia(data);
    var plans=profile.Expand(backend.Inventory());
    // Raw text of both files is captured before any change so a failed run can put them back
    // exactly. null marks a file that was absent.
    string baseline=System.IO.File.Exists(backend.Baseline)?System.IO.File.ReadAllText(backend.Baseline):null;
    string desired=System.IO.File.Exists(backend.Desired)?System.IO.File.ReadAllText(backend.Desired):null;
    // A run that includes lock keys reports "accepted" instead of "verified", matching Verify's
    // lack of lock readback.
    bool lockChange=plans.Values.Any(v=>v.ContainsKey("core_lock")||v.ContainsKey("memory_lock"));
    var result=Bravato.Overclock.OcData.Obj("request_id",profile.RequestId,"read_only",dryRun,"gpu_count",plans.Count,"state",dryRun?"validated":lockChange?"accepted":"verified","message",dryRun?"校验通过，未写入硬件":OcMessages.Success(command));
    // The callback runs inside the executor and merges each GPU's new values with timestamps into
    // desired.json. It then invokes commit with the result, whose state and message were built
    // above.
    try{Bravato.Overclock.OcExecutor.Execute(profile,backend,dryRun,()=>{var owned=backend.Owned();
      foreach(var pair in plans){
        var row=J.Map(J.Get(owned,pair.Key));
        foreach(var value in pair.Value){row[value.Key]=value.Value;row[value.Key+"_at"]=System.DateTime.UtcNow.ToString("o");}
        owned[pair.Key]=row;
      }
      J.Atomic(backend.Desired,J.Write(owned),true);
      if(commit!=null)commit(result);
    });}
    catch(Bravato.Overclock.OcFailure e){
      var problems=new System.Collections.Generic.List<string>();
      try{RestoreFile(backend.Desired,desired);}catch(System.Exception x){problems.Add("恢复保存参数失败："+x.Message);}
      // The baseline is rolled back only when hardware rollback succeeded. If rollback failed, the
      // recorded originals stay so RestoreOwned can still return the cards to them.
      if(!e.RollbackFailed){try{RestoreFile(backend.Baseline,baseline);}catch(System.Exception x){problems.Add("恢复备份记录失败："+x.Message);}}
      if(problems.Count>0)throw new System.IO.IOException(e.Message+"；"+string.Join("；",problems.ToArray()),e);
      throw;
    }
    finally{if(!dryRun)cachedAt=System.DateTime.MinValue;}
    return result;}
  }
  /// <summary>
  /// Restores every GPU recorded in the baseline, then archives the baseline under a tick-stamped
  /// name and deletes desired.json. An absent baseline makes this a no-op, and the administrator
  /// check comes only after that test.
  /// </summary>
  public static void RestoreOwned(string data){
    lock(NvidiaControl.DriverGate){
    string baseline=System.IO.Path.Combine(data,"overclock-v2","baseline.json");
    if(!System.IO.File.Exists(baseline))return;if(!Admin())throw new System.UnauthorizedAccessException("恢复超频需要管理员权限");
    var backend=new HiveNvidia(data);var saved=J.Map(J.Read(System.IO.File.ReadAllText(baseline)));
    foreach(var pair in saved){
      var gpu=backend.gpus.SingleOrDefault(g=>g.Pci==pair.Key);
      // A recorded GPU that is no longer present aborts before the file is archived, so the
      // baseline stays for a later attempt. Restores already done for earlier GPUs are not undone.
      if(gpu==null)throw new System.IO.IOException("已移除的显卡不能恢复："+pair.Key);
      backend.Restore(gpu,J.Map(pair.Value));
    }
    // The file is renamed rather than deleted, and the tick suffix keeps earlier archives from
    // colliding.
    System.IO.File.Move(baseline,baseline+".restored-"+System.DateTime.UtcNow.Ticks);
    if(System.IO.File.Exists(backend.Desired))System.IO.File.Delete(backend.Desired);
    cachedAt=System.DateTime.MinValue;
    }
  }
  /// <summary>
  /// Tries each attempt in order and stops at the first success. If all fail, the result is
  /// GpuFeatureUnsupportedException when StartupOverclock.Unsupported accepts every failure.
  /// Otherwise it is an IOException whose inner exception is the first other failure.
  /// </summary>
  private static void ResetFallback(params System.Action[] attempts){
    var failures=new System.Collections.Generic.List<System.Exception>();
    foreach(var attempt in attempts){try{attempt();return;}catch(System.Exception e){failures.Add(e);}}
    if(failures.All(StartupOverclock.Unsupported))throw new GpuFeatureUnsupportedException(string.Join("；",failures.Select(e=>e.Message).ToArray()));
    throw new System.IO.IOException(string.Join("；",failures.Select(e=>e.Message).ToArray()),failures.First(e=>!StartupOverclock.Unsupported(e)));
  }
  private static void RequireApi(OcGpu gpu){if(gpu.Api==null)throw new GpuFeatureUnsupportedException("此显卡未映射到 NVAPI");}
  /// <summary>
  /// Resets one clock domain's offset to zero through NVAPI, then NVML, then legacy NVML. Each path
  /// returns at once when the offset already reads zero, and otherwise confirms zero by reading it
  /// again.
  /// </summary>
  private void ResetOffset(OcGpu gpu,bool memory){
    ResetFallback(
      delegate(){RequireApi(gpu);var clocks=NvAPIWrapper.Native.GPUApi.GetPerformanceStates20(gpu.Api.Handle).Clocks[NvAPIWrapper.Native.GPU.PerformanceStateId.P0_3DPerformance].Where(c=>c.DomainId==(memory?NvAPIWrapper.Native.GPU.PublicClockDomain.Memory:NvAPIWrapper.Native.GPU.PublicClockDomain.Graphics)).ToArray();if(clocks.Length==0)throw new GpuFeatureUnsupportedException("驱动没有频率偏移接口");var current=clocks[0].FrequencyDeltaInkHz;if(current.DeltaValue==0)return;SetOffset(gpu,memory,0);if(Clock(gpu,memory).FrequencyDeltaInkHz.DeltaValue!=0)throw new System.IO.IOException("偏移恢复后读回不符");},
      delegate(){
        var offset=new Nvml.ClockOffset{Version=(uint)(System.Runtime.InteropServices.Marshal.SizeOf(typeof(Nvml.ClockOffset))|(1<<24)),Type=(uint)(memory?2:0),PState=0};
        Nvml.Check(nvml.Function<Nvml.ClockOffsets>("nvmlDeviceGetClockOffsets").Invoke(gpu.Nvml,ref offset),"读取频率偏移");
        // The same offset struct is reused for the readback, so its version and type fields stay
        // set for the second call.
        if(offset.Offset==0)return;WriteOffset(gpu,memory,0,"nvml");
        Nvml.Check(nvml.Function<Nvml.ClockOffsets>("nvmlDeviceGetClockOffsets").Invoke(gpu.Nvml,ref offset),"核对频率偏移");if(offset.Offset!=0)throw new System.IO.IOException("偏移恢复后读回不符");},
      delegate(){
        string suffix=memory?"Mem":"Gpc";int value;Nvml.SignedRead current=nvml.Function<Nvml.SignedRead>("nvmlDeviceGet"+suffix+"ClkVfOffset");
        Nvml.Check(current.Invoke(gpu.Nvml,out value),"读取频率偏移");if(value==0)return;
        WriteOffset(gpu,memory,0,"nvml_legacy");Nvml.Check(current.Invoke(gpu.Nvml,out value),"核对频率偏移");if(value!=0)throw new System.IO.IOException("偏移恢复后读回不符");
      }
    );
  }
  /// <summary>
  /// NVML comes first. The NVAPI power-policy path is used only if NVML fails, and it requires a
  /// mapped device with at least one policy entry.
  /// </summary>
  private void ResetPower(OcGpu gpu){
    ResetFallback(
      delegate(){
        uint target=nvml.Number("nvmlDeviceGetPowerManagementDefaultLimit",gpu.Nvml);
        // A default of zero is refused as invalid, and the resulting IOException counts as a real
        // failure, not an unsupported feature.
        if(target==0)throw new System.IO.IOException("驱动返回无效的默认功耗");
        Nvml.Check(nvml.Function<Nvml.Write>("nvmlDeviceSetPowerManagementLimit").Invoke(gpu.Nvml,target),"恢复默认功耗");
        if(nvml.Number("nvmlDeviceGetPowerManagementLimit",gpu.Nvml)!=target)throw new System.IO.IOException("功耗恢复后读回不符");
      },
      delegate(){
        RequireApi(gpu);
        var info=NvAPIWrapper.Native.GPUApi.ClientPowerPoliciesGetInfo(gpu.Api.Handle).PowerPolicyInfoEntries;
        if(info.Length==0)throw new GpuFeatureUnsupportedException("没有默认功耗信息");
        uint target=info[0].DefaultPowerInPCM;
        if(target==0)throw new System.IO.IOException("驱动返回无效的默认功耗");
        NvAPIWrapper.Native.GPUApi.ClientPowerPoliciesSetStatus(gpu.Api.Handle,new NvAPIWrapper.Native.GPU.Structures.PrivatePowerPoliciesStatusV1(new[]{new NvAPIWrapper.Native.GPU.Structures.PrivatePowerPoliciesStatusV1.PowerPolicyStatusEntry(target)}));
        if(NvAPIWrapper.Native.GPUApi.ClientPowerPoliciesGetStatus(gpu.Api.Handle).PowerPolicyStatusEntries.First().PowerTargetInPCM!=target)throw new System.IO.IOException("功耗恢复后读回不符");
      }
    );
  }
  /// <summary>
  /// Unlike ResetFallback, every action runs even after one fails. All failures are then classified
  /// together, with "unsupported" only if every one qualifies.
  /// </summary>
  private static void ResetEach(System.Collections.Generic.IEnumerable<System.Action> actions){
    var failures=new System.Collections.Generic.List<System.Exception>();
    foreach(var action in actions){try{action();}catch(System.Exception e){failures.Add(e);}}
    if(failures.Count==0)return;
    if(failures.All(StartupOverclock.Unsupported))throw new GpuFeatureUnsupportedException(string.Join("；",failures.Select(e=>e.Message).ToArray()));
    throw new System.IO.IOException(string.Join("；",failures.Select(e=>e.Message).ToArray()));
  }
  /// <summary>
  /// NVAPI restores each cooler to its default and then checks through NvidiaControl.FanMatches
  /// that none is manual. NVML resets each fan by index and reads its policy back.
  /// </summary>
  private void ResetFans(OcGpu gpu){
    ResetFallback(delegate(){
      RequireApi(gpu);
      var fans=gpu.Api.CoolerInformation.Coolers.ToArray();
      if(fans.Length==0)throw new GpuFeatureUnsupportedException("此显卡没有可控制的风扇");
      ResetEach(fans.Select(f=>(System.Action)delegate(){
        gpu.Api.CoolerInformation.RestoreCoolerSettingsToDefault(new[]{f.CoolerId});
      }));
      if(!NvidiaControl.FanMatches(gpu.Api,0))throw new System.IO.IOException("风扇恢复后仍为手动模式");
    },delegate(){
      uint count=nvml.Number("nvmlDeviceGetNumFans",gpu.Nvml);
      if(count==0||count>32)throw new GpuFeatureUnsupportedException("此显卡没有可控制的风扇");
      // Every fan index is reset and checked, even if an earlier fan fails.
      ResetEach(Enumerable.Range(0,(int)count).Select(f=>(System.Action)delegate(){
        Nvml.Check(nvml.Function<Nvml.Write>("nvmlDeviceSetDefaultFanSpeed_v2").Invoke(gpu.Nvml,(uint)f),"恢复自动风扇");
        uint policy;Nvml.Check(nvml.Function<Nvml.Clock>("nvmlDeviceGetFanControlPolicy_v2").Invoke(gpu.Nvml,(uint)f,out policy),"核对风扇策略");
        if(policy!=0)throw new System.IO.IOException("风扇恢复后仍为手动模式");
      }));
    });
  }
  /// <summary>
  /// NVAPI only, with no fallback. Every controller gets the first info entry's default
  /// temperature, and any controller reading back a different target fails the reset.
  /// </summary>
  private static void ResetThermal(OcGpu gpu){
    RequireApi(gpu);
    var info=NvAPIWrapper.Native.GPUApi.GetThermalPoliciesInfo(gpu.Api.Handle).ThermalPoliciesInfoEntries;
    if(info.Length==0)throw new GpuFeatureUnsupportedException("驱动没有温度上限接口");
    var status=NvAPIWrapper.Native.GPUApi.GetThermalPoliciesStatus(gpu.Api.Handle);
    var controllers=status.ThermalPoliciesStatusEntries;
    if(controllers.Length==0)throw new GpuFeatureUnsupportedException("驱动没有温度上限接口");
    // For example, with a default of 83, each status entry is resubmitted with its own P-state and
    // controller but a target of 83.
    int target=info[0].DefaultTemperature;
    NvAPIWrapper.Native.GPUApi.SetThermalPoliciesStatus(gpu.Api.Handle,new NvAPIWrapper.Native.GPU.Structures.PrivateThermalPoliciesStatusV2(controllers.Select(x=>new NvAPIWrapper.Native.GPU.Structures.PrivateThermalPoliciesStatusV2.ThermalPoliciesStatusEntry(x.PerformanceStateId,x.Controller,target)).ToArray()));
    if(NvAPIWrapper.Native.GPUApi.GetThermalPoliciesStatus(gpu.Api.Handle).ThermalPoliciesStatusEntries.Any(x=>x.TargetTemperature!=target))throw new System.IO.IOException("温度上限恢复后读回不符");
  }
  /// <summary>
  /// Resets every supported setting on every GPU to driver defaults, whether or not this client
  /// changed it. OverclockReset.Execute receives the steps and decides how failures count.
  /// </summary>
  public static System.Collections.Generic.Dictionary<string,object> ResetDefaults(Settings settings,string requestId){
    lock(NvidiaControl.DriverGate){
    if(!Admin())throw new System.UnauthorizedAccessException("取消超频需要以管理员身份运行客户端");
    var backend=new HiveNvidia(settings.Root);
    if(backend.gpus.Length==0)throw new System.InvalidOperationException("未发现 NVIDIA 显卡");
    var config=settings.Snapshot();
    var steps=new System.Collections.Generic.List<GpuResetStep>();
    foreach(var gpu in backend.gpus){
      var card=gpu;
      System.Action<string,string,System.Action> add=delegate(string field,string key,System.Action reset){
        string gpuName="GPU "+gpu.Index+" ("+gpu.Pci+")";
        // A step is required when this GPU and key were configured, or when the stored
        // hive_oc_result lists a failed detail for the same GPU label and field. The label format
        // here must match the one stored in those details.
        steps.Add(new GpuResetStep{Gpu=gpuName,Field=field,Required=OverclockReset.WasConfigured(config,gpu.Pci,key)||J.List(J.Get(J.Map(J.Get(config,"hive_oc_result")),"details")).Select(J.Map).Any(r=>J.S(r,"gpu","")==gpuName&&J.S(r,"field","")==field&&J.S(r,"state","")=="failed"),Reset=reset});
      };
      add("核心偏移","core_offset",delegate(){backend.ResetOffset(card,false);});
      add("显存偏移","memory_offset",delegate(){backend.ResetOffset(card,true);});
      add("核心锁定","core_lock",delegate(){Nvml.Check(backend.nvml.Function<Nvml.Reset>("nvmlDeviceResetGpuLockedClocks").Invoke(card.Nvml),"解除核心锁定");});
      add("显存锁定","memory_lock",delegate(){Nvml.Check(backend.nvml.Function<Nvml.Reset>("nvmlDeviceResetMemoryLockedClocks").Invoke(card.Nvml),"解除显存锁定");});
      add("应用频率","application_clocks",delegate(){Nvml.Check(backend.nvml.Function<Nvml.Reset>("nvmlDeviceResetApplicationsClocks").Invoke(card.Nvml),"恢复默认应用频率");});
      add("功耗上限","power_w",delegate(){backend.ResetPower(card);});
      add("风扇","fan",delegate(){backend.ResetFans(card);});
      add("温度上限","thermal",delegate(){ResetThermal(card);});
    }
    // Preparation runs only after every step has been built. The finally block clears the cache
    // time whether execution succeeds or throws.
    OverclockReset.Prepare(settings,requestId);
    try{return OverclockReset.Execute(steps,requestId);}
    finally{cachedAt=System.DateTime.MinValue;}
    }
  }
}
}
