// Stands in for the bench signal generator that KeysightDriver drives through TelnetClient: its
// text-command port on 127.0.0.1:5025. It answers the limit queries from the constructor values
// (frequency in Hz, level in dBm) and keeps the frequency, level and output state set by commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class BenchGenerator : CommandLog, IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 5025);
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly Dictionary<string, string> _replies;

        public BenchGenerator(double minHz, double maxHz, double minDbm, double maxDbm)
        {
            _replies = new Dictionary<string, string>
            {
                ["FREQ? MIN"] = minHz.ToString(CultureInfo.InvariantCulture),
                ["FREQ? MAX"] = maxHz.ToString(CultureInfo.InvariantCulture),
                ["POW? MIN"] = minDbm.ToString(CultureInfo.InvariantCulture),
                ["POW? MAX"] = maxDbm.ToString(CultureInfo.InvariantCulture)
            };
            _listener.Start();
            _ = AcceptAsync();
        }

        public int FrequencyKhz { get; private set; }

        public float LevelDbm { get; private set; }

        public bool Output { get; private set; }

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
            {
                _clients.ForEach(c => c.Close());
            }
        }

        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    _ = Task.Run(() => Serve(client));
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII);
                string line;
                // Each command ends with CR LF NUL, so the NUL starts the next line read.
                while ((line = reader.ReadLine()) != null)
                {
                    var command = line.Trim('\0');
                    if (command.Length == 0)
                        continue;

                    // Only the four limit queries get an answer here. Any other query, such as one
                    // for the present frequency, gets no reply at all, whereas the instrument
                    // answers every query it receives.
                    var reply = Handle(command);
                    if (reply != null)
                    {
                        var bytes = Encoding.ASCII.GetBytes(reply + "\n");
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception)
            {
                // The connection was closed by either side.
            }
        }

        private string Handle(string command)
        {
            _replies.TryGetValue(command, out var reply);
            var parts = command.Split(' ');
            // Only frequencies in KHZ and levels in DBM change the properties. A command with
            // another unit suffix, which the instrument accepts, is just logged here.
            if (parts[0] == "FREQ" && parts[1].EndsWith("KHZ"))
                FrequencyKhz = int.Parse(parts[1][..^3], CultureInfo.InvariantCulture);
            else if (parts[0] == "POW" && parts[1].EndsWith("DBM"))
                LevelDbm = float.Parse(parts[1][..^3], CultureInfo.InvariantCulture);
            else if (parts[0] == "OUTP")
                Output = parts[1] == "1";

            Add(command);
            return reply;
        }
    }
}
