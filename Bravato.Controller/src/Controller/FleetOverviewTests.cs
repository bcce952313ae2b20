/*
 * Exercises FleetHealth.Fault and FleetGroupSummary.Build through a check(name, passed) callback
 * supplied by the caller. One data dictionary is changed step by step, so each case depends on the
 * values left by the cases before it. It is then cloned into 1000 workers to check counts, group
 * partitions, drill-down agreement, recovery and per-coin rates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bravato.Controller {
  public static class FleetOverviewTests {
    public static void Run(Action<string, bool> check) {
      DateTime now = DateTime.UtcNow;
      Dictionary<string, object> healthy = new Dictionary<string, object> {
        { "running", 1 }, { "task_active", true }, { "run_time", 30 }, { "stats_valid", true },
        { "speed", 100 }, { "unit", "TH/s" }, { "bill", "PRL" }, { "gpu_count", 2 },
        { "gpu", new object[] { new Dictionary<string, object> { { "s", 50 }, { "t", 50 } }, new Dictionary<string, object> { { "s", 50 }, { "t", 50 } } } }
      };
      check("overview healthy mining is not fault", FleetHealth.Fault(healthy) == "");
      // With run_time 30 the worker is past warm-up, so a zero speed is a fault.
      healthy["speed"] = 0;
      check("overview sustained zero rate is fault", FleetHealth.Fault(healthy) != "");
      healthy["run_time"] = 1;
      check("overview startup warmup is not fault", FleetHealth.Fault(healthy) == "");
      healthy["run_time"] = 30; healthy["stats_valid"] = false;
      check("overview unknown telemetry is not fabricated zero", FleetHealth.Fault(healthy) == "");
      // stats_error is checked before stats_valid, so it reports a fault even while the data is
      // marked invalid.
      healthy["stats_error"] = "读取失败";
      check("overview current telemetry error is fault", FleetHealth.Fault(healthy) != "");
      healthy.Remove("stats_error");
      // With neither running nor task_active set, Fault returns before reading agent_error.
      healthy["running"] = 0; healthy["task_active"] = false; healthy["agent_error"] = "old failure";
      check("overview deliberate stop excludes old error", FleetHealth.Fault(healthy) == "");
      // Now only task_active is set; agent_error is checked before the warm-up gate, so it counts
      // even though running is 0.
      healthy["task_active"] = true;
      check("overview active task failure counts", FleetHealth.Fault(healthy) != "");
      healthy["bridge_selected"] = false;
      check("overview Hive handoff not mining failure", FleetHealth.Fault(healthy) == "");
      healthy.Remove("bridge_selected"); healthy.Remove("agent_error"); healthy["running"] = 1;
      // Two GPU entries against a gpu_count of 3 reports a dropped GPU.
      healthy["stats_valid"] = true; healthy["speed"] = 100; healthy["gpu_count"] = 3;
      check("overview dropped GPU counts", FleetHealth.Fault(healthy) != "");
      healthy["gpu_count"] = 2;
      // Workers 0 to 499 are group A and the rest are B; every tenth worker was seen 6 minutes
      // ago, and the test expects those 100 to be offline with timeout 300.
      Worker[] workers = Enumerable.Range(0, 1000).Select(i => new Worker {
        Id = "test-" + i, Group = i < 500 ? "A" : "B",
        Seen = i % 10 == 0 ? now.AddMinutes(-6) : now, Data = J.Clone(healthy)
      }).ToArray();
      // Worker 1 (online) gets a zero rate and is the only fault; worker 2 is stopped, so it is
      // online but neither mining nor faulty.
      workers[1].Data["speed"] = 0; workers[2].Data["running"] = 0; workers[2].Data["task_active"] = false;
      List<FleetGroupSummary> groups = FleetGroupSummary.Build(workers, now, 300);
      FleetGroupSummary all = groups[0], a = groups.Single(g => g.Group == "A");
      // Expected: 900 online, 899 mining (all but worker 2), 1 fault, and four summaries: all,
      // empty ungrouped, A and B; A holds workers 0 to 499, so 450 are online.
      check("overview 1000 miner summary and group partitions", all.Total == 1000 && all.Online == 900
        && all.Offline == 100 && all.Mining == 899 && all.Fault == 1 && a.Total == 500
        && a.Online == 450 && a.Fault == 1 && groups.Count == 4);
      check("overview count drilldown matches live members", workers.Count(w => w.Group == "A"
        && FleetHealth.Matches(w, "fault", now, 300)) == a.Fault);
      workers[1].Data["speed"] = 100;
      check("overview recovery clears current fault", FleetGroupSummary.Build(workers, now, 300)[0].Fault == 0);
      workers[3].Data["bill"] = "QTC";
      // The test expects both PRL and QTC in the rate text, so totals must stay separate per coin.
      check("overview hashrates do not mix coins", FleetGroupSummary.Build(workers, now, 300)[0].Rate.Contains("PRL")
        && FleetGroupSummary.Build(workers, now, 300)[0].Rate.Contains("QTC"));
    }
  }
}
