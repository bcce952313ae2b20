/*
 * Three background and request paths keep per-worker OS data and overclock results current.
 * PollOsAsync loops every 3 s over non-cloud workers with a stored password_dpapi value. It polls
 * at most four at once and keeps a per-worker session with its own retry timing. OsReceipts
 * re-reads results for overclock requests still pending on Linux or cloud workers.
 * ApplyOverclocksAsync runs a batch of overclock commands, four at a time, under a combined
 * cancellation token.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace Bravato.Controller
{
    public sealed partial class Network : IDisposable
    {
        async Task PollOsAsync(CancellationToken token)
        {
            // Per-worker poll state keyed by worker id. It lives only for this loop, so stopping
            // the loop discards every session.
            var polls = new Dictionary<string, OsPoll>();
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var workers = fleet.Snapshot().Where(w => w.Online(DateTime.UtcNow, 86400) && w.Route != "cloud").ToArray();
                    // Drops state for workers that left the filtered list. ToArray is needed
                    // because removing while enumerating the keys would throw.
                    foreach (var key in polls.Keys.Where(k => !workers.Any(w => w.Id == k)).ToArray()) polls.Remove(key);
                    using (var limit = new SemaphoreSlim(4))
                    {
                        var tasks = new List<Tuple<Worker, OsPoll>>();
                        foreach (var worker in workers)
                        {
                            var conn = OsWeb.Connection(settings, worker);
                            if (J.S(conn, "password_dpapi", "") == "") continue;
                            var digest = J.Digest(J.Write(conn));
                            OsPoll currentState;
                            // The digest of the serialized connection detects changed settings. A
                            // new OsPoll then replaces the session and resets Failures and
                            // AuthBlocked.
                            if (!polls.TryGetValue(worker.Id, out currentState) || currentState.Connection != digest)
                            {
                                // If building the session fails, no state is stored, so it is
                                // retried on the next 3 s cycle.
                                try { currentState = new OsPoll { Connection = digest, Session = new OsSession(settings, worker) }; polls[worker.Id] = currentState; }
                                catch (Exception ex) { fleet.OsDetailsError(worker.Id, UserText.Error(ex)); continue; }
                            }
                            // AuthBlocked stays set until the connection digest changes.
                            if (currentState.AuthBlocked || DateTime.UtcNow < currentState.Next) continue;
                            tasks.Add(Tuple.Create(worker, currentState));
                        }
                        // On success the next poll is 30 s later. On failure the delay is min(300,
                        // 15·2^min(5,failures)): 30, 60, 120, 240, then 300 s. A 401 or 429 blocks
                        // the worker. Cancellation is rethrown and ends the outer loop.
                        await Task.WhenAll(tasks.Select(async item => { await limit.WaitAsync(token); var w = item.Item1; var state = item.Item2; try { var before = DateTime.UtcNow; var result = await Task.Run(delegate { return state.Session.Details(); }); fleet.MergeOsSnapshot(w.Id, result, w.Seen); HiveHandoffState.Observe(settings, w.Id, result, before); state.Failures = 0; state.Next = DateTime.UtcNow.AddSeconds(30); } catch (OperationCanceledException) { throw; } catch (Exception ex) { state.Failures++; state.Next = DateTime.UtcNow.AddSeconds(Math.Min(300, 15 * Math.Pow(2, Math.Min(5, state.Failures)))); var api = ex as OsApiException; if (api != null && (api.StatusCode == 401 || api.StatusCode == 429)) state.AuthBlocked = true; fleet.OsDetailsError(w.Id, UserText.Error(ex)); } finally { limit.Release(); } }));
                    }
                    // The loop wakes every 3 s, but each worker's Next decides whether it is
                    // actually polled.
                    await Task.Delay(3000, token);
                }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Linux and cloud rigs return overclock receipts only with their details, so a request
        /// still pending is read back every 3 s for two minutes after it was sent.
        /// </summary>
        async Task OsReceipts(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                // Only overclock_v2 requests with a pending id, logged under two minutes ago, are
                // re-read.
                foreach (var worker in fleet.Snapshot().Where(w => w.Command == "overclock_v2" && w.PendingOcId != "" && (OsCompatibility.IsLinux(w) || w.Route == "cloud") && (DateTime.UtcNow - w.OcLogAt).TotalMinutes < 2))
                    try { RefreshOverclock(worker, token); }
                    catch (OperationCanceledException) { return; }
                    catch (Exception ex) { fleet.OcWaiting(worker.Id, worker.PendingOcId, "已发送，正在读取超频结果：" + UserText.Error(ex)); }
                try { await Task.Delay(3000, token); } catch (OperationCanceledException) { return; }
            }
        }

        public async Task<OcApplyResult[]> ApplyOverclocksAsync(Dictionary<string, Dictionary<string, object>> commands, CancellationToken token, IProgress<OcApplyResult> progress)
        {
            // Cloning captures the commands, so later caller changes don't affect the run.
            var captured = commands.ToDictionary(p => p.Key, p => J.Clone(p.Value));
            // Either the caller's token or the class cancellation source, when present, cancels
            // every apply.
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, cancellation == null ? CancellationToken.None : cancellation.Token))
            using (var slots = new SemaphoreSlim(4))
            return await Task.WhenAll(captured.Select(async pair =>
            {
                await slots.WaitAsync(linked.Token).ConfigureAwait(false);
                // ApplyOverclock is synchronous, so it runs on the thread pool. Results come back
                // in the captured dictionary's enumeration order.
                try { return await Task.Run(delegate { return ApplyOverclock(pair.Key, pair.Value, linked.Token, progress); }).ConfigureAwait(false); }
                finally { slots.Release(); }
            })).ConfigureAwait(false);
        }
    }
}
