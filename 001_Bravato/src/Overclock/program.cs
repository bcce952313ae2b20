using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bravato.Overclock
{
    /// <summary>
    /// Helpers for loosely typed command data, where objects are Dictionary&lt;string, object&gt;
    /// and lists are any non-string enumerable.
    /// </summary>
    public static class OcData
    {
        public static Dictionary<string, object> Map(object value)
        {
            // Anything that is not a string-keyed dictionary, including null, becomes an empty
            // map, so callers that must reject a wrong type check it themselves.
            return value as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        public static object Get(Dictionary<string, object> d, string key)
        {
            object value;
            return d.TryGetValue(key, out value) ? value : null;
        }

        public static string Text(Dictionary<string, object> d, string key)
        {
            return Convert.ToString(Get(d, key), CultureInfo.InvariantCulture);
        }

        public static object[] List(object v)
        {
            var items = v as IEnumerable;
            // Strings and dictionaries are enumerable but are never treated as lists here, so they
            // yield no items.
            if (items == null || v is string || v is IDictionary) return new object[0];
            return items.Cast<object>().ToArray();
        }

        /// <summary>
        /// Pairs alternate key and value. An odd count or a repeated key throws.
        /// </summary>
        public static Dictionary<string, object> Obj(params object[] pairs)
        {
            var result = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
                result.Add((string)pairs[i], pairs[i + 1]);
            return result;
        }

        /// <summary>
        /// Normalizes to lower-case "dddd:bb:dd.f". An 8-digit domain is accepted only when it
        /// begins with "0000", e.g. "00000000:01:00.0" becomes "0000:01:00.0".
        /// </summary>
        public static string Pci(string value)
        {
            value = value.ToLowerInvariant();
            if (Regex.IsMatch(value, @"^[0-9a-f]{8}:[0-9a-f]{2}:[0-9a-f]{2}\.[0-7]$"))
            {
                if (!value.StartsWith("0000")) throw new ArgumentException("不支持的 PCI domain：" + value);
                value = value.Substring(4);
            }
            if (!Regex.IsMatch(value, @"^[0-9a-f]{4}:[0-9a-f]{2}:[0-9a-f]{2}\.[0-7]$"))
                throw new ArgumentException("PCI 地址无效：" + value);
            return value;
        }
    }

    public sealed class OcField
    {
        public readonly string Key;
        public readonly string Label;
        public readonly string Unit;
        public readonly string Flag;
        public readonly int Min;
        public readonly int Max;

        public OcField(string key, string label, string unit, string flag, int min, int max)
        {
            Key = key;
            Label = label;
            Unit = unit;
            Flag = flag;
            Min = min;
            Max = max;
        }

        /// <summary>
        /// Only an optional sign and digits parse, so "1.5", " 5" and "1,000" are rejected. The
        /// range check includes both ends.
        /// </summary>
        public int Parse(object value)
        {
            int result;
            if (value is bool || value == null
                || !int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result)
                || result < Min || result > Max)
                throw new ArgumentException(Label + "须为 " + Min + " 至 " + Max + " 的整数");
            return result;
        }
    }

    public sealed class OcProfile
    {
        public bool All;
        public string RequestId = Guid.NewGuid().ToString("N");
        public Dictionary<string, int> Defaults = new Dictionary<string, int>();
        public Dictionary<string, Dictionary<string, int>> Cards = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);

        public static readonly OcField[] Fields = new OcField[]
        {
            new OcField("core_offset", "核心偏移", "MHz", "--setcoreoffset", -3000, 3000),
            new OcField("core_lock", "核心锁定", "MHz", "--setcore", 0, 6000),
            new OcField("memory_offset", "显存偏移", "MHz", "--setmemoffset", -10000, 10000),
            new OcField("memory_lock", "显存锁定", "MHz", "--setmem", 0, 30000),
            new OcField("power_w", "功耗限制", "W", "--setpl", 0, 2000),
            new OcField("fan", "风扇", "%", "--setfan", 0, 100)
        };

        /// <summary>
        /// A missing (null) value means no fields. A present non-dictionary throws, and so does a
        /// key not listed in Fields.
        /// </summary>
        private static Dictionary<string, int> Values(object value)
        {
            var map = OcData.Map(value);
            if (value != null && !(value is Dictionary<string, object>))
                throw new ArgumentException("超频参数格式无效");

            var result = new Dictionary<string, int>();
            foreach (var pair in map)
            {
                var field = Fields.FirstOrDefault(x => x.Key == pair.Key);
                if (field == null) throw new ArgumentException("未知超频参数：" + pair.Key);
                result.Add(pair.Key, field.Parse(pair.Value));
            }
            return result;
        }

        public static OcProfile Parse(Dictionary<string, object> command)
        {
            if (OcData.Text(command, "cmd") != "overclock_v2" || OcData.Text(command, "oc_schema") != "2")
                throw new ArgumentException("超频协议版本无效");

            var profile = new OcProfile();
            object all = OcData.Get(command, "all");
            if (!(all is bool)) throw new ArgumentException("缺少全部显卡/单卡范围");
            profile.All = (bool)all;
            profile.Defaults = Values(OcData.Get(command, "defaults"));

            Guid requestId;
            if (!Guid.TryParse(OcData.Text(command, "request_id"), out requestId))
                throw new ArgumentException("超频请求编号无效");
            // Stored in the "N" form, so any GUID spelling the parser accepts compares equal
            // afterwards.
            profile.RequestId = requestId.ToString("N");

            object cards = OcData.Get(command, "cards");
            if (cards != null && (!(cards is IEnumerable) || cards is IDictionary || cards is string))
                throw new ArgumentException("单卡列表格式无效");

            foreach (object item in OcData.List(cards))
            {
                var card = OcData.Map(item);
                if (card.Keys.Any(k => k != "pci" && k != "values"))
                    throw new ArgumentException("未知单卡字段");
                string pci = OcData.Pci(OcData.Text(card, "pci"));
                if (profile.Cards.ContainsKey(pci))
                    throw new ArgumentException("单卡 PCI 地址重复");
                profile.Cards.Add(pci, Values(OcData.Get(card, "values")));
            }

            // At most 128 chosen cards, matching the 0..127 index range in NvtoolArgs. Choosing no
            // card is allowed only when All is set.
            if (profile.Cards.Count > 128 || (!profile.All && profile.Cards.Count == 0))
                throw new ArgumentException("请选择需要设置的显卡");
            if (profile.Defaults.Count == 0 && !profile.Cards.Any(x => x.Value.Count > 0))
                throw new ArgumentException("请至少填写一项参数；留空表示不修改");
            return profile;
        }

        /// <summary>
        /// Builds the per-card values to apply. With All, this follows inventory order, otherwise
        /// the chosen cards. Card values replace defaults key by key, and cards left with no values
        /// are dropped.
        /// </summary>
        public Dictionary<string, Dictionary<string, int>> Expand(IEnumerable<string> inventory)
        {
            string[] pcis = inventory.Select(OcData.Pci).ToArray();
            if (pcis.Length == 0 || pcis.Distinct(StringComparer.OrdinalIgnoreCase).Count() != pcis.Length)
                throw new ArgumentException("显卡清单为空或 PCI 地址重复");

            // Every chosen card must still be in the inventory, even when All is set.
            foreach (string pci in Cards.Keys)
            {
                if (!pcis.Contains(pci, StringComparer.OrdinalIgnoreCase))
                    throw new ArgumentException("显卡已不存在，请刷新：" + pci);
            }

            var plans = new Dictionary<string, Dictionary<string, int>>();
            foreach (string pci in All ? (IEnumerable<string>)pcis : Cards.Keys)
            {
                var values = new Dictionary<string, int>(Defaults);
                Dictionary<string, int> overrides;
                if (Cards.TryGetValue(pci, out overrides))
                {
                    foreach (var pair in overrides)
                        values[pair.Key] = pair.Value;
                }
                if (values.Count > 0) plans[pci] = values;
            }

            if (plans.Count == 0) throw new ArgumentException("没有需要修改的参数");
            return plans;
        }

        /// <summary>
        /// Produces the shape Parse accepts. "oc_schema" is an int here, and Text turns it into "2"
        /// when read back.
        /// </summary>
        public Dictionary<string, object> ToCommand()
        {
            return OcData.Obj(
                "cmd", "overclock_v2",
                "oc_schema", 2,
                "request_id", RequestId,
                "all", All,
                "defaults", Defaults.ToDictionary(x => x.Key, x => (object)x.Value),
                "cards", Cards.Select(x => (object)OcData.Obj(
                    "pci", x.Key,
                    "values", x.Value.ToDictionary(v => v.Key, v => (object)v.Value))).ToArray());
        }

        /// <summary>
        /// Copies each plan, so later edits to the profile do not change the caller's dictionaries.
        /// </summary>
        public static OcProfile FromPlans(Dictionary<string, Dictionary<string, int>> plans)
        {
            var profile = new OcProfile { All = false };
            foreach (var plan in plans)
                profile.Cards.Add(plan.Key, new Dictionary<string, int>(plan.Value));
            return profile;
        }

        public static int OffsetKilohertz(string key, int value)
        {
            if (key != "core_offset" && key != "memory_offset")
                throw new ArgumentException("不是偏移字段");
            // Memory offsets use 500 kHz per MHz and core offsets 1000, e.g. core 100 → 100000 and
            // memory 100 → 50000. The checked multiply throws on overflow instead of wrapping.
            return checked(value * (key == "memory_offset" ? 500 : 1000));
        }

        public static string[] NvtoolArgs(int index, Dictionary<string, int> values)
        {
            if (index < 0 || index > 127) throw new ArgumentException("显卡编号无效");

            var args = new List<string> { "-i", index.ToString(CultureInfo.InvariantCulture) };
            // Flags follow the order of Fields, not dictionary order. Keys not in Fields are
            // skipped, and each value is range-checked again.
            foreach (OcField field in Fields)
            {
                int value;
                if (values.TryGetValue(field.Key, out value))
                {
                    field.Parse(value);
                    args.Add(field.Flag);
                    args.Add(value.ToString(CultureInfo.InvariantCulture));
                }
            }
            return args.ToArray();
        }
    }

    public sealed class OcFailure : InvalidOperationException
    {
        public readonly bool RollbackFailed;

        public OcFailure(string message, Exception inner, bool failed) : base(message, inner)
        {
            RollbackFailed = failed;
        }
    }

    public static class OcExecutor
    {
        public static int Execute(OcProfile profile, IOcBackend backend, bool dryRun, Action commit = null)
        {
            // Every card is prepared before anything is applied, so a prepare error leaves no card
            // changed.
            object[] steps = profile.Expand(backend.Inventory())
                .Select(x => backend.Prepare(x.Key, x.Value))
                .ToArray();
            if (dryRun) return steps.Length;

            var applied = new Stack<object>();
            try
            {
                foreach (object step in steps)
                {
                    // The step is pushed before Apply, so a step that fails partway through is
                    // still rolled back.
                    applied.Push(step);
                    backend.Apply(step);
                    backend.Verify(step);
                }
                // A failing commit also rolls back every applied card.
                if (commit != null) commit();
            }
            catch (Exception e)
            {
                var errors = new List<string>();
                // Rollback runs in reverse order of applying. Each rollback error is collected so
                // the remaining cards are still attempted.
                while (applied.Count > 0)
                {
                    try { backend.Rollback(applied.Pop()); }
                    catch (Exception re) { errors.Add(re.Message); }
                }
                throw new OcFailure("超频未完成：" + e.Message + (errors.Count == 0 ? "；已执行回退" : "；回退失败：" + string.Join("；", errors)), e, errors.Count > 0);
            }
            return steps.Length;
        }
    }

    public sealed class OcCard
    {
        public int Index;
        public string WorkerId = "";
        public string WorkerName = "";
        public string Pci = "";
        public string Name = "";
        public Dictionary<string, object> Info = new Dictionary<string, object>();

        public string Identity
        {
            // Throws if Pci is not a valid address. Case differences in Pci give the same
            // identity.
            get { return WorkerId + "|" + OcData.Pci(Pci); }
        }

        public OcCard Copy()
        {
            return new OcCard
            {
                WorkerId = WorkerId,
                WorkerName = WorkerName,
                Pci = OcData.Pci(Pci),
                Name = Name,
                Index = Index,
                Info = new Dictionary<string, object>(Info)
            };
        }
    }
}
