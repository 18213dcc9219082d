/*
 * Exercises a ClientHandler built around a socket accepted on a loopback listener, with a plain
 * TcpClient as the peer. One test sends, receives and then disconnects through the handler, and
 * the other closes the peer first and expects the handler to stop and later sends to fail.
 */
using System.Net.Sockets;
using System.Threading.Tasks;
using NetLib;
using Xunit;
using static Tests.NetLib.Loopback;

namespace Tests.NetLib
{
    public class ClientHandlerTests
    {
        [Fact]
        public async Task SendsReceivesAndDisconnects()
        {
            using var listener = Listen();
            using var peer = new TcpClient(Host, listener.Port());
            using var accepted = await listener.AcceptAsync();
            var handler = new ClientHandler(accepted);
            var received = Signal<string>();
            // TrySetResult completes the signal only once, so any chunk after the first is ignored
            // instead of throwing.
            handler.DataReadEvent += (s, d) => received.TrySetResult(Text(d));

            handler.Send(Bytes("hello"));
            Assert.Equal("hello", await peer.ReadAsync(5));
            peer.Write("hi");
            Assert.Equal("hi", await received.Task.Within());
            Assert.True(peer.IsRealConnected());

            handler.Disconnect();
            Assert.False(handler.IsWorking);
            await Until(() => !peer.IsRealConnected());
            // Zero bytes read means the peer saw the close, and ReadAsync turns that into an empty
            // string.
            Assert.Equal("", await peer.ReadAsync(1));
        }

        [Fact]
        public async Task PeerCloseEndsHandlerAndLaterSendsFail()
        {
            using var listener = Listen();
            using var peer = new TcpClient(Host, listener.Port());
            using var accepted = await listener.AcceptAsync();
            var handler = new ClientHandler(accepted);

            peer.Close();
            // The handler finds the close on its own, so the test polls IsWorking rather than
            // checking it at once.
            await Until(() => !handler.IsWorking);
            Assert.False(handler.TrySend(Bytes("late")));
            Assert.False(await handler.TrySendAsync(Bytes("late")));
        }
    }
}
