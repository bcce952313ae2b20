/*
 * Runs the Client through Programs in a fresh data folder and judges it only by exit codes and the
 * files it writes. A Wire round trip must give back the exact input text, including the non-ASCII
 * worker name and the array. Each built-in suite must write a report with a PASS line and no FAIL.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Bravato.Tests {
    /// <summary>The Client's command-line jobs, run through Program.Main as users run them.</summary>
    public class ClientCommandLineTests {
        [Fact]
        public void WireEncodesAndDecodesTwoDifferentMessages() {
            using (var p = new Programs()) {
                foreach (var json in new[] { "{\"cmd\":\"start\",\"bill\":\"eth\",\"wait\":5}", "{\"cmd\":\"broadcast\",\"worker\":\"矿机-01\",\"gpus\":[1,2]}" }) {
                    File.WriteAllText(p.Path_("in.json"), json);
                    Assert.Equal(0, p.Run(Programs.Client, "--data", p.Dir, "--wire", p.Path_("in.json"), "--out", p.Path_("x.bin")).Code);
                    // The encoded file must differ from the JSON text, so a --wire job that only
                    // copied its input fails here even though the round trip would match.
                    Assert.NotEqual(File.ReadAllBytes(p.Path_("in.json")), File.ReadAllBytes(p.Path_("x.bin")));
                    Assert.Equal(0, p.Run(Programs.Client, "--data", p.Dir, "--decode", p.Path_("x.bin"), "--out", p.Path_("back.json")).Code);
                    Assert.Equal(json, File.ReadAllText(p.Path_("back.json")));
                }
            }
        }

        [Theory]
        [InlineData("--self-test")]
        [InlineData("--oc-test")]
        public void InProgramSuitesPassEveryCheck(string suite) {
            using (var p = new Programs()) {
                var run = p.Run(Programs.Client, "--data", p.Dir, suite, p.Path_("report.txt"));
                var report = File.ReadAllText(p.Path_("report.txt"));
                // The report and the program's output form the failure message, so a failing suite
                // shows which check failed.
                Assert.True(run.Code == 0, report + run.Output);
                Assert.Contains("PASS ", report);
                Assert.DoesNotContain("FAIL", report);
            }
        }
    }
}
