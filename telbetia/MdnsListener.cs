using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Crestron.SimplSharp.Reflection;

namespace telbetia
{
    internal static class MdnsListener
    {
        static EventHandler<ServiceRecord> _serviceFound;

        static byte[] _buffer;
        static UDPServer _server;
        static CCriticalSection _serverSending = new CCriticalSection();
        static bool _serverIsRunning = false;
        static bool _firstLocation = false;
        static CTimer _timer;
        static readonly byte[] _mdnsPrefix = Encoding.ASCII.GetBytes("companion-link");
        static byte[] _localMac;

        static EventHandler<MdnsLogEventArgs> _log;

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void AddServiceListener(EventHandler<ServiceRecord> handler)
        {
            _serviceFound += handler;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void RemoveServiceListener(EventHandler<ServiceRecord> handler)
        {
            _serviceFound -= handler;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void AddLogListener(EventHandler<MdnsLogEventArgs> handler)
        {
            _log += handler;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void RemoveLogListener(EventHandler<MdnsLogEventArgs> handler)
        {
            _log -= handler;
        }

        internal sealed class MdnsLogEventArgs : EventArgs
        {
            string _message;

            public MdnsLogEventArgs() { }

            public string GetMessage() { return _message; }
            public void SetMessage(string message) { _message = message; }
        }

        static void ServerDebug(string format, object[] arg)
        {
            var handler = _log;
            if (handler != null) { var evt = new MdnsLogEventArgs(); evt.SetMessage(String.Format(format, arg)); handler(null, evt); }
        }

        //
        // Starts and configures the MDNS responder (sender and listener)
        //

        internal static void Start()
        {
            try
            {
                _serverSending.Enter();

                if (!_serverIsRunning)
                {
                    var guid = CrestronEthernetHelper.GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType.EthernetLANAdapter);
                    var netmac = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, guid);
                    ServerDebug("MdnsListener: Adapter MAC [{0}]", new object[] { netmac });

                    ErrorLog.Notice("Zenvatix Apple TV Support Initialising");
                    ErrorLog.Notice(" Release Build: " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    ErrorLog.Notice(" MAC          : " + netmac);

                    _localMac = new byte[6];

                    try
                    {
                        int i = 0;
                        foreach (var byteString in netmac.Split(':'))
                        {
                            _localMac[i++] = Convert.ToByte(byteString, 16);
                        }
                    }
                    catch
                    {
                        _localMac[0] = 0xDE;
                        _localMac[1] = 0xAD;
                        _localMac[2] = 0xBE;
                        _localMac[3] = 0xEF;
                        _localMac[4] = 0xCA;
                        _localMac[5] = 0xFE;
                    }

                    {
                        var mdnsQueries = new List<string>();
                        mdnsQueries.Add("_companion-link._tcp.local");
                        var mdnsRequest = BuildQuery(mdnsQueries.ToArray());
                        _buffer = mdnsRequest.EncodePacket();

                        ServerDebug("MdnsListener: Initialising...", new object[] { });

                        try
                        {
                            _server = new UDPServer("224.0.0.251", 5353, 4096, EthernetAdapterType.EthernetLANAdapter);
                            _server.EnableUDPServer();
                        }
                        catch (Exception ex)
                        {
                            throw new SocketException("MdnsListener: Unable to create Apple MDNS Listener - " + ex.Message);
                        }

                        SocketErrorCodes status = _server.ReceiveDataAsync(ReceiveData);
                        if (status != SocketErrorCodes.SOCKET_OK && status != SocketErrorCodes.SOCKET_OPERATION_PENDING)
                            throw new SocketException("MdnsListener: Unable to continue with Apple MDNS Listener - " + status.ToString());

                        ServerDebug("MdnsListener: Asynchronous socket receive is ready - starting Bonjour polling", new object[] { });
                        _timer = new CTimer(SendBonjourData, null, 5000, 60000);
                        _serverIsRunning = true;
                    }
                }
            }
            catch (Exception ex) { throw new ApplicationException(string.Format("Apple MdnsListener: CriticalSection early termination - {0}", ex.Message)); }
            finally { _serverSending.Leave(); }
        }

        //
        // Sends a request that asks any living Apple devices to respond if they're still alive
        //

        public static void SendQuery()
        {
            try
            {
                _serverSending.Enter();
                _server.SendData(_buffer, _buffer.Length, "224.0.0.251", 5353);
            }
            catch (Exception ex) { throw new ApplicationException(string.Format("Apple Manual Bonjour Request: CriticalSection early termination - {0}", ex.Message)); }
            finally { _serverSending.Leave(); }
        }

        //
        // Sends a request that asks any living Apple devices to respond if they're still alive
        //

        private static void SendBonjourData(object o)
        {
            try
            {
                _serverSending.Enter();
                _server.SendData(_buffer, _buffer.Length, "224.0.0.251", 5353);
            }
            catch (Exception ex) { throw new ApplicationException(string.Format("Apple MdnsSender: CriticalSection early termination - {0}", ex.Message)); }
            finally { _serverSending.Leave(); }
        }

        //
        // Mdns data has been received (who needs threads - this happens every 60 seconds, receives data, and immediately goes back 
        // into the listener. There's no event or queue handling overhead.
        //

        private static void ReceiveData(UDPServer s, int received)
        {
            try
            {
                if (received > 0 && DnsMessage.ContainsBytes(s.IncomingDataBuffer, received, _mdnsPrefix))
                {
                    var packet = new DnsMessage();

                    if (packet.DecodePacket(s.IncomingDataBuffer, (ushort)received))
                    {
                        var deviceQuery = packet.ServiceInstances("_companion-link._tcp.local");

                        if (deviceQuery != null && deviceQuery.Count > 0 && packet.ContainsService(deviceQuery[0]))
                        {
                            var reportingDevice = new ServiceRecord(deviceQuery[0]);
                            reportingDevice.SetAddress(packet.ServiceIPAddress(deviceQuery[0]));

                            // If a IP address hasn't been reported, then use the IP address of the device that sent us the packet

                            if (reportingDevice.GetAddress() == null)
                                reportingDevice.SetAddress(IPAddress.Parse(s.IPAddressLastMessageReceivedFrom));

                            reportingDevice.SetPort(packet.ServiceIPPort(deviceQuery[0]));
                            reportingDevice.SetTxtRecords(packet.ServiceProperties(deviceQuery[0]));

                            ServerDebug("MdnsListener: '{0}' is reporting a service '{1}:{2}'", new object[] {
                                reportingDevice.GetLabel(),
                                reportingDevice.GetAddress().ToString(),
                                reportingDevice.GetPort() });

                            try
                            {
                                var handler = _serviceFound;
                                if (handler != null) { handler(null, reportingDevice); }
                            }
                            catch (Exception ex)
                            {
                                ServerDebug("MdnsUpdateHandler: Something went wrong in the subscriber! {0}", new object[] { ex.Message });
                            }
                        }
                        else if (!_firstLocation)
                        {
                            ServerDebug("MdnsListener: '{0}' lacks service information", new object[] { s.IPAddressLastMessageReceivedFrom });
                        }
                    }
                    else
                    {
                        ServerDebug("MdnsListener: '{0}' packet decode failed", new object[] { s.IPAddressLastMessageReceivedFrom });
                    }
                }
                else if (received <= 0)
                {
                    ServerDebug("MdnsListener: Zero byte callback - this isn't good", new object[] { });
                }

                _firstLocation = true;
            }
            catch (Exception ex)
            {
                ErrorLog.Error(string.Format("The MDNS listener received a bad packet from '{0}'! '{1}'", s.IPAddressLastMessageReceivedFrom, ex.Message));
            }

            // Wait for the next set of bytes

            _server.ReceiveDataAsync(ReceiveData);
        }

        //
        // This prepares a packet full of data for the purposes of requesting information about an Apple device
        //

        internal static DnsMessage BuildQuery(string[] queries)
        {
            var packet = new DnsMessage();

            foreach (string query in queries)
            {
                packet.DNSQueries.Add(new DnsRecord(DnsMessage.EncodeDomainName(query)));
            }

            var answer = new OptRecord(null);

            var rdata = new byte[8];
            rdata[0] = 0;                                                       // Always zero, OS X weirdness
            rdata[1] = 124;                                                     // Always 124, OS X weirdness
            System.Array.Copy(_localMac, 0, rdata, 2, 6);   // Our MAC address

            answer.Options.Add(new EdnsOption(4, rdata));
            packet.DNSAnswers.Add(answer);

            return packet;
        }
    }
}
