/*
 * Checks incoming overclock commands, expands them into per-card value plans and applies them with
 * rollback. OcProfile.Parse validates a command field by field and builds a profile. Expand merges
 * shared defaults with per-card overrides against the live card inventory, and ToCommand writes
 * back the shape Parse reads. OcExecutor prepares every plan before touching any card, then
 * applies and verifies each one in turn. On any failure it rolls back the applied steps, newest
 * first, and raises OcFailure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Bravato.Ui;

namespace Bravato.Overclock {
    public sealed class OcProfile {
        /// <summary>
        /// Sets the column order of the UI's six-slot arrays and the flag order in NvtoolArgs; each
        /// entry gives key, label, unit, tool flag and the minimum and maximum passed to OcField.
        /// </summary>
        public static readonly OcField[] Fields = {
            new OcField("core_offset","核心偏移","MHz","--setcoreoffset",-3000,3000),
            new OcField("core_lock","核心锁定","MHz","--setcore",0,6000),
            new OcField("memory_offset","显存偏移","MHz","--setmemoffset",-10000,10000),
            new OcField("memory_lock","显存锁定","MHz","--setmem",0,30000),
            new OcField("power_w","功耗限制","W","--setpl",0,2000),
            new OcField("fan","风扇","%","--setfan",0,100)
        };
        public string RequestId = Guid.NewGuid().ToString("N");
        public bool All;
        public Dictionary<string,int> Defaults = new Dictionary<string,int>();
        public Dictionary<string,object> AutoFan;
        /// <summary>
        /// Keys are normalized PCI addresses compared ignoring case, so two spellings of one
        /// address count as duplicates.
        /// </summary>
        public Dictionary<string,Dictionary<string,int>> Cards = new Dictionary<string,Dictionary<string,int>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Converts each key's value through the OcField with that key; a non-null value that is
        /// not a string-keyed map, or any key not in Fields, throws.
        /// </summary>
        private static Dictionary<string,int> Values(object value) {
            var map=OcData.Map(value); if(value!=null && !(value is Dictionary<string,object>)) throw new ArgumentException("超频参数格式无效");
            var parsed=new Dictionary<string,int>();
            foreach(var pair in map){
                var f=Fields.FirstOrDefault(x=>x.Key==pair.Key); if(f==null) throw new ArgumentException("未知超频参数："+pair.Key);
                parsed.Add(pair.Key,f.Parse(pair.Value));
            }
            return parsed;
        }
        /// <summary>
        /// Rejects the whole command at the first problem instead of dropping bad parts, and keeps
        /// the request id in 32-digit form without dashes.
        /// </summary>
        public static OcProfile Parse(Dictionary<string,object> command) {
            if(OcData.Text(command,"cmd")!="overclock_v2" || OcData.Text(command,"oc_schema")!="2") throw new ArgumentException("超频协议版本无效");
            var p=new OcProfile(); var all=OcData.Get(command,"all"); if(!(all is bool)) throw new ArgumentException("缺少全部显卡/单卡范围");
            p.All=(bool)all; p.Defaults=Values(OcData.Get(command,"defaults"));
            string id=OcData.Text(command,"request_id"); Guid g;
            if(!Guid.TryParse(id,out g)) throw new ArgumentException("超频请求编号无效");
            p.RequestId=g.ToString("N");
            object autofanRaw=OcData.Get(command,"autofan");
            if(autofanRaw!=null){
                var af=OcData.Map(autofanRaw);
                if(!(autofanRaw is Dictionary<string,object>) || af.Keys.Any(k=>k!="target"&&k!="min_fan") || !af.ContainsKey("target"))
                    throw new ArgumentException("自动温控参数格式无效");
                int target=new OcField("target","目标温度","℃","",0,90).Parse(af["target"]);
                // The field allows 0 to 90, but 0 restores stock fan control, so 1 to 4 are
                // refused here.
                if(target>0 && target<5) throw new ArgumentException("目标温度须为 5–90℃；0 恢复原温控");
                p.AutoFan=OcData.Obj("target",target);
                if(af.ContainsKey("min_fan"))
                    p.AutoFan["min_fan"]=new OcField("min_fan","最低风扇","%","",0,100).Parse(af["min_fan"]);
            }
            // Strings and maps are enumerable too, so both are excluded before the list is walked.
            object cards=OcData.Get(command,"cards"); if(cards!=null && (!(cards is System.Collections.IEnumerable)||cards is System.Collections.IDictionary||cards is string)) throw new ArgumentException("单卡列表格式无效");
            foreach(var c0 in OcData.List(cards)){
                var c=OcData.Map(c0); if(c.Keys.Any(k=>k!="pci"&&k!="values")) throw new ArgumentException("未知单卡字段");
                string pci=OcData.Pci(OcData.Text(c,"pci")); if(p.Cards.ContainsKey(pci)) throw new ArgumentException("单卡 PCI 地址重复");
                p.Cards.Add(pci,Values(OcData.Get(c,"values")));
            }
            // No more than 128 cards are allowed, and a non-All command must name at least one
            // card unless it only sets auto-fan.
            if(p.Cards.Count>128 || (!p.All && p.Cards.Count==0 && p.AutoFan==null)) throw new ArgumentException("请选择需要设置的显卡");
            // Empty value maps mean no change, so at least one default, one card value or an
            // auto-fan setting is required.
            if(p.AutoFan==null && p.Defaults.Count==0 && !p.Cards.Any(x=>x.Value.Count>0)) throw new ArgumentException("请至少填写一项参数；留空表示不修改");
            return p;
        }
        /// <summary>
        /// Defaults {fan:60}, All true, Cards {A:{fan:80,power_w:200}} and inventory A,B give A
        /// {fan:80,power_w:200} and B {fan:60}. Cards that end with no values are dropped. A card
        /// in Cards that is missing from the inventory throws.
        /// </summary>
        public Dictionary<string,Dictionary<string,int>> Expand(IEnumerable<string> inventory) {
            var list=inventory.Select(OcData.Pci).ToArray(); if(list.Length==0 || list.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=list.Length) throw new ArgumentException("显卡清单为空或 PCI 地址重复");
            foreach(var x in Cards.Keys) if(!list.Contains(x,StringComparer.OrdinalIgnoreCase)) throw new ArgumentException("显卡已不存在，请刷新："+x);
            var plans=new Dictionary<string,Dictionary<string,int>>();
            foreach(var pci in All?(IEnumerable<string>)list:Cards.Keys){
                var v=new Dictionary<string,int>(Defaults); Dictionary<string,int> o;
                if(Cards.TryGetValue(pci,out o)) foreach(var x in o) v[x.Key]=x.Value;
                if(v.Count>0) plans[pci]=v;
            }
            if(plans.Count==0 && AutoFan==null) throw new ArgumentException("没有需要修改的参数");
            return plans;
        }
        /// <summary>
        /// Produces the shape Parse accepts, so a profile can be round-tripped for validation.
        /// </summary>
        public Dictionary<string,object> ToCommand() {
            var cmd=OcData.Obj("cmd","overclock_v2","oc_schema",2,"request_id",RequestId,"all",All,
                "defaults",Defaults.ToDictionary(x=>x.Key,x=>(object)x.Value),
                "cards",Cards.Select(x=>(object)OcData.Obj("pci",x.Key,"values",x.Value.ToDictionary(v=>v.Key,v=>(object)v.Value))).ToArray());
            if(AutoFan!=null) cmd["autofan"]=new Dictionary<string,object>(AutoFan);
            return cmd;
        }
        public static OcProfile FromPlans(Dictionary<string,Dictionary<string,int>> plans) {
            var p=new OcProfile{All=false}; foreach(var x in plans) p.Cards.Add(x.Key,new Dictionary<string,int>(x.Value)); return p;
        }
        /// <summary>
        /// Core 150 gives 150000 and memory 1000 gives 500000; checked arithmetic throws
        /// OverflowException instead of wrapping.
        /// </summary>
        public static int OffsetKilohertz(string key,int value) {
            if(key!="core_offset" && key!="memory_offset") throw new ArgumentException("不是偏移字段");
            checked { return value*(key=="memory_offset"?500:1000); }
        }
        /// <summary>
        /// Flags follow Fields order, not dictionary order. Index 2 with {fan:70,core_offset:100}
        /// gives -i 2 --setcoreoffset 100 --setfan 70. Each value goes through its field's Parse
        /// first, so an exception there stops the build. Keys not in Fields are ignored.
        /// </summary>
        public static string[] NvtoolArgs(int index,Dictionary<string,int> values) {
            if(index<0 || index>127) throw new ArgumentException("显卡编号无效");
            var args=new List<string>{"-i",index.ToString(CultureInfo.InvariantCulture)};
            foreach(var f in Fields){ int v; if(values.TryGetValue(f.Key,out v)){ f.Parse(v); args.Add(f.Flag); args.Add(v.ToString(CultureInfo.InvariantCulture)); } }
            return args.ToArray();
        }
    }
    public sealed class OcFailure : InvalidOperationException {
        /// <summary>
        /// True when at least one rollback step threw, so some cards may still hold applied
        /// settings.
        /// </summary>
        public readonly bool RollbackFailed;
        public OcFailure(string message,Exception inner,bool failed):base(message,inner){RollbackFailed=failed;}
    }
    public static class OcExecutor {
        public static int Execute(OcProfile profile,IOcBackend backend,bool dryRun,Action commit=null) {
            // Every plan is prepared before any is applied, so errors from Expand or Prepare
            // surface unwrapped and with no card changed.
            object[] prepared=profile.Expand(backend.Inventory()).Select(x=>(object)backend.Prepare(x.Key,x.Value)).ToArray();
            if(dryRun) return prepared.Length;
            var applied=new Stack<object>();
            try{
                // Each step is pushed before Apply, so a step whose Apply or Verify fails is
                // rolled back too.
                foreach(var step in prepared){ applied.Push(step); backend.Apply(step); backend.Verify(step); }
                // Runs inside the try, so a failed commit also rolls back every applied card.
                if(commit!=null) commit();
            }catch(Exception ex){
                var errors=new List<string>();
                // Keeps going past individual rollback errors and collects their messages for the
                // failure text.
                while(applied.Count>0){ try{ backend.Rollback(applied.Pop()); }catch(Exception rollbackError){ errors.Add(rollbackError.Message); } }
                throw new OcFailure("超频未完成："+ex.Message+(errors.Count==0?"；已执行回退":"；回退失败："+string.Join("；",errors)),ex,errors.Count>0);
            }
            return prepared.Length;
        }
    }
}
