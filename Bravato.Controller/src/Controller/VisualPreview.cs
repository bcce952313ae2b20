/*
 * Builds one screen for screenshots from a page name, writing sample values into the demo worker
 * "demo-0" and, for one page, into the settings passed in. Names starting with "os-" first mark
 * the worker as an OS rig and set shared fields, which the switch may then override. For example,
 * "os-flight" raises app_ver from 1.6.23 to 1.6.28. "main" and "os-main" return the given main
 * form, most other names return a newly built dialog, and an unknown name throws
 * ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Bravato.Overclock;

namespace Bravato.Controller
{
    // 界面截图专用入口，只生成本地示例数据。
    public static class VisualPreview
    {
        public static Form Page(string name, Settings settings, Fleet fleet, Catalog catalog, MainForm main)
        {
            // Sample values are written directly into this worker's Data dictionary before each
            // dialog is built from the worker.
            var worker = fleet.Find("demo-0");
            // This block runs before the switch, so every "os-" case starts from these values.
            // "overclock" skips it and does not set the os flag, while "os-overclock" does.
            if (name.StartsWith("os-"))
            {
                worker.Data["os"] = true;
                worker.Data["app_ver"] = "1.6.23";
                worker.Data["oc_temp"] = 65;
                worker.Data["set_wait"] = 0;
                worker.Data["vmem_size"] = 0;
                worker.Data["set_server"] = "192.168.8.10:9169";
                worker.Data["set_computer"] = "0";
                worker.Data["set_autostart"] = 1;
                worker.Data["set_fan"] = 3;
            }
            switch (name)
            {
                case "main": return main;
                case "os-main":
                    worker.Data["app_ver"] = "1.6.34"; worker.Data["core_ver"] = 120;
                    // The worker's own data is passed to fleet.Receive with an endpoint built from
                    // worker.Address and worker.Port. Address must parse as an IP address, or
                    // IPAddress.Parse throws.
                    fleet.Receive(worker.Data, new IPEndPoint(IPAddress.Parse(worker.Address), worker.Port), false);
                    return main;
                case "os-saved-settings":
                    // FlightSheetService.Obj receives arrays laid out as key, value, key, value,
                    // and the nested request is built the same way. No worker data is used here.
                    return new OsSavedFlightSettingsDialog(FlightSheetService.Obj(new object[] {"request", FlightSheetService.Obj(new object[] {
                        "wallet", "DEMO-WALLET", "mode", "mining", "auto_start", true,
                        "source", FlightSheetService.Obj(new object[] {"name", "PRL 飞行表", "pool", "pool.example.com:7048", "algo", "pearl", "extra", "--worker %WORKER_NAME%"})})}));
                case "settings": return new SettingsDialog(settings, false, null, null);
                case "switch": return new StartDialog(settings, catalog, new[] { "demo-0" }, worker, false, null);
                case "pools": return new PoolDialog(settings, catalog);
                case "wallets":
                    // The whole wallets list in settings is replaced with one demo PRL wallet, so
                    // this page changes the settings object itself.
                    settings.Update(d => d["wallets"] = new object[] { new Dictionary<string, object>
                        {{"bill", "PRL"}, {"name", "主钱包"}, {"address", "DEMO-ADDRESS-0123456789-ABCDEFGHIJKLMNOPQRSTUVWXYZ"}}});
                    return new WalletDialog(settings, "prl");
                case "add-wallet": return new ResourceDialog("frmAddWallet");
                case "groups": return new GroupsDialog(settings, fleet);
                // This case reads main.Grid, so it needs a non-null main form.
                case "views": return new ViewsDialog(settings, main.Grid);
                case "rights": return new RightsDialog(new AccessControl(settings));
                case "add-user": return new ResourceDialog("frmAddUser");
                case "virtual-memory": return new ResourceDialog("frmOneKeySetVMem");
                case "os-details":
                    // OS, hardware and driver fields are filled and a custom task is marked
                    // running before the details dialog is built.
                    worker.Data["app_ver"] = "1.6.34"; worker.Data["core_ver"] = 126; worker.Data["custom_task"] = true; worker.Data["custom_phase"] = "running";
                    worker.Data["os_ver"] = "Ubuntu 22.04"; worker.Data["phys_size"] = 15.5; worker.Data["disk_size"] = 111.8; worker.Data["freespace"] = 78.4;
                    worker.Data["cpu_model"] = "Intel Celeron G3900"; worker.Data["cuda_ver"] = "12.4"; worker.Data["driver"] = "550.163.01";
                    return new OsDetailsDialog(settings, null, worker, true);
                case "os-logs": return new OsLogsDialog(settings, worker, true);
                case "os-library":
                    var library = new OsFlightLibraryDialog(settings, worker, null, null, "群控", null, true);
                    // Preview receives a state object and two saved sheets: a protected one with
                    // auto_start on and one with auto_start off.
                    library.Preview(FlightSheetService.Obj(new object[] {
                        "state", FlightSheetService.Obj(new object[] {"selected", true, "phase", "running", "message", "等待下一次算力回报"}),
                        "system_auto_start", true,
                        "saved", new object[] {FlightSheetService.Obj(new object[] {
                            "id", "demo", "revision", "demo-1", "available", true, "protected", true,
                            "request", FlightSheetService.Obj(new object[] {"miner", "demo-miner", "coin", "PRL", "wallet", "DEMO-WALLET", "auto_start", true, "mode", "mining", "source", FlightSheetService.Obj(new object[] {"name", "PRL 飞行表"})})}),
                        FlightSheetService.Obj(new object[] {
                            "id", "demo2", "revision", "demo-2", "available", true,
                            "request", FlightSheetService.Obj(new object[] {"miner", "lolMiner", "coin", "ETC", "wallet", "DEMO-WALLET", "auto_start", false, "mode", "mining", "source", FlightSheetService.Obj(new object[] {"name", "ETC 备用飞行表"})})})}}));
                    return library;
                case "os-autofan": return new OsAutoFanDialog(new[] { worker });
                case "os-parameters": return new BatchParameterDialog(null, true, null);
                case "os-worker": return new WorkerSettingsDialog(worker, null);
                case "os-switch":
                    // Unlike "switch", this case builds a new Catalog with its flag set instead of
                    // using the given catalog. It also passes worker.Id rather than the literal
                    // "demo-0".
                    return new StartDialog(settings, new Catalog(settings, true), new[] { worker.Id }, worker, false, null);
                case "os-flight":
                    worker.Data["app_ver"] = "1.6.28"; worker.Data["custom_protocol"] = 1;
                    var sheet = FlightSheetService.Obj(new object[] {
                        "name", "演示飞行表", "coin", "PRL", "miner", "demo-miner", "algo", "pearl",
                        "pool", "pool.example.com:7048", "url", "https://example.com/demo-miner.tar.gz"});
                    var flight = new FlightSheetDialog(settings, new[] { worker }, null, null, "界面预览", true, null);
                    // The JSON text and the sheet object describe the same demo sheet (name, coin,
                    // miner, algo, pool, download URL), and both go to Preview.
                    flight.Preview("{\r\n  \"name\": \"演示飞行表\",\r\n  \"items\": [{\"coin\":\"PRL\",\"miner\":\"custom\",\r\n    \"miner_config\": {\"miner\":\"demo-miner\",\"algo\":\"pearl\",\r\n      \"install_url\":\"https://example.com/demo-miner.tar.gz\",\r\n      \"url\":\"pool.example.com:7048\"}}]\r\n}", new[] { sheet });
                    return flight;
                case "os-overclock":
                case "overclock":
                    worker.Data["oc_schema"] = 2;
                    // Each demo card's Info is copied into a new dictionary before i, pci and name
                    // are added, so the dictionaries from DemoCards are not modified.
                    worker.Data["oc_gpus"] = OcVisual.DemoCards().Select(c => { var m = new Dictionary<string, object>(c.Info); m["i"] = c.Index; m["pci"] = c.Pci; m["name"] = c.Name; return (object)m; }).ToArray();
                    // The worker source is a lambda returning only the demo worker, and the
                    // callback does nothing.
                    return new HiveOverclockDialog(() => { return new[] { worker }; }, true, delegate { }, null, null, null);
                case "parameters": return new BatchParameterDialog(null, false, null);
                case "worker": return new WorkerSettingsDialog(worker, null);
                case "history": return new HistoryDialog(new HashHistory(settings), worker);
                case "remote": return new RemoteScreenForm(worker, settings, null, null, true);
                case "upgrade": return new PackageDialog(settings, "client", false, false, null);
                case "upgrade-log": return new PackageDialog(settings, "server", false, true, null);
                default: throw new ArgumentException("Unknown preview page.");
            }
        }
    }
}
