/*
 * Defines why a connection stopped, event arguments that carry that reason, and a TcpClient check
 * for a closed peer.
 */
using System;
using System.Net.Sockets;

namespace NetLib
{
    public enum NetStoppedReason
    {
        Manually,
        Remote,
        Exception
    }

    public delegate void NetDisconnectedEventHandler(object sender, NetDisconnectedEventArgs e);

    public class NetDisconnectedEventArgs : EventArgs
    {
        public NetStoppedReason Reason { get; private set; }

        public NetDisconnectedEventArgs(NetStoppedReason reason)
        {
            Reason = reason;
        }
    }

    public static class UtilExtensions
    {
        public static bool IsRealConnected(this TcpClient client)
        {
            // A zero-wait Poll reports readable both when data is waiting and when the peer has
            // closed. Peeking one byte without consuming it tells the two apart, since 0 means
            // closed.
            if (client.Client.Poll(0, SelectMode.SelectRead))
            {
                byte[] buff = new byte[1];
                if (client.Client.Receive(buff, SocketFlags.Peek) == 0)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
