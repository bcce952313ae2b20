// Stand-in for the maker's relay (relay_host:relay_port, UDP), which carries the reports and
// commands of rigs that the Controller can't reach on its LAN. It registers Controllers and Clients
// by the account digest of their registration packets (53 bytes; a Controller's starts 0x22, a
// Client's 0x23, the digest of the account in bytes 3 to 18), answers a Client's registration with
// the address it sees it at (15 bytes: 50, then that address twice, IPv4 and port low byte first,
// the rig's peer address and its NAT address), hands a registered Client's wire messages on to the
// Controllers of its account, and a Controller's wire messages to the Client of its account that
// they name by natip:natport, and its remote-screen control packets to the rig named in them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using Bravato.Stubs;

namespace Bravato.Services {
sealed class Relay {
 readonly Dictionary<string, IPEndPoint> controllers = new Dictionary<string, IPEndPoint>();
 readonly Dictionary<IPEndPoint, string> clients = new Dictionary<IPEndPoint, string>();
 public void Run(int port) {
  var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
  Console.WriteLine("relay listening on 127.0.0.1:" + ((IPEndPoint)udp.Client.LocalEndPoint).Port);
  while (true) try {
   var from = new IPEndPoint(IPAddress.Any, 0); var b = udp.Receive(ref from); string account;
   if (b.Length == 53 && (b[0] == 0x22 || b[0] == 0x23)) {
    account = BitConverter.ToString(b, 3, 16);
    if (b[0] == 0x22) { if (!controllers.ContainsKey(account)) Console.WriteLine("relay: controller " + from + " registered"); controllers[account] = from; continue; }
    if (!clients.ContainsKey(from)) Console.WriteLine("relay: client " + from + " registered");
    clients[from] = account; var seen = from.Address.GetAddressBytes().Concat(new[] { (byte)from.Port, (byte)(from.Port >> 8) });
    var reply = new byte[] { 50, 0, 0 }.Concat(seen).Concat(seen).ToArray(); udp.Send(reply, reply.Length, from);
   } else if (clients.TryGetValue(from, out account)) {
    IPEndPoint to; if (controllers.TryGetValue(account, out to)) { udp.Send(b, b.Length, to); Console.WriteLine("relay: " + from + " -> " + to); }
   } else if (controllers.ContainsValue(from)) {
    // A remote-screen control packet (E4 E3 F4 F3) names its rig at 22 (IPv4) and 26 (port).
    bool screen = b.Length == 36 && b[0] == 0xE4 && b[1] == 0xE3; var m = screen ? null : Wire.Decode(b);
    var to = screen ? new IPEndPoint(new IPAddress(b.Skip(22).Take(4).ToArray()), BitConverter.ToUInt16(b, 26)) : new IPEndPoint(IPAddress.Parse(m.S("natip")), int.Parse(m.S("natport")));
    if (clients.TryGetValue(to, out account) && controllers[account].Equals(from)) { udp.Send(b, b.Length, to); Console.WriteLine("relay: " + (screen ? "screen " + b[4] : m.S("cmd")) + " " + from + " -> " + to); }
   }
  } catch (Exception x) { Console.WriteLine("relay: dropped: " + x.Message); }
 }
}
}
