using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using K = Bravato.Controller;

namespace Bravato.Tests {
    /// <summary>The Controller's in-program suites, run through Program.Main as users run them.</summary>
    public class ControllerCommandLineTests {
        [Theory]
        [InlineData("--self-test")]
        [InlineData("--oc-test")]
        public void InProgramSuitesPassEveryCheck(string suite) {
            using (var p = new Programs()) {
                var run = p.Run(Programs.Controller, "--data", p.Dir, suite, p.Path_("report.txt"));
                var report = File.ReadAllText(p.Path_("report.txt"));
                Assert.True(run.Code == 0, report + run.Output);
                Assert.DoesNotContain("FAIL", report);
                Assert.Contains("PASS", report);
            }
        }

        [Fact]
        public void AnOldInstallationInTheControllersFolderIsImportedWithItsAccounts() {
            using (var p = new Programs()) {
                // A copy of the Controller whose folder holds the old settings and qskgs.db, where an
                // account's id is the table's INTEGER PRIMARY KEY.
                string bin = p.Path_("bin"); OutsideServicesTests.Copy(Path.GetDirectoryName(Programs.Controller), bin);
                File.WriteAllText(Path.Combine(bin, "bravato_server.cfg"), "{\"auto_detect_server\":false}");
                using (var made = Process.Start(new ProcessStartInfo("sqlite3", "qskgs.db \"CREATE TABLE users(user_id INTEGER PRIMARY KEY, user_name TEXT, user_pwd TEXT, rights TEXT); " +
                    "INSERT INTO users VALUES(7, 'ops', '0123456789abcdef0123456789abcdef', '1');\"") { UseShellExecute = false, WorkingDirectory = bin })) { made.WaitForExit(); Assert.Equal(0, made.ExitCode); }
                Assert.Equal(0, p.Run(Path.Combine(bin, "bravato-controller.exe"), "--data", p.Path_("data"), "--render", p.Path_("main.png")).Code);
                var user = K.J.List(K.J.Get(K.J.Map(K.J.Read(File.ReadAllText(p.Path_("data/bravato_server.cfg")))), "users")).Select(K.J.Map).Single();
                Assert.Equal("7 ops", K.J.S(user, "id") + " " + K.J.S(user, "name"));
            }
        }

        [Fact]
        public void AnUnknownPreviewPageEndsWithItsErrorInFatalLog() {
            using (var p = new Programs()) {
                Assert.Equal(1, p.Run(Programs.Controller, "--data", p.Dir, "--ui-page", "nosuch").Code);
                Assert.Contains("Unknown preview page", File.ReadAllText(p.Path_("fatal.log")));
            }
        }
    }
}
