/*
 * Holds a token's expiry and count, mapped to and from the JSON names valid_to and count.
 */
using Crestron.SimplSharp;  

using Newtonsoft.Json;

namespace telbetia
{
    internal sealed class TokenInfo
    {
        /// <summary>
        /// Stays null when the JSON omits valid_to or sets it to null.
        /// </summary>
        private long? validTo;
        private int count;
        public TokenInfo() { }

        [JsonProperty("valid_to")]
        public long? ValidTo
        {
            get { return validTo; }
            set { validTo = value; }
        }

        [JsonProperty("count")]
        public int Count
        {
            get { return count; }
            set { count = value; }
        }
    }
}
