using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace Bravato.Tests {
    /// <summary>The GPU jobs of the Client and nvtool, on the stand-in GPUs.</summary>
    public class GpuStandInTests {
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Deserializes the whole file into nested Dictionary&lt;string, object&gt; and object[]
        /// values, which the callers cast their way through.
        /// </summary>
        static object Read(string path) => json.DeserializeObject(File.ReadAllText(path));
        static int CoreDelta(Programs p) => (int)((Dictionary<string, object>)((Dictionary<string, object>)((object[])((Dictionary<string, object>)Read(p.Gpus))["gpus"])[0])["core"])["delta"];

        [Fact]
        public void ProbeListsTheStandInGpus() {
            using (var p = new Programs()) {
                // Exit code 0 is required before the output file is read; a failed probe may not
                // write it.
                Assert.Equal(0, p.Run(Programs.Client, "--data", p.Dir, "--probe-gpu", "--out", p.Path_("probe.json")).Code);
                var text = File.ReadAllText(p.Path_("probe.json"));
                Assert.Contains("RTX 3070", text); Assert.Contains("GTX 1660 SUPER", text);
            }
        }

        [Fact]
        public void ValidateOcChecksARequestReadOnlyAndRefusesOutOfRange() {
            using (var p = new Programs()) {
                // Snapshot of the GPU file, compared after the run to prove validation changes
                // nothing.
                var before = File.ReadAllText(p.Gpus);
                File.WriteAllText(p.Path_("oc.json"), "{\"core\":100,\"mem\":500,\"power\":90,\"fan\":60}");
                Assert.Equal(0, p.Run(Programs.Client, "--data", p.Dir, "--validate-oc", p.Path_("oc.json"), "--out", p.Path_("valid.json")).Code);
                var valid = (Dictionary<string, object>)Read(p.Path_("valid.json"));
                Assert.Equal(true, valid["read_only"]); Assert.Equal(2, valid["validated_gpus"]);
                Assert.Equal(before, File.ReadAllText(p.Gpus));
                // A memory value of 5000 is out of range: the run must exit with 1 and write no
                // report at all.
                File.WriteAllText(p.Path_("oc.json"), "{\"mem\":5000}");
                Assert.Equal(1, p.Run(Programs.Client, "--data", p.Dir, "--validate-oc", p.Path_("oc.json"), "--out", p.Path_("bad.json")).Code);
                Assert.False(File.Exists(p.Path_("bad.json")));
            }
        }

        [Fact]
        public void NvtoolSetsReadsBackAndRestores() {
            using (var p = new Programs()) {
                var set = p.Run(Programs.NvTool, "--data", p.Path_("nv"), "-i", "0", "--setcoreoffset", "100", "--setpl", "150", "--setfan", "70");
                // The tool's output is the failure message, so a refused setting shows why.
                Assert.True(set.Code == 0, set.Output);
                var list = p.Run(Programs.NvTool, "--data", p.Path_("nv"), "-i", "0");
                // Single() also checks that "-i 0" limits the listing to exactly one card.
                var card = ((object[])((Dictionary<string, object>)json.DeserializeObject(list.Output.Trim()))["gpu"]).Cast<Dictionary<string, object>>().Single();
                Assert.Equal(100, System.Convert.ToInt32(card["core_offset"])); Assert.Equal(150, System.Convert.ToInt32(card["power_w"])); Assert.Equal(70, System.Convert.ToInt32(card["fan_current"]));
                Assert.Equal(100000, CoreDelta(p));
                Assert.Equal(0, p.Run(Programs.NvTool, "--data", p.Path_("nv"), "--restore").Code);
                Assert.Equal(0, CoreDelta(p));
                // A power limit of 500 is refused with exit code 1.
                Assert.Equal(1, p.Run(Programs.NvTool, "--data", p.Path_("nv"), "-i", "0", "--setpl", "500").Code);
            }
        }
    }
}
