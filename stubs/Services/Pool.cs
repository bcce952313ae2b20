// Stand-in for a mining pool (the pool_server of a task, the servers of pools.php): a TCP listener
// that accepts connections, which is all the Client asks of a pool (PoolLatency measures the time
// to connect, Engine.ReachableAlternate looks for a pool that takes connections). What a connection
// sends is read and dropped; it gets no work.
namespace Bravato.Services {
static class Pool {
 public static void Run(int port) { Program.Accept(Program.Listen("pool", port), c => { var b = new byte[4096]; var s = c.GetStream(); while (s.Read(b, 0, b.Length) > 0) { } }); }
}
}
