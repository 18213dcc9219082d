/*
 * Checks NetClientSlim against loopback listeners: connecting, writing, reading an exact byte
 * count, and reconnecting when the peer drops. It also covers a refused connect with auto
 * reconnect off, where GenerateExceptions chooses between throwing and returning false, and with
 * it on, where retries run until StopReconnection. The last test covers a cancelled connect token
 * and the automatic receiving asked of the constructor. Every client ends stopped, by Stop in
 * finally or by StopReconnection.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NetLib;
using Xunit;
using static Tests.NetLib.Loopback;

namespace Tests.NetLib
{
    public class NetClientSlimTests
    {
        [Fact]
        public async Task ConnectsWritesReadsExactlyAndReconnectsWhenPeerDrops()
        {
            using var listener = Listen();
            // A short ReconnectDelay lets the reconnection finish well within the ten-second
            // Timeout.
            var slim = new NetClientSlim { ReconnectDelay = 50 };
            try
            {
                Assert.True(await slim.Connect(Host, listener.Port()).Within());
                // ReadExactBytesCount and Read below are synchronous, so this receive timeout
                // keeps a missing byte from hanging the test.
                slim.Client.ReceiveTimeout = 10000;
                using (var peer = await listener.AcceptAsync())
                {
                    Assert.True(slim.Write(Bytes("ping")));
                    Assert.Equal("ping", await peer.ReadAsync(4));

                    peer.Write("abc");
                    // "def" arrives 100 ms after "abc", so a single read would likely get only
                    // three bytes; ReadExactBytesCount must keep reading until all 6 are in.
                    var rest = Task.Run(async () =>
                    {
                        await Task.Delay(100);
                        peer.Write("def");
                    });
                    var buffer = new byte[6];
                    Assert.Equal(6, slim.ReadExactBytesCount(buffer));
                    Assert.Equal("abcdef", Text(buffer));
                    await rest.Within();
                }

                // The peer dropped the connection: Read gives 0 and reconnection starts.
                Assert.Equal(0, slim.Read(new byte[8]));
                // The listener accepts the reconnect, after which ReconnectionTask is expected to
                // end with true and writes go to the new socket.
                using var second = await listener.AcceptAsync();
                Assert.True(await slim.ReconnectionTask.Within());
                Assert.Equal(ClientStatus.IsWorking, slim.Status);
                Assert.True(slim.Write(Bytes("again")));
                Assert.Equal("again", await second.ReadAsync(5));
            }
            finally
            {
                slim.Stop();
            }
        }

        [Fact]
        public async Task FailedConnectThrowsOrReturnsFalseAndStopReconnectionEndsRetries()
        {
            // The dead port refuses every connect until something listens on it.
            var dead = DeadPort();

            // Auto reconnect off: the client stays stopped; GenerateExceptions picks throw or false.
            var slim = new NetClientSlim { AutoReconnectEnabled = false };
            // While GenerateExceptions keeps its initial value, a refused connect is expected to
            // throw; ThrowsAnyAsync also accepts subclasses of SocketException.
            await Assert.ThrowsAnyAsync<SocketException>(() => slim.Connect(Host, dead).Within());
            Assert.Equal(ClientStatus.Stopped, slim.Status);
            slim.GenerateExceptions = false;
            Assert.False(await slim.Connect(Host, dead).Within());
            Assert.Equal(ClientStatus.Stopped, slim.Status);
            Assert.False(slim.IsReconnectionWorking);

            // Auto reconnect on: it keeps retrying until StopReconnection.
            var retrying = new NetClientSlim { GenerateExceptions = false, ReconnectDelay = 50 };
            Assert.False(await retrying.Connect(Host, dead).Within());
            // With auto reconnect on, the failed Connect returns false yet leaves the client
            // Connecting while retries run in the background.
            Assert.Equal(ClientStatus.Connecting, retrying.Status);
            // Two tries show that the retry loop repeats rather than giving up after one failure.
            await Until(() => retrying.ReconnectionTryCount >= 2);
            await retrying.StopReconnection().Within();
            // Stopped retries that never connected are expected to end ReconnectionTask with
            // false.
            Assert.False(await retrying.ReconnectionTask.Within());
            Assert.Equal(ClientStatus.Stopped, retrying.Status);
            Assert.False(retrying.IsReconnectionWorking);
        }

        [Fact]
        public async Task ConnectHonoursItsTokenAndStartsAutoReceive()
        {
            using var listener = Listen();
            // A cancelled token stops the connect: nothing connects and no retries start.
            var slim = new NetClientSlim(true) { ReconnectDelay = 50 };
            // The token is cancelled before the call, so the connect is expected to fail at once
            // with an OperationCanceledException or a subclass of it.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(
                () => slim.Connect(Host, listener.Port(), new CancellationToken(true)).Within());
            Assert.Equal(ClientStatus.Stopped, slim.Status);
            Assert.False(slim.IsReconnectionWorking);

            // Auto receive asked of the constructor reads once Connect has connected.
            var received = Signal<string>();
            slim.DataReadEvent += (s, d) => received.TrySetResult(Text(d));
            try
            {
                // The same client connects after the cancelled attempt, so that attempt must leave
                // it reusable.
                Assert.True(await slim.Connect(Host, listener.Port()).Within());
                using var peer = await listener.AcceptAsync();
                peer.Write("data");
                // No Read call is made: the data can only arrive through DataReadEvent, which the
                // constructor's automatic receiving raises.
                Assert.Equal("data", await received.Task.Within());
            }
            finally
            {
                slim.Stop();
            }
        }
    }
}
