// Stand-ins for the outside servers that the Client and the Controller call, which can't be had
// here: the maker's cloud download server (Cloud.cs), its relay (Relay.cs), a mining pool (Pool.cs)
// and a mail server (Mail.cs). Each listens on 127.0.0.1 only. Run as
//   mono Services.exe cloud|relay|pool|mail [--port N] [options of the service]
// --port 0 takes a free port; the first line printed names the address and port listened on.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Map = System.Collections.Generic.Dictionary<string, object>;

namespace Bravato.Services {
static class Program {
 public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
 public static string Root = Up(AppDomain.CurrentDomain.BaseDirectory);
 static string Up(string dir) { for (var d = dir; d != null; d = Path.GetDirectoryName(d.TrimEnd('/'))) if (File.Exists(Path.Combine(d, "Bravato.slnx"))) return d; return dir; }
 static int Main(string[] a) {
  string Arg(string name, string fallback) { int i = Array.IndexOf(a, name); return i >= 0 && i + 1 < a.Length ? a[i + 1] : fallback; }
  string service = a.Length > 0 ? a[0] : "";
  int port = int.Parse(Arg("--port", service == "cloud" ? "8480" : service == "relay" ? "3620" : service == "pool" ? "3333" : "4650"));
  switch (service) {
   case "cloud": new Cloud(Path.GetFullPath(Arg("--data", Path.Combine(Root, "stubs/Services/cloud")))).Run(port); return 0;
   case "relay": new Relay().Run(port); return 0;
   case "pool": Pool.Run(port); return 0;
   case "mail": new Mail(Arg("--cert", ""), Arg("--user", ""), Arg("--secret", ""), Path.GetFullPath(Arg("--mail", "mail"))).Run(port); return 0;
  }
  Console.Error.WriteLine("usage: Services.exe cloud|relay|pool|mail [--port N] [--data DIR] [--cert PFX --user ADDRESS --secret PASSWORD --mail DIR]");
  return 2;
 }
 public static TcpListener Listen(string service, int port) {
  var l = new TcpListener(IPAddress.Loopback, port); l.Start();
  Console.WriteLine(service + " listening on 127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port); return l;
 }
 /// <summary>Accepts connections for ever, each on its own thread.</summary>
 public static void Accept(TcpListener l, Action<TcpClient> serve) {
  while (true) { var c = l.AcceptTcpClient(); new Thread(() => { using (c) try { serve(c); } catch (Exception x) { Console.WriteLine("error: " + x.Message); } }) { IsBackground = true }.Start(); }
 }
 /// <summary>
 /// A small HTTP/1.1 server, one request a connection: handle gets the method, the path, the query,
 /// the headers and the body, and returns the status, the content type and the body.
 /// </summary>
 public static void Http(string service, int port, Func<string, string, Dictionary<string, string>, Dictionary<string, string>, byte[], Tuple<int, string, byte[]>> handle) {
  Accept(Listen(service, port), c => {
   Stream s = c.GetStream();
   var head = new List<byte>(); while (head.Count < 65536 && !(head.Count >= 4 && head[head.Count - 1] == 10 && head[head.Count - 2] == 13 && head[head.Count - 3] == 10)) { int b = s.ReadByte(); if (b < 0) return; head.Add((byte)b); }
   var lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
   var first = lines[0].Split(' '); var target = first[1]; int q = target.IndexOf('?');
   var headers = lines.Skip(1).Select(h => h.Split(new[] { ':' }, 2)).Where(h => h.Length == 2).GroupBy(h => h[0].Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last()[1].Trim(), StringComparer.OrdinalIgnoreCase);
   string value; int length = headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0;
   var body = new byte[length]; for (int n = 0, r; n < length; n += r) if ((r = s.Read(body, n, length - n)) <= 0) return;
   var query = q < 0 ? new Dictionary<string, string>() : target.Substring(q + 1).Split('&').Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
   var path = Uri.UnescapeDataString(q < 0 ? target : target.Substring(0, q));
   Tuple<int, string, byte[]> reply;
   try { reply = handle(first[0], path, query, headers, body); } catch (Exception x) { reply = Tuple.Create(500, "text/plain", Encoding.UTF8.GetBytes(x.Message)); }
   Console.WriteLine(service + ": " + first[0] + " " + target + " " + reply.Item1);
   var answer = Encoding.ASCII.GetBytes("HTTP/1.1 " + reply.Item1 + " " + (reply.Item1 == 200 ? "OK" : "Error") + "\r\nContent-Type: " + reply.Item2 + "\r\nContent-Length: " + reply.Item3.Length + "\r\nConnection: close\r\n\r\n");
   s.Write(answer, 0, answer.Length); s.Write(reply.Item3, 0, reply.Item3.Length); s.Flush();
  }); 
 }
 /// <summary>
 /// The programs' catalog container (Wire.Catalog): the UTF-8 JSON in a zlib stream, whose bytes 1
 /// to 64 are XORed with their index when the stream is longer than 64 bytes.
 /// </summary>
 public static byte[] Catalog(object rows) {
  var raw = Encoding.UTF8.GetBytes(Json.Serialize(rows)); var m = new MemoryStream(); m.WriteByte(0x78); m.WriteByte(0x9C);
  using (var d = new DeflateStream(m, CompressionLevel.Optimal, true)) d.Write(raw, 0, raw.Length);
  uint a = 1, b = 0; foreach (var x in raw) { a = (a + x) % 65521; b = (b + a) % 65521; } for (int i = 3; i >= 0; i--) m.WriteByte((byte)((b << 16 | a) >> 8 * i));
  var o = m.ToArray(); if (o.Length > 64) for (int i = 1; i <= 64; i++) o[i] ^= (byte)i; return o;
 }
 /// <summary>A wire message (Wire.Decode): bytes 0 to 8 XORed with i*(i-1), zlib, UTF-16LE JSON.</summary>
 public static Map Message(byte[] wire) {
  var b = (byte[])wire.Clone(); if (b.Length > 8) for (int i = 0; i < 9; i++) b[i] ^= (byte)(i * (i - 1));
  using (var z = new DeflateStream(new MemoryStream(b, 2, b.Length - 6), CompressionMode.Decompress)) using (var r = new StreamReader(z, Encoding.Unicode)) return (Map)Json.DeserializeObject(r.ReadToEnd());
 }
 public static string S(Map d, string key, string fallback = "") { object v; return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : fallback; }
}
}
