// Stand-in for the Crestron processor's SIMPL# sockets (Crestron.SimplSharp.CrestronSockets), on .NET sockets.
using System;
using System.Net.Sockets;

namespace Crestron.SimplSharp.CrestronSockets
{
    public class IPAddress : System.Net.IPAddress
    {
        public IPAddress(byte[] address) : base(address) { }
        public static new IPAddress Parse(string ipString) { return new IPAddress(System.Net.IPAddress.Parse(ipString).GetAddressBytes()); }
    }

    public class IPEndPoint : System.Net.IPEndPoint
    {
        public IPEndPoint(IPAddress address, int port) : base(address, port) { }
    }

    public class SocketException : Exception
    {
        public SocketException(string message) : base(message) { }
    }

    public enum SocketErrorCodes { SOCKET_OK, SOCKET_OPERATION_PENDING, SOCKET_CONNECTION_FAILED, SOCKET_NOT_CONNECTED, SOCKET_INVALID_STATE }

    public enum SocketStatus { SOCKET_STATUS_NO_CONNECT, SOCKET_STATUS_WAITING, SOCKET_STATUS_CONNECTED, SOCKET_STATUS_CONNECT_FAILED, SOCKET_STATUS_BROKEN_REMOTELY, SOCKET_STATUS_LINK_LOST }

    public delegate void UDPServerReceiveDataEventHandler(UDPServer server, int numberOfBytesReceived);

    /// <summary>A UDP socket on the given port; a multicast address is joined as a group.</summary>
    public class UDPServer : IDisposable
    {
        readonly System.Net.IPAddress _address;
        readonly int _port;
        Socket _socket;

        public UDPServer(string addressToAcceptConnectionFrom, int portNumber, int bufferSize, EthernetAdapterType adapter)
        {
            _address = System.Net.IPAddress.Parse(addressToAcceptConnectionFrom);
            _port = portNumber;
            IncomingDataBuffer = new byte[bufferSize];
        }

        public byte[] IncomingDataBuffer { get; private set; }
        public string IPAddressLastMessageReceivedFrom { get; private set; }

        public SocketErrorCodes EnableUDPServer()
        {
            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _socket.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any, _port));
            var first = _address.GetAddressBytes()[0];
            if (first >= 224 && first < 240)
                _socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(_address));
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes ReceiveDataAsync(UDPServerReceiveDataEventHandler callback)
        {
            Processor.StartThread(() =>
            {
                System.Net.EndPoint from = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                var received = _socket.ReceiveFrom(IncomingDataBuffer, ref from);
                IPAddressLastMessageReceivedFrom = ((System.Net.IPEndPoint)from).Address.ToString();
                callback(this, received);
            }, "UDPServer receive");
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public SocketErrorCodes SendData(byte[] data, int dataLength, string ipAddress, int port)
        {
            _socket.SendTo(data, dataLength, SocketFlags.None, new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ipAddress), port));
            return SocketErrorCodes.SOCKET_OK;
        }

        public void Dispose() { if (_socket != null) _socket.Dispose(); }
    }

    public delegate void TCPClientSocketStatusChangeEventHandler(TCPClient client, SocketStatus clientSocketStatus);
    public delegate void TCPClientReceiveCallback(TCPClient client, int numberOfBytesReceived, object userSpecifiedObject);

    /// <summary>A TCP client; status changes are raised on the thread that causes them.</summary>
    public class TCPClient : IDisposable
    {
        readonly IPEndPoint _endPoint;
        Socket _socket;

        public TCPClient(IPEndPoint endPointToConnectTo, int bufferSize)
        {
            _endPoint = endPointToConnectTo;
            IncomingDataBuffer = new byte[bufferSize];
        }

        public event TCPClientSocketStatusChangeEventHandler SocketStatusChange;
        public byte[] IncomingDataBuffer { get; private set; }
        public SocketStatus ClientStatus { get; private set; }

        void SetStatus(SocketStatus status)
        {
            ClientStatus = status;
            var handler = SocketStatusChange;
            if (handler != null) handler(this, status);
        }

        public SocketErrorCodes ConnectToServer()
        {
            try
            {
                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _socket.Connect(_endPoint);
            }
            catch (System.Net.Sockets.SocketException)
            {
                SetStatus(SocketStatus.SOCKET_STATUS_CONNECT_FAILED);
                return SocketErrorCodes.SOCKET_CONNECTION_FAILED;
            }
            SetStatus(SocketStatus.SOCKET_STATUS_CONNECTED);
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes DisconnectFromServer()
        {
            _socket.Close();
            SetStatus(SocketStatus.SOCKET_STATUS_NO_CONNECT);
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes ReceiveDataAsync(TCPClientReceiveCallback callback, object userObject)
        {
            var socket = _socket;
            if (ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED)
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            Processor.StartThread(() =>
            {
                int received;
                try { received = socket.Receive(IncomingDataBuffer); }
                catch (Exception) { received = 0; }
                if (received <= 0 && socket == _socket && ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
                    SetStatus(SocketStatus.SOCKET_STATUS_BROKEN_REMOTELY);
                callback(this, received, userObject);
            }, "TCPClient receive");
            return SocketErrorCodes.SOCKET_OPERATION_PENDING;
        }

        public SocketErrorCodes SendData(byte[] dataToSend, int lengthToSend)
        {
            try { _socket.Send(dataToSend, lengthToSend, SocketFlags.None); }
            catch (Exception) { return SocketErrorCodes.SOCKET_NOT_CONNECTED; }
            return SocketErrorCodes.SOCKET_OK;
        }

        public void Dispose() { if (_socket != null) _socket.Dispose(); }
    }
}
