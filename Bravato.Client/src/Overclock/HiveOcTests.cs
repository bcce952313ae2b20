/*
 * Runs a suite of checks over overclock profile parsing, PCI handling, the executor's
 * prepare/apply/verify/rollback order, and the editor dialogs and layout, and writes one PASS or
 * FAIL line per check to a file. Each check is a delegate passed to Check, which turns any
 * exception into a FAIL entry so later checks still run. Equal and Reject are the assertion
 * helpers, while Profile and Editor build a new fixture on every call, so one check's edits do not
 * reach the next. The Fake backend logs every call it receives, so executor checks can assert on
 * order. Run clears the shared results first, runs the built-in checks and then any extra ones
 * passed in, appends a summary line, and returns 0 only when nothing failed.
 */
using Bravato.Client;
using Bravato.Ui;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Bravato.Overclock {
    public static class HiveOcTests {
        /// <summary>
        /// Holds one line per check in the order the checks ran. Run clears it at the start and
        /// adds the summary line last.
        /// </summary>
        private static readonly List<string> results = new List<string>();
        /// <summary>
        /// Two PCI addresses in the lower-case, four-digit-domain form that OcData.Pci produces.
        /// Editor puts A on two workers to test that the same address on different workers is kept
        /// apart.
        /// </summary>
        private const string A = "0000:01:00.0", B = "0000:07:00.0";
        /// <summary>
        /// Adds PASS only if the delegate returns normally. Any exception, including those raised
        /// by Equal or Reject, becomes a FAIL line that carries the exception message.
        /// </summary>
        static void Check(string name, Action test) {
            try { test(); results.Add("PASS " + name); }
            catch (Exception ex) { results.Add("FAIL " + name + ": " + ex.Message); }
        }
        /// <summary>
        /// Compares with object.Equals, so boxed types must match as well as values. An int 160
        /// matches an int 160, but a long or the string "160" would not, which is why each expected
        /// value is written with the same type the code returns.
        /// </summary>
        public static void Equal(object actual, object expected) {
            if (!Equals(actual, expected)) throw new Exception("Expected " + expected + ", got " + actual);
        }
        /// <summary>
        /// Returns the caught exception so a caller can check its type or fields, as the rollback
        /// checks do with OcFailure. If the action finishes without throwing, this throws instead,
        /// and Check records that as a failure. Any exception counts as a rejection here, whatever
        /// its cause.
        /// </summary>
        public static Exception Reject(Action action) {
            try { action(); } catch (Exception ex) { return ex; }
            throw new Exception("Invalid input accepted");
        }
        /// <summary>
        /// Builds an all-cards profile with a core offset of 100 and a memory offset of 1600.
        /// Checks change the copy they get without touching any other check's copy.
        /// </summary>
        static OcProfile Profile() {
            return new OcProfile { All = true, Defaults = new Dictionary<string, int> { {"core_offset",100}, {"memory_offset",1600} } };
        }
        /// <summary>
        /// Preview is on, so ApplyDialog should not call Submit unless a check turns Preview off.
        /// There are three cards: rig1 has A and B, and rig2 has A again.
        /// </summary>
        static HiveOcEditor Editor() {
            var editor = new HiveOcEditor { Preview = true };
            editor.SetCards(new[] {
                new OcCard { WorkerId = "rig1", WorkerName = "机一", Pci = A },
                new OcCard { WorkerId = "rig1", WorkerName = "机一", Pci = B },
                new OcCard { WorkerId = "rig2", WorkerName = "机二", Pci = A }
            });
            return editor;
        }
        /// <summary>
        /// Passes Check itself to the additional callback, so checks added from outside land in the
        /// same results and summary. The return value is meant to be used as an exit code.
        /// </summary>
        public static int Run(string output, Action<Action<string, Action>> additional = null) {
            results.Clear();
            Check("single and uniform settings retain their success scope even with one GPU", delegate {
                using (var editor = Editor()) {
                    // Cuts the editor down to one card. Both success texts must still differ, so
                    // the scope of the message comes from the kind of dialog and not from how many
                    // cards there are.
                    editor.SetCards(new[] { editor.Cards[0] });
                    using (var single = editor.CreateSettingsDialog(editor.Cards[0])) using (var all = editor.CreateSettingsDialog(null)) {
                        single.SetValue("fan", "90"); all.SetValue("fan", "90");
                        // Single() requires exactly one worker command, since the only card left
                        // belongs to rig1.
                        Equal(OcMessages.Success(single.BuildCommands().Values.Single()), "单卡超频设置成功");
                        Equal(OcMessages.Success(all.BuildCommands().Values.Single()), "统一超频设置成功");
                    }
                }
            });
            Check("six explicit fields and units", delegate {
                // Indexes match the other checks: 1 is lock and 3 is the memory lock using the
                // --setmem flag. Index 4 is power in W and index 5 is fan.
                Equal(OcProfile.Fields.Length, 6); Equal(OcProfile.Fields[4].Unit, "W"); Equal(OcProfile.Fields[3].Flag, "--setmem");
            });
            // A memory offset is turned into kHz at 500 per unit, so 1601 becomes 800500 kHz
            // (800.5 MHz) and -1600 becomes -800000. A core offset uses 1000 per unit, so 150
            // becomes 150000.
            Check("Hive memory delta retains half-MHz precision on Windows", delegate {
                Equal(OcProfile.OffsetKilohertz("memory_offset", 1601), 800500);
                Equal(OcProfile.OffsetKilohertz("memory_offset", -1600), -800000);
                Equal(OcProfile.OffsetKilohertz("core_offset", 150), 150000);
            });
            Check("offset 600 remains offset, separate from lock", delegate {
                var p = Profile(); p.Defaults["core_offset"] = 600;
                // Device index 2 becomes "-i 2", and each default adds its own flag. A core offset
                // as large as 600 must still use --setcoreoffset and not be treated as a clock
                // lock.
                string[] args = OcProfile.NvtoolArgs(2, p.Defaults);
                Equal(string.Join(" ", args), "-i 2 --setcoreoffset 600 --setmemoffset 1600");
            });
            Check("explicit zero preserved while omitted keys stay absent", delegate {
                var p = Profile(); p.Defaults.Clear(); p.Defaults["fan"] = 0;
                // Runs a round trip through ToCommand and Parse, then expands for one device. Only
                // the fan key should remain, and its value of 0 must survive rather than being
                // dropped as empty.
                var cards = OcProfile.Parse(p.ToCommand()).Expand(new[]{A});
                Equal(cards[A].Count, 1); Equal(cards[A]["fan"], 0);
            });
            Check("bool null fraction shell and overflow rejected", delegate {
                // Every one of these inputs must throw: a bool, null, a fraction, text carrying
                // shell characters, and a long too large for int.
                foreach (var bad in new object[]{true,null,1.2,"150 & whoami",long.MaxValue}) Reject(delegate { OcProfile.Fields[0].Parse(bad); });
            });
            Check("lock fan and power boundaries", delegate {
                // Lock and power may not be negative, and fan may not be above 100. A fan value of
                // 0 is still accepted.
                Reject(delegate { OcProfile.Fields[1].Parse(-1); }); Reject(delegate { OcProfile.Fields[4].Parse(-1); }); Reject(delegate { OcProfile.Fields[5].Parse(101); });
                Equal(OcProfile.Fields[5].Parse(0), 0);
            });
            Check("unknown field rejected", delegate {
                // Replaces the defaults with a single key that is not among the six fields. Parse
                // must refuse the whole command.
                var command = Profile().ToCommand(); command["defaults"] = OcData.Obj("voltage",850); Reject(delegate { OcProfile.Parse(command); });
            });
            Check("explicit scope required", delegate {
                // The "all" key must be present, and it must be a real bool: the integer 1 is
                // refused as well.
                var command = Profile().ToCommand(); command.Remove("all"); Reject(delegate { OcProfile.Parse(command); });
                command["all"] = 1; Reject(delegate { OcProfile.Parse(command); });
            });
            Check("request ID required and malformed IDs rejected", delegate {
                // A missing request_id is refused, and so is one that does not match the expected
                // format.
                var command = Profile().ToCommand(); command.Remove("request_id"); Reject(delegate { OcProfile.Parse(command); });
                command["request_id"] = "bad"; Reject(delegate { OcProfile.Parse(command); });
            });
            Check("PCI normalization and foreign domain rejection", delegate {
                // An eight-digit all-zero domain is shortened to 0000 and hex letters become lower
                // case. A nonzero domain or a too-short string throws.
                Equal(OcData.Pci("00000000:AB:00.0"), "0000:ab:00.0");
                Reject(delegate { OcData.Pci("10000000:01:00.0"); }); Reject(delegate { OcData.Pci("0"); });
            });
            Check("reordered devices retain PCI overrides", delegate {
                // The inventory lists B before A, yet A still gets its override of 250 while B
                // keeps the default 100. Keys not in the override, such as memory_offset, fall
                // back to the defaults.
                var p = Profile(); p.Cards[A] = new Dictionary<string,int>{{"core_offset",250}};
                var plan = p.Expand(new[]{B,A});
                Equal(plan[A]["core_offset"],250); Equal(plan[B]["core_offset"],100); Equal(plan[A]["memory_offset"],1600);
            });
            Check("single selected card excludes all other devices", delegate {
                // With All false, only the cards listed are expanded, even when an override is
                // empty: only B comes out of an inventory of A and B.
                var p = Profile(); p.All = false; p.Cards[B] = new Dictionary<string,int>();
                Equal(string.Join(",", p.Expand(new[]{A,B}).Keys), B);
            });
            Check("missing or duplicate inventory never remaps settings", delegate {
                var p = Profile(); p.Cards[A] = new Dictionary<string,int>();
                // Expand throws when an override card is missing from the inventory, when the
                // inventory repeats a PCI, or when the inventory is empty.
                Reject(delegate { p.Expand(new[]{B}); }); Reject(delegate { p.Expand(new[]{A,A}); }); Reject(delegate { p.Expand(new string[0]); });
            });
            Check("canonical duplicate card rejected", delegate {
                // The two entries are written differently but normalize to the same address, so
                // Parse sees them as a duplicate.
                var c = Profile().ToCommand(); c["cards"] = new object[]{OcData.Obj("pci",A),OcData.Obj("pci","00000000:01:00.0")}; Reject(delegate { OcProfile.Parse(c); });
            });
            Check("blank-only request rejected", delegate {
                // With no defaults and no cards there is nothing to send, so Parse refuses the
                // request.
                var p = Profile(); p.Defaults.Clear(); Reject(delegate { OcProfile.Parse(p.ToCommand()); });
            });
            Check("all preflights precede any hardware write", delegate {
                // Prepare fails on A after B has already been prepared. No apply event may be
                // logged, because every card's prepare must succeed before any write.
                var b = new Fake { FailPrepare = A }; Reject(delegate { OcExecutor.Execute(Profile(), b, false); });
                Equal(b.Events.Any(x => x.StartsWith("apply")), false);
            });
            Check("dry run never writes or commits", delegate {
                // The true argument means dry run. It returns the card count of 2, never calls the
                // commit callback (which would throw), and logs only the two prepare events.
                var b = new Fake(); Equal(OcExecutor.Execute(Profile(), b, true, delegate { throw new Exception("commit"); }), 2);
                Equal(b.Events.Count, 2);
            });
            Check("partial failed card rolls back before earlier card", delegate {
                // Fake applies B first and then fails on A. Both restores are expected, A first
                // and then B, so even the card that failed part-way is restored, and in reverse
                // order.
                var b = new Fake { FailApply = A }; var ex = Reject(delegate { OcExecutor.Execute(Profile(), b, false); });
                Equal(ex is OcFailure, true);
                Equal(string.Join(",", b.Events.Where(x=>x.StartsWith("restore"))), "restore "+A+",restore "+B);
                Equal(((OcFailure)ex).RollbackFailed, false);
            });
            Check("readback mismatch triggers recovery", delegate {
                var b = new Fake { FailVerify = B }; Reject(delegate { OcExecutor.Execute(Profile(), b, false); });
                // B's readback fails before A is ever applied, so each card is applied and
                // verified before the next begins. Only B is restored, as the last event.
                Equal(b.Events.Last(), "restore "+B); Equal(b.Events.Contains("apply "+A), false);
            });
            Check("persistence failure rolls back every card", delegate {
                // Commit runs after every card has been applied and verified, so its failure must
                // restore both cards.
                var b = new Fake(); Reject(delegate { OcExecutor.Execute(Profile(), b, false, delegate { throw new IOException("disk full"); }); });
                Equal(b.Events.Count(x=>x.StartsWith("restore")), 2);
            });
            Check("rollback failures are reported and remaining recovery continues", delegate {
                // Restoring A throws, but restoring B still happens afterward. RollbackFailed
                // reports that one restore failed.
                var b = new Fake { FailApply = A, FailRollback = A }; var ex = (OcFailure)Reject(delegate { OcExecutor.Execute(Profile(), b, false); });
                Equal(ex.RollbackFailed, true); Equal(b.Events.Last(), "restore "+B);
            });
            Check("success commits only after all readbacks", delegate {
                var b = new Fake();
                // The commit callback checks that both verifies were logged before it ran. A
                // successful run must log no restore at all.
                OcExecutor.Execute(Profile(), b, false, delegate { Equal(b.Events.Count(x=>x.StartsWith("verify")),2); });
                Equal(b.Events.Any(x=>x.StartsWith("restore")), false);
            });
            Check("UI all-GPU dialog groups exact PCI targets per worker", delegate {
                using (var editor = Editor()) using (var dialog = editor.CreateSettingsDialog(null)) {
                    dialog.SetValue("power_w", "160");
                    // Commands are keyed by WorkerId, one for rig1 and one for rig2. The rig1
                    // command lists both of its PCIs with All false, instead of using the
                    // all-cards scope.
                    var commands = dialog.BuildCommands(); Equal(commands.Count, 2);
                    Equal(OcProfile.Parse(commands["rig1"]).Cards.Count, 2);
                    Equal(OcProfile.Parse(commands["rig2"]).Defaults["power_w"], 160);
                    Equal(OcProfile.Parse(commands["rig1"]).All, false);
                }
            });
            Check("UI row action changes only the intended worker and GPU", delegate {
                // Cards[1] is B on rig1, so only rig1 gets a command, and it names only B.
                using (var editor = Editor()) using (var dialog = editor.CreateSettingsDialog(editor.Cards[1])) {
                    dialog.SetValue("core_lock", "1200");
                    var commands = dialog.BuildCommands(); Equal(commands.Count, 1);
                    var p = OcProfile.Parse(commands["rig1"]); Equal(p.Cards.Count, 1); Equal(p.Cards.ContainsKey(B), true);
                    Equal(p.Expand(new[]{A,B})[B]["core_lock"], 1200);
                }
            });
            Check("UI current readings are never resubmitted as untouched fields", delegate {
                using (var editor = Editor()) {
                    // Live readings for fan and core_offset are put into Info. Only the field the
                    // user edited, power_w, may end up in the payload.
                    var cards = editor.Cards; cards[0].Info["fan"] = 80; cards[0].Info["core_offset"] = 150; editor.SetCards(cards);
                    using (var dialog = editor.CreateSettingsDialog(editor.Cards[0])) {
                        dialog.SetValue("power_w", "160");
                        var defaults = OcProfile.Parse(dialog.BuildCommands()["rig1"]).Defaults;
                        Equal(defaults.Count, 1); Equal(defaults.ContainsKey("fan"), false);
                    }
                }
            });
            Check("UI single card loads saved targets and replays all nonblank inputs", delegate {
                using (var editor = Editor()) {
                    var cards = editor.Cards;
                    // Fields are filled from the _plan keys, and from memory_lock_saved where no
                    // plan exists. Readings such as power_draw_w and fan_current must not be used
                    // to fill any field.
                    cards[0].Info = OcData.Obj("core_offset_plan",220,"core_lock_plan",1830,"memory_offset_plan",0,"memory_lock_saved",810,
                                                "power_w_plan",150,"fan_plan",90,"power_draw_w",131,"fan_current",82);
                    editor.SetCards(cards);
                    using (var dialog = editor.CreateSettingsDialog(editor.Cards[0])) {
                        Equal(dialog.Controls["core_offset"].Text, "220"); Equal(dialog.Controls["memory_offset"].Text, "0");
                        Equal(dialog.Controls["memory_lock"].Text, "810"); Equal(dialog.Controls["power_w"].Text, "150"); Equal(dialog.Controls["fan"].Text, "90");
                        var first = OcProfile.Parse(dialog.BuildCommands()["rig1"]); var second = OcProfile.Parse(dialog.BuildCommands()["rig1"]);
                        // All six fields are filled, so every build sends all six. Each build must
                        // carry its own RequestId.
                        Equal(first.Defaults.Count, 6); Equal(second.Defaults.Count, 6); Equal(first.RequestId == second.RequestId, false);
                        // Clearing a field leaves it out of the payload, while the card's stored
                        // plan in Info stays at 150.
                        dialog.SetValue("power_w", ""); Equal(OcProfile.Parse(dialog.BuildCommands()["rig1"]).Defaults.ContainsKey("power"+'_'+"w"), false);
                        Equal(cards[0].Info["power"+'_'+"w"+"_plan"],150);
                    }
                }
            });
            Check("UI uniform dialog fills common plans and leaves mixed or unknown fields blank", delegate {
                using (var editor = Editor()) {
                    var cards = editor.Cards;
                    foreach (OcCard card in cards) card.Info = OcData.Obj("core_offset_plan",220,"memory_offset_plan",0,"fan_plan",0,"power"+'_'+"w_plan",150);
                    // Card 1 has a different power plan and card 2 has no core_offset plan. Both
                    // fields should come out blank, and the power plan label should show the
                    // mixed-values text.
                    cards[1].Info["power"+'_'+"w_plan"] = 285; cards[2].Info.Remove("core_offset_plan");
                    editor.SetCards(cards);
                    using (var dialog = editor.CreateSettingsDialog(null)) {
                        Equal(dialog.Controls["core_offset"].Text, ""); Equal(dialog.Controls["power_w"].Text, "");
                        Equal(dialog.Controls["memory_offset"].Text, "0"); Equal(dialog.Controls["fan"].Text, "0");
                        var payload = OcProfile.Parse(dialog.BuildCommands()["rig1"]);
                        // Only the two shared plans, memory_offset and fan, are sent, and the fan
                        // value of 0 is kept.
                        Equal(payload.Defaults.Count, 2); Equal(payload.Defaults["fan"], 0);
                        Equal(dialog.Controls["plan_power_w"].Text, "方案：各卡不同");
                    }
                }
            });
            Check("UI Windows memory plan round trips without doubling or rounding", delegate {
                using (var editor = Editor()) {
                    var cards = editor.Cards;
                    // With windows_mhz units, the stored value is twice the displayed MHz,
                    // matching the 500 kHz per unit seen above.
                    foreach (var card in cards) card.Info = OcData.Obj("memory_offset_plan",1601,"offset_display_units","windows_mhz");
                    editor.SetCards(cards);
                    using (var dialog = editor.CreateSettingsDialog(null)) {
                        // 1601 shows as 800.5. Sending it unchanged must give back exactly 1601,
                        // not a rounded value.
                        Equal(dialog.Controls["memory_offset"].Text, "800.5");
                        Equal(OcProfile.Parse(dialog.BuildCommands()["rig1"]).Expand(new[]{A,B})[A]["memory_offset"], 1601);
                        dialog.SetValue("memory_offset", "-100");
                        // Typing -100 is stored as -200 after doubling.
                        Equal(OcProfile.Parse(dialog.BuildCommands()["rig1"]).Expand(new[]{A,B})[A]["memory_offset"], -200);
                        // 1.25 is not a half step, and 5000.5 is also refused. Both must throw at
                        // build time.
                        dialog.SetValue("memory_offset", "1.25"); Reject(delegate { dialog.BuildCommands(); });
                        dialog.SetValue("memory_offset", "5000.5"); Reject(delegate { dialog.BuildCommands(); });
                    }
                }
            });
            Check("UI unsupported saved plan is never prefilled or submitted", delegate {
                using (var editor = Editor()) {
                    var cards = editor.Cards;
                    // memory_lock_api false marks that field as unsupported on this card.
                    cards[0].Info = OcData.Obj("memory_lock_plan",810,"memory_lock_api",false,"fan_plan",0);
                    editor.SetCards(cards);
                    using (var dialog = editor.CreateSettingsDialog(editor.Cards[0])) {
                        Equal(dialog.Controls["memory_lock"].Text, ""); Equal(dialog.Controls["memory_lock"].Enabled, false);
                        // Memory lock stays blank and disabled, so only fan_plan 0 is sent as a
                        // single default.
                        Equal(OcProfile.Parse(dialog.BuildCommands()["rig1"]).Defaults.Count, 1);
                    }
                }
            });
            Check("UI blank input is omitted and default fill is explicit zeros", delegate {
                using (var editor = Editor()) using (var dialog = editor.CreateSettingsDialog(null)) {
                    // A blank dialog has nothing to send and is refused. Fill() sets all six
                    // fields to explicit zeros, and Fill(false) clears them again.
                    Reject(delegate { dialog.BuildCommands(); });
                    dialog.Fill();
                    var payload = OcProfile.Parse(dialog.BuildCommands()["rig1"]);
                    Equal(payload.Defaults.Count, 6); Equal(payload.Defaults.Values.All(v=>v==0),true);
                    dialog.Fill(false); Reject(delegate { dialog.BuildCommands(); });
                }
            });
            Check("UI invalid input is rejected before any dispatch", delegate {
                using (var editor = Editor()) using (var dialog = editor.CreateSettingsDialog(null)) {
                    // Fan 101 is out of range and 1.5 is a fraction. Both throw inside
                    // BuildCommands, before any command is returned.
                    dialog.SetValue("fan", "101"); Reject(delegate { dialog.BuildCommands(); });
                    dialog.SetValue("fan", "1.5"); Reject(delegate { dialog.BuildCommands(); });
                }
            });
            Check("UI cancellation discards local edits without changing readings", delegate {
                using (var editor = Editor()) {
                    // Preview is off so a real Submit could happen. Closing with Cancel must still
                    // not call it or change the card's Info.
                    var calls = 0; editor.Preview = false; editor.Submit = delegate { calls++; };
                    using (var dialog = editor.CreateSettingsDialog(editor.Cards[0])) {
                        dialog.SetValue("fan", "90"); dialog.DialogResult = DialogResult.Cancel;
                    }
                    Equal(calls, 0); Equal(editor.Cards[0].Info.ContainsKey("fan"), false);
                }
            });
            Check("UI disappeared target is rejected when applying an open dialog", delegate {
                using (var editor = Editor()) using (var dialog = editor.CreateSettingsDialog(editor.Cards[1])) {
                    // B disappears from the list while its dialog is still open. ApplyDialog must
                    // then throw instead of sending to a target that no longer exists.
                    dialog.SetValue("fan","60"); editor.SetCards(editor.Cards.Where(c=>c.Pci!=B));
                    Reject(delegate { editor.ApplyDialog(dialog); });
                }
            });
            Check("UI list refresh and GPU renumbering never retarget an open dialog", delegate {
                using (var editor = Editor()) using (var dialog = editor.CreateSettingsDialog(editor.Cards[1])) {
                    dialog.SetValue("fan","60");
                    // Reversing three cards leaves the middle one, B on rig1, in place, and its
                    // Index is then set to 9. The command must still target B, so the dialog
                    // follows worker and PCI rather than position or index.
                    var cards = editor.Cards.Reverse().ToArray(); cards[1].Index = 9; editor.SetCards(cards);
                    var plan = OcProfile.Parse(dialog.BuildCommands()["rig1"]);
                    Equal(string.Join(",", plan.Cards.Keys), B);
                }
            });
            Check("UI identical PCI on different miners stays independently scoped", delegate {
                // Cards[2] is A on rig2, and rig1 also has an A. Only rig2 may get a command.
                using (var editor = Editor()) using (var dialog = editor.CreateSettingsDialog(editor.Cards[2])) {
                    dialog.SetValue("fan","70"); var commands = dialog.BuildCommands();
                    Equal(commands.Count, 1); Equal(commands.ContainsKey("rig2"), true);
                }
            });
            Check("UI actual clock never impersonates an unreadable locked target", delegate {
                // Core lock has no readback and no saved value, so it shows the dash and not the
                // actual clock of 2100.
                var card = new OcCard { Info = OcData.Obj("core_current",2100,"core_lock_readback",false) };
                Equal(OcVisual.Current(card,"core_lock"),"—");
                // A saved value shows with an asterisk. Once readback is available, the read-back
                // lock value of 900 is shown as is.
                card.Info["core_lock_saved"]=1200; Equal(OcVisual.Current(card,"core_lock"),"1200*");
                card.Info["core_lock"]=900; card.Info["core_"+"lock_readback"]=true; Equal(OcVisual.Current(card,"core_lock"),"900");
            });
            Check("UI unsupported fields stay absent even when filling defaults", delegate {
                // Turning off memory_lock support on one rig1 card keeps memory_lock out of rig1's
                // uniform payload even after Fill, which leaves five fields.
                using (var editor = Editor()) { var cards = editor.Cards; cards[0].Info["memory_"+"lock_api"]=false; editor.SetCards(cards);
                    using (var dialog = editor.CreateSettingsDialog(null)) { dialog.Fill();
                        var plan = OcProfile.Parse(dialog.BuildCommands()["rig1"]); Equal(plan.Defaults.ContainsKey("memory_"+"lock"), false); Equal(plan.Defaults.Count,5);
                    }
                }
            });
            Check("UI preview Apply never submits hardware commands", delegate {
                using (var editor=Editor()) using (var dialog=editor.CreateSettingsDialog(null)) {
                    // Preview stays on, so Apply must neither call Submit nor write the value into
                    // Info.
                    var calls=0; editor.Submit=delegate { calls++; }; dialog.SetValue("fan","60"); editor.ApplyDialog(dialog);
                    Equal(calls,0); Equal(editor.Cards[0].Info.ContainsKey("fan"),false);
                }
            });
            Check("UI real Apply dispatches one scoped command without optimistic readings", delegate {
                using (var editor=Editor()) using (var dialog=editor.CreateSettingsDialog(editor.Cards[1])) {
                    Dictionary<string,Dictionary<string,object>> sent=null; editor.Preview=false;
                    // Submit receives the command dictionary keyed by worker. It should get one
                    // entry naming only B with fan 70.
                    editor.Submit=delegate(Dictionary<string,Dictionary<string,object>> commands) { sent=commands; }; dialog.SetValue("fan","70"); editor.ApplyDialog(dialog);
                    Equal(sent.Count,1); var plan=OcProfile.Parse(sent["rig1"]); Equal(string.Join(",",plan.Cards.Keys),B); Equal(plan.Defaults["fan"],70);
                    // Info is not updated early. It changes only when new readings arrive through
                    // SetCards.
                    Equal(editor.Cards[1].Info.ContainsKey("fan"),false);
                }
            });
            Check("UI eight GPU rows and actions fit the original 744 by 389 viewport", delegate {
                // The form is placed off screen so it stays out of sight, and AutoScaleMode.None
                // keeps the pixel sizes fixed. Application.DoEvents lets the layout run before the
                // sizes are measured.
                using (var editor=Editor()) using (var form=new LightForm { AutoScaleMode=AutoScaleMode.None, ClientSize=new Size(744,389), StartPosition=FormStartPosition.Manual, Location=new Point(-10000,-10000) }) {
                    editor.SetCards(OcVisual.DemoCards()); editor.Dock=DockStyle.Fill; form.Controls.Add(editor); form.Show(); Application.DoEvents();
                    var root=editor.Controls.OfType<TableLayoutPanel>().Single();
                    var list=root.Controls.OfType<Panel>().Single(p=>p.AutoScroll);
                    var rows=list.Controls.OfType<OcGpuRow>().ToArray();
                    Equal(rows.Length,8);
                    // Throws its own message listing every size and row bound before the plain
                    // assertions run, so a failing line in the file shows the geometry.
                    if (list.VerticalScroll.Visible) throw new Exception("eight-card viewport: form="+form.ClientSize+", editor="+editor.ClientSize+", list="+list.ClientSize+", rows="+string.Join(";", rows.Select(r=>r.Bounds.ToString())));
                    Equal(list.VerticalScroll.Visible,false); Equal(list.HorizontalScroll.Visible,false); Equal(rows.All(r=>r.Top>=0 && r.Bottom<=list.ClientSize.Height),true);
                    // Each row's single-card button must lie fully inside its row, not clipped at
                    // the edge.
                    foreach (OcGpuRow row in rows) { var button=row.Controls.OfType<Button>().Single(b=>b.Text=="单卡超频"); Equal(row.ClientRectangle.Contains(button.Bounds),true); }
                    form.Close();
                }
            });
            Check("UI 64 GPU rows scroll to the last card without horizontal overflow", delegate {
                using (var editor=Editor()) using (var form=new LightForm { AutoScaleMode=AutoScaleMode.None, ClientSize=new Size(744,389), StartPosition=FormStartPosition.Manual, Location=new Point(-10000,-10000) }) {
                    // Bus numbers run from 01 to 40 in hex (i+1 formatted x2), which gives 64
                    // different addresses on one worker.
                    editor.SetCards(Enumerable.Range(0,64).Select(i=>new OcCard{WorkerId="rig",WorkerName="测试矿机",Index=i,Pci="0000:"+(i+1).ToString("x2")+":00.0",Name="NVIDIA RTX 3080"}));
                    editor.Dock=DockStyle.Fill; form.Controls.Add(editor); form.Show(); Application.DoEvents();
                    var list=editor.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<Panel>().Single(p=>p.AutoScroll);
                    Equal(list.HorizontalScroll.Visible,false); Equal(list.VerticalScroll.Visible,true);
                    // Asks for a scroll offset beyond the end, which WinForms clamps to the
                    // largest allowed position.
                    list.AutoScrollPosition=new Point(0,100000); Application.DoEvents();
                    // After that clamp, the last row must be fully visible at the bottom.
                    var last=list.Controls.OfType<OcGpuRow>().Last(); Equal(last.Bottom<=list.ClientSize.Height && last.Bottom>0,true);
                    form.Close();
                }
            });
            Check("UI scheme and measured offsets remain separate", delegate {
                var card=new OcCard { Info=OcData.Obj(
                    "core_offset",15,"core_offset_plan",220,
                    "memory_offset",20,"memory_offset_plan",1600,"offset_display_units","windows_mhz",
                    "core_current",1792,"core_lock_plan",1800,"memory_current",810,"memory_lock_plan",810,
                    "power"+'_'+"draw_w",132.7,"power"+'_'+"w",155,"power_w_plan",150,
                    "fan_"+"current",80,"fan_plan",95)};
                // The result is indexed as [row, column], with column 0 for measured values and
                // column 1 for plans. Rows 1 to 6 hold fan, power, core clock, core offset, memory
                // clock and memory offset.
                var values=OcVisual.Readings(card);
                // With windows_mhz, the memory offset reading of 20 shows as +10 and the plan of
                // 1600 shows as +800. Core offsets are not halved.
                Equal(values[4,0],"+15"); Equal(values[4,1],"设 +220"); Equal(values[6,0],"+10"); Equal(values[6,1],"设 +800");
                Equal(values[3,0],"1792"); Equal(values[3,1],"锁 1800"); Equal(values[5,1],"锁 810");
                Equal(values[2,1],"限 150 W"); Equal(values[1,1],"设 95");
            });
            Check("UI missing plan stays blank and missing reading never borrows plan", delegate {
                var card=new OcCard { Info=OcData.Obj("core_offset",100,"memory_offset_readback",false,"memory_offset_saved",20,
                    "core_current",1800,"memory_current",810,"offset_display_units","windows_mhz")};
                var values=OcVisual.Readings(card);
                // With no plan keys, the plan column is empty.
                Equal(values[4,1],""); Equal(values[3,1],""); Equal(values[5,1],"");
                // The memory offset readback is unavailable, so the measured cell shows the dash,
                // not the saved value. The saved value of 20 appears halved in the plan column
                // instead.
                Equal(values[6,0],"—"); Equal(values[6,1],"设 +10");
            });
            Check("UI scheme keeps reset zero and platform memory units", delegate {
                var card=new OcCard { Info=OcData.Obj("core_"+"lock_saved",1800,"core_lock_plan",0,"fan_plan",0,"power"+'_'+"w_plan",0,"memory_offset_plan",-200)};
                // A plan of zero shows as an automatic or default label rather than 0. The saved
                // core lock of 1800 does not override a plan of 0.
                Equal(OcVisual.Plan(card,"core_lock"),"自动"); Equal(OcVisual.Plan(card,"fan"),"自动"); Equal(OcVisual.Plan(card,"power"+'_'+"w"),"默认");
                // The same raw plan value of -200 is halved to -100 once the units switch to
                // windows_mhz.
                Equal(OcVisual.Plan(card,"memory_offset"),"-200"); card.Info["offset_display_units"]="windows_mhz"; Equal(OcVisual.Plan(card,"memory_offset"),"-100");
            });
            // Extra checks run after the built-in ones, so their results appear before the summary
            // line.
            if (additional!=null) additional(Check);
            int failed=results.Count(x=>x.StartsWith("FAIL")); results.Add((results.Count-failed)+" passed, "+failed+" failed");
            // GetFullPath is used first so that a bare file name still gives a real directory to
            // create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)));
            // Writes UTF-8 without a byte-order mark.
            File.WriteAllLines(output, results, new UTF8Encoding(false));
            return failed==0 ? 0 : 1;
        }
        /// <summary>
        /// Logs each backend call as "verb pci". Setting one of the Fail fields to a PCI makes that
        /// stage throw an IOException for that card.
        /// </summary>
        sealed class Fake : IOcBackend {
            public readonly List<string> Events = new List<string>();
            public string FailPrepare="", FailApply="", FailVerify="", FailRollback="";
            /// <summary>
            /// Returns B before A, which is why the executor checks see B prepared and applied
            /// first.
            /// </summary>
            public string[] Inventory() { return new[]{B,A}; }
            /// <summary>
            /// Returns the PCI itself as the prepared object, so Apply, Verify and Rollback cast it
            /// back to a string for logging and matching.
            /// </summary>
            public object Prepare(string pci, Dictionary<string,int> values) { Events.Add("prepare "+pci); if (pci==FailPrepare) throw new IOException("range"); return pci; }
            public void Apply(object p) { Events.Add("apply "+p); if ((string)p==FailApply) throw new IOException("partial driver write"); }
            public void Verify(object p) { Events.Add("verify "+p); if ((string)p==FailVerify) throw new IOException("mismatch"); }
            public void Rollback(object p) { Events.Add("restore "+p); if ((string)p==FailRollback) throw new IOException("restore refused"); }
        }
    }
}
