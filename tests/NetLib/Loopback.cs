/*
 * Gives the NetLib tests loopback listeners on free ports, small text and stream helpers, and
 * waits bounded by a ten-second Timeout. A hung socket then fails the test through a
 * TimeoutException, a cancelled read or a failed assert, instead of stalling the run.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Tests.NetLib
{
    /// <summary>Loopback peers and bounded waits shared by the NetLib tests.</summary>
    internal static class Loopback
    {
        public const string Host = "127.0.0.1";
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        public static TcpListener Listen()
        {
            // Port 0 lets the operating system pick a free port, which Port() reads back, so each
            // listener gets its own port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            return listener;
        }

        public static int Port(this TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>A port nothing listens on.</summary>
        public static int DeadPort()
        {
            // The listener is disposed on return, so the port was free a moment ago but nothing
            // accepts on it; connects are refused until something binds it again.
            using var listener = Listen();
            return listener.Port();
        }

        /// <summary>
        /// WaitAsync only stops waiting after Timeout; the wrapped task itself keeps running.
        /// </summary>
        public static Task<T> Within<T>(this Task<T> task) => task.WaitAsync(Timeout);

        public static Task Within(this Task task) => task.WaitAsync(Timeout);

        public static Task<TcpClient> AcceptAsync(this TcpListener listener) => listener.AcceptTcpClientAsync().Within();

        /// <summary>
        /// RunContinuationsAsynchronously makes the awaiting test resume off the thread that calls
        /// TrySetResult, so an event handler completing the signal is not held up by the test's
        /// code.
        /// </summary>
        public static TaskCompletionSource<T> Signal<T>() => new(TaskCreationOptions.RunContinuationsAsynchronously);

        public static byte[] Bytes(string text) => Encoding.ASCII.GetBytes(text);

        public static string Text(byte[] data) => Encoding.ASCII.GetString(data);

        public static void Write(this TcpClient client, string text) => client.GetStream().Write(Bytes(text));

        /// <summary>Reads count bytes, or fewer when the peer closes ("" once it has closed).</summary>
        public static async Task<string> ReadAsync(this TcpClient client, int count)
        {
            // The token cancels a read still waiting after Timeout, which then throws instead of
            // hanging.
            using var cancel = new CancellationTokenSource(Timeout);
            var buffer = new byte[count];
            var total = 0;
            while (total < count)
            {
                // A read may return fewer bytes than asked, so each read fills the rest of the
                // buffer: for "hello" a read of "he" then "llo" gives 5.
                var read = await client.GetStream().ReadAsync(buffer.AsMemory(total), cancel.Token);
                if (read == 0)
                    break;
                total += read;
            }

            return Encoding.ASCII.GetString(buffer, 0, total);
        }

        public static async Task Until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Polls every 10 ms and fails the test once Timeout has passed with the condition
                // still false.
                Assert.True(watch.Elapsed < Timeout, "condition not met in time");
                await Task.Delay(10);
            }
        }
    }
}
