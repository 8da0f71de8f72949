// Stand-in for the Tftp.Net package, which is not served here: a TFTP server for read requests (RFC 1350),
// with only the members that Device_Update calls.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tftp.Net
{
    public delegate void TftpServerEventHandler(ITftpTransfer transfer, EndPoint client);
    public delegate void TftpEventHandler(ITftpTransfer transfer);
    public delegate void TftpProgressHandler(ITftpTransfer transfer, TftpTransferProgress progress);
    public delegate void TftpErrorHandler(ITftpTransfer transfer, TftpTransferError error);

    public interface ITftpTransfer
    {
        event TftpEventHandler OnFinished;
        event TftpProgressHandler OnProgress;
        event TftpErrorHandler OnError;
        void Start(Stream data);
    }

    public class TftpTransferProgress
    {
        public long TransferredBytes { get; }
        public long TotalBytes { get; }

        public TftpTransferProgress(long transferred, long total)
        {
            TransferredBytes = transferred;
            TotalBytes = total;
        }
    }

    public class TftpTransferError
    {
        public string Message { get; }

        public TftpTransferError(string message)
        {
            Message = message;
        }

        public override string ToString() => Message;
    }

    public class TftpServer : IDisposable
    {
        public event TftpServerEventHandler OnReadRequest;
        private readonly Socket _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private readonly IPAddress _address;

        public TftpServer(IPAddress address, int port)
        {
            _address = address;
            _socket.Bind(new IPEndPoint(address, port));
        }

        public void Start()
        {
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            var buffer = new byte[516];
            try
            {
                while (true)
                {
                    EndPoint client = new IPEndPoint(IPAddress.Any, 0);
                    int length = _socket.ReceiveFrom(buffer, ref client);
                    // The file name, mode and any options in the request are ignored, so every
                    // transfer sends 512-byte blocks, whereas Tftp.Net gives the transfer the
                    // requested file name and negotiates block size and transfer size options.
                    if (length < 4 || buffer[1] != 1) continue; // only read requests are served
                    var transfer = new ReadTransfer(_address, (IPEndPoint)client);
                    OnReadRequest?.Invoke(transfer, client);
                    transfer.Run();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            _socket.Close();
        }
    }

    internal class ReadTransfer : ITftpTransfer
    {
        public event TftpEventHandler OnFinished;
        public event TftpProgressHandler OnProgress;
        public event TftpErrorHandler OnError;
        /// <summary>
        /// The retry count here and the one-second receive timeout are fixed, unlike Tftp.Net,
        /// where each transfer has RetryCount and RetryTimeout properties that callers can set.
        /// </summary>
        private const int Retries = 5;
        private readonly Socket _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private readonly IPEndPoint _client;
        private Stream _data;

        public ReadTransfer(IPAddress local, IPEndPoint client)
        {
            _client = client;
            _socket.Bind(new IPEndPoint(local, 0)); // a new port for each transfer, as RFC 1350 asks
            _socket.ReceiveTimeout = 1000;
        }

        // The transfer runs once the read request handler has returned, so handlers attached after Start get every event.
        public void Start(Stream data)
        {
            _data = data;
        }

        internal void Run()
        {
            if (_data != null) new Thread(Send) { IsBackground = true }.Start();
        }

        private void Send()
        {
            var block = new byte[516];
            var ack = new byte[516];
            long total = _data.Length, sent = 0;
            try
            {
                for (ushort number = 1; ; number++)
                {
                    int length = _data.Read(block, 4, 512);
                    block[1] = 3;
                    block[2] = (byte)(number >> 8);
                    block[3] = (byte)number;
                    if (!SendUntilAcknowledged(block, 4 + length, number, ack))
                    {
                        Fail("Timed out waiting for an acknowledgement", true);
                        return;
                    }
                    if (ack[1] == 5)
                    {
                        Fail(Encoding.ASCII.GetString(ack, 4, 512).Split('\0')[0], false);
                        return;
                    }
                    sent += length;
                    OnProgress?.Invoke(this, new TftpTransferProgress(sent, total));
                    if (length < 512) break;
                }
                OnFinished?.Invoke(this);
            }
            finally
            {
                _data.Dispose();
                _socket.Close();
            }
        }

        // Sends one DATA packet, resending it on time-out, until its ACK or an ERROR arrives.
        private bool SendUntilAcknowledged(byte[] packet, int length, ushort number, byte[] reply)
        {
            for (int attempt = 0; attempt < Retries; attempt++)
            {
                _socket.SendTo(packet, length, SocketFlags.None, _client);
                try
                {
                    while (true)
                    {
                        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        int got = _socket.ReceiveFrom(reply, ref from);
                        if (!from.Equals(_client) || got < 4) continue;
                        if (reply[1] == 5 || (reply[1] == 4 && reply[2] == (byte)(number >> 8) && reply[3] == (byte)number))
                            return true;
                    }
                }
                catch (SocketException) { }
            }
            return false;
        }

        private void Fail(string message, bool tellClient)
        {
            if (tellClient)
            {
                var text = Encoding.ASCII.GetBytes(message);
                var packet = new byte[5 + text.Length];
                packet[1] = 5;
                text.CopyTo(packet, 4);
                _socket.SendTo(packet, _client);
            }
            OnError?.Invoke(this, new TftpTransferError(message));
        }
    }
}
