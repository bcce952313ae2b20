/*
 * Lists packages from the cloud URL held in settings, downloads a chosen package into a "packages"
 * folder under the settings root, and builds the command that tells workers to install it. Stage
 * checks the package and holds a per-hash semaphore. StageOnce then downloads to a uniquely named
 * .part file, verifies MD5 and any SHA-256, and keeps the result as "<hash>.bak" beside a
 * "<hash>.<type>.json" metadata file. Resolve reports a package ready only when both files exist,
 * so Command succeeds only after Stage has run for the same hash and type. Every network read goes
 * through Download, which enforces size caps, cancellation and idle timeouts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
namespace Bravato.Controller {
    public sealed class Packages
    {
        /// <summary>
        /// Static, so every instance in the process shares these locks; keys compare
        /// case-insensitively.
        /// </summary>
        static readonly ConcurrentDictionary<string, SemaphoreSlim> coreDownloads = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);
        readonly Settings settings; readonly string root;
        public Packages(Settings s) { settings=s; root=Path.Combine(s.Root,"packages"); Directory.CreateDirectory(root); }

        public static bool Hash(string value) { return value.Length==32 && value.All(Uri.IsHexDigit); }
        /// <summary>
        /// Any OS may use zip, 7z or exe. "run" needs os 1, and "deb" needs os 1 or cmd
        /// "start_update". The extension is lowercased first, so "ZIP" passes.
        /// </summary>
        public static void ValidatePackage(Dictionary<string,object> d) {
            string ext=J.S(d,"ext","").ToLowerInvariant();
            bool runtime=ext=="run" && J.I(d,"os")==1, systemUpdate=ext=="deb" && (J.I(d,"os")==1 || J.S(d,"cmd","")=="start_update");
            if (!Hash(J.S(d,"hash","")) || (!runtime && !systemUpdate && !(new[]{"zip","7z","exe"}).Contains(ext))) throw new ArgumentException("安装包摘要或扩展名无效");
        }
        /// <summary>
        /// Returns true only when every worker has the os flag set; an empty selection returns
        /// false. Null entries and mixed OS selections are rejected, so one command fits all
        /// targets.
        /// </summary>
        public static bool LinuxTargets(IEnumerable<Worker> workers) {
            Worker[] selected=workers.ToArray();
            if(selected.Any(w=>w==null)) throw new ArgumentException("矿机已被移除，请重新选择");
            if(selected.Select(w=>J.B(w.Data,"os")).Distinct().Count()>1) throw new ArgumentException("请分别勾选 Windows 和 Linux 矿机升级");
            return selected.Length>0 && J.B(selected[0].Data,"os");
        }

        public List<Dictionary<string,object>> List(string type, bool linux=false, CancellationToken token=default(CancellationToken)) {
            if(linux && type!="client" && type!="driver") throw new ArgumentException("此操作不支持 Linux 矿机");
            if(!new[]{"client","driver","server"}.Contains(type)) throw new ArgumentException("安装包类型无效");
            if(linux && type=="driver") {
                // The catalogue is capped at 128 KiB, and its "payload" field holds Base64-encoded
                // JSON with the release list.
                Dictionary<string,object> catalogueEnvelope=J.Map(J.Read(Encoding.UTF8.GetString(DownloadBytes(J.S(settings.Snapshot(),"cloud_url","").TrimEnd('/')+"/os/drivers.json",128*1024,token))));
                Dictionary<string,object> catalogue=J.Map(J.Read(Encoding.UTF8.GetString(Convert.FromBase64String(J.S(catalogueEnvelope,"payload","")))));
                // A release is kept only with os 1, ext "run", a valid MD5, a 64-character sha256
                // and a URL under the fixed HTTPS prefix. Clones let callers mutate results.
                return J.List(J.Get(catalogue,"releases")).Select(J.Map).Where(d=>J.I(d,"os")==1 && J.S(d,"ext","")=="run" && Hash(J.S(d,"hash","")) && J.S(d,"sha256","").Length==64 && J.S(d,"url","").StartsWith("https://download.nvidia.com/XFree86/Linux-x86_64/",StringComparison.Ordinal)).Select(J.Clone).ToList();
            }
            string file = type=="client"?"clientver.php":type=="server"?"controllerver.php":"driver.php";
            // The Windows client list adds channel=replica; all lists are capped at 4 MiB.
            byte[] b = DownloadBytes(J.S(settings.Snapshot(),"cloud_url","").TrimEnd('/')+"/"+file+"?os="+(linux?"1":"0")+"&a=0&n=1&ver=0"+(type=="client" && !linux?"&channel=replica":""),4*1024*1024,token);
            object value = J.Read(Encoding.UTF8.GetString(b));
            if (!(value is object[])) throw new InvalidDataException("版本列表须为 JSON 数组");
            var arr = J.List(value).Select(J.Map).Where(d=>J.I(d,"os")==(linux?1:0) && J.S(d,"company","")!="a" && (!linux || J.S(d,"ext","")=="deb")).Select(J.Clone).Select(d=>{d["url"]=new Uri(new Uri(J.S(settings.Snapshot(),"cloud_url","").TrimEnd('/')+"/"),J.S(d,"url","")).AbsoluteUri;return d;});
            // Controller packages sort by parsed version, and all others by the integer "verint",
            // newest first.
            if(type=="server") return arr.Where(PackageDialog.IsControllerPackage).OrderByDescending(d=>ControllerVersion(J.S(d,"ver",""))).ToList();
            return arr.OrderByDescending(d=>J.I(d,"verint")).ToList();
        }
        public static Version ControllerVersion(string value){Version v;return Version.TryParse(value,out v)?new Version(v.Major,v.Minor,Math.Max(0,v.Build),Math.Max(0,v.Revision)):new Version(0,0,0,0);}
        /// <summary>
        /// With no sha256, only "bravato-controller" products fail; everything else passes without
        /// hashing. The hex comparison ignores case.
        /// </summary>
        static bool ControllerDigest(string file,Dictionary<string,object> package){
            string expected=J.S(package,"sha256","");
            if(expected=="" && J.S(package,"product","")!="bravato-controller") return true;
            if(expected.Length!=64 || !expected.All(Uri.IsHexDigit)) return false;
            using(FileStream input=File.OpenRead(file)) using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-","").Equals(expected,StringComparison.OrdinalIgnoreCase);
        }

        public static byte[] DownloadBytes(string url,int max,CancellationToken token=default(CancellationToken)) {
            // The whole body is buffered in memory, so max also bounds memory use.
            using(var ms=new MemoryStream()) { Download(url,ms,max,token,null,120000); return ms.ToArray(); }
        }
        public static void Download(string url,Stream output,long max,CancellationToken token,Action<long,long> progress,int idleMilliseconds=120000) {
            // Only absolute http or https URLs without user info are accepted.
            Uri uri; if (!Uri.TryCreate(url,UriKind.Absolute,out uri) || !new[]{"http","https"}.Contains(uri.Scheme) || uri.UserInfo!="") throw new ArgumentException("下载地址无效");
            token.ThrowIfCancellationRequested();
            // The connect timeout is the idle timeout capped at 30 s, and ReadWriteTimeout limits
            // each read. With no proxy and no caching, every call reaches the server.
            var req=(HttpWebRequest)WebRequest.Create(uri); req.Timeout=Math.Min(30000,idleMilliseconds); req.ReadWriteTimeout=idleMilliseconds; req.Proxy=null; req.UserAgent="bravato_server_replica/5.0.50"; req.CachePolicy=new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            // In the catch, cancellation of the caller's token surfaces as
            // OperationCanceledException instead of the abort's error. Other failures rethrow
            // unchanged.
            using(var cancel=CancellationTokenSource.CreateLinkedTokenSource(token)) {
            try {
            // Aborting on cancellation unblocks a pending GetResponse or Read.
            using(cancel.Token.Register(req.Abort))
            using(var resp=req.GetResponse())
            using(var stream=resp.GetResponseStream()) {
                // ContentLength is -1 when undeclared, so the running total in the loop still
                // enforces max.
                if(resp.ContentLength>max) throw new IOException("下载文件过大");
                var buffer=new byte[64*1024]; int n; long total=0;
                if(progress!=null) progress(0,resp.ContentLength);
                while((n=stream.Read(buffer,0,buffer.Length))>0) { cancel.Token.ThrowIfCancellationRequested(); total+=n; if(total>max) throw new IOException("下载文件过大"); output.Write(buffer,0,n); if(progress!=null) progress(total,resp.ContentLength); }
                // Truncation is only detectable when the server declared a length.
                if(resp.ContentLength>=0 && total!=resp.ContentLength) throw new IOException("下载文件不完整");
            }
            } catch(Exception) { token.ThrowIfCancellationRequested(); if(cancel.IsCancellationRequested) throw new IOException("下载超时，请检查网络后重试"); throw; }
            }
        }
        public string Stage(string type,Dictionary<string,object> package,CancellationToken token,Action<long,long> progress=null) {
            ValidatePackage(package);
            // The lock is keyed by root plus lowercased hash. Concurrent stages of one package
            // therefore queue instead of writing the same .bak, while different hashes run in
            // parallel.
            var locker=coreDownloads.GetOrAdd(Path.Combine(root,J.S(package,"hash","").ToLowerInvariant()),key=>new SemaphoreSlim(1));
            locker.Wait(token); try{return StageOnce(type,package,token,progress);}finally{locker.Release();}
        }
        string StageOnce(string type,Dictionary<string,object> package,CancellationToken token,Action<long,long> progress) {
            if(J.S(package,"ext","")=="run" && (type!="driver" || J.I(package,"os")!=1)) throw new ArgumentException("run 仅用于 Linux 驱动");
            if(J.S(package,"ext","")=="deb" && (type!="client" || J.I(package,"os")!=1)) throw new ArgumentException("deb 仅用于 Linux 客户端升级");
            if(!new[]{"client","driver","server","core"}.Contains(type)) throw new ArgumentException("安装包类型无效");
            ValidatePackage(package);
            if(type=="server" && !PackageDialog.IsControllerPackage(package)) throw new InvalidDataException("新版群控更新包信息无效，请重新获取版本列表");
            string hash=J.S(package,"hash","").ToLowerInvariant();
            string bak=Path.Combine(root,hash+".bak");
            token.ThrowIfCancellationRequested();
            // An existing .bak is reused only if it still passes both digest checks; otherwise it
            // is downloaded again.
            if(!File.Exists(bak) || Digest(bak)!=hash || !ControllerDigest(bak,package)) {
                // A fresh GUID keeps parallel or leftover parts apart, and CreateNew refuses to
                // overwrite. The finally block removes the part whenever it was not moved into
                // place.
                string staged=bak+"."+Guid.NewGuid().ToString("N")+".part";
                try {
                    using(var file=new FileStream(staged,FileMode.CreateNew,FileAccess.Write,FileShare.None)) Download(J.S(package,"url",""),file,1024*1024*1024L,token,progress,120000);
                    if(Digest(staged)!=hash) throw new InvalidDataException("安装包 MD5 校验失败");
                    if(!ControllerDigest(staged,package)) throw new InvalidDataException("安装包 SHA256 校验失败");
                    // Replace is used when .bak exists because Move fails on an existing
                    // destination.
                    if(File.Exists(bak)) File.Replace(staged,bak,null); else File.Move(staged,bak);
                } finally { if(File.Exists(staged)) File.Delete(staged); }
            }
            token.ThrowIfCancellationRequested();
            var meta=J.Clone(package); meta["type"]=type;
            string path=Path.Combine(root,hash+"."+type+".json"); string next=J.Write(meta);
            // The metadata is rewritten only when its content differs. Resolve requires this file,
            // so it must be written after the .bak is in place.
            if(!File.Exists(path) || File.ReadAllText(path)!=next) J.Atomic(path,next);
            return bak;
        }
        public string StageCore(Dictionary<string,object> core,CancellationToken token,Action<long,long> progress=null) {
            // Only the hash is checked here; Stage validates the rest once ext is forced to "7z".
            if(!Hash(J.S(core,"hash",""))) throw new InvalidDataException("内核摘要无效");
            return StageCoreOnce(core,token,progress);
        }
        string StageCoreOnce(Dictionary<string,object> core,CancellationToken token,Action<long,long> progress) {
            var pkg=J.Clone(core); pkg["ext"]="7z";
            // Up to three distinct non-blank URLs are tried in order, and the first success
            // returns. Cancellation stops at once; otherwise the last error is reported.
            string[] candidates=new[]{J.S(core,"url",""),J.S(core,"url2",""),J.S(core,"url3","")}.Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().ToArray();
            if(candidates.Length==0) throw new InvalidDataException("所选内核没有有效下载地址，请重新打开内核列表");
            Exception last=null;
            foreach(string candidate in candidates) {
                token.ThrowIfCancellationRequested();
                pkg["url"]=new Uri(new Uri(J.S(settings.Snapshot(),"cloud_url","").TrimEnd('/')+"/"),candidate).AbsoluteUri;
                try { return Stage("core",pkg,token,progress); } catch(OperationCanceledException) { throw; } catch(Exception ex) { last=ex; }
            }
            throw new IOException("内核下载失败："+(last==null?"无可用地址":UserText.Error(last)),last);
        }

        /// <summary>
        /// Produces lowercase hex, the form Hash accepts and StageOnce compares against.
        /// </summary>
        public static string Digest(string file) { using(var fs=File.OpenRead(file)) using(var md5=System.Security.Cryptography.MD5.Create()) { return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-","").ToLowerInvariant(); } }
        public string Resolve(string hash,string type=null) {
            // Returns null for a malformed hash, a missing .bak, or no matching metadata file.
            hash=hash.ToLowerInvariant(); if(!Hash(hash)) return null;
            string bak=Path.Combine(root,hash+".bak"); if(!File.Exists(bak)) return null;
            // A null type accepts client, driver or core metadata. "server" never resolves because
            // it is not in that list.
            if(!(type==null?(new[]{"client","driver","core"}):new[]{type}).Any(t=>new[]{"client","driver","core"}.Contains(t) && File.Exists(Path.Combine(root,hash+"."+t+".json")))) return null;
            return bak;
        }
        public Dictionary<string,object> Command(string type,Dictionary<string,object> p) {
            ValidatePackage(p);
            if(Resolve(J.S(p,"hash",""),type)==null) throw new IOException("安装包尚未就绪");
            var cmd=new Dictionary<string,object>{{"cmd",type=="client"?"start_update":"install_app"},{"hash",J.S(p,"hash","")},{"ext",J.S(p,"ext","")},{"httpport",J.I(settings.Snapshot(),"http_port")}};
            // A client tagged "bravato-client" also carries the SHA-256 of the staged file, read
            // from disk each call.
            if(type=="client" && J.S(p,"ref","")=="bravato-client") { cmd["version"]=J.S(p,"ver",""); cmd["ref"]="bravato-client"; cmd["sha256"]=SelfUpdate.Sha256(File.ReadAllBytes(Resolve(J.S(p,"hash",""),type))); }
            // Linux client upgrades additionally send version and os 1.
            if(type=="client" && J.I(p,"os")==1) { cmd["version"]=J.S(p,"ver",""); cmd["os"]=1; }
            if(type=="driver") {
                // Driver commands pass install parameters and a reboot flag; the name falls back
                // to "ver" when absent.
                cmd["cmdstr"]=J.S(p,"params","");cmd["reboot"]=J.B(p,"reboot");cmd["name"]=J.S(p,"name",J.S(p,"ver",""));cmd["exe"]=J.S(p,"exe","");cmd["drv"]=true;cmd["company"]=J.S(p,"company","");
            }
            return cmd;
        }
    }
}
