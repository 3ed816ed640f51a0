using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using telbetia;
using Zenvatix.Licensing;
using Zenvatix.Protocol.CompanionLink;
using Zenvatix.SimplSharp;
using Xunit;

namespace Tests
{
    public sealed class CryptoRules
    {
        [Fact]
        public void Ed25519SignsAsRfc8032Test1()
        {
            var seed = Convert.FromHexString("9d61b19deffd5a60ba844af492ec2cc44449c5697b326919703bac031cae7f60");
            var publicKey = Ed25519Helper.DerivePublicKey(seed);
            Assert.Equal("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a", Convert.ToHexString(publicKey).ToLower());
            Assert.Equal("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b",
                Convert.ToHexString(Ed25519Helper.Sign(new byte[0], HexEncoder.Concat(seed, publicKey))).ToLower());
        }

        [Fact]
        public void X25519AgreesAsRfc7748()
        {
            var alice = Convert.FromHexString("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a");
            var bob = Convert.FromHexString("de9edb7d7b7dc1b4d35b61c2ece435373f8343c85b78674dadfc7e146f882b4f");
            Assert.Equal("4a5d9d5ba4ce2de1728e3bf480350f25e07e21c947d19e3376f09b3c1e161742", Convert.ToHexString(Curve25519.SharedSecret(alice, bob)).ToLower());
        }

        [Fact]
        public void AeadMatchesRfc8439AndRefusesATamperedTag()
        {
            var key = Enumerable.Range(0x80, 32).Select(i => (byte)i).ToArray();
            var aad = Convert.FromHexString("50515253c0c1c2c3c4c5c6c7");
            var nonce = Convert.FromHexString("070000004041424344454647");
            var text = Encoding.ASCII.GetBytes("Ladies and Gentlemen of the class of '99: If I could offer you only one tip for the future, sunscreen would be it.");
            var sealedText = AeadCipher.Encrypt(key, aad, text, nonce);
            Assert.EndsWith("1ae10b594f09e26a7e902ecbd0600691", Convert.ToHexString(sealedText).ToLower());
            Assert.StartsWith("d31a8d34648e60db7b86afbc53ef7ec2", Convert.ToHexString(sealedText).ToLower());
            Assert.Equal(text, AeadCipher.Decrypt(key, aad, sealedText, nonce));

            sealedText[sealedText.Length - 1] ^= 1;
            Assert.ThrowsAny<CryptographicException>(() => AeadCipher.Decrypt(key, aad, sealedText, nonce));
            // A short nonce is padded with leading zeros.
            Assert.Equal(AeadCipher.Encrypt(key, null, text, new byte[] { 0, 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8 }), AeadCipher.Encrypt(key, null, text, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }));
        }

        [Fact]
        public void KeyDerivationIsHkdfSha512()
        {
            var secret = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            var salt = Encoding.UTF8.GetBytes("Pair-Verify-Encrypt-Salt");
            var info = Encoding.UTF8.GetBytes("Pair-Verify-Encrypt-Info");
            Assert.Equal(HKDF.DeriveKey(HashAlgorithmName.SHA512, secret, 32, salt, info), KeyDerivation.DeriveKey(salt, info, secret));
        }

