/*
 * Wraps a NetworkStream with a background receive loop, send methods and byte counters. Start sets
 * IsActive and runs ThreadedReceive, which raises DataReceivedEvent for each chunk. Every end of
 * the connection, whether a failed send, a zero read, a read error or a manual call, goes through
 * Stop(reason), which closes the stream once and raises StopEvent with that reason.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace NetLib
{
    public delegate void NetStreamStoppedEventHandler(object sender, NetStreamStoppedEventArgs e);

    public class NetStreamStoppedEventArgs : EventArgs
    {
        public NetStoppedReason Reason { get; private set; }

        public NetStreamStoppedEventArgs(NetStoppedReason reason)
        {
            Reason = reason;
        }
    }

    public class NetStream
    {
        private readonly NetworkStream _stream;

        public event EventHandler StartEvent;

        public event NetStreamStoppedEventHandler StopEvent;

        public event EventHandler<byte[]> DataReceivedEvent;


        public long DataSent { get; private set; }

        public long DataReceived { get; private set; }

        /// <summary>Is true if the Start method has been called and Stop has not been called or
        /// stop has been called because of a remote connection close.</summary>
        public bool IsActive { get; private set; }

        /// <summary>Should contain NetEndPoint of the client</summary>
        public EndPoint EndPoint { get; private set; }

        /// <summary>Size of the buffer that will be used to read the stream</summary>
        public int BufferSize { get; set; }


        public NetStream(NetworkStream stream, EndPoint endpoint)
        {
            // IsActive stays false until Start, so a Send before Start stops the stream and
            // throws.
            IsActive = false;

            EndPoint = endpoint;
            BufferSize = 512;
            _stream = stream;
        }


        public void Start()
        {
            IsActive = true;
            Task.Factory.StartNew(() => ThreadedReceive(), TaskCreationOptions.LongRunning);

            StartEvent?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            Stop(NetStoppedReason.Manually);
        }

        protected void Stop(NetStoppedReason reason)
        {
            // The check and flag change happen under the lock, so only the first of several
            // concurrent callers closes the stream and raises StopEvent. Later calls, such as one
            // from the receive loop after a manual stop, return here.
            lock (_stream)
            {
                if (!IsActive)
                    return;

                IsActive = false;
            }
            _stream.Close();

            // StopEvent runs outside the lock, so a handler may call Stop again and get an
            // immediate return.
            StopEvent?.Invoke(this, new NetStreamStoppedEventArgs(reason));
        }

        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public void Send(byte[] data, int offset, int length)
        {
            // A send on an inactive or unwritable stream stops it with reason Remote before
            // throwing.
            if (!IsActive || !_stream.CanWrite)
            {
                Stop(NetStoppedReason.Remote);
                throw new IOException("Stream can't write");
            }

            try
            {
                InnerSend(data, offset, length);
            }
            catch (IOException)
            {
                // Only IOException counts as the remote going away here; other errors reach the
                // caller without stopping the stream.
                Stop(NetStoppedReason.Remote);
                throw;
            }
        }
        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public void Send(byte[] data)
        {
            Send(data, 0, data.Length);
        }
        private void InnerSend(byte[] data, int offset, int length)
        {
            _stream.Write(data, offset, length);
            // Bytes are counted only after the write returns, so a failed write adds nothing.
            DataSent += length;
        }

        private async Task InnerSendAsync(byte[] data, int offset, int length)
        {
            await _stream.WriteAsync(data, offset, length);
            DataSent += length;
        }

        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public async Task SendAsync(byte[] data, int offset, int length)
        {
            if (!IsActive || !_stream.CanWrite)
            {
                Stop(NetStoppedReason.Remote);
                throw new IOException("Stream can't write or not active");
            }

            try
            {
                await InnerSendAsync(data, offset, length);
            }
            catch (IOException)
            {
                Stop(NetStoppedReason.Remote);
                throw;
            }
        }
        /// <exception cref="InvalidOperationException"><c>InvalidOperationException</c>.</exception>
        public async Task SendAsync(byte[] data)
        {
            await SendAsync(data, 0, data.Length);
        }

        public bool TrySend(byte[] data)
        {
            try
            {
                Send(data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public async Task<bool> TrySendAsync(byte[] data)
        {
            try
            {
                await SendAsync(data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        protected async Task ThreadedReceive()
        {
            var buffer = new byte[BufferSize];
            // The loop ends when IsActive is cleared or the stream stops being readable. Any Stop
            // call the loop makes after a stop from outside returns at once.
            while (IsActive && _stream.CanRead)
            {
                // A changed BufferSize takes effect before the next read, e.g. 512 to 2048.
                if (buffer.Length != BufferSize)
                    buffer = new byte[BufferSize];

                int count;
                try
                {
                    count = await _stream.ReadAsync(buffer, 0, buffer.Length);
                    if (count == 0)
                    {
                        Stop(NetStoppedReason.Remote);
                        return;
                    }
                    DataReceived += count;
                }
                catch (IOException)
                {
                    // IOException is treated as the remote end failing, and anything else is
                    // reported with reason Exception.
                    Stop(NetStoppedReason.Remote);
                    return;
                }
                catch (Exception)
                {
                    Stop(NetStoppedReason.Exception);
                    return;
                }

                // A short read gets a copy trimmed to count, e.g. 100 of 512 bytes gives a
                // 100-byte array. A full read hands out the working buffer itself, which the next
                // read overwrites, so a handler that keeps that data after returning needs its own
                // copy.
                if (count < BufferSize)
                {
                    var tempBuffer = new byte[count];
                    Buffer.BlockCopy(buffer, 0, tempBuffer, 0, count);
                    RaiseOnReceived(tempBuffer);
                }
                else
                    RaiseOnReceived(buffer);
            }

            // Reached when IsActive or CanRead was false at the loop check, and Stop does nothing
            // if the stream is already stopped.
            Stop(NetStoppedReason.Manually);
        }

        protected void RaiseOnReceived(byte[] data)
        {
            try
            {
                DataReceivedEvent?.Invoke(this, data);
            }
            catch (Exception)
            {
                // A throwing handler ends the receive loop, so the stream is stopped and reported.
                Stop(NetStoppedReason.Exception);
            }
        }
    }
}
