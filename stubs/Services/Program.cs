// Stand-ins for the outside servers that the Client and the Controller call, which can't be had
// here: the maker's cloud download server (Cloud.cs), its relay (Relay.cs), a mining pool (Pool.cs)
// and a mail server (Mail.cs). Each listens on 127.0.0.1 only. Run as
//   mono Services.exe cloud|relay|pool|mail [--port N] [options of the service]
// --port 0 takes a free port; the first line printed names the address and port listened on.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Bravato.Services {
static class Program {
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
}
}
