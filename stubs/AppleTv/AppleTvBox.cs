// Stand-in for the streaming box (a device): answers the mDNS query for its companion-link service, accepts
// the TCP link, does the box's side of pair-verify with its own Ed25519 key (checking the client's M3
// signature with BouncyCastle against the client key of the licence manifest), answers session requests and
// sends the events the client handles. It keeps an app list, a text field, a power state and one now-playing
// item with a small image, and logs what it receives.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Claunia.PropertyList;
using Makaretu.Dns;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Security;
using telbetia;

namespace AppleTvStandIn
{
    public sealed class AppleTvBox : IDisposable
    {
        const string Service = "_companion-link._tcp.local";
        static readonly IPAddress MdnsGroup = IPAddress.Parse("224.0.0.251");

        readonly string _name;
        readonly string _identifier;
        readonly Ed25519PrivateKeyParameters _key;
        readonly Ed25519PublicKeyParameters _clientKey;
        readonly TcpListener _listener = new TcpListener(IPAddress.Any, 0);
        readonly Socket _mdns = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        readonly object _sync = new object();
        readonly Stopwatch _played = new Stopwatch();
        Session _session;
        ulong _eventId = 1UL << 32;

        public readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
        public readonly Dictionary<string, string> Apps = new Dictionary<string, string>
        {
            { "com.apple.TVShows", "TV Shows" }, { "com.apple.TVWatchList", "TV" }, { "com.apple.TVMusic", "Music" },
            { "com.netflix.Netflix", "Netflix" }, { "com.apple.TVSettings", "Settings" }
        };
        public readonly byte[] Image;
        public string Text = string.Empty;
        public int Power = 3;
        public bool Playing = true;

