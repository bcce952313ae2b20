/*
 * Posts an installation status form to a configured server and tracks when it must be posted
 * again. Run polls every 30 seconds after a 5-second start delay. Each pass builds the fields and
 * joins server address, identity and encoded form into a state string. Due checks that string
 * against the last acknowledged state and the timers, Send makes the POST and accepts only a reply
 * body of "ok", and Completed updates the shared acknowledged, next, retry and failures fields.
 * Fields is a separate static builder that uses the same field names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Bravato.Client {
    public sealed class CoreUsageReporter {
        readonly Settings settings;
        readonly Engine engine;
        /// <summary>
        /// State string of the last successful send; any different state makes Due true as soon as
        /// the retry wait has passed.
        /// </summary>
        string acknowledged = "";
        DateTime next = DateTime.MinValue;
        DateTime retry = DateTime.MinValue;
        int failures;
        public CoreUsageReporter(Settings settings, Engine engine) { this.settings = settings; this.engine = engine; }
        static string Limited(string value, int length) { return value.Length <= length ? value : value.Substring(0, length); }
        public static Dictionary<string,string> Fields(Dictionary<string,object> config, Dictionary<string,object> launch, Dictionary<string,object> runtime) {
            // Core, version and coin are filled only when both runtime flags are true; otherwise
            // they are sent as empty strings.
            bool running = J.B(runtime, "running", false) && J.B(runtime, "ready", false);
            Dictionary<string,object> task = J.Map(J.Get(launch, "task"));
            return new Dictionary<string,string> {
                {"type","installation"}, {"os","0"}, {"app_ver","5.0.34"},
                {"worker",Limited(Engine.WorkerName(config),128)}, {"running",running ? "1" : "0"},
                {"core",running ? Limited(J.S(task,"corename",""),256) : ""},
                {"core_ver",running ? J.I(task,"corever",0).ToString(CultureInfo.InvariantCulture) : ""},
                {"coin",running ? Limited(J.S(task,"bill",""),80) : ""}
            };
        }
        /// <summary>
        /// The retry wait gates everything; after it, a changed state sends at once, while an
        /// unchanged one waits until next, which is 24 hours plus spread after the last success.
        /// </summary>
        public bool Due(DateTime now, string state) { return now >= retry && (state != acknowledged || now >= next); }
        public void Completed(DateTime now, string state, int spreadSeconds, bool succeeded) {
            // On failure the wait doubles from one minute: failures 1 to 5 give 1, 2, 4, 8 and
            // min(15, 16) = 15 minutes, plus spread seconds; capping failures at 5 keeps the shift
            // small.
            if (succeeded) { acknowledged = state; next = now.AddHours(24).AddSeconds(spreadSeconds); retry = DateTime.MinValue; failures = 0; }
            else { failures = Math.Min(failures + 1, 5); retry = now.AddMinutes(Math.Min(15, 1 << (failures - 1))).AddSeconds(spreadSeconds); }
        }
        public static string Form(Dictionary<string,string> fields) {
            // Keys are sorted ordinally so equal field sets always give the same string, which
            // keeps the state comparison in Run stable.
            return string.Join("&", fields.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        }
        public static void Send(string origin, string identity, Dictionary<string,string> fields, CancellationToken token) {
            // The identity must be exactly 32 hex characters; it is then lowercased and used twice
            // in the user agent.
            if (identity.Length != 32 || identity.Any(c => !Uri.IsHexDigit(c))) throw new System.IO.InvalidDataException("安装标识无效");
            Uri uri = new Uri(origin.TrimEnd('/') + "/logerror.php");
            if ((uri.Scheme != "http" && uri.Scheme != "https") || uri.UserInfo != "") throw new System.IO.InvalidDataException("服务地址无效");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // Redirects are not followed, so a 3xx reply reaches the status check below and fails
            // rather than being followed.
            request.Method = "POST"; request.Timeout = 10000; request.ReadWriteTimeout = 10000; request.AllowAutoRedirect = false; request.Proxy = null;
            identity = identity.ToLowerInvariant();
            request.UserAgent = "bravato_5.0.34_windows_" + identity + "_" + identity;
            request.ContentType = "application/x-www-form-urlencoded";
            byte[] body = Encoding.UTF8.GetBytes(Form(fields)); request.ContentLength = body.Length; token.ThrowIfCancellationRequested();
            // Cancellation aborts the request; the WebException this causes is turned into
            // OperationCanceledException by the catch below.
            using(token.Register(request.Abort)) {
                try {
                    using(var output = request.GetRequestStream()) output.Write(body, 0, body.Length);
                    using(var response = (HttpWebResponse)request.GetResponse()) using(var input = response.GetResponseStream()) using(var memory = new System.IO.MemoryStream()) {
                        if (response.StatusCode != HttpStatusCode.OK) throw new System.IO.IOException("状态上报未确认");
                        byte[] buffer = new byte[512]; int count;
                        // Each read asks for at most 4097 minus the bytes already held, so a
                        // 4096-byte body still probes for one more byte, and reaching 4097 bytes
                        // throws.
                        while((count = input.Read(buffer,0,Math.Min(buffer.Length,4097 - (int)memory.Length))) > 0) {
                            token.ThrowIfCancellationRequested(); memory.Write(buffer,0,count);
                            if(memory.Length > 4096) throw new System.IO.IOException("状态响应过长");
                        }
                        if(Encoding.UTF8.GetString(memory.ToArray()).Trim() != "ok") throw new System.IO.IOException("状态上报未确认");
                    }
                } catch (WebException) { token.ThrowIfCancellationRequested(); throw; }
            }
        }
        public async Task Run(CancellationToken token) {
            try { await Task.Delay(TimeSpan.FromSeconds(5), token);
                while(!token.IsCancellationRequested) {
                    string state = ""; int spread = 0;
                    try {
                        var snapshot = settings.Snapshot(); string identity = J.S(snapshot,"client_id","");
                        var status = Network.Status(settings, engine);
                        var fields = ClientInformation.Report(status);
                        fields["type"] = "installation"; fields["os"] = "0";
                        fields["running"] = J.S(status,"mining_state","") == "mining" ? "1" : "0";
                        fields["core"] = J.S(status,"active_core",""); fields["core_ver"] = J.S(status,"active_core_revision",""); fields["coin"] = J.S(status,"active_coin","");
                        state = J.S(snapshot,"cloud_url","") + "\n" + identity + "\n" + Form(fields);
                        if(Due(DateTime.UtcNow,state)) {
                            // Spread is the first two hex digits read as a number, so 0 to 255
                            // seconds; an identity starting with a3 gives 163.
                            spread = identity.Length >= 2 && identity.Take(2).All(Uri.IsHexDigit) ? Convert.ToInt32(identity.Substring(0,2),16) : 0;
                            Send(J.S(snapshot,"cloud_url",""),identity,fields,token); Completed(DateTime.UtcNow,state,spread,true);
                        }
                    } catch (OperationCanceledException) { throw; } catch (Exception) { Completed(DateTime.UtcNow,state,spread,false); }
                    await Task.Delay(TimeSpan.FromSeconds(30), token);
                }
            } catch (OperationCanceledException) {}
        }
    }
}
