using System;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Zenvatix.Licensing;

namespace telbetia
{
    /// <summary>
    /// The licence state LicenceManager keeps: status, licence count, whether it expires, its
    /// expiry, the last contact with the service and the OAuth accounts.
    /// </summary>
    internal sealed class LicenceRecord
    {
        private LicenceStatus status;
        private int count;
        private bool hasExpiry;
        private DateTime expiry;
        private DateTime lastContact;
        private List<OAuthAccount> accounts;

        public LicenceStatus f() { return status; }
        public void f(LicenceStatus value) { status = value; }
        public int kc() { return count; }
        public void f(int value) { count = value; }
        public bool kd() { return hasExpiry; }
        public void f(bool value) { hasExpiry = value; }
        public DateTime ke() { return expiry; }
        public void f(DateTime value) { expiry = value; }
        public DateTime R() { return lastContact; }
        public void R(DateTime value) { lastContact = value; }
        public List<OAuthAccount> kf() { return accounts; }
        public void f(List<OAuthAccount> value) { accounts = value; }
    }

    /// <summary>
    /// Licensing log lines: f is an error, L a notice, R a warning.
    /// </summary>
    internal static class Logger
    {
        public static void f(string product, string method, string format, object[] args)
        {
            ErrorLog.Error(Line(product, method, format, args));
        }

        public static void L(string product, string method, string format, object[] args)
        {
            ErrorLog.Notice(Line(product, method, format, args));
        }

        public static void R(string product, string method, string format, object[] args)
        {
            ErrorLog.Warn(Line(product, method, format, args));
        }

        static string Line(string product, string method, string format, object[] args)
        {
            return string.Format("{0} [{1}]: {2}", product, method, string.Format(format, args));
        }
    }

    /// <summary>
    /// Body of the licence status call: an error code and message, or the licence.
    /// </summary>
    internal sealed class StatusResponse
    {
        [JsonProperty("code")]
        public string R { get; set; }

        [JsonProperty("message")]
        public string f { get; set; }

        [JsonProperty("licence")]
        public TokenInfo L { get; set; }
    }

    internal sealed class TokenResponse
    {
        [JsonProperty("accounts")]
        public OAuthAccount[] f { get; set; }

        [JsonProperty("code")]
        public string L { get; set; }

        [JsonProperty("message")]
        public string R { get; set; }
    }

    internal sealed class OAuthAccount
    {
        [JsonProperty("expires")]
        public long L { get; set; }
    }

    internal sealed class NotificationBatch
    {
        [JsonProperty("notifications")]
        public List<NotificationItem> f { get; set; }

        public NotificationBatch()
        {
            f = new List<NotificationItem>();
        }
    }

    internal sealed class NotificationItem
    {
        [JsonProperty("event")]
        public string f { get; set; }

        [JsonProperty("message")]
        public string R { get; set; }
    }

    internal sealed class LicenceBuilder
    {
        private string name;
        private string host;
        private string token;
        private bool enabled;
        private bool paired;

        public string GetName() { return name; }
        public void SetProductName(string value) { name = value; }
        public string GetHost() { return host; }
        public void SetDeviceCode(string value) { host = value; }
        public string GetToken() { return token; }
        public void SetDescription(string value) { token = value; }
        public bool IsEnabled() { return enabled; }
        public void SetEnabled(bool value) { enabled = value; }
        public bool IsPaired() { return paired; }
        public void SetAllowTrial(bool value) { paired = value; }
    }

    internal sealed class LicenceChangedArgs : EventArgs
    {
        private LicenceManifest manifest;

        public LicenceManifest GetManifest() { return manifest; }
        public void SetManifest(LicenceManifest value) { manifest = value; }
    }
}
