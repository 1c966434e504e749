// Replaces the maker's WStandardLibrary, which is not available: the connecting end of a TCP
// connection, or a connection that SocketHost accepted.
using System;
using System.Threading.Tasks;

namespace WStandardLibrary.Network.Socket.TCP
{
    using System.Net.Sockets;

    public class SocketClient : SocketBase
    {
        public event EventHandler<ConnectionAttemptResultEventArgs> ConnectionAttemptResult;

        public SocketClient()
        {
        }

        internal SocketClient(System.Net.Sockets.Socket acceptedSocket)
        {
            Attach(acceptedSocket);
        }

        /// <summary>
        /// Resolves the name and connects in the background, then raises ConnectionAttemptResult.
        /// </summary>
        public void Connect(string hostname, ushort port)
        {
            Task.Run(() =>
            {
                var socket = new System.Net.Sockets.Socket(SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    if (string.IsNullOrWhiteSpace(hostname)) throw new ArgumentException("No host name was given.");
                    socket.Connect(hostname, port);
                }
                catch (Exception e) when (e is SocketException || e is ArgumentException)
                {
                    socket.Dispose();
                    raiseConnectionAttemptResult(ConnectionAttemptResultTypes.Failed, e.Message);
                    return;
                }
                Attach(socket);
                raiseConnectionAttemptResult(ConnectionAttemptResultTypes.Succes, "");
            });
        }

        void raiseConnectionAttemptResult(ConnectionAttemptResultTypes result, string message)
        {
            if (ConnectionAttemptResult != null) ConnectionAttemptResult(this, new ConnectionAttemptResultEventArgs(result, message));
        }
    }

    public enum ConnectionAttemptResultTypes
    {
        Succes,
        Failed
    }

    public class ConnectionAttemptResultEventArgs : EventArgs
    {
        public ConnectionAttemptResultEventArgs(ConnectionAttemptResultTypes connectionAttemptResult, string message)
        {
            ConnectionAttemptResult = connectionAttemptResult;
            Message = message;
        }

        public ConnectionAttemptResultTypes ConnectionAttemptResult { get; private set; }

        public string Message { get; private set; }
    }
}
