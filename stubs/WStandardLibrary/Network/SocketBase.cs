// Replaces the maker's WStandardLibrary, which is not available: one TCP connection.
using System;
using System.Net;
using System.Threading;

namespace WStandardLibrary.Network.Socket
{
    using System.Net.Sockets;

    public abstract class SocketBase : IDisposable
    {
        System.Net.Sockets.Socket socket;
        int connected;

        public event EventHandler<DisconnectedEventArgs> Disconnected;

        public IPEndPoint RemoteIPEndpoint { get; private set; }

        internal NetworkStream Stream { get; private set; }

        internal bool IsConnected
        {
            get { return connected == 1; }
        }

        protected void Attach(System.Net.Sockets.Socket connectedSocket)
        {
            socket = connectedSocket;
            RemoteIPEndpoint = (IPEndPoint)connectedSocket.RemoteEndPoint;
            Stream = new NetworkStream(connectedSocket);
            connected = 1;
        }

        /// <summary>
        /// Ends the connection; only the first call on an open connection raises Disconnected.
        /// </summary>
        internal void Close(string reason)
        {
            if (Interlocked.Exchange(ref connected, 0) == 0) return;
            // Shutdown first, so the peer reads a close rather than a reset.
            try { socket.Shutdown(SocketShutdown.Both); }
            catch (SocketException) { }
            socket.Dispose();
            if (Disconnected != null) Disconnected(this, new DisconnectedEventArgs(reason));
        }

        public void Dispose()
        {
            Close("The connection was closed.");
        }
    }

    public class DisconnectedEventArgs : EventArgs
    {
        public DisconnectedEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
