// Replaces the maker's WStandardLibrary, which is not available: messages of (identifier, data)
// over one connection, each sent as a frame of the two lengths, the identifier and the data.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace WStandardLibrary.Network.Socket
{
    public class VirtualPacketSocket
    {
        readonly SocketBase socket;
        readonly object sendLock = new object();

        public event EventHandler<VirtualPacketReceivedEventArgs> VirtualPacketReceived;

        public VirtualPacketSocket(SocketBase socket)
        {
            this.socket = socket;
        }

        public bool IsConnected
        {
            get { return socket.IsConnected; }
        }

        public void Send(byte[] data, string identifier)
        {
            var identifierBytes = Encoding.UTF8.GetBytes(identifier);
            var frame = new byte[8 + identifierBytes.Length + data.Length];
            BitConverter.GetBytes(identifierBytes.Length).CopyTo(frame, 0);
            BitConverter.GetBytes(data.Length).CopyTo(frame, 4);
            identifierBytes.CopyTo(frame, 8);
            data.CopyTo(frame, 8 + identifierBytes.Length);
            string failure = null;
            lock (sendLock)
            {
                if (!IsConnected) return;
                try { socket.Stream.Write(frame, 0, frame.Length); }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException) { failure = e.Message; }
            }
            // Outside the lock: Disconnected handlers may wait for the UI thread, which may be sending.
            if (failure != null) socket.Close(failure);
        }

        public void BeginReceiving()
        {
            var thread = new Thread(receive);
            thread.IsBackground = true;
            thread.Start();
        }

        void receive()
        {
            string reason = "The remote host closed the connection.";
            try
            {
                var lengths = new byte[8];
                while (true)
                {
                    socket.Stream.ReadExactly(lengths);
                    var identifier = new byte[BitConverter.ToInt32(lengths, 0)];
                    var data = new byte[BitConverter.ToInt32(lengths, 4)];
                    socket.Stream.ReadExactly(identifier);
                    socket.Stream.ReadExactly(data);
                    if (VirtualPacketReceived != null) VirtualPacketReceived(this, new VirtualPacketReceivedEventArgs(Encoding.UTF8.GetString(identifier), data));
                }
            }
            catch (EndOfStreamException) { }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { reason = e.Message; }
            socket.Close(reason);
        }
    }

    public class VirtualPacketReceivedEventArgs : EventArgs
    {
        public VirtualPacketReceivedEventArgs(string identifier, byte[] receivedData)
        {
            Identifier = identifier;
            ReceivedData = receivedData;
        }

        public string Identifier { get; private set; }

        public byte[] ReceivedData { get; private set; }
    }

    public class DataReceivedEventArgs : EventArgs
    {
        public DataReceivedEventArgs(byte[] receivedData)
        {
            ReceivedData = receivedData;
        }

        public byte[] ReceivedData { get; private set; }
    }
}
