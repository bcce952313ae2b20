// Stand-in for the maker's cloud download server (the programs' cloud_url). It serves, from the
// plain files of a data folder (default stubs/Services/cloud), what the programs ask it for:
//   /X.php            the rows of X.json (cores.php, pools.php, clientver.php, controllerver.php,
//                     driver.php, news2.php, help2.php), keeping only those of the query's os when it
//                     names one (a row without os is os 0); cores.php and pools.php in the programs'
//                     catalog container (Wire.Catalog), the others as JSON
//   /os/drivers.json  os/drivers.json (the Linux driver catalogue) in its envelope {"payload": base64}
//   /NAME             the file NAME of the data folder (mail-releases.json, packages by name)
//   /HASH.bak         the package whose MD5 is HASH
//   POST /logerror.php  a usage or installation report: printed, and answered "ok"
// A row with "package" (a file, relative to the repository; * matches the build's file name) or
// "build" (a build folder, with the "files" to take from it) stands for a package: the row is
// served with its "hash" (MD5), "sha256" and, unless set, "url" (http://HOST/HASH.bak) computed from
// the package. A "build" package is the zip that the update code unpacks: the files, the exe named
// by "exe" with the row's "ver" stamped as its file version, and FILES-SHA256.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Bravato.Stubs;
using Map = System.Collections.Generic.Dictionary<string, object>;