        [Fact]
        public void Tlv8SplitsAndJoinsValuesOver255Bytes()
        {
            var big = Enumerable.Range(0, 600).Select(i => (byte)i).ToArray();
            var encoded = Tlv8.Encode(new List<Tlv8Item> { new Tlv8Item { Type = 5, Value = big, Size = 600 }, new Tlv8Item { Type = 6, Value = new byte[] { 3 }, Size = 1 } });
            Assert.Equal(600 + 3 * 2 + 3, encoded.Length);
            var decoded = Tlv8.Decode(encoded);
            Assert.Equal(big, Tlv8.GetBytes(decoded, 5));
            Assert.Equal(3, Tlv8.GetByte(decoded, 6, 0));
            Assert.Throws<ArgumentException>(() => Tlv8.Decode(new byte[] { 5, 10, 1, 2 }));
        }
    }

    public sealed class MessageRules
    {
        [Fact]
        public void BinaryPlistRoundTripsUidsDataAndNestedMaps()
        {
            var inner = new PlistDictionary();
            inner["data"] = new ByteBuffer(new byte[] { 1, 2, 3 });
            inner["count"] = new ValueNode<int>(70000);
            inner["flag"] = new ValueNode<bool>(true);
            inner["rate"] = new ValueNode<double>(1.5);
            inner["when"] = new ValueNode<DateTime>(new DateTime(2026, 12, 13, 10, 30, 0, DateTimeKind.Utc));
            inner["none"] = new NullValue();
            var list = new PlistArray();
            list.Add(new UidValue(7));
            list.Add(new ValueNode<string>("caf\u00e9"));
            var document = new PlistDocument();
            document["inner"] = inner;
            document["list"] = list;

            var parsed = PropertyListCodec.Parse(PropertyListCodec.Serialize(document));
            Assert.True(parsed.GetRoot().Equals(document.GetRoot()));
            Assert.Equal(7, ((UidValue)((PlistArray)parsed["list"])[0]).GetValue());
            Assert.Throws<FormatException>(() => PropertyListCodec.Parse(new byte[40]));

            // The root {"a": 1} with its value pointed back at the root is refused, not read forever.
            var looped = PropertyListCodec.Serialize(new PlistDocument { ["a"] = new ValueNode<int>(1) });
            looped[10] = 0;
            Assert.Throws<FormatException>(() => PropertyListCodec.Parse(looped));
        }

        [Fact]
        public void OpackRoundTripsNestedAndTerminatedCollections()
        {
            var many = Enumerable.Range(0, 20).ToDictionary(i => "k" + i, i => (object)i);
            var message = new Dictionary<string, object> { { "_i", "x" }, { "_c", many }, { "big", 70000 }, { "raw", new byte[40] } };
            var decoded = (Dictionary<string, object>)OpackSerializer.Decode(OpackSerializer.Encode(message));
            Assert.Equal(20, ((Dictionary<string, object>)decoded["_c"]).Count);
            Assert.Equal(19, ((Dictionary<string, object>)decoded["_c"])["k19"]);
            Assert.Equal(70000, decoded["big"]);
            Assert.Throws<OpackException>(() => OpackSerializer.Decode(new byte[] { 0x00 }));

            // {"_i": "name", "_c": {pointer 1: "abc"}, "_x": pointer 3}: a key may point back at a string, and
            // only referenceable items take a place in the table ("_i", "name", "_c", "abc").
            var pointed = (Dictionary<string, object>)OpackSerializer.Decode(Convert.FromHexString("E3425F69446E616D65425F63E1A143616263425F78A3"));
            Assert.Equal("abc", ((Dictionary<string, object>)pointed["_c"])["name"]);
            Assert.Equal("abc", pointed["_x"]);
        }

        [Fact]
        public void FramerJoinsFramesSplitAcrossReads()
        {
            var frames = new List<byte[]>();
            var framer = new CompanionFramer();
            framer.SetFrameHandler(frames.Add);
            var stream = CompanionFramer.WrapFrame(CompanionFramer.FrameType.E_OPACK, new byte[] { 9, 8, 7 }).Concat(CompanionFramer.WrapFrame(CompanionFramer.FrameType.NoOp, new byte[0])).ToArray();
            framer.Feed(stream.Take(2).ToArray(), 2);
            framer.Feed(stream.Skip(2).ToArray(), stream.Length - 2);
            Assert.Equal(2, frames.Count);
            Assert.Equal(new byte[] { 9, 8, 7 }, CompanionFramer.ExtractPayload(frames[0]));
            Assert.Equal(CompanionFramer.FrameType.NoOp, CompanionFramer.GetFrameType(frames[1]));
        }

        [Fact]
        public void NowPlayingDeltaMergesAndFullRefreshReplaces()
        {
            var current = new NowPlayingInfo { Identifier = "a", PlaybackRate = 1.0, PlaybackState = 1, Status = PlaybackStatus.Playing };
            current.Metadata.Title = "First";
            var delta = new NowPlayingInfo { PlaybackRate = 0.0 };
            var merged = NowPlayingInfo.Apply(current, delta);
            Assert.Same(current, merged);
            Assert.Equal(PlaybackStatus.Paused, merged.Status);
            Assert.Equal("First", merged.Metadata.Title);

            var full = new NowPlayingInfo { Identifier = "b", PlaybackState = 3 };
            var replaced = NowPlayingInfo.Apply(merged, full);
            Assert.Same(full, replaced);
            Assert.Equal(PlaybackStatus.Stopped, replaced.Status);
            Assert.Null(replaced.Metadata.Title);
        }

        [Fact]
        public void TextChangeArchiveNamesTheSessionAndText()
        {
            var session = Guid.NewGuid().ToByteArray();
            var archive = PropertyListCodec.Parse(PropertyListCodec.Serialize(TextInputCodec.CreateTextChange(session, "hi")));
            var objects = (PlistArray)archive["$objects"];
            var operations = (PlistDictionary)objects[((UidValue)((PlistDictionary)archive["$top"])["textOperations"]).GetValue()];
            var uuid = (PlistDictionary)objects[((UidValue)operations["targetSessionUUID"]).GetValue()];
            Assert.Equal(session, ((ByteBuffer)uuid["NS.uuidbytes"]).GetData());
            Assert.Equal("hi", ((ValueNode<string>)objects[((UidValue)operations["textToAssert"]).GetValue()]).GetValue());
        }
    }

    public sealed class LicenceRules
    {
        [Fact]
        public void ManifestKeysAndDeviceLookup()
        {
            var manifest = new LicenceManifest();
            manifest.Devices.Add(new RemoteCredentials { Name = "Living Room", LicenceKey = "---" });
            Assert.Equal(string.Empty, manifest.FindDevice("LIVING ROOM").LicenceKey);
            Assert.Null(manifest.FindDevice("Kitchen"));
            Assert.False(LicenceVerifier.VerifyLicence("Living Room", "ACEGJLNPRTVXBDFHACEGJLNPRTVXBDFH"));
        }
    }

    public sealed class StoredThing : AStorableObject
    {
        public StoredThing(string key) : base(key) { }
        public string Colour { get; set; }
    }

    [Collection("module")]
    public sealed class StorageTests
    {
        [Fact]
        public void GlobalStorageKeepsTypedValuesAndObjects()
        {
            IStorageManager storage = new CrestronGlobalStorageHelper();
            var when = new DateTime(2026, 12, 13, 10, 30, 0);
            storage.Set("count", 42);
            storage.Set("name", "den");
            storage.Set("big", ulong.MaxValue);
            storage.Set("when", when);
            storage.Set(new StoredThing("thing") { Colour = "teal" });

            var reread = new CrestronGlobalStorageHelper();
            Assert.Equal(42, reread.Get<int>("count"));
            Assert.Equal("den", reread.Get<string>("name"));
            Assert.Equal(ulong.MaxValue, reread.Get<ulong>("big"));
            Assert.Equal(when, reread.Get<DateTime>("when"));
            Assert.Equal("teal", reread.Get<StoredThing>("thing").Colour);
            Assert.Throws<InvalidOperationException>(() => storage.Set("thing", new StoredThing("thing")));

            storage.Clear("name");
            Assert.Null(reread.Get<string>("name"));
            Assert.Throws<Exception>(() => storage.Clear("name"));
        }
    }
}
