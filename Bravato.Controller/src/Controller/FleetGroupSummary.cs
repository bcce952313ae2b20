/*
 * Turns a worker list into per-group status counts for the overview cards. Build returns the whole
 * fleet first (Group null), then the ungrouped set (Group "") even when it is empty, then each
 * named group in current-culture order. Only online workers count toward Mining and Fault, and
 * Offline is simply Total minus Online.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bravato.Controller {
  // null 表示全部；“” 表示后台未配租户分组。分组边界与运行列表相同（精确匹配、区分大小写）。
  public sealed class FleetGroupSummary {
    public string Group;
    public int Total, Online, Mining, Offline, Fault;
    public string Rate;
    public string Name { get { return Group == null ? "全部" : Group == "" ? "未分组" : Group; } }
    public static List<FleetGroupSummary> Build(IEnumerable<Worker> workers, DateTime now, int timeout) {
      Worker[] all = workers.ToArray();
      List<Tuple<string, Worker[]>> sets = new List<Tuple<string, Worker[]>> { Tuple.Create<string, Worker[]>(null, all) };
      Dictionary<string, Worker[]> groups = all.GroupBy(w => (w.Group ?? "").Trim())
        .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
      // Keeping an empty ungrouped entry means a fleet with groups A and B yields four summaries:
      // all, ungrouped, A, B.
      if (!groups.ContainsKey("")) { groups[""] = new Worker[0]; }
      foreach (KeyValuePair<string, Worker[]> g in groups.OrderBy(g => g.Key == "" ? 0 : 1).ThenBy(g => g.Key, StringComparer.CurrentCulture)) {
        sets.Add(Tuple.Create<string, Worker[]>(g.Key, g.Value));
      }
      return sets.Select(g => {
        Worker[] online = g.Item2.Where(w => w.Online(now, timeout)).ToArray();
        // Rate totals only online workers not handed off to the platform; when there are no totals
        // the zero text is used.
        string[] rates = HashrateSummary.Totals(online.Where(w => !FleetHealth.Hive(w.Data)).Select(w => w.Data));
        return new FleetGroupSummary {
          Group = g.Item1, Total = g.Item2.Length, Online = online.Length,
          Offline = g.Item2.Length - online.Length,
          Mining = online.Count(FleetHealth.Mining),
          Fault = online.Count(w => FleetHealth.Fault(w.Data) != ""),
          Rate = rates.Length == 0 ? "总算力 0" : "总算力 " + string.Join("；", rates)
        };
      }).ToList();
    }
  }
}
