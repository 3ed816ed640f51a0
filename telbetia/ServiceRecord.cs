using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;

namespace telbetia
{
    internal sealed class ServiceRecord : EventArgs, IEquatable<ServiceRecord>
    {
        string _label;
        string _domain;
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
            return _label;
        }

        void SetLabel(string label)
        {
            _label = label;
        }

        public string GetDomain()
        {
            return _domain;
        }

        void SetDomain(string domain)
        {
            _domain = domain;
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
