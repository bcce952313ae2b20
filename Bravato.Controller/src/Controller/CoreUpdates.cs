using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bravato.Controller {
 public sealed class CoreUpdates {
 readonly Settings settings;
 readonly Func<Worker[]> workers;
 public CoreUpdates(Settings settings, Func<Worker[]> workers) { this.settings = settings; this.workers = workers; }
 // One pass over the installed cores and those the local workers ask for, refreshed against the catalog for each system. A failure to stage one core is noted and the rest continue; a failure to read the catalog skips that system. False means something could not be refreshed.
 public bool Check(CancellationToken token) {
 var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 var root = Path.Combine(settings.Root, "packages");
 // Descriptors of 1 MiB or more are skipped, and unreadable or malformed ones are ignored rather
 // than ending the pass.
 if (Directory.Exists(root)) foreach (var path in Directory.GetFiles(root, "*.core.json")) { try { if (new FileInfo(path).Length >= (1L << 20)) continue; names.Add(J.S(J.Map(J.Read(File.ReadAllText(path))), "corename", "")); } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { } catch (InvalidOperationException) { } }
 bool cleared = true;
 foreach (var linux in new[] { false, true }) {
 // Each system gets its own copy, so cores asked for by workers of one system are not looked up in
 // the other's catalog.
 var missing = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
 foreach (var worker in workers().Where(w => w.Route == "lan" && OsCompatibility.IsLinux(w) == linux)) missing.Add(J.S(worker.Data, "core_name", ""));
 // Drops the empty name from descriptors or workers without one, so it cannot match unnamed
 // catalog cores.
 missing.Remove("");
 if (missing.Count == 0) continue;
 try {
 var catalog = new Catalog(settings, linux);
 catalog.RefreshCores(token);
 foreach (var core in catalog.Cores("").Where(c => missing.Contains(J.S(c, "corename", "")))) {
 token.ThrowIfCancellationRequested();
 // Cancellation is rethrown to end the pass; any other failure only marks it.
 try { new Packages(settings).StageCore(core, token); } catch (OperationCanceledException) { throw; } catch (Exception) { cleared = false; }
 }
 } catch (OperationCanceledException) { throw; } catch (Exception) { cleared = false; }
 }
 return cleared;
 }
 // First pass after thirty seconds, then every five minutes after a clean pass and every minute after one that was not.
 public async Task Run(CancellationToken token) {
 var wait = TimeSpan.FromSeconds(30);
 while (true) {
 try { await Task.Delay(wait, token); } catch (OperationCanceledException) { return; }
 var ok = true;
 try { ok = Check(token); } catch (OperationCanceledException) { return; } catch (Exception) { ok = false; }
 wait = TimeSpan.FromMinutes(ok ? 5 : 1);
 }
 }
 }
}
