// Stand-in for the Crestron processor's file system and data store (Crestron.SimplSharp.CrestronIO,
// Crestron.SimplSharp.CrestronDataStore): processor paths are mapped below the CRESTRON_ROOT folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;

namespace Crestron.SimplSharp.CrestronIO
{
    public static class File
    {
        public static bool Exists(string path) { return System.IO.File.Exists(Processor.Map(path)); }
    }

    public class FileInfo
    {
        readonly System.IO.FileInfo _info;
        public FileInfo(string fileName) { _info = new System.IO.FileInfo(Processor.Map(fileName)); }
        public DateTime LastWriteTime { get { return _info.LastWriteTime; } }
    }

    public class StreamReader : System.IO.StreamReader
    {
        public StreamReader(string path, Encoding encoding) : base(Processor.Map(path), encoding) { }
    }

    public class MemoryStream : System.IO.MemoryStream { }

    public static class Directory
    {
        // The program slot folder; CRESTRON_APP_DIR overrides the first slot.
        public static string GetApplicationDirectory()
        {
            return Environment.GetEnvironmentVariable("CRESTRON_APP_DIR") ?? "\\simpl\\app01";
        }
    }
}

namespace Crestron.SimplSharp.CrestronDataStore
{
    public static class CrestronDataStore
    {
        public enum CDS_ERROR { CDS_SUCCESS, CDS_RECORD_NOT_FOUND, CDS_TYPE_MISMATCH, CDS_ERROR_WRITING }
    }

    /// <summary>Local (per program) and global values, kept in one JSON file below the processor folder.</summary>
    public static class CrestronDataStoreStatic
    {
        static readonly object Sync = new object();
        static Dictionary<string, string> _values;

        static string StoreFile { get { return Processor.Map("\\nvram\\CrestronDataStore.json"); } }

        static Dictionary<string, string> Values
        {
            get
            {
                if (_values == null)
                    _values = System.IO.File.Exists(StoreFile)
                        ? JsonConvert.DeserializeObject<Dictionary<string, string>>(System.IO.File.ReadAllText(StoreFile))
                        : new Dictionary<string, string>();
                return _values;
            }
        }

        // The store file is read on first use, so there is nothing more to prepare here.
        public static CrestronDataStore.CDS_ERROR InitCrestronDataStore()
        {
            return CrestronDataStore.CDS_ERROR.CDS_SUCCESS;
        }

        static CrestronDataStore.CDS_ERROR Set(string key, object value)
        {
            lock (Sync)
            {
                Values[key] = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
                return Save();
            }
        }

        static CrestronDataStore.CDS_ERROR Save()
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(StoreFile));
            System.IO.File.WriteAllText(StoreFile, JsonConvert.SerializeObject(Values));
            return CrestronDataStore.CDS_ERROR.CDS_SUCCESS;
        }

        static CrestronDataStore.CDS_ERROR Get<T>(string key, out T value, Func<string, T> parse)
        {
            lock (Sync)
            {
                string text;
                value = default(T);
                if (!Values.TryGetValue(key, out text))
                    return CrestronDataStore.CDS_ERROR.CDS_RECORD_NOT_FOUND;
                try { value = text == null ? default(T) : parse(text); }
                catch (FormatException) { return CrestronDataStore.CDS_ERROR.CDS_TYPE_MISMATCH; }
                return CrestronDataStore.CDS_ERROR.CDS_SUCCESS;
            }
        }

        static int Int(string s) { return int.Parse(s, CultureInfo.InvariantCulture); }
        static long Long(string s) { return long.Parse(s, CultureInfo.InvariantCulture); }

        public static CrestronDataStore.CDS_ERROR GetLocalIntValue(string tag, out int value) { return Get("local:" + tag, out value, Int); }
        public static CrestronDataStore.CDS_ERROR SetLocalIntValue(string tag, int value) { return Set("local:" + tag, value); }
        public static CrestronDataStore.CDS_ERROR GetLocalBoolValue(string tag, out bool value) { return Get("local:" + tag, out value, bool.Parse); }
        public static CrestronDataStore.CDS_ERROR SetLocalBoolValue(string tag, bool value) { return Set("local:" + tag, value); }
        public static CrestronDataStore.CDS_ERROR GetLocalLongValue(string tag, out long value) { return Get("local:" + tag, out value, Long); }
        public static CrestronDataStore.CDS_ERROR SetLocalLongValue(string tag, long value) { return Set("local:" + tag, value); }

        public static CrestronDataStore.CDS_ERROR GetGlobalBoolValue(string tag, out bool value) { return Get("global:" + tag, out value, bool.Parse); }
        public static CrestronDataStore.CDS_ERROR GetGlobalByteValue(string tag, out byte[] value) { return Get("global:" + tag, out value, Convert.FromBase64String); }
        public static CrestronDataStore.CDS_ERROR GetGlobalDoubleValue(string tag, out double value) { return Get("global:" + tag, out value, s => double.Parse(s, CultureInfo.InvariantCulture)); }
        public static CrestronDataStore.CDS_ERROR GetGlobalIntValue(string tag, out int value) { return Get("global:" + tag, out value, Int); }
        public static CrestronDataStore.CDS_ERROR GetGlobalLongValue(string tag, out long value) { return Get("global:" + tag, out value, Long); }
        public static CrestronDataStore.CDS_ERROR GetGlobalStringValue(string tag, out string value) { return Get("global:" + tag, out value, s => s); }
        public static CrestronDataStore.CDS_ERROR GetGlobalUintValue(string tag, out uint value) { return Get("global:" + tag, out value, s => uint.Parse(s, CultureInfo.InvariantCulture)); }
        public static CrestronDataStore.CDS_ERROR GetGlobalULongValue(string tag, out ulong value) { return Get("global:" + tag, out value, s => ulong.Parse(s, CultureInfo.InvariantCulture)); }

        public static CrestronDataStore.CDS_ERROR SetGlobalBoolValue(string tag, bool value) { return Set("global:" + tag, value); }
        public static CrestronDataStore.CDS_ERROR SetGlobalByteValue(string tag, byte[] value) { return Set("global:" + tag, value == null ? null : Convert.ToBase64String(value)); }
        public static CrestronDataStore.CDS_ERROR SetGlobalDoubleValue(string tag, double value) { return Set("global:" + tag, value.ToString("R", CultureInfo.InvariantCulture)); }
        public static CrestronDataStore.CDS_ERROR SetGlobalIntValue(string tag, int value) { return Set("global:" + tag, value); }
        public static CrestronDataStore.CDS_ERROR SetGlobalLongValue(string tag, long value) { return Set("global:" + tag, value); }
        public static CrestronDataStore.CDS_ERROR SetGlobalULongValue(string tag, ulong value) { return Set("global:" + tag, value); }
        public static CrestronDataStore.CDS_ERROR SetGlobalStringValue(string tag, string value) { return Set("global:" + tag, value); }
        public static CrestronDataStore.CDS_ERROR SetGlobalUintValue(string tag, uint value) { return Set("global:" + tag, value); }

        public static CrestronDataStore.CDS_ERROR clearGlobal(string tag)
        {
            lock (Sync)
            {
                if (!Values.Remove("global:" + tag))
                    return CrestronDataStore.CDS_ERROR.CDS_RECORD_NOT_FOUND;
                return Save();
            }
        }
    }
}