        /// <param name="keyFile">JSON with the box's "identifier" and Ed25519 "privateKey" seed (hex).</param>
        /// <param name="manifestFile">The licence.json whose client key signs the client's M3.</param>
        public AppleTvBox(string name, string keyFile, string manifestFile)
        {
            _name = name;
            var key = JObject.Parse(File.ReadAllText(keyFile));
            _identifier = (string)key["identifier"];
            _key = new Ed25519PrivateKeyParameters(Convert.FromHexString((string)key["privateKey"]), 0);
            var manifest = JObject.Parse(File.ReadAllText(manifestFile));
            _clientKey = new Ed25519PrivateKeyParameters(Convert.FromHexString((string)manifest["client"]["privateKey"]), 0).GeneratePublicKey();
            Image = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(keyFile)), "nowplaying.jpg"));
            _played.Start();
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public void Start()
        {
            _mdns.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _mdns.Bind(new IPEndPoint(IPAddress.Any, 5353));
            _mdns.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(MdnsGroup));
            _listener.Start();
            Background(AnswerQueries);
            Background(AcceptLinks);
            Write("'{0}' ({1}) on port {2}", _name, _identifier, Port);
        }

        void Write(string format, params object[] args)
        {
            var line = string.Format(format, args);
            Log.Enqueue(line);
            Console.WriteLine("[box] " + line);
        }

        static void Background(Action action)
        {
            new Thread(() => { try { action(); } catch (ObjectDisposedException) { } catch (SocketException) { } }) { IsBackground = true }.Start();
        }

        static IPAddress OwnAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                .First(a => a.AddressFamily == AddressFamily.InterNetwork);
        }

        void AnswerQueries()
        {
            var buffer = new byte[9000];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                var length = _mdns.ReceiveFrom(buffer, ref from);
                var query = new Message();
                try { query.Read(buffer, 0, length); }
                catch (Exception) { continue; }
                if (!query.IsQuery || !query.Questions.Any(q => q.Name == Service))
                    continue;

                var instance = new DomainName(_name + "." + Service);
                var host = new DomainName(_name.Replace(' ', '-') + ".local");
                var response = new Message { QR = true, AA = true };
                response.Answers.Add(new PTRRecord { Name = Service, DomainName = instance });
                response.Answers.Add(new SRVRecord { Name = instance, Port = (ushort)Port, Target = host });
                response.Answers.Add(new TXTRecord { Name = instance, Strings = new List<string> { "rpMd=AppleTV6,2", "rpVr=715.2" } });
                response.Answers.Add(new ARecord { Name = host, Address = OwnAddress() });
                var bytes = response.ToByteArray();
                _mdns.SendTo(bytes, new IPEndPoint(MdnsGroup, 5353));
                Write("mDNS query from {0} answered", ((IPEndPoint)from).Address);
            }
        }

        void AcceptLinks()
        {
            while (true)
            {
                var client = _listener.AcceptTcpClient();
                Background(() => new Session(this, client).Run());
            }
        }

        static byte[] Frame(int type, byte[] payload)
        {
            return CompanionFramer.WrapFrame((CompanionFramer.FrameType)type, payload);
        }

        static byte[] Tlv(params object[] items)
        {
            var list = new List<Tlv8Item>();
            for (var i = 0; i < items.Length; i += 2)
                list.Add(new Tlv8Item { Type = (int)items[i], Value = (byte[])items[i + 1], Size = ((byte[])items[i + 1]).Length });
            return Tlv8.Encode(list);
        }

        static byte[] Hkdf(byte[] secret, string salt, string info)
        {
            return HKDF.DeriveKey(HashAlgorithmName.SHA512, secret, 32, Encoding.UTF8.GetBytes(salt), Encoding.UTF8.GetBytes(info));
        }

        static byte[] Nonce(string text)
        {
            var nonce = new byte[12];
            Encoding.ASCII.GetBytes(text).CopyTo(nonce, 4);
            return nonce;
        }

        static byte[] Join(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }

        sealed class Session
        {
            readonly AppleTvBox _box;
            readonly TcpClient _client;
            readonly NetworkStream _stream;
            readonly byte[] _ephemeral = new byte[32];
            readonly byte[] _ephemeralPublic = new byte[32];
            byte[] _clientEphemeral, _secret, _verifyKey, _readKey, _writeKey, _textSession;
            ulong _in, _out;

            public Session(AppleTvBox box, TcpClient client)
            {
                _box = box;
                _client = client;
                _stream = client.GetStream();
            }

            public void Run()
            {
                _box.Write("link from {0}", _client.Client.RemoteEndPoint);
                var header = new byte[4];
                try
                {
                    while (Read(header))
                    {
                        var payload = new byte[(header[1] << 16) | (header[2] << 8) | header[3]];
                        if (!Read(payload))
                            break;
                        switch (header[0])
                        {
                            case 0x05: VerifyStart(payload); break;
                            case 0x06: VerifyFinish(payload); break;
                            case 0x08: Receive(header, payload); break;
                        }
                    }
                }
                catch (IOException) { }
                _box.Write("link closed");
                lock (_box._sync) if (_box._session == this) _box._session = null;
                _client.Dispose();
            }

            bool Read(byte[] buffer)
            {
                for (var at = 0; at < buffer.Length;)
                {
                    var n = _stream.Read(buffer, at, buffer.Length - at);
                    if (n == 0) return false;
                    at += n;
                }
                return true;
            }

            void Send(byte[] frame)
            {
                lock (this) _stream.Write(frame, 0, frame.Length);
            }

            static List<Tlv8Item> PairingData(byte[] payload)
            {
                return Tlv8.Decode((byte[])((Dictionary<string, object>)OpackSerializer.Decode(payload))["_pd"]);
            }

            static byte[] PairingFrame(byte[] tlv)
            {
                return Frame(0x06, OpackSerializer.Encode(new Dictionary<string, object> { { "_pd", tlv } }));
            }

            void VerifyStart(byte[] payload)
            {
                _clientEphemeral = Tlv8.GetBytes(PairingData(payload), 0x03);
                X25519.GeneratePrivateKey(new SecureRandom(), _ephemeral);
                X25519.ScalarMultBase(_ephemeral, 0, _ephemeralPublic, 0);
                _secret = new byte[32];
                X25519.CalculateAgreement(_ephemeral, 0, _clientEphemeral, 0, _secret, 0);
                _verifyKey = Hkdf(_secret, "Pair-Verify-Encrypt-Salt", "Pair-Verify-Encrypt-Info");

                var id = Encoding.UTF8.GetBytes(_box._identifier);
                var signer = new Ed25519Signer();
                signer.Init(true, _box._key);
                var signed = Join(_ephemeralPublic, id, _clientEphemeral);
                signer.BlockUpdate(signed, 0, signed.Length);
                var inner = Tlv(0x01, id, 0x0A, signer.GenerateSignature());
                _box.Write("pair-verify M1 received, sending M2");
                Send(PairingFrame(Tlv(0x06, new byte[] { 2 }, 0x03, _ephemeralPublic, 0x05, Seal(_verifyKey, Nonce("PV-Msg02"), null, inner))));
            }

            void VerifyFinish(byte[] payload)
            {
                List<Tlv8Item> inner;
                try { inner = Tlv8.Decode(Open(_verifyKey, Nonce("PV-Msg03"), null, Tlv8.GetBytes(PairingData(payload), 0x05))); }
                catch (CryptographicException) { inner = null; }
                var verifier = new Ed25519Signer();
                verifier.Init(false, _box._clientKey);
                var ok = inner != null;
                if (ok)
                {
                    var signed = Join(_clientEphemeral, Tlv8.GetBytes(inner, 0x01), _ephemeralPublic);
                    verifier.BlockUpdate(signed, 0, signed.Length);
                    ok = verifier.VerifySignature(Tlv8.GetBytes(inner, 0x0A));
                }
                _box.Write("pair-verify M3 from '{0}': signature {1}", inner == null ? "?" : Encoding.UTF8.GetString(Tlv8.GetBytes(inner, 0x01)), ok ? "valid" : "INVALID");
                if (!ok)
                {
                    Send(PairingFrame(Tlv(0x06, new byte[] { 4 }, 0x07, new byte[] { 2 })));
                    return;
                }
                _readKey = Hkdf(_secret, "", "ClientEncrypt-main");
                _writeKey = Hkdf(_secret, "", "ServerEncrypt-main");
                Send(PairingFrame(Tlv(0x06, new byte[] { 4 })));
                lock (_box._sync) _box._session = this;
            }

            static byte[] Seal(byte[] key, byte[] nonce, byte[] aad, byte[] data)
            {
                var output = new byte[data.Length + 16];
                using (var cipher = new ChaCha20Poly1305(key))
                    cipher.Encrypt(nonce, data, output.AsSpan(0, data.Length), output.AsSpan(data.Length), aad);
                return output;
            }

            static byte[] Open(byte[] key, byte[] nonce, byte[] aad, byte[] data)
            {
                var output = new byte[data.Length - 16];
                using (var cipher = new ChaCha20Poly1305(key))
                    cipher.Decrypt(nonce, data.AsSpan(0, output.Length), data.AsSpan(output.Length), output, aad);
                return output;
            }

            static byte[] Counter(ulong count)
            {
                var nonce = new byte[12];
                BitConverter.GetBytes(count).CopyTo(nonce, 0);
                return nonce;
            }

            public void SendMessage(Dictionary<string, object> message)
            {
                lock (this)
                {
                    var data = OpackSerializer.Encode(message);
                    var length = data.Length + 16;
                    var header = new byte[] { 0x08, (byte)(length >> 16), (byte)(length >> 8), (byte)length };
                    Send(Join(header, Seal(_writeKey, Counter(_out++), header, data)));
                }
            }

            public void SendEvent(string name, Dictionary<string, object> content)
            {
                ulong id;
                lock (_box._sync) id = _box._eventId++;
                SendMessage(new Dictionary<string, object> { { "_i", name }, { "_x", id }, { "_t", 1 }, { "_c", content } });
            }

            void Receive(byte[] header, byte[] payload)
            {
                var message = (Dictionary<string, object>)OpackSerializer.Decode(Open(_readKey, Counter(_in++), header, payload));
                var name = (string)message["_i"];
                var content = message.ContainsKey("_c") ? message["_c"] as Dictionary<string, object> : null;
                var reply = _box.Handle(this, name, content ?? new Dictionary<string, object>());
                if (Convert.ToInt32(message["_t"]) == 2)
                    SendMessage(new Dictionary<string, object> { { "_x", message["_x"] }, { "_t", 3 }, { "_c", reply } });
            }

            public byte[] TextArchive()
            {
                _textSession = Guid.NewGuid().ToByteArray();
                return Archive(new NSDictionary { { "sessionUUID", new UID(1) }, { "documentState", new UID(3) } },
                    new NSDictionary { { "NS.uuidbytes", new NSData(_textSession) }, { "$class", new UID(2) } },
                    ClassOf("NSUUID"),
                    new NSDictionary { { "docSt", new UID(4) }, { "$class", new UID(6) } },
                    new NSDictionary { { "contextBeforeInput", new UID(5) }, { "$class", new UID(7) } },
                    new NSString(_box.Text),
                    ClassOf("RTIDocumentState"),
                    ClassOf("TIDocumentState"));
            }

            public void ChangeText(byte[] archive)
            {
                var root = (NSDictionary)BinaryPropertyListParser.Parse(archive);
                var objects = (NSArray)root["$objects"];
                Func<NSObject, NSObject> resolve = o => o is UID ? objects[((UID)o).Bytes[0]] : o;
                var operations = (NSDictionary)resolve(((NSDictionary)root["$top"])["textOperations"]);
                var target = ((NSData)((NSDictionary)resolve(operations["targetSessionUUID"]))["NS.uuidbytes"]).Bytes;
                if (_textSession == null || !target.SequenceEqual(_textSession))
                {
                    _box.Write("text change for an unknown input session ignored");
                    return;
                }
                _box.Text = ((NSString)resolve(operations["textToAssert"])).Content;
                _box.Write("text field = \"{0}\"", _box.Text);
            }
        }

        static NSDictionary ClassOf(string name)
        {
            return new NSDictionary { { "$classname", new NSString(name) }, { "$classes", new NSArray(new NSString(name), new NSString("NSObject")) } };
        }

        static byte[] Archive(NSDictionary top, params NSObject[] objects)
        {
            var all = new NSArray(new NSObject[] { new NSString("$null") }.Concat(objects).ToArray());
            return BinaryPropertyListWriter.WriteToArray(new NSDictionary
            {
                { "$version", new NSNumber(100000) }, { "$archiver", new NSString("NSKeyedArchiver") }, { "$top", top }, { "$objects", all }
            });
        }

        byte[] NowPlayingArchive()
        {
            var info = new NSDictionary
            {
                { "identifier", new NSString("com.apple.TVMusic.item-1") }, { "playbackRate", new NSNumber(Playing ? 1.0 : 0.0) },
                { "playbackState", new NSNumber(Playing ? 1 : 2) }, { "imageData", new NSData(Image) }, { "metadata", new UID(2) }
            };
            var metadata = new NSDictionary
            {
                { "title", new NSString("Harbour Lights") }, { "duration", new NSNumber(245.0) },
                { "timeOffset", new NSNumber(Math.Round(_played.Elapsed.TotalSeconds % 245.0)) }
            };
            return Archive(new NSDictionary { { "root", new UID(1) } }, info, metadata);
        }

        void SendNowPlaying(Session session)
        {
            session.SendEvent("NowPlayingInfo", new Dictionary<string, object> { { "NowPlayingInfoKey", NowPlayingArchive() } });
        }

        void SetPower(Session session, int power)
        {
            Power = power;
            session.SendEvent("TVSystemStatus", new Dictionary<string, object> { { "state", power } });
        }

        Dictionary<string, object> Handle(Session session, string name, Dictionary<string, object> content)
        {
            var reply = new Dictionary<string, object>();
            switch (name)
            {
                case "_sessionStart":
                    Write("session started");
                    reply.Add("_sid", new Random().Next(1, int.MaxValue));
                    break;
                case "FetchAttentionState":
                    reply.Add("state", Power);
                    break;
                case "FetchLaunchableApplicationsEvent":
                    Write("app list requested");
                    foreach (var app in Apps) reply.Add(app.Key, app.Value);
                    break;
                case "_interest":
                    Write("interest registered");
                    SendNowPlaying(session);
                    session.SendEvent("_tiStarted", new Dictionary<string, object> { { "_tiV", 1 }, { "_tiD", session.TextArchive() } });
                    break;
                case "_tiStart":
                    reply.Add("_tiV", 1);
                    reply.Add("_tiD", session.TextArchive());
                    break;
                case "_tiC":
                    session.ChangeText((byte[])content["_tiD"]);
                    break;
                case "_launchApp":
                    Write("launch {0}", content["_bundleID"]);
                    break;
                case "_hidC":
                    var code = Convert.ToInt32(content["_hidC"]);
                    var down = Convert.ToInt32(content["_hBtS"]) == 1;
                    Write("HID {0} {1}", code, down ? "down" : "up");
                    if (!down)
                        break;
                    if (code == 14)
                    {
                        Playing = !Playing;
                        if (Playing) _played.Start(); else _played.Stop();
                        SendNowPlaying(session);
                    }
                    else if (code == 11 || code == 12 || code == 13)
                        SetPower(session, code == 11 ? 2 : code == 12 ? 1 : 3);
                    break;
                default:
                    Write("{0} received", name);
                    break;
            }
            return reply;
        }

        public void Dispose()
        {
            _listener.Stop();
            _mdns.Dispose();
        }
    }
}
