/*
 * Checks that TelnetClient's blocking and async reads each wait for the full requested byte count
 * when a peer on port 5025 sends the block in pieces.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SignalGeneratorDrivers;
using Xunit;

namespace Tests.SignalGeneratorDrivers
{
    [Collection("Generators")]
    public class TelnetClientTests
    {
        [Fact]
        public async Task ReadBytes_WaitsForABlockSentInSegments()
        {
            var listener = new TcpListener(IPAddress.Loopback, 5025);
            listener.Start();
            try
            {
                var send = Task.Run(() =>
                {
                    using var peer = listener.AcceptTcpClient();
                    var stream = peer.GetStream();
                    // Segments of 2, 4 and 2 bytes sent 200 ms apart force each 4-byte read to
                    // span two writes: "ab"+"cd", then "ef"+"gh".
                    foreach (var part in new[] { "ab", "cdef", "gh" })
                    {
                        stream.Write(Encoding.ASCII.GetBytes(part));
                        Thread.Sleep(200);
                    }
                });
                using var client = new TelnetClient("127.0.0.1", true) { ReadTimeout = 5000 };
                var buffer = new byte[8];

                client.ReadBytes(buffer, 0, 4);
                await client.ReadBytesAsync(buffer, 4, 4);

                Assert.Equal("abcdefgh", Encoding.ASCII.GetString(buffer));
                // Awaiting the sender surfaces any exception it threw.
                await send;
            }
            finally
            {
                // Frees port 5025 even when an assertion fails.
                listener.Stop();
            }
        }
    }
}
