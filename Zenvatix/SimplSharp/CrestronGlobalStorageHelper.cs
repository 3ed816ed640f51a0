/*
 * Reads and writes typed values in the global area of the Crestron data store, keyed by string.
 * Get<T> and Set<T> check the type T and pass the call to a per-type accessor. Primitive types map
 * to the matching global store call, DateTime is kept as text, and AStorableObject subclasses are
 * kept as JSON strings. Objects are written through Set(AStorableObject) under their own StoreKey
 * and read back with Get<T> under that key. Writes and Clear throw when the store reports anything
 * other than success; reads return the value without checking the store's status.
 */
using System;
using Crestron.SimplSharp.CrestronDataStore;
using Newtonsoft.Json;

namespace Zenvatix.SimplSharp
{
    /// <summary>
    /// Supplies global-store versions of the typed get and set methods that ACrestronStorageHelper
    /// declares.
    /// </summary>
    public class CrestronGlobalStorageHelper : ACrestronStorageHelper, IStorageManager
    {
        public CrestronGlobalStorageHelper() : base() { }

        // implement IStorageManager methods
        public T Get<T>(string key)
        {
            Type type = typeof(T);

            // The nullable and plain forms share one branch. The value is read as the plain type
            // and boxed, and unboxing that into T works for both int and int?.
            if (type == typeof(int) || type == typeof(int?))
                return (T)(object)GetInt(key);
            if (type == typeof(uint) || type == typeof(uint?))
                return (T)(object)GetUint(key);
            if (type == typeof(string))
                return (T)(object)GetString(key);
            if (type == typeof(bool) || type == typeof(bool?))
                return (T)(object)GetBool(key);
            if (type == typeof(double) || type == typeof(double?))
                return (T)(object)GetDouble(key);
            if (type == typeof(long) || type == typeof(long?))
                return (T)(object)GetLong(key);
            if (type == typeof(ulong) || type == typeof(ulong?))
                return (T)(object)GetUlong(key);
            if (type == typeof(byte[]))
                return (T)(object)GetBytes(key);
            if (type == typeof(DateTime))
                return (T)(object)GetDateTime(key);
            // IsSubclassOf is true only for derived types, so T must be a subclass of
            // AStorableObject; such values are read back from JSON by GetObject.
            if (type.IsSubclassOf(typeof(AStorableObject)))
                return GetObject<T>(key);

            // Any other T, such as float or short, ends here.
            throw new Exception("Type not supported for global Crestron storage");
        }

        protected override bool GetBool(string key)
        {
            bool value;
            // Like the other typed getters, this returns the out value and does not look at the
            // status the store returns.
            CrestronDataStoreStatic.GetGlobalBoolValue(key, out value);
            return value;
        }

        protected override byte[] GetBytes(string key)
        {
            byte[] value;
            CrestronDataStoreStatic.GetGlobalByteValue(key, out value);
            return value;
        }

        protected override double GetDouble(string key)
        {
            double value;
            CrestronDataStoreStatic.GetGlobalDoubleValue(key, out value);
            return value;
        }

        protected override int GetInt(string key)
        {
            int value;
            CrestronDataStoreStatic.GetGlobalIntValue(key, out value);
            return value;
        }

        protected override long GetLong(string key)
        {
            long value;
            CrestronDataStoreStatic.GetGlobalLongValue(key, out value);
            return value;
        }

        /// <summary>
        /// Reads the JSON text written by SetObject and deserializes it into T. A null string gives
        /// default(T), which is null for the class types that Get&lt;T&gt; sends here.
        /// </summary>
        protected override T GetObject<T>(string key)
        {
            string stringValue;
            CrestronDataStoreStatic.GetGlobalStringValue(key, out stringValue);

            if (stringValue != null)
                return JsonConvert.DeserializeObject<T>(stringValue);
            
            return default(T);
        }

        protected override string GetString(string key)
        {
            String value;
            CrestronDataStoreStatic.GetGlobalStringValue(key, out value);
            return value;
        }

        protected override uint GetUint(string key)
        {
            uint value;
            CrestronDataStoreStatic.GetGlobalUintValue(key, out value);
            return value;
        }

        protected override ulong GetUlong(string key)
        {
            ulong value;
            CrestronDataStoreStatic.GetGlobalULongValue(key, out value);
            return value;
        }

        /// <summary>
        /// Reads the text written by SetDateTime. A null or empty string gives DateTime.MinValue
        /// instead of reaching Parse. Parse uses the current culture, the same culture ToString
        /// used when the value was written.
        /// </summary>
        protected DateTime GetDateTime(string key)
        {
            string stringValue = GetString(key);
            
            if (string.IsNullOrEmpty(stringValue))
                return new DateTime();

            return DateTime.Parse(stringValue);
        }

