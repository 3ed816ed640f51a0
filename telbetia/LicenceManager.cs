/*
 * Tracks one product's licence state on the processor by asking a remote licensing service over
 * HTTPS, saving each answer in the Crestron data store and raising state-change events. Instance()
 * creates the single object under a static lock; its constructor reads the MAC address, seeds
 * defaults and queues RunCloudCheck, which tries RefreshCloudStatus, falls back to
 * LoadStoredStatus and then reports through the stateChanged handler. Four CTimer chains drive
 * later work: a one-hour trial, a validity check ahead of the expiry given by record.ke() with a
 * seven-day grace period, an access-token refresh started by SetLicenceKey, and a five-second
 * debounce that batches notifications. Requests are signed with an MD5 of the MAC address, a key
 * and a Unix timestamp, so the static product id and keys should be set before Instance() is first
 * called, since the constructor already queues the first signed request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Crestron.SimplSharp;
using Newtonsoft.Json;
using Crestron.SimplSharp.CrestronSockets;
using Crestron.SimplSharp.CrestronDataStore;
using System.Reflection;
using Crestron.SimplSharp.Net.Https;
using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp.Cryptography;

namespace telbetia
{
    /// <summary>
    /// Singleton: the constructor is private and Instance() is its only caller. Timer callbacks and
    /// the CrestronInvoke thread share these fields; syncLock guards the network status calls, call
    /// counting and the notification list, while the plain getters and setters read fields without
    /// it.
    /// </summary>
    internal sealed class LicenceManager : IDisposable
    {
        /// <summary>
        /// Created lazily by Instance() while syncLock is held.
        /// </summary>
        private static LicenceManager instance;
        private LicenceRecord record;
        /// <summary>
        /// Due times in milliseconds that ScheduleRetry hands to CTimer through NextRetryInterval;
        /// ScheduleRetry resets the index to 0 first, so it always picks the first entry, 5000 ms.
        /// </summary>
        private int[] retryIntervals = new[]{5000, 30000, 60000, 120000, 300000, 900000, 3600000, -1};
        private string licenceKey;
        /// <summary>
        /// Read by StartTrialIfNeeded; the constructor's trial start only happens if this is
        /// already true when Instance() first creates the object.
        /// </summary>
        public static bool TrialEnabled;
        private int retryIndex;
        /// <summary>
        /// Shared by the retry path and the token refresh path; each reschedule goes through
        /// StopRefreshTimer first, so only one refresh CTimer is referenced here at a time.
        /// </summary>
        private CTimer refreshTimer;
        /// <summary>
        /// Counts IncrementCallCount calls since the last ResetCallCount; compared with record.kc()
        /// to decide when LIMIT_EXCEEDED is queued.
        /// </summary>
        private int callCount;
        /// <summary>
        /// Pending notifications, at most one per LicenceEvent; filled by QueueNotification and
        /// emptied by SendNotifications, both under syncLock.
        /// </summary>
        private List<NotificationEntry> notifications = new List<NotificationEntry>();
        private CTimer notificationTimer;
        /// <summary>
        /// Static configuration used by BuildHeaders, the two signature methods and every data
        /// store key prefix.
        /// </summary>
        private static string productId;
        private static string clientKey;
        private static string signingKey;
        private string macAddress;
        /// <summary>
        /// Static lock shared by Instance(), RefreshCloudStatus, GetCertificateData,
        /// IncrementCallCount and the notification methods.
        /// </summary>
        private static CCriticalSection syncLock = new CCriticalSection();
        /// <summary>
        /// Unix epoch in UTC; ToUnixSeconds and FromUnixSeconds both measure from it.
        /// </summary>
        private static DateTime epoch = new System.DateTime(1970, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc);

        private LicenceManager()
        {
            try
            {
                // NormaliseMacAddress strips separators so the address can go into URL paths and
                // signature text; if the lookup or normalising throws, the catch leaves macAddress
                // null and construction continues.
                this.SetMacAddress(NormaliseMacAddress(CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0)));
            }
            catch (Exception e)
            {
                Logger.f(LicenceManager.GetProductId(), "LicenceCore", "Unable to resolve processor MAC address: {0}", new object[]{e.Message});
            }
            // The new record gets NoContact, 1 and DateTime.MinValue, the same fallbacks
            // LoadStoredStatus uses for the Status, Count and LastContact keys.
            record = new LicenceRecord();
            record.f(LicenceStatus.NoContact);
            record.f(1);
            record.R(DateTime.MinValue);
            // The data store is initialised before Initialise() queues the cloud check, because
            // that check reads and writes local values through CrestronDataStoreStatic.
            Crestron.SimplSharp.CrestronDataStore.CrestronDataStoreStatic.InitCrestronDataStore();
            Initialise();
        }

        public LicenceStatus GetLicenceStatus()
        {
            return record.f();
        }
        public static string GetProductId()
        {
            return productId;
        }

        public static void SetProductId(string value)
        {
            productId = value;
        }

        public static string GetClientKey()
        {
            return clientKey;
        }

        public static void SetClientKey(string value)
        {
            clientKey = value;
        }

        public static string GetSigningKey()
        {
            return signingKey;
        }

        public static void SetSigningKey(string value)
        {
            signingKey = value;
        }

        public string GetMacAddress()
        {
            return this.macAddress;
        }
        private void SetMacAddress(string value)
        {
            this.macAddress = value;
        }
        public int GetLicenceCount()
        {
            return record.kc();
        }
        /// <summary>
        /// Set only through RaiseLicenceStateChanged, so it reflects the last raised state rather
        /// than whatever record.f() returns now.
        /// </summary>
        private bool licenced;
        public bool IsLicenced()
        {
            return this.licenced;
        }
        private void SetLicenced(bool value)
        {
            this.licenced = value;
        }
        private bool deferred;
        public bool IsDeferred()
        {
            return this.deferred;
        }
        public void SetDeferred(bool value)
        {
            this.deferred = value;
        }
        private bool initialised;
        public bool IsInitialised()
        {
            return this.initialised;
        }
        private void SetInitialised(bool value)
        {
            this.initialised = value;
        }
        /// <summary>
        /// An identical key is ignored; a new key restarts the access-token cycle through
        /// ScheduleRetry, which calls RequestAccessTokens after 5000 ms and signs with this key.
        /// </summary>
        public void SetLicenceKey(string key)
        {
            if (licenceKey == key)
            {
                return;
            }
            licenceKey = key;
            ScheduleRetry();
        }

        /// <summary>
        /// Returns record.kf() without contacting the service; RequestOAuthAccounts is the variant
        /// that asks the service.
        /// </summary>
        public List<OAuthAccount> GetOAuthAccounts()
        {
            return this.record.kf();
        }

        /// <summary>
        /// Lazy singleton creation under syncLock; the constructor, including its MAC lookup and
        /// queued cloud check, runs while the lock is held.
        /// </summary>
        public static LicenceManager Instance()
        {
            try
            {
                syncLock.Enter();

                return instance == null ? (instance = new LicenceManager()) : instance;
            }
            finally
            {
                syncLock.Leave();
            }
        }

        /// <summary>
        /// The cloud check is queued with CrestronInvoke.BeginInvoke so construction does not wait
        /// for the HTTPS request; the trial starts meanwhile, and a later valid cloud response ends
        /// it through StopTrial.
        /// </summary>
        private void Initialise()
        {
            CrestronInvoke.BeginInvoke(RunCloudCheck);
            StartTrialIfNeeded();
        }

        /// <summary>
        /// Background check: a fresh cloud answer is used when RefreshCloudStatus succeeds,
        /// otherwise the saved values are loaded, and either way ReportStatus raises a state
        /// change.
        /// </summary>
        internal void RunCloudCheck(object state)
        {
            if (!RefreshCloudStatus())
            {
                LoadStoredStatus();
            }

            ReportStatus();
        }

        /// <summary>
        /// Unlike ApplyStoredStatus, this raises a state change for every status; Valid with
        /// record.kd() true also arms the validity timer.
        /// </summary>
        private void ReportStatus()
        {
            Logger.L(LicenceManager.GetProductId(), "CloudStatus", "Cloud licence status is {0}.", new object[]{record.f()});

            var status = this.record.f();
            if (status == LicenceStatus.Valid)
            {
                if (this.record.kd())
                {
                    ScheduleValidityCheck();
                }

                RaiseLicenceStateChanged(true, record.f());
            }
            else
            {
                RaiseLicenceStateChanged(false, record.f());
            }
        }

        /// <summary>
        /// Same refresh-or-load sequence as RunCloudCheck, but LicenceInvalid and NoContact raise
        /// nothing, so subscribers keep the last state they were given; no status line goes to
        /// Logger.L here.
        /// </summary>
        internal void ApplyStoredStatus(object state)
        {
            if (!RefreshCloudStatus())
            {
                LoadStoredStatus();
            }

            switch (record.f())
            {
                case LicenceStatus.Valid:
                    if (record.kd())
                    {
                        ScheduleValidityCheck();
                    }

                    RaiseLicenceStateChanged(true, record.f());
                    break;

                case LicenceStatus.LicenceInvalid:
                case LicenceStatus.NoContact:
                    break;
                default:
                    RaiseLicenceStateChanged(false, record.f());
                    break;
            }
        }

        /// <summary>
        /// Returns true when there is an answer to use: a contact within the last 60 seconds, or
        /// any parseable response, error codes included. Returns false for an empty body, a body
        /// that deserialises to null, or an exception, leaving the caller to load stored values.
        /// Every parsed response is timestamped and persisted with SaveStatus.
        /// </summary>
        internal bool RefreshCloudStatus()
        {
            try
            {
                syncLock.Enter();

                // Throttle: when record.R() is no older than 60 seconds no request is made. A
                // value 30 seconds old returns true at once; one 90 seconds old goes on to contact
                // the service.
                if (record.R() >= System.DateTime.Now.AddSeconds(-60))
                {
                    return true;
                }

                Logger.L(LicenceManager.GetProductId(), "CloudStatus", "Contacting licensing service.", new object[0]);

                var url = string.Format("https://portal.licensing.example/api/v1/licensing/{0}/status", GetMacAddress());
                // NoContact is passed to record.f before the request; branches below that pass
                // nothing, such as an unknown code, leave that as the last call.
                record.f(LicenceStatus.NoContact);

                string body;

                // The body is parsed whatever the status code, since the error branch below reads
                // response.R from it.
                var code = SendRequest(url, null, out body, null);

                if (string.IsNullOrEmpty(body))
                {
                    return false;
                }

                var response = JsonConvert.DeserializeObject<StatusResponse>(body);

                if (response == null)
                {
                    Logger.f(LicenceManager.GetProductId(), "GetStatus", "Unable to deserialise body", new object[0]);
                    return false;
                }

                string hint;

                // Success needs both code 200 and a non-null response.L; a 200 without it falls
                // into the error-code switch.
                if (code == 200 && response.L != null)
                {
                    record.f(LicenceStatus.Valid);
                    record.f(response.L.Count);
                    record.f(response.L.ValidTo.HasValue);

                    // The expiry is converted only when record.kd() is true after receiving
                    // ValidTo.HasValue; FromUnixSeconds turns anything a year or more ahead into
                    // DateTime.MaxValue.
                    if (record.kd())
                    {
                        record.f(FromUnixSeconds(response.L.ValidTo.Value));
                    }

                    // A valid cloud licence ends any running trial; the log line is only written
                    // when a trial was actually active.
                    if (Instance().IsTrialActive())
                    {
                        Logger.L(GetProductId(), "TrialState", "Elevating from trial state to valid cloud licence status.", new object[0]);
                    }
                    Instance().StopTrial();
                }
                else
                {
                    // Codes in response.R map onto LicenceStatus values; INVALID_REQUEST shares
                    // LicenceInvalid, and server-side errors count as NoContact like an
                    // unreachable service.
                    switch (response.R)
                    {
                        case "INVALID_REQUEST":
                        case "LICENCE_INVALID":
                            record.f(LicenceStatus.LicenceInvalid);
                            break;
                        case "PRODUCT_INVALID":
                            record.f(LicenceStatus.InvalidProduct);
                            break;
                        case "UNAUTHORIZED":
                            record.f(LicenceStatus.BadApiKey);
                            break;
                        case "SERVER_ERROR":
                        case "UNKNOWN_ERROR":
                            record.f(LicenceStatus.NoContact);
                            break;
                        case "INVALID_HEADERS":
                            record.f(LicenceStatus.NoContact);
                            // A message mentioning a timestamp points at processor clock skew,
                            // since BuildHeaders signs with the current Unix time and sends it in
                            // the Timestamp header.
                            hint = response.f.ToLower().Contains("timestamp") ? "Ensure the time is synced on the Crestron processor." : string.Empty;
                            Logger.R(LicenceManager.GetProductId(), "GetStatus", "Error code response: {0}. {1}. {2}", new object[] { response.R, response.f, hint });
                            break;
                        case "LICENCE_EXPIRED":
                            record.f(LicenceStatus.LicenceExpired);
                            break;
                        case "LICENCE_REVOKED":
                            record.f(LicenceStatus.LicenceRevoked);
                            break;
                        default:
                            Logger.R(LicenceManager.GetProductId(), "GetStatus", "Unknown error code response: {0}", new object[] { response.R });
                            break;
                    }
                }

                // Reached for every parsed response, so an error answer still counts as contact
                // and is saved; the 60-second throttle above then applies to it.
                record.R(System.DateTime.Now);

                SaveStatus();
                return true;
            }
            catch (Exception e)
            {
                Logger.f(LicenceManager.GetProductId(), "GetStatus", "Failed to get licence status: {0}", new object[] { e });
            }
            finally
            {
                syncLock.Leave();
            }

            return false;
        }

        /// <summary>
        /// Returns the raw response body, or an empty string when the request fails; the status
        /// code is not checked, so an error body comes back as is. Runs under syncLock, so it waits
        /// behind any running status check.
        /// </summary>
        internal string GetCertificateData(string format)
        {
            var result = string.Empty;

            try
            {
                syncLock.Enter();

                var url = string.Format("https://portal.licensing.example/api/v1/licensing/certificates?format={0}", format);
                var header = new List<HttpsHeader>();
                header.Add(new HttpsHeader("Mac-Address", GetMacAddress()));
                SendRequest(url, null, out result, header);
            }
            catch (Exception e)
            {
                Logger.f(LicenceManager.GetProductId(), "RequestCertificateData", "Failed to get certificate data {0}", new object[]{e});
            }
            finally
            {
                syncLock.Leave();
            }

            return result;
        }

        /// <summary>
        /// Returns the HTTP status code and hands back the body through responseBody, which stays
        /// empty when the response has no content. 400 is returned both for a null response and for
        /// an exception, so callers see those the same as a server 400.
        /// </summary>
        private int SendRequest(string url, string content, out string responseBody, List<HttpsHeader> extraHeaders)
        {
            responseBody = string.Empty;
            var request = new HttpsClientRequest();
            request.RequestType = Crestron.SimplSharp.Net.Https.RequestType.Get;
            request.Url = new UrlParser(url);
            var headers = BuildHeaders(false);

            // Any non-empty content turns the request into a JSON POST; Content-Length is the
            // string's character count.
            if (!string.IsNullOrEmpty(content))
            {
                request.RequestType = Crestron.SimplSharp.Net.Https.RequestType.Post;

                headers.AddHeader(new Crestron.SimplSharp.Net.Https.HttpsHeader("Content-Length", content.Length.ToString()));
                headers.AddHeader(new Crestron.SimplSharp.Net.Https.HttpsHeader("Content-Type", "application/json"));
                (request).ContentString = content;

            }

            // Extra headers are added after the signed ones from BuildHeaders, so they travel
            // alongside Authorization, Timestamp and Product-Id.
            if (extraHeaders != null)
            {
                foreach (var h in extraHeaders)
                {
                    headers.AddHeader(h);
                }
            }
            // Every request also carries the executing assembly's version and a fixed Client-Id
            // value.
            headers.AddHeader(new Crestron.SimplSharp.Net.Https.HttpsHeader("Driver-Version", ((object)Crestron.SimplSharp.Reflection.Assembly.GetExecutingAssembly().GetName().Version).ToString()));
            headers.AddHeader(new Crestron.SimplSharp.Net.Https.HttpsHeader("Client-Id", "Instance"));
            request.Header = headers;
            using (var client = new HttpsClient())
            {
                HttpsClientResponse response;
                try
                {
                    response = client.Dispatch(request);

                    if (response != null)
                    {
                        if (!string.IsNullOrEmpty(response.ContentString))
                        {
                            responseBody = (response).ContentString;
                        }

                        return response.Code;
                    }

                    Logger.f(LicenceManager.GetProductId(), "Licence Request", "Service response was null", new object[0]);
                }
                catch (Exception e)
                {
                    Logger.f(LicenceManager.GetProductId(), "Licence Request", "Service request failed: {0}", new object[]{ e.Message});
                }
            }

            return 400;
        }

        /// <summary>
        /// Hex MD5 of the key, the MAC address and the timestamp joined in that order, giving 32
        /// lowercase characters; string.Format turns a null key into an empty string. For key K,
        /// address AB and timestamp 100 the hashed text is KAB100.
        /// </summary>
        public string ComputeKeySignature(string key, long timestamp)
        {
            var md5 = MD5.Create();
            var text = string.Format("{0}{1}{2}", key, GetMacAddress(), timestamp);
            var bytes = System.Text.Encoding.ASCII.GetBytes(text);
            var hash = md5.ComputeHash(bytes);
            var builder = new StringBuilder();

            foreach (byte b in hash)
            {
                builder.Append(b.ToString("x2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Same hashing as ComputeKeySignature but with the MAC address first and the static
        /// signing key second; for address AB, signing key S and timestamp 100 the hashed text is
        /// ABS100.
        /// </summary>
        private string ComputeSignature(long timestamp)
        {
            var md5 = MD5.Create();
            var text = string.Format("{0}{1}{2}", GetMacAddress(), GetSigningKey(), timestamp);
            var bytes = System.Text.Encoding.ASCII.GetBytes(text);
            var hash = md5.ComputeHash(bytes);
            var builder = new StringBuilder();

            foreach (byte b in hash)
            {
                builder.Append(b.ToString("x2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns the current index and then advances it, stopping at the last index. From 0
        /// successive calls return 0, 1, 2 and so on; once retryIndex reaches 7, every call returns
        /// 7 and the index stays there.
        /// </summary>
        public int NextRetryInterval()
        {
            return retryIndex >= retryIntervals.Length - 1 ? retryIntervals.Length - 1 : retryIndex++;
        }

        public void SetRetryIndex(int index)
        {
            retryIndex = index;
        }
        /// <summary>
        /// Cancels any pending refresh and arms a new one at retryIntervals[0], 5000 ms; the timer
        /// calls OnRefreshTimer, which requests access tokens.
        /// </summary>
        public void ScheduleRetry()
        {
            StopRefreshTimer();
            SetRetryIndex(0);
            refreshTimer = new CTimer(OnRefreshTimer, retryIntervals[NextRetryInterval()]);
        }

        /// <summary>
        /// Fetches the token list with a licence-key signature and returns it without passing it to
        /// the record; a null response, parse failure, L value, empty list or exception gives null
        /// after a message to Logger.f.
        /// </summary>
        public List<OAuthAccount> RequestOAuthAccounts()
        {
            var request = new HttpsClientRequest();
            request.Url = new UrlParser(string.Format("https://portal.licensing.example/api/v1/oauth2/{0}/oauth_ids", GetMacAddress()));
            request.RequestType = Crestron.SimplSharp.Net.Https.RequestType.Get;
            request.Header = BuildHeaders(true);
            using (var client = new HttpsClient())
            {
                HttpsClientResponse response;
                try
                {
                    response = client.Dispatch(request);

                    if (response == null)
                    {
                        Logger.f(GetProductId(), "GetOAuthIds", "Service response was null!", new object[0]);
                        return null;
                    }

                    string body = (response).ContentString;
                    var tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(body);

                    // Because this check comes first, a response with both a null f and a non-null
                    // L takes this branch rather than the one below.
                    if (tokenResponse == null || tokenResponse.f == null)
                    {
                        Logger.f(GetProductId(), "GetOAuthIds", "Error while deserialising token response.", new object[0]);
                        return null;
                    }

                    if (tokenResponse.L != null)
                    {
                        Logger.f(GetProductId(), "GetOAuthIds", "Error {0} from server: {1}", new object[] { tokenResponse.L, tokenResponse.R });
                        return null;
                    }

                    if (tokenResponse.f.Length == 0)
                    {
                        Logger.f(GetProductId(), "GetOAuthIds",
                                   "User list was empty - make sure you have logged into your account on portal.licensing.example", new object[0]);
                        return null;
                    }

                    return tokenResponse.f.ToList();
                }
                catch (Exception e)
                {
                    Logger.f(GetProductId(), "GetOAuthIds", "Exception occurred during user ID retrieval: {0}", new object[] {e});
                }
            }

            return null;
        }

        /// <summary>
        /// Step of the refresh timer chain. On success the list goes to record.f,
        /// ScheduleTokenRefresh arms the next run and accountsUpdated is raised. A null response or
        /// an exception reschedules through ScheduleRetry 5000 ms later, but a parse failure, an L
        /// value or an empty list return 400 without arming a timer, so the chain stops until
        /// ScheduleRetry runs again.
        /// </summary>
        private int RequestAccessTokens()
        {
            var request = new HttpsClientRequest();
            request.Url = new UrlParser(string.Format("https://portal.licensing.example/api/v1/oauth2/{0}/access_token", GetMacAddress()));
            request.RequestType = Crestron.SimplSharp.Net.Https.RequestType.Get;
            request.Header = BuildHeaders(true);

            using (var client = new HttpsClient())
            {
                try
                {
                    var response = client.Dispatch(request);

                    if (response == null)
                    {
                        ScheduleRetry();
                        return 400;
                    }

                    var body = (response).ContentString;
                    var tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(body);

                    if (tokenResponse == null || tokenResponse.f == null)
                    {
                        Logger.f(GetProductId(), "GetAccessTokens", "Error while deserialising token response.", new object[0]);
                        return 400;
                    }

                    if (tokenResponse.L != null)
                    {
                        Logger.f(GetProductId(), "GetOAuthIds", "Error {0} from server: {1}", new object[] { tokenResponse.L, tokenResponse.R });
                        return 400;
                    }

                    if (tokenResponse.f.Length == 0)
                    {
                        Logger.f(GetProductId(), "GetAccessTokens",
                                   "User list was empty - make sure you have logged into your account on portal.licensing.example", new object[0]);
                        return 400;
                    }

                    record.f(tokenResponse.f.ToList());
                    ScheduleTokenRefresh();

                    if (GetAccountsUpdated() != null)
                    {
                        GetAccountsUpdated()(this, new EventArgs());
                    }

                    return response.Code;
                }
                catch (Exception e)
                {
                    Logger.f(GetProductId(), "GetAccessTokens", "Exception occurred during access token retrieval: {0}", new object[] { e });
                    ScheduleRetry();
                }
            }

            return 400;
        }

        /// <summary>
        /// Signs each request with the current Unix time; true uses licenceKey through
        /// ComputeKeySignature, as the two OAuth calls do, and false uses the static signing key.
        /// The same timestamp goes into the signature and the Timestamp header, so both must come
        /// from this one call.
        /// </summary>
        private HttpsHeaders BuildHeaders(bool useLicenceKey) //authtoken is true
        {
            var headers = new HttpsHeaders();
            var timestamp = LicenceManager.ToUnixSeconds(System.DateTime.Now);
            var signature = useLicenceKey ? this.ComputeKeySignature(licenceKey, timestamp) : this.ComputeSignature(timestamp); 
            headers.AddHeader(new HttpsHeader("Authorization", "Bearer " + signature));
            headers.AddHeader(new HttpsHeader("Timestamp", timestamp.ToString()));
            headers.AddHeader(new HttpsHeader("Product-Id", GetProductId()));

            return headers;
        }

        /// <summary>
        /// Arms the refresh five minutes before the earliest account expiry, reading GetExpiry
        /// values as Unix seconds. If that expiry is 1,000 seconds away, the interval is 1,000,000
        /// − 300,000 = 700,000 ms; a zero or negative result becomes 30,000 ms. Min throws
        /// InvalidOperationException on an empty sequence.
        /// </summary>
        private void ScheduleTokenRefresh()
        {
            var accounts = this.record.kf();
            var expiry = accounts.Select<OAuthAccount, long>(GetExpiry).Min() * 1000L - 300000L;
            var interval = expiry - LicenceManager.ToUnixSeconds(System.DateTime.Now) * 1000L;
            interval = interval <= 0L ? 30000L : interval;
            StopRefreshTimer();
            refreshTimer = new CTimer(OnRefreshTimer, interval);
        }

        /// <summary>
        /// Timer callback for both the retry and the token-refresh paths; the status code from
        /// RequestAccessTokens is discarded.
        /// </summary>
        private void OnRefreshTimer(object state)
        {
            RequestAccessTokens();
        }

        /// <summary>
        /// Does nothing when no timer is held; otherwise stops, disposes and clears it so a new one
        /// can be assigned.
        /// </summary>
        public void StopRefreshTimer()
        {
            if (refreshTimer != null)
            {
                refreshTimer.Stop();
                refreshTimer.Dispose();
                refreshTimer = null;
            }
        }
        private System.EventHandler accountsUpdated;

        public System.EventHandler GetAccountsUpdated()
        {
            return this.accountsUpdated;
        }

        /// <summary>
        /// Replaces the stored delegate rather than combining it with an earlier one; the other
        /// Set…Handler methods work the same way.
        /// </summary>
        public void SetAccountsUpdated(System.EventHandler handler)
        {
            this.accountsUpdated = handler;
        }

        /// <summary>
        /// Static switch read by IncrementCallCount; while false, no limit notification is queued.
        /// </summary>
        private static bool limitEnabled;

        public static bool IsLimitEnabled()
        {
            return limitEnabled;
        }

        public static void SetLimitEnabled(bool value)
        {
            limitEnabled = value;
        }
        /// <summary>
        /// Counts a call and, when the limit switch is on and no trial runs, queues LIMIT_EXCEEDED
        /// once callCount passes record.kc(). With kc at 5, the sixth call queues "Limit exceeded
        /// [6/5]"; later calls before sending replace that message instead of adding entries, and
        /// each pushes sending back by 5000 ms.
        /// </summary>
        public int IncrementCallCount()
        {
            try
            {
                syncLock.Enter();
                callCount++;
                if (IsLimitEnabled() && !IsTrialActive() && callCount > record.kc())
                {
                    QueueNotification(LicenceManager.LicenceEvent.LIMIT_EXCEEDED, String.Format("Limit exceeded [{0}/{1}]", callCount, record.kc()));
                }
                return callCount;
            }
            finally
            {
                syncLock.Leave();
            }
        }
        private System.EventHandler limitExceeded;

        public System.EventHandler GetLimitExceeded()
        {
            return this.limitExceeded;
        }

        public void SetLimitExceeded(System.EventHandler handler)
        {
            this.limitExceeded = handler;
        }

        /// <summary>
        /// Invokes the limitExceeded handler, if one is set, after clearing the count;
        /// IncrementCallCount never invokes it.
        /// </summary>
        public void ResetCallCount()
        {
            callCount = 0;
            EventHandler h = GetLimitExceeded();
            if (h != null) h(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Fallback when RefreshCloudStatus returns false. Each key is the product id plus a
        /// suffix; a missing or unreadable value falls back to NoContact, count 1, HasExpiry true,
        /// an expiry of DateTime.MaxValue and a LastContact of DateTime.MinValue.
        /// </summary>
        private void LoadStoredStatus()
        {
            Crestron.SimplSharp.CrestronDataStore.CrestronDataStore.CDS_ERROR error;

            long longValue;

            int statusValue;
            error = Crestron.SimplSharp.CrestronDataStore.CrestronDataStoreStatic.GetLocalIntValue(LicenceManager.GetProductId() + "Status", out statusValue);
            // The stored int is cast straight back to LicenceStatus, so renumbering that enum
            // changes how saved values are read.
            record.f(error == Crestron.SimplSharp.CrestronDataStore.CrestronDataStore.CDS_ERROR.CDS_SUCCESS ? (LicenceStatus)statusValue : LicenceStatus.NoContact);

            int countValue;
            error = Crestron.SimplSharp.CrestronDataStore.CrestronDataStoreStatic.GetLocalIntValue(LicenceManager.GetProductId() + "Count", out countValue);
            record.f(error == Crestron.SimplSharp.CrestronDataStore.CrestronDataStore.CDS_ERROR.CDS_SUCCESS ? countValue : 1);

            bool hasExpiry;
            error = Crestron.SimplSharp.CrestronDataStore.CrestronDataStoreStatic.GetLocalBoolValue(LicenceManager.GetProductId() + "HasExpiry", out hasExpiry);
            record.f(error == Crestron.SimplSharp.CrestronDataStore.CrestronDataStore.CDS_ERROR.CDS_SUCCESS ? hasExpiry : true);

            // MaxValue is passed before the expiry lookup and only replaced when record.kd() is
            // true.
            record.f(System.DateTime.MaxValue);

            if (record.kd())
            {
                error = Crestron.SimplSharp.CrestronDataStore.CrestronDataStoreStatic.GetLocalLongValue(LicenceManager.GetProductId() + "Expiry", out longValue);
                record.f(error == Crestron.SimplSharp.CrestronDataStore.CrestronDataStore.CDS_ERROR.CDS_SUCCESS ? FromUnixSeconds(longValue) : System.DateTime.MaxValue);
            }

            error = Crestron.SimplSharp.CrestronDataStore.CrestronDataStoreStatic.GetLocalLongValue(LicenceManager.GetProductId() + "LastContact", out longValue);
            record.R(error == Crestron.SimplSharp.CrestronDataStore.CrestronDataStore.CDS_ERROR.CDS_SUCCESS ? FromUnixSeconds(longValue) : System.DateTime.MinValue);
        }

        /// <summary>
        /// Writes the keys LoadStoredStatus reads; each failure goes to Logger.f and the remaining
        /// writes still run. Expiry is written only when record.kd() is true, so an older Expiry
        /// value stays in the store otherwise.
        /// </summary>
        private void SaveStatus()
        {
            Crestron.SimplSharp.CrestronDataStore.CrestronDataStore.CDS_ERROR error = Crestron.SimplSharp.CrestronDataStore.CrestronDataStoreStatic.SetLocalIntValue(LicenceManager.GetProductId() + "Status", (int)record.f());

            if (error != Crestron.SimplSharp.CrestronDataStore.CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                Logger.f(LicenceManager.GetProductId(), "LicenceStore", "Unable to write status: {0}", new object[]{error});
            }
            error = Crestron.SimplSharp.CrestronDataStore.CrestronDataStoreStatic.SetLocalIntValue(LicenceManager.GetProductId() + "Count", record.kc());

            if (error != Crestron.SimplSharp.CrestronDataStore.CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                Logger.f(LicenceManager.GetProductId(), "LicenceStore", "Unable to write count: {0}", new object[]{error});
            }
            error = Crestron.SimplSharp.CrestronDataStore.CrestronDataStoreStatic.SetLocalBoolValue(LicenceManager.GetProductId() + "HasExpiry", record.kd());

            if (error != Crestron.SimplSharp.CrestronDataStore.CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                Logger.f(LicenceManager.GetProductId(), "LicenceStore", "Unable to write hasExpiry: {0}", new object[]{error});
            }

            long seconds;

            if (record.kd())
            {
                // A DateTime.MaxValue expiry is stored as a very large second count; when read
                // back, FromUnixSeconds maps anything a year or more ahead to MaxValue again.
                seconds = ToUnixSeconds(record.ke());
                error = Crestron.SimplSharp.CrestronDataStore.CrestronDataStoreStatic.SetLocalLongValue(LicenceManager.GetProductId() + "Expiry", seconds);

                if (error != Crestron.SimplSharp.CrestronDataStore.CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
                {
                    Logger.f(LicenceManager.GetProductId(), "LicenceStore", "Unable to write expiry: {0}", new object[]{error});
                }
            }
            seconds = ToUnixSeconds(this.record.R());
            error = CrestronDataStoreStatic.SetLocalLongValue(LicenceManager.GetProductId() + "LastContact", seconds);
            if (error != CrestronDataStore.CDS_ERROR.CDS_SUCCESS)
            {
                Logger.f(LicenceManager.GetProductId(), "LicenceStore", "Unable to write contact: {0}", new object[]{error});
            }
        }

        /// <summary>
        /// Maps long.MaxValue and any value at least one year after now to DateTime.MaxValue; other
        /// values become local time. A value ten days ahead stays that moment in local time, while
        /// one two years ahead becomes MaxValue.
        /// </summary>
        private static DateTime FromUnixSeconds(long seconds)
        {
            if (seconds == long.MaxValue || seconds >= ToUnixSeconds(System.DateTime.Now.AddYears(1)))
            {
                return System.DateTime.MaxValue;
            }

            return epoch.AddSeconds(seconds).ToLocalTime();
        }

        /// <summary>
        /// Converts to UTC first, and the cast truncates fractional seconds; used both for request
        /// timestamps and for stored values.
        /// </summary>
        public static long ToUnixSeconds(DateTime time)
        {
            return (long)(time.ToUniversalTime() - epoch).TotalSeconds;
        }
        private System.EventHandler<StateChangedEventArgs> stateChanged;

        public System.EventHandler<StateChangedEventArgs> GetStateChanged()
        {
            return this.stateChanged;
        }

        public void SetStateChanged(System.EventHandler<StateChangedEventArgs> handler)
        {
            this.stateChanged = handler;
        }

        /// <summary>
        /// Sets the licenced flag, passes status to record.f and gives the stateChanged handler an
        /// args object holding isLicenced, the trial flag, record.kc() and status. record.f() is
        /// compared before status is passed in, so the log line only appears when they differ.
        /// Exceptions, including ones from the handler, are caught and go to Logger.f.
        /// </summary>
        internal void RaiseLicenceStateChanged(bool isLicenced, LicenceStatus status)
        {
            try
            {
                SetLicenced(isLicenced);

                if (status != this.record.f())
                {
                    Logger.L(LicenceManager.GetProductId(), "RaiseLicenceStateChanged", "Licence state was changed - Previous state: {0}, Current state: {1}", new object[]{this.record.f(), status});
                }
                this.record.f(status);
                if (GetStateChanged() != null)
                {
                    var args = new StateChangedEventArgs();
                    args.SetFirstFlag(isLicenced);
                    args.SetSecondFlag(IsTrialActive());
                    args.SetIndex(this.record.kc());
                    args.SetTarget(status);
                    this.GetStateChanged()(this, args);
                }
                else
                {
                    Logger.R(LicenceManager.GetProductId(), "RaiseLicenceStateChanged", "LicenceStateChanged EventHandler was null!", new object[]{});
                }
            }
            catch (Exception e)
            {
                Logger.f(LicenceManager.GetProductId(), "RaiseLicenceStateChanged", "Exception: {0}", new object[]{e});
            }
        }

        /// <summary>
        /// A trial counts as active exactly while trialTimer is non-null; StopTrial clears it.
        /// </summary>
        public bool IsTrialActive()
        {
            return null != GetTrialTimer();
        }

        private CTimer trialTimer;
        private CTimer GetTrialTimer()
        {
            return this.trialTimer;
        }
        private void SetTrialTimer(CTimer timer)
        {
            this.trialTimer = timer;
        }

        /// <summary>
        /// Starts a one-hour (3,600,000 ms) trial unless trials are disabled or one is already
        /// running; a second call during a trial does nothing.
        /// </summary>
        internal void StartTrialIfNeeded()
        {
            if (!TrialEnabled || null != GetTrialTimer())
            {
                return;
            }

            Logger.L(LicenceManager.GetProductId(), "TrialState", "Starting Trial Period.", new object[0]);
            this.SetTrialTimer(new CTimer(OnTrialEnded, 3600000));
        }

        /// <summary>
        /// Ends the trial and queues RunCloudCheck, so the state after the trial comes from the
        /// service or from stored values.
        /// </summary>
        public void OnTrialEnded(object state)
        {
            Logger.L(LicenceManager.GetProductId(), "TrialState", "Trial Period Ended. Checking licence status...", new object[0]);

            this.StopTrial();

            CrestronInvoke.BeginInvoke(this.RunCloudCheck);
        }
        /// <summary>
        /// Returns at once without a timer; otherwise stops it, disposes it if not already
        /// disposed, then clears it so IsTrialActive turns false.
        /// </summary>
        public void StopTrial()
        {
            if (null == this.GetTrialTimer())
            {
                return;
            }

            this.GetTrialTimer().Stop();

            if (!this.GetTrialTimer().Disposed)
            {
                this.GetTrialTimer().Dispose();
            }

            this.SetTrialTimer(null);
        }
        private CTimer validityTimer;
        private CTimer GetValidityTimer()
        {
            return this.validityTimer;
        }
        private void SetValidityTimer(CTimer timer)
        {
            this.validityTimer = timer;
        }
        /// <summary>
        /// Fires one hour before record.ke() when that is at least an hour away, otherwise waits
        /// one hour. With ke three hours ahead the interval is 7,200,000 ms; with thirty minutes
        /// ahead, or in the past, it is 3,600,000 ms.
        /// </summary>
        private long GetValidityInterval()
        {
            if (this.record.ke() >= System.DateTime.Now.AddHours(1))
            {
                return (long) (this.record.ke().AddHours(-1) - System.DateTime.Now).TotalMilliseconds;
            }


            return (long)3600000;
        }

        /// <summary>
        /// A MaxValue from record.ke() stops any validity timer instead of arming one. An existing
        /// timer is re-armed with Reset rather than replaced, so only one validity CTimer is held.
        /// </summary>
        private void ScheduleValidityCheck()
        {
            if (record.ke() == DateTime.MaxValue)
            {
                this.StopValidityTimer();
                return;
            }
            if (null != GetValidityTimer())
            {
                long interval = GetValidityInterval();
                GetValidityTimer().Reset(interval);
                return;
            }

            this.SetValidityTimer(new CTimer(OnValidityTimer, GetValidityInterval()));
        }

        /// <summary>
        /// When RefreshCloudStatus succeeds, ReportStatus re-arms the timer through
        /// ScheduleValidityCheck for a still-Valid status with record.kd() true; with record.kd()
        /// false the timer is stopped first. On failure it retries hourly while within seven days
        /// of record.R(); after that it stops and raises a not-licenced state with the current
        /// status.
        /// </summary>
        private void OnValidityTimer(object state)
        {
            if (this.RefreshCloudStatus())
            {
                if (this.record.kd())
                {
                    Logger.L(LicenceManager.GetProductId(), "ValidTo", "Extending validity to {0}", new object[]{this.record.ke()});
                }
                else
                {
                    this.StopValidityTimer();
                }
                ReportStatus();
            }
            else
            {
                // Grace period: with record.R() five days old the timer is reset to 3,600,000 ms;
                // at eight days old the state is raised as not licenced.
                if (System.DateTime.Now < this.record.R().AddDays(7))
                {
                    GetValidityTimer().Reset(3600000);
                    Logger.R(LicenceManager.GetProductId(), "ValidTo", "Failed to contact licensing service - extending within grace period by {0} days", new object[]{7});
                }
                else
                {
                    Logger.f(LicenceManager.GetProductId(), "ValidTo", "Failed to contact licensing service - defaulting to {0}", new object[]{this.record.f()});
                    this.StopValidityTimer();
                    this.RaiseLicenceStateChanged(false, this.record.f());
                }
            }
        }

        private void StopValidityTimer()
        {
            if (null == this.GetValidityTimer())
            {
                return;
            }

            this.GetValidityTimer().Stop();
            if (!this.GetValidityTimer().Disposed)
            {
                this.GetValidityTimer().Dispose();
            }

            this.SetValidityTimer(null);
        }

        /// <summary>
        /// Queues an OFFLINE_KEY_ENTERED notification with the key and the current UTC time; a
        /// later key before the batch is sent replaces this message.
        /// </summary>
        public void RecordOfflineKey(string key)
        {
            QueueNotification(LicenceManager.LicenceEvent.OFFLINE_KEY_ENTERED, string.Format("Offline key [{0}] was successfully entered at {1}", key, DateTime.UtcNow.ToString()));
        }

        /// <summary>
        /// Debounces notifications: each call arms or resets notificationTimer to 5000 ms, so the
        /// batch goes out 5 s after the last queued event. The reset comes before the duplicate
        /// check, so a replaced message still delays sending. The timer stays assigned after firing
        /// and is re-armed with Reset.
        /// </summary>
        private void QueueNotification(LicenceManager.LicenceEvent eventType, string message)
        {
            try
            {
                syncLock.Enter();
                if (null == this.notificationTimer)
                {
                    notificationTimer = new CTimer(SendNotifications, 5000);
                }
                else
                {
                    notificationTimer.Reset(5000);
                }

                // One entry per event type: an existing entry takes the newer message and the
                // method returns without adding.
                foreach (NotificationEntry notification in this.notifications)
                {
                    if (notification.GetEventType() == eventType)
                    {
                        notification.SetMessage(message);
                        return;
                    }
                }

                var entry = new NotificationEntry();
                entry.SetEventType(eventType);
                entry.SetMessage(message);
                this.notifications.Add(entry);
            }
            finally
            {
                syncLock.Leave();
            }
        }

        /// <summary>
        /// Sends all pending entries as one JSON POST, using each enum member's name as its type
        /// text, then clears the list whatever the response code. 200 and 404 pass silently; other
        /// codes, including the 400 SendRequest returns on local failure, go to Logger.R.
        /// </summary>
        private void SendNotifications(object state)
        {
            try
            {
                syncLock.Enter();
                var batch = new NotificationBatch();

                foreach (var notification in notifications)
                {
                    batch.f.Add(new NotificationItem{f=notification.GetEventType().ToString(), R=notification.GetMessage()});
                }

                var body = JsonConvert.SerializeObject(batch);

                var url = string.Format("https://portal.licensing.example/api/v1/licensing/{0}/notify", this.GetMacAddress());

                string response;
                var code = this.SendRequest(url, body, out response, null);

                switch (code)
                {
                    case 200:
                    case 404:
                        break;
                    default:
                        Logger.R(LicenceManager.GetProductId(), "Notification", "Unable to deliver notifications: {0}", new object[] {code});
                        break;
                }

                notifications.Clear();
            }
            finally
            {
                syncLock.Leave();
            }
        }

        /// <summary>
        /// Stops and releases the refresh, trial and validity timers; the static instance reference
        /// is kept.
        /// </summary>
        public void Dispose()
        {
            StopRefreshTimer();
            StopTrial();
            StopValidityTimer();
        }

        /// <summary>
        /// Upper-cases the address and removes dots, hyphens, colons, square brackets and spaces;
        /// 00:10:7f-ab.cd ef becomes 00107FABCDEF. A null address throws at ToUpper.
        /// </summary>
        public static string NormaliseMacAddress(string address)
        {
            address = address.ToUpper();
            address = address.Replace(".", "");
            address = address.Replace("-", "");
            address = address.Replace(":", "");
            address = address.Replace("[", "");
            address = address.Replace("]", "");
            address = address.Replace(" ", "");
            return address;
        }

        /// <summary>
        /// Member names are sent as text by SendNotifications, so renaming one changes what the
        /// service receives.
        /// </summary>
        private enum LicenceEvent
        {
            EXPIRED,
            LIMIT_EXCEEDED,
            OFFLINE_KEY_ENTERED
        }

        /// <summary>
        /// Mutable pair held in the notifications list; QueueNotification overwrites the message of
        /// an existing entry in place.
        /// </summary>
        private sealed class NotificationEntry
        {
            private LicenceManager.LicenceEvent eventType;
            private string message;

            public LicenceManager.LicenceEvent GetEventType()
            {
                return eventType;
            }
            public void SetEventType(LicenceManager.LicenceEvent value)
            {
                eventType = value;
            }

            public string GetMessage()
            {
                return this.message;
            }
            public void SetMessage(string value)
            {
                this.message = value;
            }
        }

        /// <summary>
        /// Projection for the Min call in ScheduleTokenRefresh, which treats the result as Unix
        /// seconds.
        /// </summary>
        private static long GetExpiry(OAuthAccount account)
        {
            return (long) account.L;
        }
    }
}
