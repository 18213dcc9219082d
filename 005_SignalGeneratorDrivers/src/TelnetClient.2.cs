using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SignalGeneratorDrivers
{
    /// <summary>
    /// Minimal line-based client for the instrument text-command port; the port number is fixed to
    /// 5025.
    /// </summary>
    public class TelnetClient : IDisposable
    {
        private TcpClient _client;
        private NetworkStream _stream;
        private StreamReader _streamReader;


        public event EventHandler OpenEvent;

        public event EventHandler CloseEvent;


        /// <summary>
        /// Applied to the stream on Open, so a value set while closed takes effect at the next
        /// connection.
        /// </summary>
        private int _readTimeoutMs = 500;


        public TelnetClient()
        {
        }

        /// <summary>
        /// Both constructors that open right away ignore the result of Open; check IsOpen
        /// afterwards.
        /// </summary>
        public TelnetClient(bool open) : this("localhost", open)
        {
        }

        public TelnetClient(string host, bool open)
        {
            if (open) Open(host);
        }


        private void CheckOpen()
        {
            if (!IsOpen)
                throw new Exception("Connection not open.");
        }


        public bool IsOpen { get; private set; }

        public string Hostname { get; private set; }

        public int ReadTimeout
        {
            get { return _readTimeoutMs; }
            set
            {
                _readTimeoutMs = value;
                if (IsOpen)
                    _stream.ReadTimeout = value;
            }
        }


        public void Write(string str)
        {
            CheckOpen();
            var buffer = Encoding.ASCII.GetBytes(str);
            _stream.Write(buffer, 0, buffer.Length);
        }

        public async Task WriteAsync(string str)
        {
            CheckOpen();
            var buffer = Encoding.ASCII.GetBytes(str);
            await _stream.WriteAsync(buffer, 0, buffer.Length);
        }


        public void WriteLine(string str)
        {
            Write(str);
            WriteTerminator();
        }

        public async Task WriteLineAsync(string str)
        {
            await WriteAsync(str).ConfigureAwait(false);
            // Writing the terminator is not marked ConfigureAwait(false), unlike the write before
            // it.
            await WriteTerminatorAsync();
        }


        private void WriteTerminator()
        {
            _stream.Write(TerminatorBytes, 0, TerminatorBytes.Length);
        }

        private Task WriteTerminatorAsync()
        {
            return _stream.WriteAsync(TerminatorBytes, 0, TerminatorBytes.Length);
        }


        public string Read()
        {
            CheckOpen();
            // ReadLine returns null when the peer has closed the connection.
            return _streamReader.ReadLine();
        }

        public async Task<string> ReadAsync()
        {
            CheckOpen();
            return await _streamReader.ReadLineAsync();
        }


        public void ReadBytes(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            // The number of bytes actually read is discarded; the buffer may be only partly
            // filled.
            _stream.Read(buffer, offset, count);
        }

        public async Task ReadBytesAsync(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            await _stream.ReadAsync(buffer, offset, count);
        }


        public bool Open(string hostname)
        {
            // Reopening drops any earlier connection first and raises CloseEvent for it.
            if (IsOpen) Close();

            try
            {
                Hostname = hostname;
                _client = new TcpClient(hostname, 5025);
                _stream = _client.GetStream();
                _stream.ReadTimeout = ReadTimeout;
                _streamReader = new StreamReader(_stream, Encoding.ASCII);
                // IsOpen is set only after the reader exists, so CheckOpen never lets calls reach
                // a half-built connection.
                IsOpen = true;

                OpenEvent?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch
            {
                // Connection errors are swallowed; callers must check the result or IsOpen.
                return false;
            }
        }

        public Task<bool> OpenAsync(string hostname)
        {
            return Task.Run(() => Open(hostname));
        }


        public void Close()
        {
            if (!IsOpen) return;
            // The stream is closed before the reader and the client.
            _stream.Close();
            _streamReader.Close();
            _client.Close();
            IsOpen = false;

            CloseEvent?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            Close();
        }


        /// <summary>
        /// Every command ends with CR, LF and a NUL byte.
        /// </summary>
        private static readonly byte[] TerminatorBytes = Encoding.ASCII.GetBytes("\r\n\0");
    }
}
