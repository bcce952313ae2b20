/*
 * Checks that hardware fields reported only through the portal reach the desktop grid. A synthetic
 * row is merged with Fleet.MergePortal and its cells are read back through FleetGrid.Value by
 * column index. One status dictionary is reused across passes, first nested under data.status and
 * then as data itself, so mutating it changes what the next merge sees.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Bravato.Controller {
    public static class PortalHostTelemetryTests {
        public static void Run(Action<string,bool> check, Settings settings) {
            var fleet=new Fleet(settings);
            // Values mix strings, doubles and ints, so the checks also cover formatting: cuda_ver
            // 12.4 is expected as "12.40" and cpu_usage 0 as "0%".
            var status=new Dictionary<string,object>{{"os",true},{"worker","跨网段测试矿机"},{"ip","192.168.3.103"},
                {"drv_ver","550.142"},{"cuda_ver",12.4},{"disk_size",119},{"freespace",28.75},{"phys_size",32},
                {"cpu_model","AMD Ryzen 7 7800X3D"},{"cpu_usage",0},{"app_ver","1.7.16"}};
            // seen holds the current Unix time in seconds.
            var row=new Dictionary<string,object>{{"id","cloud-host-test"},{"seen",(DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds},
                {"data",new Dictionary<string,object>{{"status",status}}}};
            fleet.MergePortal(new[]{row},true);
            var worker=fleet.Find("cloud-host-test");
            // Route "cloud" and an Address taken from status ip show that the worker was built
            // from the portal row alone.
            check("portal-only hardware fields are visible without LAN contact",
                worker.Route=="cloud" && worker.Address=="192.168.3.103" && FleetGrid.Value(worker,27)=="550.142" &&
                FleetGrid.Value(worker,28)=="12.40" && FleetGrid.Value(worker,30)=="119" && FleetGrid.Value(worker,31)=="28.75" &&
                FleetGrid.Value(worker,32)=="32" && FleetGrid.Value(worker,33)=="AMD Ryzen 7 7800X3D" && FleetGrid.Value(worker,34)=="0%");
            status["drv_ver"]="580.178.04";
            status["cpu_usage"]=47;
            // status now becomes data itself, the flat report shape; its drv_ver and cpu_usage
            // were already changed in place above.
            row["data"]=status;
            fleet.MergePortal(new[]{row},true);
            worker=fleet.Find("cloud-host-test");
            check("flat controller reports refresh hardware and preserve Linux build version",
                FleetGrid.Value(worker,27)=="580.178.04" && FleetGrid.Value(worker,34)=="47%");
            // Removing keys from the shared status must clear those cells instead of keeping the
            // previous values.
            status.Remove("cpu_usage");
            status.Remove("drv_ver");
            fleet.MergePortal(new[]{row},true);
            worker=fleet.Find("cloud-host-test");
            check("unavailable hardware is not fabricated or carried over",
                FleetGrid.Value(worker,27)=="" && FleetGrid.Value(worker,34)=="");
            // The packed integer 56094 with nvidia set must still format as "560.94".
            check("Windows NVIDIA packed driver formatting stays unchanged",
                TelemetryDisplay.Driver(new Dictionary<string,object>{{"nvidia",true},{"drv_ver",56094}})=="560.94");

            // An optional fixture file supplies worker JSON captured from a Linux host.
            var fixture=Environment.GetEnvironmentVariable("DALNEZO_CLOUD_HOST_FIXTURE");
            // This pass runs only when the environment variable names a file; it replaces data
            // with the parsed JSON and expects the same cells as the first pass.
            if(!string.IsNullOrEmpty(fixture)){
                row["data"]=J.Map(J.Read(File.ReadAllText(fixture)));
                fleet.MergePortal(new[]{row},true);
                worker=fleet.Find("cloud-host-test");
                check("real Linux cloud HTTP fixture survives portal-to-desktop mapping",
                    FleetGrid.Value(worker,27)=="550.142" && FleetGrid.Value(worker,28)=="12.40" && FleetGrid.Value(worker,30)=="119" &&
                    FleetGrid.Value(worker,31)=="28.75" && FleetGrid.Value(worker,32)=="32" && FleetGrid.Value(worker,33)=="AMD Ryzen 7 7800X3D" && FleetGrid.Value(worker,34)=="0%");
            }
        }
    }
}
