/*
 * Declares the typed key-value storage contract that a concrete subclass must supply. It has a
 * setter and getter pair for int, uint, string, bool, double, long, ulong, byte arrays and any
 * generic type, each addressed by a string key.
 */
using Crestron.SimplSharp;                          	// For Basic SIMPL# Classes
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;



namespace Zenvatix.SimplSharp
{
    public abstract class ACrestronStorageHelper
    {
        protected abstract void SetInt(string key, int value);
        protected abstract int GetInt(string key);
		protected abstract void SetUint(string key, uint value);
		protected abstract uint GetUint(string key);
		protected abstract void SetString(string key, string value);
		protected abstract string GetString(string key);
		protected abstract void SetBool(string key, bool value);
		protected abstract bool GetBool(string key);
		protected abstract void SetDouble(string key, double value);
		protected abstract double GetDouble(string key);
		protected abstract void SetLong(string key, long value);
		protected abstract long GetLong(string key);
		protected abstract void SetUlong(string key, ulong value);
		protected abstract ulong GetUlong(string key);
		protected abstract void SetBytes(string key, byte[] value);
		protected abstract byte[] GetBytes(string key);
		protected abstract void SetObject<	T>(string key, T value);
		protected abstract T GetObject<T>(string key);
		/// <summary>
		/// The getters and setters are protected, so only subclasses read or write values; Clear is
		/// the one public member, removing whatever is kept under the key.
		/// </summary>
		public abstract void Clear(string key);
	}
}
