using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;

namespace telbetia
{
    internal sealed class ServiceRecord : EventArgs, IEquatable<ServiceRecord>
    {
        string _name;
        string _service;
        ushort _port;
        IPAddress _ip;
        Dictionary<string, string> _properties;

        public ServiceRecord(string name) { SetFullName(name); }

        public string GetFullName()
        {
            if (string.IsNullOrEmpty(GetLabel()))
            {
                return GetDomain();
            }

            return (GetLabel() + '.' + GetDomain());
        }

        public void SetFullName(string name)
        {
            int pos = name.IndexOf('.');

            if (pos >= 0)
            {
                SetLabel(name.Substring(0, pos));
                SetDomain(name.Substring(pos + 1));
            }
            else
            {
                SetLabel(string.Empty);
                SetDomain(name);
            }
        }

        public string GetLabel()
        {
            return _name;
        }

        void SetLabel(string name)
        {
            _name = name;
        }

        public string GetDomain()
        {
            return _service;
        }

        void SetDomain(string service)
        {
            _service = service;
        }

        public ushort GetPort()
        {
            return _port;
        }

        public void SetPort(ushort port)
        {
            _port = port;
        }

        public IPAddress GetAddress()
        {
            return _ip;
        }

        public void SetAddress(IPAddress address)
        {
            _ip = address;
        }

        public Dictionary<string, string> GetTxtRecords()
        {
            return _properties;
        }

        public void SetTxtRecords(Dictionary<string, string> props)
        {
            _properties = props;
        }

        public bool Equals(ServiceRecord other)
        {
            return ((GetPort().Equals(other.GetPort())) && (GetAddress().Equals(other.GetAddress())));
        }

        public int GetServiceHash(ServiceRecord other)
        {
            return other.GetPort().GetHashCode() + other.GetAddress().GetHashCode();
        }
    }
}
