/*
 * Runs NetServer on loopback ports. It must reply through the handler of the client a chunk came
 * from, close every client and free the port on Stop, and drop only the named client on
 * RemoveClient. After a failed start on a busy port it must stay stopped yet start later. Two
 * tests use the fixed ports 47501 and 47502, so those must be free when they run.
 */
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NetLib;
using Xunit;
using static Tests.NetLib.Loopback;

namespace Tests.NetLib
{
    public class NetServerTests
    {
        [Fact]
        public async Task ForwardsEachClientsDataToItsHandlerAndStops()
        {
            const int port = 47501;
            var server = new NetServer();
            var connected = 0;
            server.ConnectEvent += (s, c) => Interlocked.Increment(ref connected);
            // Answering through e.ClientHandler shows which client each chunk came from.
            server.DataReadEvent += (s, e) => e.ClientHandler.Write(Bytes("ok:" + Text(e.Data)));
            server.Start(Host, port);
            try
            {
                using var a = new TcpClient(Host, port);
                using var b = new TcpClient(Host, port);
                // Clients are accepted in the background, so the test polls the ConnectEvent count
                // before writing.
                await Until(() => connected == 2);

                a.Write("a1");
                b.Write("b1");
                // Each reply echoes its own sender's text, so a mixed-up handler would show as
                // "ok:b1" on a.
                Assert.Equal("ok:a1", await a.ReadAsync(5));
                Assert.Equal("ok:b1", await b.ReadAsync(5));

                // Stop is awaited here and again in finally, so calling it on a stopped server is
                // expected to complete quietly.
                await server.Stop().Within();
                Assert.False(server.IsWorking);
                Assert.Empty(server.ClientHandlers);
                Assert.Equal("", await a.ReadAsync(1));
                Assert.Equal("", await b.ReadAsync(1));
                // A refused connect shows the port was freed rather than just left unserved.
                Assert.ThrowsAny<SocketException>(() => new TcpClient(Host, port));
            }
            finally
            {
                await server.Stop().Within();
            }
        }

        [Fact]
        public async Task RemoveClientClosesOnlyThatClient()
        {
            const int port = 47502;
            var server = new NetServer();
            var connected = 0;
            var forwarded = Signal<string>();
            server.ConnectEvent += (s, c) => Interlocked.Increment(ref connected);
            server.DataReadEvent += (s, e) => forwarded.TrySetResult(Text(e.Data));
            server.Start(Host, port);
            try
            {
                using var a = new TcpClient(Host, port);
                // Connecting one client at a time makes ClientHandlers[0] belong to a, which the
                // empty read from a relies on.
                await Until(() => connected == 1);
                using var b = new TcpClient(Host, port);
                await Until(() => connected == 2);

                var first = server.ClientHandlers[0];
                server.RemoveClient(first);

                Assert.DoesNotContain(first, server.ClientHandlers);
                Assert.Single(server.ClientHandlers);
                Assert.Equal("", await a.ReadAsync(1));
                b.Write("b");
                // b's data still reaches DataReadEvent after a was removed.
                Assert.Equal("b", await forwarded.Task.Within());
            }
            finally
            {
                await server.Stop().Within();
            }
        }

        [Fact]
        public async Task StartOnBusyPortLeavesServerStoppedAndStartableLater()
        {
            var server = new NetServer();
            using var busy = Listen();
            var port = busy.Port();
            // TryStart reports the failed bind as false instead of throwing.
            Assert.False(server.TryStart(Host, port));
            Assert.False(server.IsWorking);
            // Stop on a server that never started is expected to complete.
            await server.Stop().Within();

            // Freeing the port shows the failed start left nothing that blocks a later Start.
            busy.Stop();
            server.Start(Host, port);
            try
            {
                using var client = new TcpClient(Host, port);
                await Until(() => server.ClientHandlers.Count == 1);
            }
            finally
            {
                await server.Stop().Within();
            }
        }
    }
}