namespace Bravato.Services {
sealed class Cloud {
 readonly string data;
 public Cloud(string data) { this.data = data; }
 public void Run(int port) {
  var l = Http.Serve(port, null, r => { var a = Serve(r); Console.WriteLine("cloud: " + r.Method + " " + r.Path + " " + a.Item1); return a; });
  Console.WriteLine("cloud listening on 127.0.0.1:" + ((System.Net.IPEndPoint)l.LocalEndpoint).Port); System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
 }
 Tuple<int, string, byte[]> Serve(Http r) {
  string host, method = r.Method, path = Uri.UnescapeDataString(r.Path.Split('?')[0]); origin = r.Headers.TryGetValue("Host", out host) ? "http://" + host + "/" : "";
  if (path == "/logerror.php" && method == "POST") { Console.WriteLine("report: " + r.Body); return Ok("text/plain", Encoding.UTF8.GetBytes("ok")); }
  if (path.EndsWith(".php")) {
   var file = Path.Combine(data, path.Substring(1, path.Length - 5) + ".json"); if (!File.Exists(file)) return NotFound();
   string os = r.Query("os"); var rows = Rows(file).Where(row => os == null || row.S("os", "0") == os).ToArray();
   return path == "/cores.php" || path == "/pools.php" ? Ok("application/octet-stream", Wire.Catalog(rows)) : Ok("application/json", Encoding.UTF8.GetBytes(Json.Write(rows)));
  }
  if (path == "/os/drivers.json") return Ok("application/json", Encoding.UTF8.GetBytes(Json.Write(new Map { { "payload", Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(new Map { { "releases", Rows(Path.Combine(data, "os/drivers.json")) } }))) } })));
  var named = Path.GetFullPath(Path.Combine(data, path.TrimStart('/')));
  if (named.StartsWith(data + "/") && File.Exists(named)) return Ok("application/octet-stream", File.ReadAllBytes(named));
  if (path.EndsWith(".bak")) {
   var hash = path.Substring(1, path.Length - 5).ToLowerInvariant();
   bool known; lock (packages) known = packages.ContainsKey(hash);
   if (!known) foreach (var f in Directory.GetFiles(data, "*.json", SearchOption.AllDirectories)) try { Rows(f); } catch (Exception) { }
   lock (packages) if (packages.ContainsKey(hash)) return Ok("application/octet-stream", packages[hash]);
  }
  return NotFound();
 }
 static Tuple<int, string, byte[]> Ok(string type, byte[] b) { return Tuple.Create(200, type, b); }
 static Tuple<int, string, byte[]> NotFound() { return Tuple.Create(404, "text/plain", Encoding.UTF8.GetBytes("not found")); }
 readonly Dictionary<string, byte[]> packages = new Dictionary<string, byte[]>();
 [ThreadStatic] static string origin;
 Map[] Rows(string file) { var v = Json.Parse(File.ReadAllText(file)); return ((v as object[]) ?? (object[])((Map)v)["releases"]).Cast<Map>().Select(Row).ToArray(); }
 /// <summary>The row as served: a package row gets the hashes and address of its package.</summary>
 Map Row(Map row) {
  byte[] b = row.ContainsKey("build") ? Zip(row) : row.ContainsKey("package") ? File.ReadAllBytes(Find(row.S("package"))) : null;
  if (b == null) return row;
  string md5; using (var h = MD5.Create()) md5 = Hex(h.ComputeHash(b));
  using (var h = SHA256.Create()) row["sha256"] = Hex(h.ComputeHash(b));
  row["hash"] = md5; if (!row.ContainsKey("url")) row["url"] = origin + md5 + ".bak";
  lock (packages) packages[md5] = b;
  row.Remove("build"); row.Remove("files"); row.Remove("package"); return row;
 }
 static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }
 static string Find(string relative) {
  var full = Path.Combine(Program.Root, relative); var found = Directory.GetFiles(Path.GetDirectoryName(full), Path.GetFileName(full));
  if (found.Length != 1) throw new FileNotFoundException("no single package " + full); return found[0];
 }
 static byte[] Zip(Map row) {
  var folder = Path.Combine(Program.Root, row.S("build")); var manifest = new List<Map>(); var m = new MemoryStream();
  using (var z = new ZipArchive(m, ZipArchiveMode.Create, true)) {
   foreach (var name in ((object[])row["files"]).Cast<string>().Where(n => File.Exists(Path.Combine(folder, n)))) {
    var b = File.ReadAllBytes(Path.Combine(folder, name)); if (name == row.S("exe")) b = Stamp(b, row.S("ver"));
    Add(z, name, b, File.GetLastWriteTime(Path.Combine(folder, name)));
    using (var h = SHA256.Create()) manifest.Add(new Map { { "path", name }, { "bytes", b.Length }, { "sha256", Hex(h.ComputeHash(b)) } });
   }
   Add(z, "FILES-SHA256.json", Encoding.UTF8.GetBytes(Json.Write(manifest)), new DateTime(2000, 1, 1));
  }
  return m.ToArray();
 }
 static void Add(ZipArchive z, string name, byte[] b, DateTime at) { var e = z.CreateEntry(name, CompressionLevel.Optimal); e.LastWriteTime = at; using (var s = e.Open()) s.Write(b, 0, b.Length); }
 /// <summary>
 /// Writes the version over every UTF-16 copy of the build's version in the exe: the FileVersion
 /// string of its version resource, which FileVersionInfo reads, and the version the program
 /// reports. It must have as many characters as the build's.
 /// </summary>
 static byte[] Stamp(byte[] exe, string version) {
  var key = Encoding.Unicode.GetBytes("FileVersion\0"); int at = -1;
  for (int i = exe.Length - key.Length; i >= 0 && at < 0; i--) { int n = 0; while (n < key.Length && exe[i + n] == key[n]) n++; if (n == key.Length) at = i + key.Length; }
  if (at < 0) throw new InvalidDataException("no version resource");
  while (exe[at] == 0) at++;
  int end = at; while (exe[end] != 0 || exe[end + 1] != 0) end += 2;
  if ((end - at) / 2 != version.Length) throw new InvalidDataException("the version " + version + " must have as many characters as " + Encoding.Unicode.GetString(exe, at, end - at));
  byte[] from = exe.Skip(at).Take(end - at).ToArray(), to = Encoding.Unicode.GetBytes(version); var copy = (byte[])exe.Clone();
  for (int i = 0; i + from.Length <= copy.Length; i++) { int n = 0; while (n < from.Length && copy[i + n] == from[n]) n++; if (n == from.Length) Array.Copy(to, 0, copy, i, to.Length); }
  return copy;
 }
}
}
