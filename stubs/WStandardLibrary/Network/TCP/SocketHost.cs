// Replaces the maker's WStandardLibrary, which is not available: listens for TCP connections.
using System;
using System.Threading;

namespace WStandardLibrary.Network.Socket.TCP
{
    using System.Net.Sockets;

    public class SocketHost
    {
        TcpListener listener;

        public event EventHandler<SocketBindingAttemptResultEventArgs> BindingAttemptResult;
        public event EventHandler<NewClientConnectedEventArgs> NewClientConnected;

        /// <summary>
        /// IPv4v6 is the only type: the listener takes IPv4 and IPv6 where the system has IPv6.
        /// </summary>
        public SocketHost(IPTypes ipType)
        {
        }

        /// <summary>
        /// Binds the port now and accepts connections in the background until StopListening.
        /// </summary>
        public void Listen(ushort port)
        {
            StopListening();
            var newListener = TcpListener.Create(port);
            try
            {
                newListener.Start();
            }
            catch (SocketException e)
            {
                if (BindingAttemptResult != null) BindingAttemptResult(this, new SocketBindingAttemptResultEventArgs(BindingAttemptResultTypes.Failed, e.Message));
                return;
            }
            listener = newListener;
            var thread = new Thread(() => accept(newListener));
            thread.IsBackground = true;
            thread.Start();
        }

        public void StopListening()
        {
            var oldListener = Interlocked.Exchange(ref listener, null);
            if (oldListener != null) oldListener.Stop();
        }

        void accept(TcpListener acceptingListener)
        {
            try
            {
                while (true)
                {
                    var client = new SocketClient(acceptingListener.AcceptSocket());
                    if (NewClientConnected != null) NewClientConnected(this, new NewClientConnectedEventArgs(client));
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // StopListening ended the listener.
            }
        }
    }

    public enum BindingAttemptResultTypes
    {
        Failed
    }

    public class SocketBindingAttemptResultEventArgs : EventArgs
    {
        public SocketBindingAttemptResultEventArgs(BindingAttemptResultTypes result, string message)
        {
            Result = result;
            Message = message;
        }

        public BindingAttemptResultTypes Result { get; private set; }

        public string Message { get; private set; }
    }

    public class NewClientConnectedEventArgs : EventArgs
    {
        public NewClientConnectedEventArgs(SocketClient newClient)
        {
            NewClient = newClient;
        }

        public SocketClient NewClient { get; private set; }
    }
}
