/*
 * Fans a command out to a set of targets, upgrades saved column settings to add a fan-settings
 * column, and turns per-GPU fan telemetry and settings into display text. DispatchAllAsync removes
 * duplicate ids ignoring case and links the caller's token with the instance's cancellation
 * source. FanColumns.Migrate runs once, guarded by a version key in the settings. FanDisplay reads
 * card lists into maps keyed by slot below 64 and shows unknown values as a dash.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller
{
    public sealed partial class Network : IDisposable
    {
        public async Task<List<Dictionary<string, object>>> DispatchAllAsync(string[] ids, Dictionary<string, object> input, CancellationToken token)
        {
            // Stop commands run one Dispatch per target, at most four at a time, and Task.WhenAll
            // keeps results in target order before flattening. Other commands make one Dispatch
            // call with all targets. Every call shares the same cloned command. If the instance
            // source is null, only the caller's token cancels.
            var cancellation = this.cancellation; using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, cancellation == null ? CancellationToken.None : cancellation.Token)) { var command = J.Clone(input); var targets = ids.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); if (J.S(command, "cmd", "") != "stop" && J.S(command, "cmd", "") != "stop_batch") return await Task.Run(() => Dispatch(targets, command, linked.Token, null, null)); using (var limit = new SemaphoreSlim(4)) return (await Task.WhenAll(targets.Select(async id => { await limit.WaitAsync(linked.Token).ConfigureAwait(false); try { return await Task.Run(() => Dispatch(new[] { id }, command, linked.Token, null, null)).ConfigureAwait(false); } finally { limit.Release(); } })).ConfigureAwait(false)).SelectMany(x => x).ToList(); } }
    }
}

namespace Bravato.Controller
{
    public static class FanColumns
    {
        /// <summary>
        /// Column indexes; Settings is shown directly after Speed.
        /// </summary>
        public const int Speed = 96;
        public const int Settings = 107;

        public static IEnumerable<int> DefaultOrder(int count)
        {
            // Index 107 is skipped in sequence and emitted after 96, so count 110 gives 0..96,
            // 107, 97..106, 108, 109.
            return Enumerable.Range(0, count).Where(i => i != Settings).SelectMany(i => i == Speed ? new[] { i, Settings } : new[] { i });
        }

        public static void Migrate(Settings settings)
        {
            // A version of 1 or more means the upgrade already ran.
            if (J.I(settings.Snapshot(), "fan_columns_version", 0) >= 1) return;
            settings.Update(d =>
            {
                Upgrade(d, "visible_columns", "column_layout");
                // Each saved view has its own column list and layout, upgraded the same way.
                foreach (var view in J.List(J.Get(d, "views")).Select(J.Map)) Upgrade(view, "columns", "layout");
                d["fan_columns_version"] = 1;
            });
        }

        private static void Upgrade(Dictionary<string, object> d, string columnsKey, string layoutKey)
        {
            var columns = J.List(J.Get(d, columnsKey)).Select(Convert.ToInt32).ToArray();
            // Runs only when Speed is present and Settings is absent, so a second pass changes
            // nothing.
            if (!columns.Contains(Speed) || columns.Contains(Settings)) return;
            d[columnsKey] = columns.SelectMany(i => i == Speed ? new[] { i, Settings } : new[] { i }).Cast<object>().ToArray();
            var layout = J.List(J.Get(d, layoutKey)).Select(J.Map).ToList();
            var speed = layout.FirstOrDefault(c => J.I(c, "index", -1) == Speed);
            // With no layout entry for Speed, the column list is still updated but the layout is
            // left as is.
            if (speed == null) return;

            var order = J.I(speed, "order", Speed);
            foreach (var column in layout)
            {
                // Makes room at order+1. If Speed has order 5, a column at order 6 moves to 7 and
                // Settings takes 6.
                if (J.I(column, "order", 0) > order) column["order"] = J.I(column, "order", 0) + 1;
            }
            // Speed is widened to at least 360 pixels scaled for DPI.
            speed["width"] = Math.Max(UiDpi.Px(360), J.I(speed, "width", 0));
            layout.Add(new Dictionary<string, object> { { "index", Settings }, { "order", order + 1 }, { "width", UiDpi.Px(120) } });
            d[layoutKey] = layout.Cast<object>().ToArray();
        }
    }

    public static class FanDisplay
    {
        /// <summary>
        /// Speed and Tooltip compare against this value to detect missing readings.
        /// </summary>
        private const string Unknown = "—";

        private static SortedDictionary<int, Dictionary<string, object>> Cards(object value)
        {
            var cards = new SortedDictionary<int, Dictionary<string, object>>();
            var fallback = 0;
            foreach (var item in J.List(value))
            {
                var card = J.Map(item);
                // Slot comes from "i", then "id", then a counter. The counter increments on every
                // item, so the third item with neither key gets slot 2.
                var slot = J.I(card, "i", J.I(card, "id", fallback++));
                // Slots outside 0..63 are dropped, and for duplicate slots the first card wins.
                if (slot >= 0 && slot < 64 && !cards.ContainsKey(slot)) cards[slot] = card;
            }
            return cards;
        }

        private static bool Percent(object value, out double number)
        {
            return OsTelemetry.Number(value, out number) && number >= 0 && number <= 100;
        }

        private static string PercentText(object value, bool setting)
        {
            double number;
            if (!Percent(value, out number)) return Unknown;
            // As a setting, 0 means automatic. Otherwise up to one decimal is kept, so 42.34 shows
            // "42.3%".
            return setting && number == 0 ? "自动" : number.ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        public static string[] Readings(Dictionary<string, object> d)
        {
            var cards = Cards(J.Get(d, "gpu"));
            var count = Math.Max(J.I(d, "gpu_count", 0), J.I(d, "gpu_n_count", 0) + J.I(d, "gpu_a_count", 0));
            // Example: gpu_count 2 with cards in slots 0 and 3 gives count 4, and slots 1 and 2
            // show the dash.
            if (cards.Count > 0) count = Math.Max(count, cards.Keys.Max() + 1);
            count = Math.Max(0, Math.Min(64, count));

            return Enumerable.Range(0, count).Select(i =>
            {
                Dictionary<string, object> card;
                // When TelemetryDisplay.Valid fails, every slot shows the dash.
                return TelemetryDisplay.Valid(d) && cards.TryGetValue(i, out card) ? PercentText(J.Get(card, "f"), false) : Unknown;
            }).ToArray();
        }

        public static string Speed(Dictionary<string, object> d)
        {
            var values = Readings(d);
            return values.Length > 0 && !values.All(v => v == Unknown) ? string.Join(" · ", values) : Unknown;
        }

        public static string Tooltip(Dictionary<string, object> d)
        {
            var values = Readings(d);
            return values.Length > 0
                ? string.Join(Environment.NewLine, values.Select((v, i) => "GPU " + i + "：" + (v == Unknown ? "未上报有效转速" : v))) + Environment.NewLine + "按 GPU 编号排列；控制方案见“风扇设置”列。"
                : "尚未上报显卡风扇读数";
        }

        public static string Settings(Dictionary<string, object> d)
        {
            var cold = J.I(d, "oc_temp", 0);
            // A positive temperature target overrides every fan percentage.
            if (cold > 0) return "温控 " + cold + "℃";

            var cards = Cards(J.Get(d, "oc_gpus"));
            if (J.I(d, "oc_schema", 0) >= 2 && cards.Count > 0)
            {
                // Prefers fan_plan, then fan_saved, then fan for each card.
                var values = cards.Values.Select(c => PercentText(J.Get(c, "fan_plan") ?? J.Get(c, "fan_saved") ?? J.Get(c, "fan"), true)).ToArray();
                // Identical values collapse to one; otherwise each value is labelled with its slot
                // key.
                if (values.Any(v => v != Unknown))
                    return values.Distinct().Count() == 1 ? values[0] : string.Join(" · ", cards.Select((pair, i) => "GPU " + pair.Key + "：" + values[i]));
            }

            double oc;
            if (J.B(d, "set_oc", false) && Percent(J.Get(d, "oc_fan"), out oc)) return PercentText(oc, true);

            var set = J.I(d, "set_fan", -1);
            // For schema 2 or later without "os", set_fan is a direct percentage from 0 to 100.
            if (J.I(d, "oc_schema", 0) >= 2 && !J.B(d, "os", false))
                return 0 <= set && set <= 100 ? PercentText(set, true) : "";
            if (set == 0) return "自动";
            // Legacy levels 1 to 5 map to 60% to 100%, so level 3 shows "80%".
            return 1 <= set && set <= 5 ? (50 + set * 10) + "%" : "";
        }
    }
}
