/*
 * Helpers that read loosely typed JSON-style dictionaries for overclock settings, normalise PCI
 * addresses and check integer fields against ranges. The accessors return empty values instead of
 * null, so lookups can be chained.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Bravato.Overclock {
    public static class OcData {
        /// <summary>
        /// Null or any non-dictionary value gives a new empty dictionary, so J.Get-style chains
        /// need no null checks.
        /// </summary>
        public static Dictionary<string,object> Map(object value){
            return value as Dictionary<string,object>
                ?? new Dictionary<string,object>();
        }
        public static object Get(Dictionary<string,object> d,string key){
            object value;
            return d.TryGetValue(key,out value) ? value : null;
        }
        /// <summary>
        /// A missing key gives null, which Convert.ToString turns into "".
        /// </summary>
        public static string Text(Dictionary<string,object> d,string key){
            return Convert.ToString(Get(d,key),
                CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Strings and dictionaries are enumerable but are treated as non-lists and yield an empty
        /// array.
        /// </summary>
        public static object[] List(object v){
            var enumerable=v as System.Collections.IEnumerable;
            if(enumerable==null || v is string
                || v is System.Collections.IDictionary)
                return new object[0];
            return enumerable.Cast<object>().ToArray();
        }
        /// <summary>
        /// Arguments alternate key, value. Add rejects a duplicate key.
        /// </summary>
        public static Dictionary<string,object> Obj(params object[] pairs){
            var d=new Dictionary<string,object>();
            for(var i=0;i<pairs.Length;i+=2)
                d.Add((string)pairs[i],pairs[i+1]);
            return d;
        }
        /// <summary>
        /// An 8-digit domain must start with "0000" and is cut to 4 digits, so "00000000:0A:00.0"
        /// becomes "0000:0a:00.0". A non-zero upper domain such as "00010000:..." is rejected.
        /// </summary>
        public static string Pci(string value){
            value=value.ToLowerInvariant();
            if(Regex.IsMatch(value,
                    "^[0-9a-f]{8}:[0-9a-f]{2}:[0-9a-f]{2}\\.[0-7]$")){
                if(!value.StartsWith("0000"))
                    throw new ArgumentException(
                        "不支持的 PCI domain："+value);
                value=value.Substring(4);
            }
            if(!Regex.IsMatch(value,
                    "^[0-9a-f]{4}:[0-9a-f]{2}:[0-9a-f]{2}\\.[0-7]$"))
                throw new ArgumentException("PCI 地址无效："+value);
            return value;
        }
    }
    public sealed class OcField {
        public readonly string Key,Label,Unit,Flag;
        public readonly int Min,Max;
        public OcField(string key,string label,string unit,string flag,
                       int min,int max){
            Key=key; Label=label; Unit=unit; Flag=flag;
            Min=min; Max=max;
        }
        /// <summary>
        /// Bools and null are rejected outright. Only a leading sign is allowed, so "1.5", " 5" and
        /// "1e3" fail. With Min -200 and Max 200, "250" throws the range message.
        /// </summary>
        public int Parse(object value){
            int number;
            if(value is bool || value==null
                || !int.TryParse(
                    Convert.ToString(value,CultureInfo.InvariantCulture),
                    NumberStyles.AllowLeadingSign,
                    CultureInfo.InvariantCulture,out number)
                || number<Min || number>Max)
                throw new ArgumentException(
                    Label+"须为 "+Min+" 至 "+Max+" 的整数");
            return number;
        }
    }
}
