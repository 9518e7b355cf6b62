// Stand-in for the ChahoFW framework's TCP client, which can't be had here: a thin layer over
// System.Net.Sockets.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ChahoFW.Comm.Tcp
{
    public class TcpClient
    {
        private System.Net.Sockets.TcpClient _Client;
        private NetworkStream _Stream;

        public IPAddress RemoteAddress { get; set; }
        public int RemotePort { get; set; }
        /// <summary>
        /// TimeSpan.Zero means no time limit.
        /// </summary>
        public TimeSpan SocketSendTimeout { get; set; }
        public TimeSpan SocketReceiveTimeout { get; set; }
        public int SocketSendBufferSize { get; set; }
        public int SocketReceiveBufferSize { get; set; }

        public int Available => _Client.Available;

        /// <summary>
        /// Throws when the remote end can't be reached.
        /// </summary>
        public void Connect()
        {
            _Client = new System.Net.Sockets.TcpClient(RemoteAddress.AddressFamily)
            {
                SendTimeout = (int)SocketSendTimeout.TotalMilliseconds,
                ReceiveTimeout = (int)SocketReceiveTimeout.TotalMilliseconds,
                SendBufferSize = SocketSendBufferSize,
                ReceiveBufferSize = SocketReceiveBufferSize,
            };
            _Client.Connect(RemoteAddress, RemotePort);
            _Stream = _Client.GetStream();
        }

        public void Disconnect()
        {
            _Client?.Close();
            _Client = null;
            _Stream = null;
        }

        public Task WriteAsync(byte[] data)
        {
            return _Stream.WriteAsync(data, 0, data.Length);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return _Stream.Read(buffer, offset, count);
        }
    }
}