        /// <summary>
        /// Makes the same type checks as Get&lt;T&gt;, casting through object to reach the matching
        /// setter. Storable objects are refused here so that their key always comes from StoreKey
        /// through Set(AStorableObject); other unsupported types also throw.
        /// </summary>
        public void Set<T>(string key, T value)
        {
            Type type = typeof(T);

            // For this and the other nullable branches, a null value makes the unboxing cast
            // throw: Set<int?>("k", null) raises a NullReferenceException before the store is
            // touched.
            if (type == typeof(int) || type == typeof(int?))
                SetInt(key, (int)(object)value); 
            else if (type == typeof(uint) || type == typeof(uint?))
                SetUint(key, (uint)(object)value);
            else if (type == typeof(string))
                SetString(key, (string)(object)value);
            else if (type == typeof(bool) || type == typeof(bool?))
                SetBool(key, (bool)(object)value);
            else if (type == typeof(double) || type == typeof(double?))
                SetDouble(key, (double)(object)value);
            else if (type == typeof(long) || type == typeof(long?))
                SetLong(key, (long)(object)value);
            else if (type == typeof(ulong) || type == typeof(ulong?))
                SetUlong(key, (ulong)(object)value);
            else if (type == typeof(byte[]))
                SetBytes(key, (byte[])(object)value);
            else if (type == typeof(DateTime))
                SetDateTime(key, (DateTime)(object)value);
            else if (type.IsSubclassOf(typeof(AStorableObject)))
                throw new InvalidOperationException("Use the Set(AStorableObject value) method instead.");
            else
                throw new InvalidOperationException("Type not supported for global Crestron storage");
        }

        /// <summary>
        /// value must not be null, because StoreKey is read from it first; the object is then
        /// stored as JSON under that key.
        /// </summary>
        public void Set(AStorableObject value)
        {
            SetObject(value.StoreKey, value);
        }

        protected override void SetBool(string key, bool value)
        {
            // Each setter turns a status other than success into an exception whose message
            // includes the status, so a failed write is never silent.
            CrestronDataStore.CDS_ERROR setResult;
            setResult = CrestronDataStoreStatic.SetGlobalBoolValue(key, value);

            if (setResult != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
                throw new Exception("Failed to set bool value in global storage: " + setResult);
        }

        protected override void SetBytes(string key, byte[] value)
        {
            CrestronDataStore.CDS_ERROR setResult;
            setResult = CrestronDataStoreStatic.SetGlobalByteValue(key, value);

            if (setResult != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
                throw new Exception("Failed to set byte array value in global storage: " + setResult);
        }

        protected override void SetDouble(string key, double value)
        {
            CrestronDataStore.CDS_ERROR setResult;
            setResult = CrestronDataStoreStatic.SetGlobalDoubleValue(key, value);

            if (setResult != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
                throw new Exception("Failed to set double value in global storage: " + setResult);
        }

        protected override void SetInt(string key, int value)
        {
            CrestronDataStore.CDS_ERROR setResult;
            setResult = CrestronDataStoreStatic.SetGlobalIntValue(key, value);

            if (setResult != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
                throw new Exception("Failed to set int value in global storage: " + setResult);
        }

        protected override void SetLong(string key, long value)
        {
            CrestronDataStore.CDS_ERROR setResult;
            setResult = CrestronDataStoreStatic.SetGlobalLongValue(key, value);

            if (setResult != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
                throw new Exception("Failed to set long value in global storage: " + setResult);
        }

        protected override void SetObject<T>(string key, T value)
        {
            CrestronDataStore.CDS_ERROR setResult;
                           
            // The object is serialized with the default Newtonsoft settings, so only what the
            // default serializer includes is stored and later restored by GetObject.
            setResult = CrestronDataStoreStatic.SetGlobalStringValue(key, JsonConvert.SerializeObject(value));

            if (setResult != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
                throw new Exception("Failed to set object value in global storage: " + setResult);
            
        }

        protected override void SetString(string key, string value)
        {
            CrestronDataStore.CDS_ERROR setResult;
            setResult = CrestronDataStoreStatic.SetGlobalStringValue(key, value);

            if (setResult != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
                throw new Exception("Failed to set string value in global storage: " + setResult);
        }

        protected override void SetUint(string key, uint value)
        {
            CrestronDataStore.CDS_ERROR setResult;
            setResult = CrestronDataStoreStatic.SetGlobalUintValue(key, value);

            if (setResult != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
                throw new Exception("Failed to set uint value in global storage: " + setResult);
        }

        protected override void SetUlong(string key, ulong value)
        {
            CrestronDataStore.CDS_ERROR setResult;
            setResult = CrestronDataStoreStatic.SetGlobalULongValue(key, value);

            if (setResult != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
                throw new Exception("Failed to set ulong value in global storage: " + setResult);
        }

        /// <summary>
        /// Stored as text through SetString, using ToString's default format for the current
        /// culture; GetDateTime parses that text back.
        /// </summary>
        protected void SetDateTime(string key, DateTime value)
        {
            SetString(key, value.ToString());
        }

        /// <summary>
        /// Unlike the readers, a failed clear throws, with the key and the status in the message.
        /// </summary>
        public override void Clear(string key)
        {
            var clearResult = CrestronDataStoreStatic.clearGlobal(key);

            if (clearResult != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
                throw new Exception(string.Format("Failed to clear key {0} from global storage: {1}", key, clearResult));
        }
    }
}
