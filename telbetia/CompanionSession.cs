/*
 * Runs an encrypted request and reply session with a remote media device over an ITransport. Each
 * outgoing request is an OPACK dictionary tagged with a fresh action id, encrypted with a counter
 * nonce and sent under _sendLock. HandleFrame decrypts each incoming frame and routes it by that
 * id or by its "_i" event name. Replies drive a fixed startup chain: session start, system info,
 * the TVRC session (with a 2000 ms fallback timer), attention state and the app list, then event
 * subscription and text input. Parsed state is cached here and announced through optional Action
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Crestron.SimplSharp;

namespace telbetia
{
	sealed class CompanionSession : IDisposable
	{
		#region Enums
		/// <summary>
		/// Compared against the integer "state" read in OnSystemStatus; any other number, or a
		/// value that fails to parse, maps to Unknown.
		/// </summary>
		internal enum PowerStatus
		{
			Unknown = 0,
			Asleep = 1,
			Screensaver = 2,
			Awake = 3,
			Idle = 4
		}

		/// <summary>
		/// Kinds of pending request, stored in _actions against the action id sent as "_x" so that
		/// a reply can be matched to the request that asked for it.
		/// </summary>
		enum ActionType
		{
			None = 0,
			SessionStart = 1,
			SessionStop = 2,
			HidCommand = 3,
			LaunchApp = 4,
			FetchApps = 5,
			SystemInfo = 6,
			TextInputStart = 7,
			TextInputStop = 8,
			TextInputChange = 10,
			TvrcSessionStart = 11,
			Interest = 12,
			FetchAttentionState = 14,
			RefreshApps = 15
		}

		public delegate void LogHandler(string format, params object[] args);
		#endregion

		#region Variables
		/// <summary>
		/// Starts as Unknown (0) and changes only in OnSystemStatus, which fires the power callback
		/// only when the value differs.
		/// </summary>
		PowerStatus _power;
		/// <summary>
		/// Last action id handed out; AddAction keeps it in the range 1 to int.MaxValue.
		/// </summary>
		int _lastActionId;
		byte[] _encryptKey;
		byte[] _decryptKey;
		ITransport _socket;
		/// <summary>
		/// Each counter advances by one per encrypted or decrypted frame, so the nth frame in each
		/// direction uses nonce n.
		/// </summary>
		ulong _outCount;
		ulong _inCount;
		/// <summary>
		/// Session data taken from the last text-input start; SendText embeds it in each text
		/// change.
		/// </summary>
		byte[] _textInputSession;
		public string ActiveText;
		public bool TextInputActive;
		/// <summary>
		/// Text queued by BeginTextInput; it is sent once the next text-input start arrives, then
		/// cleared.
		/// </summary>
		string _pendingText;
		/// <summary>
		/// The low 32 bits hold the random local id from StartSession; HandleFrame ORs the peer's
		/// id into the high 32 bits.
		/// </summary>
		ulong _sessionId;
		bool _disposed;
		/// <summary>
		/// Action id of the last TVRC start request, so that OnTvrcTimeout can tell whether the
		/// reply has already consumed it.
		/// </summary>
		int _tvrcActionId;
		CTimer _tvrcTimer;

		bool _connected;
		Action _connectionChanged;
		Action _appListChanged;
		Action _textInputEnded;
		Action _powerStatusChanged;
		Action _nowPlayingChanged;
		LogHandler _logHandler;

		/// <summary>
		/// Pending requests keyed by action id; an entry is removed when its reply arrives or, for
		/// a TVRC start, when the timeout claims it.
		/// </summary>
		Dictionary<int, ActionType> _actions = new Dictionary<int, ActionType>();
		/// <summary>
		/// _sendLock keeps encryption and sending in one order; _callbackLock guards _actions, the
		/// app list and _tvrcTimer.
		/// </summary>
		CCriticalSection _sendLock = new CCriticalSection();
		CCriticalSection _callbackLock = new CCriticalSection();

		public Zenvatix.Protocol.CompanionLink.NowPlayingInfo nowPlaying = new Zenvatix.Protocol.CompanionLink.NowPlayingInfo();
		/// <summary>
		/// Maps an app id (later sent as "_bundleID") to its display name; _appListNames holds the
		/// names in the order they were added.
		/// </summary>
		Dictionary<string, string> _appList = new Dictionary<string, string>();
		List<string> _appListNames = new List<string>();
		#endregion

		/// <summary>
		/// Both keys come from the same master key with an empty salt and differ only in the info
		/// string, so the encrypt and decrypt keys must stay paired as written or neither side can
		/// decrypt.
		/// </summary>
		public CompanionSession(ITransport socket, byte[] masterKey)
		{
			_socket = socket;

			byte[] zeroSalt = Encoding.UTF8.GetBytes("");
			byte[] encryptInfo = Encoding.UTF8.GetBytes("ClientEncrypt-main");
			byte[] decryptInfo = Encoding.UTF8.GetBytes("ServerEncrypt-main");

			_encryptKey = KeyDerivation.DeriveKey(zeroSalt, encryptInfo, masterKey);
			_decryptKey = KeyDerivation.DeriveKey(zeroSalt, decryptInfo, masterKey);
		}

		#region Properties
		public bool IsAwake()
		{
			return _power == PowerStatus.Awake;
		}

		public bool IsAsleep()
		{
			return _power == PowerStatus.Asleep;
		}

		public bool IsScreensaver()
		{
			return _power == PowerStatus.Screensaver;
		}

		public bool IsConnected()
		{
			return _connected;
		}

		public void SetConnected(bool connected)
		{
			_connected = connected;
		}

		public Action GetConnectionChanged()
		{
			return _connectionChanged;
		}

		public void SetConnectionChanged(Action callback)
		{
			_connectionChanged = callback;
		}

		/// <summary>
		/// The flag is set before the callback runs, so a handler that calls IsConnected sees the
		/// new state.
		/// </summary>
		void UpdateConnected(bool connected)
		{
			SetConnected(connected);
			Action callback = GetConnectionChanged();
			if (callback != null)
				callback();
		}

		public Action GetAppListChanged()
		{
			return _appListChanged;
		}

		public void SetAppListChanged(Action callback)
		{
			_appListChanged = callback;
		}

		void FireAppListChanged()
		{
			Action callback = GetAppListChanged();
			if (callback != null)
				callback();
		}

		public Action GetTextInputEnded()
		{
			return _textInputEnded;
		}

		public void SetTextInputEnded(Action callback)
		{
			_textInputEnded = callback;
		}

		void FireTextInputEnded()
		{
			Action callback = GetTextInputEnded();
			if (callback != null)
				callback();
		}

		public Action GetPowerStatusChanged()
		{
			return _powerStatusChanged;
		}

		public void SetPowerStatusChanged(Action callback)
		{
			_powerStatusChanged = callback;
		}

		void FirePowerStatusChanged()
		{
			Action callback = GetPowerStatusChanged();
			if (callback != null)
				callback();
		}

		public Action GetNowPlayingChanged()
		{
			return _nowPlayingChanged;
		}

		public void SetNowPlayingChanged(Action callback)
		{
			_nowPlayingChanged = callback;
		}

		void FireNowPlayingChanged()
		{
			Action callback = GetNowPlayingChanged();
			if (callback != null)
				callback();
		}

		public LogHandler GetLogHandler()
		{
			return _logHandler;
		}

		public void SetLogHandler(LogHandler handler)
		{
			_logHandler = handler;
		}

		/// <summary>
		/// Messages are dropped when no handler is set.
		/// </summary>
		void Log(string format, params object[] args)
		{
			LogHandler handler = GetLogHandler();
			if (handler != null)
				handler(format, args);
		}
		#endregion

		#region Encryption Stuff
		/// <summary>
		/// Exchanges the two derived keys; the send path always encrypts with _encryptKey
		/// and the receive path decrypts with _decryptKey, so a swap flips both directions
		/// together.
		/// </summary>
		public void SwapKeys()
		{
			byte[] temp = _encryptKey;
			_encryptKey = _decryptKey;
			_decryptKey = temp;
		}

		/// <summary>
		/// The nonce is the outgoing frame count, so frames must be encrypted in the order they are
		/// sent; Send holds _sendLock around this for that reason. The length in the header adds 16
		/// for the authentication tag appended to the ciphertext.
		/// </summary>
		public byte[] EncryptFrame(CompanionFramer.FrameType messageType, byte[] data)
		{
			// Increment outgoing counter and build
			byte[] nonce = MakeNonce(_outCount++);
			byte[] header = MakeHeader(messageType, data.Length + 16);
			return CompanionFramer.WrapFrame(messageType, AeadCipher.Encrypt(_encryptKey, header, data, nonce));
		}

		public byte[] DecryptFrame(byte[] frame)
		{
			CompanionFramer.FrameType messageType = CompanionFramer.GetFrameType(frame);
			byte[] payload = CompanionFramer.ExtractPayload(frame);
			// The counter advances before decryption is tried, so a frame that fails to decrypt
			// still uses up a nonce.
			byte[] nonce = MakeNonce(_inCount++);
			byte[] header = MakeHeader(messageType, payload.Length);
			return AeadCipher.Decrypt(_decryptKey, header, payload, nonce);
		}

		/// <summary>
		/// Writes the counter little-endian into the first bytes and leaves the rest zero; for
		/// example, count 258 (0x0102) gives 02 01 followed by ten zero bytes. Bytes 8 to 11 always
		/// stay zero because a ulong shifts to 0 after eight bytes.
		/// </summary>
		byte[] MakeNonce(ulong count)
		{
			byte[] r = new byte[12];
			for (int i = 0; count > 0 && i < 12; count >>= 8)
				r[i++] = (byte)count;
			return r;
		}

		/// <summary>
		/// Byte 0 is the frame type and bytes 1 to 3 hold the length big-endian; for example,
		/// length 272 (0x000110) gives type, 00, 01, 10. The loop stops before index 0, so only the
		/// low 24 bits of the length are written.
		/// </summary>
		byte[] MakeHeader(CompanionFramer.FrameType messageType, int length)
		{
			byte[] r = new byte[4];
			for (int i = 3; length > 0 && i > 0; length >>= 8)
				r[i--] = (byte)length;
			r[0] = (byte)messageType;
			return r;
		}
		#endregion

		#region Message Handling
		/// <summary>
		/// Holding the lock across both EncryptFrame and SendAsync keeps the nonce order identical
		/// to the order in which frames are handed to the transport.
		/// </summary>
		void Send(CompanionFramer.FrameType messageType, byte[] data)
		{
			try
			{
				_sendLock.Enter();
				_socket.SendAsync(EncryptFrame(messageType, data));
			}
			finally
			{
				_sendLock.Leave();
			}
		}

		/// <summary>
		/// An empty payload still goes through EncryptFrame and consumes an outgoing nonce.
		/// </summary>
		public void SendNoOp()
		{
			Send(CompanionFramer.FrameType.NoOp, new byte[0]);
		}

		int AddAction(ActionType type)
		{
			try
			{
				_callbackLock.Enter();

				// Ids run from 1 to int.MaxValue and then wrap: at int.MaxValue the modulo yields
				// 0, so the next id is 1. Dictionary.Add throws if a wrapped id is still pending.
				_lastActionId = (_lastActionId % int.MaxValue) + 1;
				_actions.Add(_lastActionId, type);
				return _lastActionId;
			}
			finally
			{
				_callbackLock.Leave();
			}
		}

		/// <summary>
		/// Returns None for an unknown or already consumed id, which HandleFrame then treats as an
		/// unsolicited session message.
		/// </summary>
		ActionType RemoveAction(int actionId)
		{
			try
			{
				_callbackLock.Enter();

				ActionType action;
				if (_actions.TryGetValue(actionId, out action))
				{
					_actions.Remove(actionId);
					return action;
				}
				return ActionType.None;
			}
			finally
			{
				_callbackLock.Leave();
			}
		}

		/// <summary>
		/// Used by the TVRC timeout; it returns false when the reply has already removed the entry,
		/// so only one of the two paths continues the startup chain.
		/// </summary>
		bool TryRemoveAction(int actionId)
		{
			try
			{
				_callbackLock.Enter();

				return _actions.Remove(actionId);
			}
			finally
			{
				_callbackLock.Leave();
			}
		}

		public void HandleFrame(byte[] frame)
		{
			// Decryption runs outside the try, so a decryption failure propagates to the caller
			// instead of being logged here.
			byte[] data = DecryptFrame(frame);

			try
			{
				// Try to decode the message
				Dictionary<string, object> dict = OpackSerializer.Decode(data) as Dictionary<string, object>;
				int? actionId = null;
				object val;

				// An "_x" that is not an int means the frame is not a reply, so it goes to
				// ProcessSessionMessage; a frame with no "_x" at all matches neither branch and is
				// ignored.
				if (dict.TryGetValue("_x", out val) && val != null)
				{
					actionId = dict["_x"] as int?;
					if (!actionId.HasValue)
					{
						ProcessSessionMessage(dict);
						return;
					}
				}

				if (actionId.HasValue)
				{
					// Removing the entry makes each reply act once. Replies to HID, launch,
					// interest, text stop or text change requests fall to the default branch, as
					// do unknown ids.
					switch (RemoveAction(actionId.Value))
					{
						case ActionType.SessionStart:
							// Try to parse incoming session ID
							try
							{
								ulong sessionId = Convert.ToUInt64((dict["_c"] as Dictionary<string, object>)["_sid"]);
								// StartSession put a value below 2^31 in the low half; this keeps
								// it and adds the peer's id above it, so local 0x1234 and peer
								// 0xABCD give 0x0000ABCD00001234. If parsing fails, the id stays
								// local-only and startup continues.
								_sessionId = (sessionId << 32) | _sessionId;
							}
							catch (Exception ex)
							{
								LogError("Session", ex.Message, data);
							}

							Log("Session: Started");
							UpdateConnected(true);
							RequestSystemInfo();
							break;

						case ActionType.SessionStop:
							Log("Session: Stopped");
							break;

						// The system info reply triggers the TVRC start, which also arms the 2000
						// ms fallback timer.
						case ActionType.SystemInfo:
							Log("Session: Session Info Received");
							StartTvrcSession();
							break;

						case ActionType.TvrcSessionStart:
							Log("Session: TVRC Session Started");
							// Stops the fallback timer; the action was already removed above, so a
							// timeout racing this reply finds nothing and does nothing.
							CancelTvrcTimer();
							FetchAttentionState();
							RequestAppList();
							break;

						case ActionType.FetchApps:
							Log("Session: App List Received");
							// Unlike RefreshApps, this also subscribes to events and starts text
							// input, so a RequestAppListUpdate replaces the list without sending
							// those requests again.
							OnAppList(dict["_c"] as Dictionary<string, object>);
							SubscribeEvents();
							SendUnsolicitedTextInputStart();
							break;

						case ActionType.TextInputStart:
							Log("Session: Text Input Received");
							OnTextInputStarted(dict["_c"] as Dictionary<string, object>);
							break;

						case ActionType.FetchAttentionState:
							Log("Session: Received PowerStatus");
							OnSystemStatus(dict["_c"] as Dictionary<string, object>);
							break;

						case ActionType.RefreshApps:
							OnAppList(dict["_c"] as Dictionary<string, object>);
							break;

						default:
							ProcessSessionMessage(dict);
							break;
					}
				}
			}
			catch (Exception ex)
			{
				// Any decode or handler exception, including a frame that decodes to something
				// other than a dictionary, is logged together with the decrypted bytes.
				LogError("OPACK", ex.Message, data);
			}
		}

		/// <summary>
		/// Handles frames by their "_i" event name; a message with no "_i", a non-string name or an
		/// unlisted name is ignored.
		/// </summary>
		void ProcessSessionMessage(Dictionary<string, object> message)
		{
			object val;
			if (!message.TryGetValue("_i", out val))
				return;

			string sAction = val as string;

			switch (sAction)
			{
				case "TVSystemStatus":
					Log("Session: Received TVSystemStatus");
					OnSystemStatus(message["_c"] as Dictionary<string, object>);
					break;
				case "NowPlayingInfo":
					Log("Session: Now Playing Info Received");
					OnNowPlayingInfo(message["_c"] as Dictionary<string, object>);
					break;
				case "_tiC":
				case "_tiStarted":
					Log("Session: Text Input Received");
					OnTextInputStarted(message["_c"] as Dictionary<string, object>);
					break;
				// Clearing _pendingText here means text queued by BeginTextInput is dropped if
				// input stops before the text could be sent.
				case "_tiStopped":
					Log("Session: Text Input Over Received");
					TextInputActive = false;
					_pendingText = null;
					FireTextInputEnded();
					break;
				case "_iMC":
				case "MediaControlStatus":
					Log("Session: Media Control Flags Received");
					break;
				case "SupportedActions":
					Log("Session: Supported Actions Received");
					break;
				case "PushSiriRemoteInfo":
					Log("Session: Siri Remote Information Received");
					break;
			}
		}

		/// <summary>
		/// Dumps the raw bytes as hex in 64-character lines, which is 32 bytes each; for example,
		/// 100 bytes give 200 hex characters split into lines of 64, 64, 64 and 8.
		/// </summary>
		static void LogError(string osProtocol, string message, byte[] rawData)
		{
			ErrorLog.Error("=== Send this to Zenvatix: support@vendor.example ===");
			ErrorLog.Error("=== Apple TV " + osProtocol + " Error ===");
			ErrorLog.Error("=== " + message + " ===");

			string sHex = HexEncoder.ToHex(rawData);
			for (int i = 0; i < sHex.Length; i += 64)
				ErrorLog.Error(sHex.Substring(i, Math.Min(64, sHex.Length - i)));

			ErrorLog.Error("=== END ===");
		}
		#endregion

		#region Actions
		/// <summary>
		/// First step of the startup chain; HandleFrame handles the reply under SessionStart and
		/// marks the session connected.
		/// </summary>
		public void StartSession()
		{
			Random rnd = new Random();
			_sessionId = (ulong)rnd.Next();

			int actionId = AddAction(ActionType.SessionStart);
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary.Add("_i", "_sessionStart");
			dictionary.Add("_x", actionId);
			dictionary.Add("_t", 2);

			Dictionary<string, object> valueDict = new Dictionary<string, object>();
			valueDict.Add("_srvT", "com.apple.tvremoteservices");
			valueDict.Add("_sid", _sessionId);

			dictionary.Add("_c", valueDict);

			byte[] payload = OpackSerializer.Encode(dictionary);

			Send(CompanionFramer.FrameType.E_OPACK, payload);
		}

		/// <summary>
		/// Reports disconnected before sending, so the callback fires even if the stop request
		/// never gets a reply; the stop reply only logs.
		/// </summary>
		public void StopSession()
		{
			UpdateConnected(false);

			int actionId = AddAction(ActionType.SessionStop);
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary.Add("_i", "_sessionStop");
			dictionary.Add("_x", actionId);
			dictionary.Add("_t", 2);

			Dictionary<string, object> valueDict = new Dictionary<string, object>();
			valueDict.Add("_sid", _sessionId);

			dictionary.Add("_c", valueDict);

			byte[] payload = OpackSerializer.Encode(dictionary);

			Send(CompanionFramer.FrameType.E_OPACK, payload);
		}

		public int GetAppCount()
		{
			try
			{
				_callbackLock.Enter();
				return _appListNames.Count;
			}
			finally
			{
				_callbackLock.Leave();
			}
		}

		/// <summary>
		/// Returns a copy taken under the lock, so callers can enumerate it while OnAppList
		/// replaces the contents.
		/// </summary>
		public List<string> GetAppNames()
		{
			try
			{
				_callbackLock.Enter();
				return new List<string>(_appListNames);
			}
			finally
			{
				_callbackLock.Leave();
			}
		}

		/// <summary>
		/// The id is remembered and a 2000 ms timer armed; if no reply arrives in time,
		/// OnTvrcTimeout requests the app list directly so that startup does not stall.
		/// </summary>
		public void StartTvrcSession()
		{
			int actionId = AddAction(ActionType.TvrcSessionStart);

			_tvrcActionId = actionId;
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary.Add("_i", "TVRCSessionStart");
			dictionary.Add("_x", actionId);
			dictionary.Add("_t", 2);

			Dictionary<string, object> valueDict = new Dictionary<string, object>();
			valueDict.Add("ProtocolVersionKey", "1.2");
			dictionary.Add("_c", valueDict);

			byte[] data = OpackSerializer.Encode(dictionary);

			Send(CompanionFramer.FrameType.E_OPACK, data);
			StartTvrcTimer();
		}

		/// <summary>
		/// Replacing any existing timer means repeated starts keep only the latest deadline.
		/// </summary>
		void StartTvrcTimer()
		{
			try
			{
				_callbackLock.Enter();
				if (_tvrcTimer != null)
				{
					_tvrcTimer.Stop();
					_tvrcTimer.Dispose();
				}

				_tvrcTimer = new CTimer(OnTvrcTimeout, 2000);
			}
			finally
			{
				_callbackLock.Leave();
			}
		}

		void CancelTvrcTimer()
		{
			try
			{
				_callbackLock.Enter();

				if (_tvrcTimer != null)
				{
					_tvrcTimer.Stop();
					_tvrcTimer.Dispose();
					_tvrcTimer = null;
				}
			}
			finally
			{
				_callbackLock.Leave();
			}
		}

		/// <summary>
		/// TryRemoveAction decides whether the timeout or the reply wins, since both remove the
		/// same entry under _callbackLock.
		/// </summary>
		void OnTvrcTimeout(object state)
		{
			CancelTvrcTimer();

			if (TryRemoveAction(_tvrcActionId))
				RequestAppList();
		}

		/// <summary>
		/// The type only changes how the reply is handled in HandleFrame; the request sent is the
		/// same for both.
		/// </summary>
		void FetchLaunchableApplications(ActionType type)
		{
			int actionId = AddAction(type);

			Dictionary<string, object> dct = new Dictionary<string, object>();
			dct.Add("_i", "FetchLaunchableApplicationsEvent");
			dct.Add("_x", actionId);
			dct.Add("_t", 2);
			dct.Add("_c", new Dictionary<string, object>());

			byte[] data = OpackSerializer.Encode(dct);

			Send(CompanionFramer.FrameType.E_OPACK, data);
		}

		public void RequestAppList()
		{
			FetchLaunchableApplications(ActionType.FetchApps);
		}

		public void RequestAppListUpdate()
		{
			FetchLaunchableApplications(ActionType.RefreshApps);
		}

		/// <summary>
		/// The new names are copied out so that logging and the callback run after the lock is
		/// released. A non-string value throws from the cast; the list is then left partly rebuilt
		/// and HandleFrame logs the error.
		/// </summary>
		void OnAppList(Dictionary<string, object> contentDict)
		{
			List<string> newAppsNames = new List<string>(contentDict.Count);

			try
			{
				_callbackLock.Enter();
				_appList.Clear();
				_appListNames.Clear();

				foreach (KeyValuePair<string, object> kvp in contentDict)
				{
					string appName = (string)kvp.Value;

					_appList.Add(kvp.Key, appName);
					_appListNames.Add(appName);
					newAppsNames.Add(appName);
				}
			}
			finally
			{
				_callbackLock.Leave();
			}

			foreach (string text in newAppsNames)
			{
				Log("App: '{0}'", text);
			}

			FireAppListChanged();
		}

		/// <summary>
		/// Parses the "_tiD" plist to capture the session data and the current text. If
		/// BeginTextInput queued text, it is sent now with the fresh session data. Parse failures
		/// are logged and the loop moves on.
		/// </summary>
		void OnTextInputStarted(Dictionary<string, object> contentDict)
		{
			foreach (KeyValuePair<string, object> kvp in contentDict)
			{
				if (kvp.Key == "_tiD" && kvp.Value != null)
				{
					try
					{
						PlistDocument outerDict = PropertyListCodec.Parse((byte[])kvp.Value);
						_textInputSession = TextInputCodec.GetSessionData(outerDict);
						ActiveText = TextInputCodec.GetText(outerDict);
						TextInputActive = true;
						if (_pendingText != null)
						{
							ActiveText = _pendingText;
							SendText(_pendingText);
						}
					}
					catch (Exception ex)
					{
						ErrorLog.Error("ProcessTiStart: Exception = {0}", ex);
					}
					continue;
				}
				TextInputActive = false;
			}

			_pendingText = null;

			FireTextInputEnded();
		}

		void OnNowPlayingInfo(Dictionary<string, object> contentDict)
		{
			// Nothing to do without Now Playing data
			object dataObj;
			// Returns without firing the callback when the key is missing, null or not a byte
			// array.
			if (!contentDict.TryGetValue("NowPlayingInfoKey", out dataObj) || dataObj == null || !(dataObj is byte[]))
				return;

			try
			{
				PlistDocument innerDict = PropertyListCodec.Parse((byte[])dataObj);
				// The parsed fields are merged into the existing nowPlaying through Apply, and the
				// callback fires only when parsing succeeds.
				nowPlaying = Zenvatix.Protocol.CompanionLink.NowPlayingInfo.Apply(nowPlaying, NowPlayingParser.ParseNowPlaying(innerDict));
			}
			catch (Exception ex)
			{
				ErrorLog.Error("ProcessNowPlayingInfo: Exception = {0}", ex);
				return;
			}

			FireNowPlayingChanged();
		}

		/// <summary>
		/// A missing "state" leaves the status unchanged. An unparsable or undefined number becomes
		/// Unknown; for example, state 7 maps to Unknown because 7 is not a defined value.
		/// </summary>
		void OnSystemStatus(Dictionary<string, object> contentDict)
		{
			object stateVal;
			if (!contentDict.TryGetValue("state", out stateVal))
				return;

			int temp = 0;
			try
			{
				temp = int.Parse(stateVal.ToString());
			}
			catch (Exception ex)
			{
				ErrorLog.Error("ProcessSystemStatus: Error parsing int = {0}", ex);
			}

			PowerStatus status = (PowerStatus)(Enum.IsDefined(typeof(PowerStatus), temp) ? temp : (int)PowerStatus.Unknown);
			if (status != _power)
			{
				_power = status;
				FirePowerStatusChanged();
			}
		}

		/// <summary>
		/// Works in two passes: an exact case-insensitive name match wins, otherwise the first name
		/// that starts with the search text is taken. For example, "mus" finds an app named "Music"
		/// only if none is named "mus". Dictionary order decides between several prefix matches,
		/// and an empty string means no match.
		/// </summary>
		string FindApp(string appName)
		{
			string search = appName.ToLower();

			try
			{
				_callbackLock.Enter();
				foreach (KeyValuePair<string, string> keypair in _appList)
				{
					if (keypair.Value.ToLower() == search)
						return keypair.Key;
				}

				foreach (KeyValuePair<string, string> keypair in _appList)
				{
					if (keypair.Value.ToLower().StartsWith(search))
						return keypair.Key;
				}
				return string.Empty;
			}
			finally
			{
				_callbackLock.Leave();
			}
		}

		/// <summary>
		/// Returns false without sending anything when no app name matches; true means the request
		/// was sent, not that the app launched.
		/// </summary>
		public bool LaunchApp(string appName)
		{
			string url = FindApp(appName);
			if (!string.IsNullOrEmpty(url))
			{
				int actionId = AddAction(ActionType.LaunchApp);
				Dictionary<string, object> dictionary = new Dictionary<string, object>();
				dictionary.Add("_i", "_launchApp");
				dictionary.Add("_x", actionId);
				dictionary.Add("_t", 2);

				Dictionary<string, object> valueDict = new Dictionary<string, object>();
				valueDict.Add("_bundleID", url);
				dictionary.Add("_c", valueDict);

				byte[] data = OpackSerializer.Encode(dictionary);

				Send(CompanionFramer.FrameType.E_OPACK, data);
				return true;
			}
			return false;
		}

		/// <summary>
		/// A key tap is a press (_hBtS 1) followed by a release (_hBtS 2) of the same button.
		/// </summary>
		public void SendHidKey(int keypress)
		{
			SendHidEvent(keypress, true);
			SendHidEvent(keypress, false);
		}

		public void SendHidEvent(int button, bool pressed)
		{
			int actionId = AddAction(ActionType.HidCommand);

			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary.Add("_i", "_hidC");
			dictionary.Add("_x", actionId);
			dictionary.Add("_t", 2);

			Dictionary<string, object> valueDict = new Dictionary<string, object>();
			valueDict.Add("_hBtS", pressed ? 1 : 2);
			valueDict.Add("_hidC", button);

			dictionary.Add("_c", valueDict);

			byte[] data = OpackSerializer.Encode(dictionary);

			Send(CompanionFramer.FrameType.E_OPACK, data);
		}

		public void RequestSystemInfo()
		{
			int actionId = AddAction(ActionType.SystemInfo);

			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary.Add("_i", "_systemInfo");
			dictionary.Add("_x", actionId);
			dictionary.Add("_t", 2);

			Dictionary<string, object> valueDict = new Dictionary<string, object>();
			valueDict.Add("_i", "Zenvatix");
			valueDict.Add("_pubID", "Zenvatix");

			dictionary.Add("_c", valueDict);

			byte[] data = OpackSerializer.Encode(dictionary);

			Send(CompanionFramer.FrameType.E_OPACK, data);
		}

		void FetchAttentionState()
		{
			int actionId = AddAction(ActionType.FetchAttentionState);

			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary.Add("_i", "FetchAttentionState");
			dictionary.Add("_x", actionId);
			dictionary.Add("_t", 2);
			dictionary.Add("_c", new Dictionary<string, object>());

			byte[] data = OpackSerializer.Encode(dictionary);

			Send(CompanionFramer.FrameType.E_OPACK, data);
		}

		/// <summary>
		/// Stops any current input and requests a new one; the reply reaches OnTextInputStarted
		/// through the TextInputStart action.
		/// </summary>
		public void ResetTextInput()
		{
			TextInputActive = false;
			_textInputSession = null;
			SendTextInputStop();
			SendTextInputStart();
		}

		void SendTextInputStop()
		{
			int actionId = AddAction(ActionType.TextInputStop);

			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary.Add("_i", "_tiStop");
			dictionary.Add("_x", actionId);
			dictionary.Add("_t", 2);
			dictionary.Add("_c", new Dictionary<string, object>());

			byte[] data = OpackSerializer.Encode(dictionary);

			Send(CompanionFramer.FrameType.E_OPACK, data);
		}

		void SendTextInputStart()
		{
			int actionId = AddAction(ActionType.TextInputStart);

			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary.Add("_i", "_tiStart");
			dictionary.Add("_x", actionId);
			dictionary.Add("_t", 2);
			dictionary.Add("_c", new Dictionary<string, object>());

			byte[] data = OpackSerializer.Encode(dictionary);

			Send(CompanionFramer.FrameType.E_OPACK, data);
		}

		/// <summary>
		/// The text is queued rather than sent, because a text change needs the session data from a
		/// fresh text-input start.
		/// </summary>
		public void BeginTextInput(string text)
		{
			_pendingText = text;
			ResetTextInput();
		}

		/// <summary>
		/// A null payload does nothing; otherwise the whole text is sent as one change built from
		/// _textInputSession.
		/// </summary>
		void SendText(string payload)
		{
			if (payload != null)
			{
				int actionId = AddAction(ActionType.TextInputChange);

				Dictionary<string, object> dictionary = new Dictionary<string, object>();
				dictionary.Add("_i", "_tiC");
				dictionary.Add("_x", actionId);
				dictionary.Add("_t", 1);

				Dictionary<string, object> valueDict = new Dictionary<string, object>();
				valueDict.Add("_tiV", 1);
				valueDict.Add("_tiD", PropertyListCodec.Serialize(TextInputCodec.CreateTextChange(_textInputSession, payload)));

				dictionary.Add("_c", valueDict);

				byte[] data = OpackSerializer.Encode(dictionary);

				Send(CompanionFramer.FrameType.E_OPACK, data);
			}
		}

		/// <summary>
		/// Asks for system status and media control events, which arrive later as "_i" messages
		/// handled in ProcessSessionMessage.
		/// </summary>
		void SubscribeEvents()
		{
			int actionId = AddAction(ActionType.Interest);

			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary.Add("_i", "_interest");
			dictionary.Add("_x", actionId);
			dictionary.Add("_t", 1);

			Dictionary<string, object> valueDict = new Dictionary<string, object>();
			valueDict.Add("_regEvents", new string[] { "SystemStatus", "_iMC" });

			dictionary.Add("_c", valueDict);

			byte[] data = OpackSerializer.Encode(dictionary);

			Send(CompanionFramer.FrameType.E_OPACK, data);
		}

		/// <summary>
		/// Registered as an Interest action, so its reply is not handled as TextInputStart and goes
		/// to ProcessSessionMessage instead.
		/// </summary>
		void SendUnsolicitedTextInputStart()
		{
			int actionId = AddAction(ActionType.Interest);
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			dictionary.Add("_i", "_tiStart");
			dictionary.Add("_x", actionId);
			dictionary.Add("_t", 2);
			dictionary.Add("_c", new Dictionary<string, object>());

			byte[] data = OpackSerializer.Encode(dictionary);

			Send(CompanionFramer.FrameType.E_OPACK, data);
		}
		#endregion

		/// <summary>
		/// Stops the timer and, if the transport is still connected, sends a session stop before
		/// dropping it; it then clears pending actions and disposes both locks. The _disposed flag
		/// makes later calls do nothing.
		/// </summary>
		protected void DisposeResources(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					CancelTvrcTimer();

					if (_socket != null && _socket.IsConnected())
					{
						this.StopSession();
						_socket = null;
					}
				}

				CancelTvrcTimer();

				try
				{
					_callbackLock.Enter();
					if (_actions != null)
					{
						_actions.Clear();
						_actions = null;
					}
				}
				finally
				{
					_callbackLock.Leave();
				}

				if (_sendLock != null)
				{
					_sendLock.Dispose();
					_sendLock = null;
				}
				if (_callbackLock != null)
				{
					_callbackLock.Dispose();
					_callbackLock = null;
				}

				_disposed = true;
			}
		}

		public void Dispose()
		{
			DisposeResources(true);
		}
	}
}
