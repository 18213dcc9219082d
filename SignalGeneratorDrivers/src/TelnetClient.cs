/*
 * Line-oriented ASCII client over TCP port 5025, used by KeysightDriver to send text commands and
 * read text replies. Open creates the socket, stream and line reader, then sets IsOpen. Every read
 * and write first checks IsOpen through CheckOpen, which throws when it is false. Each WriteLine
 * sends the text followed by CR, LF and NUL. Close tears everything down and clears IsOpen, so the
 * client can be opened again.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SignalGeneratorDrivers
{
    public class TelnetClient : IDisposable
    {
        /// <summary>
        /// Raised at the end of a successful Open, and of a Close that found the connection open.
        /// </summary>
        public event EventHandler OpenEvent;
        public event EventHandler CloseEvent;

        public bool IsOpen { get; private set; }

        public string Hostname { get; private set; }

        private TcpClient _client;
        private NetworkStream _stream;
        private StreamReader _streamReader;

        /// <summary>
        /// Milliseconds. Open copies this onto the stream, so a value set while closed takes effect
        /// on the next Open.
        /// </summary>
        private int _readTimeoutMs = 500;

        /// <summary>
        /// Three bytes, CR, LF and NUL, appended after every line written.
        /// </summary>
        private static readonly byte[] TerminatorBytes = Encoding.ASCII.GetBytes("\r\n\0");

        #region Constructors

        public TelnetClient()
        {
        }

        /// <summary>
        /// Connects at once to localhost when open is true.
        /// </summary>
        public TelnetClient(bool open)
            : this("localhost", open)
        {
        }

        public TelnetClient(string host, bool open)
        {
            if (open)
            {
                Open(host);
            }
        }

        #endregion

        /// <summary>
        /// Throws an exception if the connection is not open.
        /// </summary>
        private void CheckOpen()
        {
            if (!IsOpen)
            {
                throw new Exception("Connection not open.");
            }
        }

        public int ReadTimeout
        {
            get
            {
                return _readTimeoutMs;
            }
            set
            {
                _readTimeoutMs = value;
                // Before Open there is no stream, so the value is only stored.
                if (IsOpen)
                {
                    _stream.ReadTimeout = value;
                }
            }
        }

        #region Writing

        public void Write(string str)
        {
            CheckOpen();
            byte[] bytes = Encoding.ASCII.GetBytes(str);
            _stream.Write(bytes, 0, bytes.Length);
        }

        public async Task WriteAsync(string str)
        {
            CheckOpen();
            byte[] bytes = Encoding.ASCII.GetBytes(str);
            await _stream.WriteAsync(bytes, 0, bytes.Length);
        }
        
        /// <summary>Writes a string with the line terminator.</summary>
        public void WriteLine(string str)
        {
            Write(str);
            // The text and the terminator go out as two separate stream writes.
            WriteTerminator();
        }

        public async Task WriteLineAsync(string str)
        {
            await WriteAsync(str).ConfigureAwait(false);
            await WriteTerminatorAsync();
        }

        /// <summary>Writes just the line terminator.</summary>
        private void WriteTerminator()
        {
            _stream.Write(TerminatorBytes, 0, TerminatorBytes.Length);
        }

        private Task WriteTerminatorAsync()
        {
            return _stream.WriteAsync(TerminatorBytes, 0, TerminatorBytes.Length);
        }
        #endregion

        #region Reading

        /// <summary>Reads a line from the current stream.</summary>
        public string Read()
        {
            CheckOpen();
            // Returns the text up to CR, LF or CRLF without the terminator, and null once the peer
            // has closed the stream.
            return _streamReader.ReadLine();
        }

        public async Task<string> ReadAsync()
        {
            CheckOpen();
            return await _streamReader.ReadLineAsync();
        }

        /// <summary>Blocking read for bytes</summary>
        public void ReadBytes(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            // Blocks until all count bytes have arrived, however many segments they come in.
            _stream.ReadExactly(buffer, offset, count);
        }

        public async Task ReadBytesAsync(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            await _stream.ReadExactlyAsync(buffer, offset, count);
        }
        #endregion

        #region Open Close Dispose

        /// <summary> Opens a Telnet connection. </summary>
        public bool Open(string hostname)
        {
            // Reopening drops the previous connection first, which raises CloseEvent.
            if (IsOpen)
                Close();

            try
            {
                Hostname = hostname;
                // The port is fixed at 5025; only the host varies.
                _client = new TcpClient(hostname, 5025);
                _stream = _client.GetStream();
                _stream.ReadTimeout = ReadTimeout;
                _streamReader = new StreamReader(_stream, Encoding.ASCII);

                // IsOpen becomes true only after every object exists, so CheckOpen never lets a
                // call reach a null stream.
                IsOpen = true;
                OpenEvent?.Invoke(this, EventArgs.Empty);

                return true;
            }
            catch
            {
                // Any exception, such as an unresolved host or a refused connection, becomes a
                // false return instead of a throw.
                return false;
            }
        }

        public Task<bool> OpenAsync(string hostname)
        {
            // Runs the blocking Open on a thread-pool thread.
            return Task.Run(() => Open(hostname));
        }

        /// <summary>Tidys up connection.</summary>
        public void Close()
        {
            // A second Close, or Dispose after Close, does nothing.
            if (!IsOpen)
                return;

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
        #endregion
    }
}
