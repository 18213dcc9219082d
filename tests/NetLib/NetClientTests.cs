/*
 * Drives NetClient and NetStream against loopback listeners. The NetClient tests cover receiving
 * through both DataReceivedEvent and GetNextReceivedDataAsync, reconnecting after the server side
 * closes, ConnectEvent firing on every connection, WaitForReconnectAsync waiting out an outage,
 * ConnectInCycleAsync retrying until a listener appears, and no reconnect after a manual stop or a
 * refused first connect. The NetStream test expects Send to throw IOException once the stream has
 * stopped, or when it cannot write. Clients that may still be retrying have auto reconnect turned
 * off before Stop.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NetLib;
using Xunit;
using static Tests.NetLib.Loopback;

namespace Tests.NetLib
{
    public class NetClientTests
    {
        [Fact]
        public async Task ReceivesDataAndReconnectsAfterServerDropsIt()
        {
            using var listener = Listen();
            var client = new NetClient { ReconnectDelayMilliseconds = 50 };
            var events = new ConcurrentQueue<string>();
            var dropped = Signal<NetStoppedReason>();
            client.DataReceivedEvent += (s, d) => events.Enqueue(Text(d));
            client.DisconnectEvent += (s, e) => dropped.TrySetResult(e.Reason);
            try
            {
                client.Connect(Host, listener.Port());
                using (var first = await listener.AcceptAsync())
                {
                    first.Write("one");
                    // The same chunk is expected on both paths: returned by
                    // GetNextReceivedDataAsync and queued by the event handler.
                    Assert.Equal("one", Text(await client.GetNextReceivedDataAsync().Within()));
                    Assert.Contains("one", events);
                }

                // Leaving the using block disposes the server-side socket, which the client must
                // report as a Remote disconnect.
                Assert.Equal(NetStoppedReason.Remote, await dropped.Task.Within());
                // The reconnect runs by itself after the drop; this only waits for it, bounded by
                // Timeout.
                await client.WaitForReconnectAsync().Within();
                Assert.True(client.IsWorking);

                using var second = await listener.AcceptAsync();
                second.Write("two");
                Assert.Equal("two", Text(await client.GetNextReceivedDataAsync().Within()));
                client.Send(Bytes("back"));
                Assert.Equal("back", await second.ReadAsync(4));
            }
            finally
            {
                client.AutoReconnectEnabled = false;
                client.Stop();
            }
        }

        [Fact]
        public async Task ConnectHandlerSendsAndWaitForReconnectAwaitsTheCurrentOutage()
        {
            using var listener = Listen();
            var port = listener.Port();
            var client = new NetClient { ReconnectDelayMilliseconds = 50 };
            var drops = 0;
            // ConnectEvent fires on reconnects too, so every accepted socket, the first and the
            // second, should read "hi".
            client.ConnectEvent += (s, e) => client.Send(Bytes("hi"));
            client.DisconnectEvent += (s, e) => Interlocked.Increment(ref drops);
            client.Connect(Host, port);
            try
            {
                using (var first = await listener.AcceptAsync())
                    Assert.Equal("hi", await first.ReadAsync(2));

                // The reconnect after that drop succeeds with nobody waiting; the next drop has no server.
                using (var second = await listener.AcceptAsync())
                {
                    Assert.Equal("hi", await second.ReadAsync(2));
                    // Waiting for the reconnect to finish makes the next drop start a fresh outage
                    // instead of joining a running one.
                    await Until(() => !client.IsReconnectRunning);
                    // With the listener stopped, disposing "second" drops the client while no
                    // server can take its retries.
                    listener.Stop();
                }

                // One DisconnectEvent is counted for each of the two server-side closes.
                await Until(() => drops == 2);
                var wait = client.WaitForReconnectAsync();
                // With no listener up, the wait is expected to still be pending after 500 ms;
                // WhenAny returning the delay task shows that.
                Assert.NotSame(wait, await Task.WhenAny(wait, Task.Delay(500)));
                // Binding the old port again lets the ongoing retries connect, which completes the
                // wait.
                using var again = new TcpListener(IPAddress.Loopback, port);
                again.Start();
                await wait.Within();
                Assert.True(client.IsWorking);
            }
            finally
            {
                client.AutoReconnectEnabled = false;
                client.Stop();
            }
        }

        [Fact]
        public async Task ConnectInCycleReturnsOnlyOnceConnected()
        {
            var port = DeadPort();
            var client = new NetClient { ReconnectDelayMilliseconds = 50 };
            var fails = 0;
            client.ReconnectFailEvent += (s, e) => Interlocked.Increment(ref fails);
            // Not awaited yet: the cycle keeps retrying the dead port, and each failure raises
            // ReconnectFailEvent.
            var cycle = client.ConnectInCycleAsync(Host, port);
            await Until(() => fails >= 2);
            Assert.False(cycle.IsCompleted);

            // A listener on the formerly dead port lets the next retry connect, which ends the
            // cycle.
            using var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            try
            {
                await cycle.Within();
                Assert.True(client.IsWorking);
            }
            finally
            {
                client.Stop();
            }
        }

        [Fact]
        public async Task ManualStopOrFailedConnectStartsNoReconnect()
        {
            using var listener = Listen();
            var client = new NetClient { ReconnectDelayMilliseconds = 50 };
            var reasons = new ConcurrentQueue<NetStoppedReason>();
            client.DisconnectEvent += (s, e) => reasons.Enqueue(e.Reason);
            client.Connect(Host, listener.Port());
            using var peer = await listener.AcceptAsync();

            client.Stop();
            // Stop closes the socket, so the peer reads end of stream.
            Assert.Equal("", await peer.ReadAsync(1));
            Assert.Equal(new[] { NetStoppedReason.Manually }, reasons);
            Assert.False(client.IsReconnectRunning);
            // 300 ms spans several 50 ms retry delays; no pending connection afterwards shows no
            // reconnect was tried.
            await Task.Delay(300);
            Assert.False(listener.Pending());
            // ThrowsAsync demands exactly Exception, not a subclass, when no outage is being
            // waited out.
            await Assert.ThrowsAsync<Exception>(() => client.WaitForReconnectAsync());

            // A refused first connect throws and leaves neither a connection nor a retry loop
            // behind.
            Assert.ThrowsAny<SocketException>(() => client.Connect(Host, DeadPort()));
            Assert.False(client.IsWorking);
            Assert.False(client.IsReconnectRunning);
        }

        [Fact]
        public async Task NetStreamSendThrowsIOExceptionOnceStoppedOrUnwritable()
        {
            using var listener = Listen();

            // The peer closes: the receive loop stops the stream as Remote; a later Send throws.
            using var near = new TcpClient(Host, listener.Port());
            using var far = await listener.AcceptAsync();
            var stream = new NetStream(near.GetStream(), near.Client.RemoteEndPoint);
            var stopped = Signal<NetStoppedReason>();
            stream.StopEvent += (s, e) => stopped.TrySetResult(e.Reason);
            stream.Start();
            // Closing the far end ends the stream's reads, and the stream reports the stop through
            // StopEvent.
            far.Close();
            Assert.Equal(NetStoppedReason.Remote, await stopped.Task.Within());
            Assert.Throws<IOException>(() => stream.Send(Bytes("x")));

            // An active stream that cannot write: Send itself stops it as Remote and throws.
            using var near2 = new TcpClient(Host, listener.Port());
            using var far2 = await listener.AcceptAsync();
            // The NetworkStream is opened read-only, so the stream's receive side runs while
            // sending cannot succeed.
            var readOnly = new NetStream(new NetworkStream(near2.Client, FileAccess.Read), null);
            var reasons = new ConcurrentQueue<NetStoppedReason>();
            readOnly.StopEvent += (s, e) => reasons.Enqueue(e.Reason);
            readOnly.Start();
            await Assert.ThrowsAsync<IOException>(() => readOnly.SendAsync(Bytes("x")));
            // SendAsync is expected both to throw and to raise exactly one Remote stop.
            Assert.False(readOnly.IsActive);
            Assert.Equal(new[] { NetStoppedReason.Remote }, reasons);
        }
    }
}
