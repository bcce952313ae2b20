/*
 * Helpers for reading loosely typed dictionary and list data, for checking numbers against an
 * integer range, and for putting PCI addresses into one canonical form, plus a card record that
 * uses that form. OcData's readers return empty or null results instead of failing on missing or
 * mistyped data, while Pci, OcField.Parse and OcCard.Identity throw ArgumentException on invalid
 * input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bravato.Overclock
{
    public static class OcData
    {
        /// <summary>
        /// Returns a fresh empty dictionary for null or any other type, so lookups can be chained
        /// without null checks.
        /// </summary>
        public static Dictionary<string, object> Map(object value)
        {
            return value as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        public static object Get(Dictionary<string, object> d, string key)
        {
            object value;
            return d.TryGetValue(key, out value) ? value : null;
        }

        public static string Text(Dictionary<string, object> d, string key)
        {
            // A missing key yields null, which Convert.ToString turns into an empty string.
            return Convert.ToString(Get(d, key), CultureInfo.InvariantCulture);
        }

        public static object[] List(object v)
        {
            var items = v as IEnumerable;
            // Strings and dictionaries are enumerable but are treated as non-lists here and give
            // an empty array.
            if (items == null || v is string || v is IDictionary) return new object[0];
            return items.Cast<object>().ToArray();
        }

        public static Dictionary<string, object> Obj(params object[] pairs)
        {
            var result = new Dictionary<string, object>();
            // Arguments alternate key then value; an odd count throws on pairs[i + 1], and a
            // repeated key throws from Add.
            for (int i = 0; i < pairs.Length; i += 2)
                result.Add((string)pairs[i], pairs[i + 1]);
            return result;
        }

        public static string Pci(string value)
        {
            value = value.ToLowerInvariant();
            // An eight-digit domain is accepted only when its first four digits are zero, e.g.
            // "00000000:01:00.0" becomes "0000:01:00.0".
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

        public int Parse(object value)
        {
            int result;
            // Only an optional leading sign is allowed, so "1.5" or " 7" fail, while a double 5.0
            // formats as "5" and passes.
            if (value is bool || value == null
                || !int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result)
                || result < Min || result > Max)
                throw new ArgumentException(Label + "须为 " + Min + " 至 " + Max + " 的整数");
            return result;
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
            // Throws when Pci is not a valid address, including the default empty string.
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
