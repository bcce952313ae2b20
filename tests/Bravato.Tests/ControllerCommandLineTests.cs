/*
 * Runs the Controller executable as a separate process on a fresh data folder and checks what it
 * leaves behind: a report with PASS and no FAIL for each in-program suite, and exit code 1 with an
 * "Unknown preview page" entry in fatal.log for an unknown --ui-page.
 */
using System.IO;
using Xunit;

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
                // The report is put into the failure message so that the failing checks show.
                Assert.True(run.Code == 0, report + run.Output);
                Assert.DoesNotContain("FAIL", report);
                Assert.Contains("PASS", report);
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
