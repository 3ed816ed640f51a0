using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Crestron.SimplSharp.CrestronSockets;
using Zenvatix.Licensing;

namespace telbetia
{
    /// <summary>
    /// Client side of pair-verify: M1 (our ephemeral key), M2 from the box (its key and its signed
    /// identifier), M3 (our signed identifier), M4 (done). The manifest gives our identifier and
    /// Ed25519 seed, and the identifier the named box must present (a box missing from the manifest
    /// presents none that matches).
    /// </summary>
    internal sealed class PairingSession
    {
        internal enum PairingState
        {
            M1,
            M3,
            Success,
            BadIdentifier,
            Failed
        }

        const int TlvIdentifier = 0x01;
        const int TlvPublicKey = 0x03;
        const int TlvEncryptedData = 0x05;
        const int TlvState = 0x06;
        const int TlvError = 0x07;
        const int TlvSignature = 0x0A;

        readonly PairingKeys _keys = new PairingKeys();
        readonly RemoteCredentials _device;
        byte[] _verifyData;

        public PairingState State { get; private set; }

        public PairingSession(string boxName, LicenceManifest manifest)
        {
            _device = manifest.FindDevice(boxName);
            _keys.SetClientId(new Guid(manifest.Client.GUID));
            _keys.SetSigningSeed(HexEncoder.HexStringToByteArray(manifest.Client.PrivateKey));
            if (_device != null)
            {
                _keys.SetDeviceId(new Guid(_device.GUID));
                _keys.SetPeerPublicKey(HexEncoder.HexStringToByteArray(_device.PublicKey));
            }
            _keys.GenerateKeyPair();
            State = PairingState.M1;
        }

        /// <summary>
        /// The whole frame to send in the current state: M1 as PV_Start, M3 as PV_Next.
        /// </summary>
        public byte[] GetResponse()
        {
            var message = new Dictionary<string, object>();
            if (State == PairingState.M1)
            {
                message.Add("_pd", Tlv8.Encode(new List<Tlv8Item> { Chunk(TlvState, new byte[] { 1 }), Chunk(TlvPublicKey, _keys.GetPublicKey()) }));
                message.Add("_auTy", 4);
                return CompanionFramer.WrapFrame(CompanionFramer.FrameType.PV_Start, OpackSerializer.Encode(message));
            }

            message.Add("_pd", _verifyData);
            return CompanionFramer.WrapFrame(CompanionFramer.FrameType.PV_Next, OpackSerializer.Encode(message));
        }

        public void ProcessMessage(byte[] payload)
        {
            var message = (Dictionary<string, object>)OpackSerializer.Decode(payload);
            var records = Tlv8.Decode((byte[])message["_pd"]);

            if (Tlv8.GetBytes(records, TlvError) != null)
            {
                State = PairingState.Failed;
                return;
            }

            switch (Tlv8.GetByte(records, TlvState, 0))
            {
                case 2:
                    ProcessM2(records);
                    break;
                case 4:
                    State = State == PairingState.M3 ? PairingState.Success : PairingState.Failed;
                    break;
                default:
                    State = PairingState.Failed;
                    break;
            }
        }

        void ProcessM2(List<Tlv8Item> records)
        {
            _keys.SetPeerEphemeralKey(Tlv8.GetBytes(records, TlvPublicKey));
            _keys.DeriveEncryptionKey();

            List<Tlv8Item> inner;
            try
            {
                inner = Tlv8.Decode(_keys.Decrypt(Tlv8.GetBytes(records, TlvEncryptedData), Encoding.UTF8.GetBytes("PV-Msg02")));
            }
            catch (CryptographicException)
            {
                State = PairingState.Failed;
                return;
            }

            var identifier = Encoding.UTF8.GetString(Tlv8.GetBytes(inner, TlvIdentifier) ?? new byte[0]);
            if (_device == null || !string.Equals(identifier, _device.GUID, StringComparison.OrdinalIgnoreCase))
            {
                State = PairingState.BadIdentifier;
                return;
            }

            if (!_keys.VerifySignature(Tlv8.GetBytes(inner, TlvSignature)))
            {
                State = PairingState.Failed;
                return;
            }

            _keys.CreateSignature();
            var clientId = Encoding.UTF8.GetBytes(_keys.GetClientId().ToString());
            var signed = Tlv8.Encode(new List<Tlv8Item> { Chunk(TlvIdentifier, clientId), Chunk(TlvSignature, _keys.GetSignature()) });
            _verifyData = Tlv8.Encode(new List<Tlv8Item> { Chunk(TlvState, new byte[] { 3 }), Chunk(TlvEncryptedData, _keys.Encrypt(signed, Encoding.UTF8.GetBytes("PV-Msg03"))) });
            State = PairingState.M3;
        }

        /// <summary>
        /// The X25519 shared secret that the session keys are derived from.
        /// </summary>
        public byte[] GetSharedSecret()
        {
            return _keys.GetSharedSecret();
        }

        static Tlv8Item Chunk(int type, byte[] value)
        {
            return new Tlv8Item { Type = type, Size = value.Length, Value = value };
        }
    }

    /// <summary>
    /// Sends the session's frames on the verified TCP link.
    /// </summary>
    internal sealed class SocketTransport : ITransport
    {
        readonly TCPClient _client;

        public SocketTransport(TCPClient client)
        {
            _client = client;
        }

        public void SendAsync(byte[] data)
        {
            _client.SendData(data, data.Length);
        }

        public bool IsConnected()
        {
            return _client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED;
        }
    }
}
