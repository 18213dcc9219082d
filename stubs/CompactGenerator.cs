// Stands in for the compact signal generator that Sg6000Driver drives over a serial port: a
// pseudo-terminal made through libc, whose slave path (Path) the driver opens as its port. It
// answers "*PING?" with "PONG!" CR LF, unless made silent, and keeps the buzzer, frequency,
// attenuation and output state set by commands.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Stubs
{
    public sealed class CompactGenerator : CommandLog, IDisposable
    {
        private const int ReadWrite = 2;
        private const int NoControllingTty = 0x100;
        private const short PollIn = 1;

        private readonly int _master;
        private readonly int _slave;
        private readonly bool _silent;
        private readonly Thread _thread;
        private volatile bool _stopped;

        /// <param name="silent">True for a port that never answers.</param>
        public CompactGenerator(bool silent = false)
        {
            _silent = silent;
            _master = posix_openpt(ReadWrite | NoControllingTty);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new IOException("No pseudo-terminal.");

            // The port is a pseudo-terminal, so settings the driver chooses, such as the baud
            // rate, do not change how bytes pass, unlike a real serial line.
            Path = Marshal.PtrToStringAnsi(ptsname(_master));
            // Holding the slave open keeps the master from hanging up while the driver's port is
            // closed.
            _slave = open(Path, ReadWrite | NoControllingTty);
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        public string Path { get; }

        public bool BuzzerOn { get; private set; } = true;

        public int FrequencyKhz { get; private set; }

        public int Attenuation { get; private set; }

        public bool Output { get; private set; }

        public void Dispose()
        {
            _stopped = true;
            _thread.Join();
            close(_slave);
            close(_master);
        }

        private void Serve()
        {
            var buffer = new byte[256];
            var line = new StringBuilder();
            var fd = new PollFd { Fd = _master, Events = PollIn };
            while (!_stopped)
            {
                if (poll(ref fd, 1, 50) <= 0)
                    continue;

                var count = (int)read(_master, buffer, buffer.Length);
                for (var i = 0; i < count; i++)
                {
                    if (buffer[i] != '\n')
                    {
                        line.Append((char)buffer[i]);
                        continue;
                    }
                    Handle(line.ToString().TrimEnd('\r'));
                    line.Clear();
                }
            }
        }

        private void Handle(string command)
        {
            if (command == "*PING?" && !_silent)
                Reply("PONG!\r\n");
            else if (command == "*BUZZER OFF")
                BuzzerOn = false;
            else if (command.StartsWith("FREQ:CW ") && command.EndsWith("KHZ"))
                FrequencyKhz = int.Parse(command[8..^3]);
            else if (command.StartsWith("ATT "))
                Attenuation = int.Parse(command[4..]);
            else if (command.StartsWith("OUTP:STAT "))
                Output = command.EndsWith(" ON");

            Add(command);
        }

        private void Reply(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            write(_master, bytes, bytes.Length);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc")]
        private static extern int posix_openpt(int flags);

        [DllImport("libc")]
        private static extern int grantpt(int fd);

        [DllImport("libc")]
        private static extern int unlockpt(int fd);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc")]
        private static extern int open(string path, int flags);

        [DllImport("libc")]
        private static extern int poll(ref PollFd fd, uint count, int timeoutMs);

        [DllImport("libc")]
        private static extern nint read(int fd, byte[] buffer, nint count);

        [DllImport("libc")]
        private static extern nint write(int fd, byte[] buffer, nint count);

        [DllImport("libc")]
        private static extern int close(int fd);
    }
}
