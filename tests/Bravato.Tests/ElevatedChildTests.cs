/*
 * Runs the Client build as a one-shot process for two system changes and checks each one three
 * ways: its exit code, the JSON result file named by --result, and its side effects in the data
 * folder's registry files or the calls log.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Bravato.Tests {
    /// <summary>The elevated children the Client starts for system changes, on the stand-ins.</summary>
    public class ElevatedChildTests {
        [Fact]
        public void SystemMenuWritesItsRegistryValuesAndReportsThem() {
            using (var p = new Programs()) {
                Assert.Equal(0, p.Run(Programs.Client, "--data", p.Dir, "--system-menu", "mmiFireWallDisable", "--result", p.Path_("menu.json")).Code);
                Assert.Contains("\"ok\":true", File.ReadAllText(p.Path_("menu.json")));
                // The one menu item writes the value under three firewallpolicy paths, so exactly
                // three values.xml files must exist and all must hold EnableFirewall as int 0.
                var profiles = Directory.GetFiles(p.Path_("registry"), "values.xml", SearchOption.AllDirectories).Where(f => f.Contains("firewallpolicy")).ToArray();
                Assert.Equal(3, profiles.Length);
                Assert.All(profiles, f => Assert.Matches("name=\"EnableFirewall\"\\s+type=\"int\">0<", File.ReadAllText(f)));
                // An unknown item still writes a result file, with ok false, and exits with 1.
                Assert.Equal(1, p.Run(Programs.Client, "--data", p.Dir, "--system-menu", "mmiNoSuchItem", "--result", p.Path_("bad.json")).Code);
                Assert.Contains("\"ok\":false", File.ReadAllText(p.Path_("bad.json")));
            }
        }

        [Fact]
        public void ComputerNameRequestReachesTheHostCallAndIsRefusedThere() {
            using (var p = new Programs()) {
                // Read before the request, so the last check shows the refused call left the
                // machine's hostname as it was.
                var host = File.ReadAllText("/proc/sys/kernel/hostname");
                Assert.Equal(1, p.Run(Programs.Client, "--data", p.Dir, "--set-computer-name", "RIG-02", "--result", p.Path_("name.json")).Code);
                Assert.Contains("\"ok\":false", File.ReadAllText(p.Path_("name.json")));
                Assert.Contains("SetComputerNameEx 5 RIG-02", File.ReadAllText(p.Calls));
                Assert.Equal(host, File.ReadAllText("/proc/sys/kernel/hostname"));
            }
        }
    }
}
