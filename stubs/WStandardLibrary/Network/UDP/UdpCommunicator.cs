// Replaces the maker's WStandardLibrary, which is not available: receives datagrams on one local
// endpoint and sends datagrams from it to one remote endpoint.
using System;
using System.Net;
using System.Threading;

namespace WStandardLibrary.Network.Socket.UDP
{
    using System.Net.Sockets;

    public class UdpCommunicator : IDisposable
    {
        readonly IPEndPoint localEndpoint;
        readonly IPEndPoint remoteEndpoint;
        System.Net.Sockets.Socket socket;
        volatile bool disposed;

        public event EventHandler<DataReceivedEventArgs> DatagramReceived;
        public event EventHandler<SocketExceptionEventArgs> SocketException;

        public UdpCommunicator(IPEndPoint localEndpoint, IPEndPoint remoteEndpoint)
        {
            this.localEndpoint = localEndpoint;
            this.remoteEndpoint = remoteEndpoint;
        }

        /// <summary>
        /// The endpoint actually bound, with the port the system picked when port 0 was asked for.
        /// </summary>
        public IPEndPoint LocalIPEndpoint { get; private set; }

        /// <summary>
        /// Binds the local endpoint and starts receiving; false when it cannot be bound.
        /// </summary>
        public bool Initialize()
        {
            socket = new System.Net.Sockets.Socket(localEndpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                socket.Bind(localEndpoint);
            }
            catch (SocketException)
            {
                socket.Dispose();
                return false;
            }
            LocalIPEndpoint = (IPEndPoint)socket.LocalEndPoint;
            var thread = new Thread(receive);
            thread.IsBackground = true;
            thread.Start();
            return true;
        }

        public void Send(byte[] data)
        {
            try
            {
                socket.SendTo(data, remoteEndpoint);
            }
            catch (SocketException e)
            {
                raiseSocketException(e);
            }
        }

        void receive()
        {
            var buffer = new byte[65536];
            while (!disposed)
            {
                try
                {
                    int length = socket.Receive(buffer);
                    if (DatagramReceived != null) DatagramReceived(this, new DataReceivedEventArgs(buffer.AsSpan(0, length).ToArray()));
                }
                catch (SocketException e)
                {
                    if (!disposed) raiseSocketException(e);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        }

        void raiseSocketException(SocketException e)
        {
            if (SocketException != null) SocketException(this, new SocketExceptionEventArgs(e));
        }

        public void Dispose()
        {
            disposed = true;
            if (socket != null) socket.Dispose();
        }
    }

    public class SocketExceptionEventArgs : EventArgs
    {
        public SocketExceptionEventArgs(SocketException socketException)
        {
            SocketException = socketException;
        }

        public SocketException SocketException { get; private set; }
    }
}
