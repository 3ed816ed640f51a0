/*
 * Keeps a Companion-protocol link to one named device and reports its state. Identify stores the
 * name, applies the licence manifest and starts mDNS discovery. A matching service record stores
 * the device's address and starts a background loop that reopens the TCP socket whenever the
 * module may operate, the device has advertised and no session is active. Received bytes pass
 * through a CompanionFramer: pairing frames drive a PairingSession, and on Success a
 * CompanionSession is built over the same socket and handles session frames. Session callbacks
 * become internal Action notifications, with now-playing values cached so only changes are raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronSockets;
using Zenvatix.Licensing;
using Zenvatix.Protocol.CompanionLink;
using telbetia;

namespace Zenvatix.SimplSharp.CompanionLink
{
    /// <summary>
    /// Holds at most one socket, one pairing and one session at a time; DisposeAppleTvSocket tears
    /// the socket and session down, and the loop or ConnectionReset builds new ones.
    /// </summary>
    public class CLinkClient : IDisposable
    {
        #region Fields
        /// <summary>
        /// Created only by RefreshLicenceManifest when the manifest entry has an empty key, and
        /// only once per instance; LicenceIsOk and the trial flag consult it.
        /// </summary>
        private LicenceService _licenceService;

        /// <summary>
        /// Decides both the pairing name below and whether Identify registers a now-playing image
        /// with ImageServer.
        /// </summary>
        private readonly ProcessorType _processorType;
        private readonly string _atvPairingName;
        /// <summary>
        /// Serialises socket creation in ResetConnectionInternal against teardown in
        /// DisposeAppleTvSocket, so neither sees a half-built or half-disposed socket.
        /// </summary>
        private readonly CCriticalSection _socketLock = new CCriticalSection();
        /// <summary>
        /// Guards only the check-and-set of _processConnection, so concurrent discovery and licence
        /// callbacks start a single loop thread.
        /// </summary>
        private readonly CCriticalSection _configureLock = new CCriticalSection();

        private bool _debug;

        private IPAddress _appleTvIp;
        private ushort _appleTvPort;

        /// <summary>
        /// Read once by Identify when registering the image; changing it after Identify does not
        /// re-register.
        /// </summary>
        private ushort imageServerBasePort = 8090;

        private string _appleTvName;
        private string _imageServerKey;
        /// <summary>
        /// Nullable so the first OnNowPlayingChanged always differs from the cache and raises each
        /// flag's notification once.
        /// </summary>
        private bool? _playingState;
        private bool? _pausedState;
        private bool? _notPlayingState;
        /// <summary>
        /// The cached strings start null, so the first update raises even when the reported value
        /// is an empty string or "0:00:00".
        /// </summary>
        private string _title;
        private string _duration;
        private string _position;
        private string _imageUrl;

        private CLinkLogDelegate _logger;

        //Connection and session
        private TCPClient _appleTvSocket;
        /// <summary>
        /// Written only by OnSocketStatusChange from the socket's own status; AppleTvConnected also
        /// requires the socket to exist.
        /// </summary>
        private bool _appleTvSocketConnected;
        /// <summary>
        /// Replaced by StartVerification on every new connection; ProcessFrame feeds pairing frames
        /// to whichever instance is current.
        /// </summary>
        private PairingSession _pairing;
        private CompanionSession _controller;

        /// <summary>
        /// A new framer is built on each connection, so any state the framer holds does not carry
        /// over from a previous link.
        /// </summary>
        private CompanionFramer _framer;

        /// <summary>
        /// Loop flag for ProcessConnection: set by StartProcessConnection, cleared by Dispose,
        /// after which the loop exits once its current sleep ends.
        /// </summary>
        private bool _processConnection;

        private LicenceManifest _licenceManifest;

        /// <summary>
        /// Set by RefreshLicenceManifest when the manifest key verifies against the device name.
        /// </summary>
        private bool _licenceOk;

        //Trial support
        private CTimer _trialModeTimer;
        #endregion

        #region Events

        /// <summary>
        /// Listeners are attached from outside this class; the Raise helpers below invoke them only
        /// when set.
        /// </summary>
        internal Action textContentChanged;
        internal Action stateChanged;
        internal Action powerChanged;
        internal Action appListChanged;
        internal Action imageUrlChanged;
        internal Action playingChanged;
        internal Action pausedChanged;
        internal Action notPlayingChanged;
        internal Action titleChanged;
        internal Action durationChanged;
        internal Action positionChanged;

        /// <summary>
        /// The only public event; raised right after textContentChanged when the session reports
        /// that text input ended.
        /// </summary>
        public event Action TextFocusChanged;

        #endregion

        #region Constructor
        /// <summary>
        /// Initialises a new instance of the <see cref="CLinkClient"/> class.
        /// </summary>
        public CLinkClient(ProcessorType procType)
        {
            // Custom processors and all others get different pairing names, which
            // RefreshLicenceManifest passes to the licence builder as the device code.
            _processorType = procType;
            _atvPairingName = _processorType == ProcessorType.Custom ? "UCCCDATVCOMP" : "UCMATVCOMP";
        }
        #endregion

        #region Properties

        public ushort ImageServerBasePort
        {
            get { return imageServerBasePort; }
            set { imageServerBasePort = value; }
        }
        #endregion

        #region Keep-Alive

        /// <summary>
        /// Copies the session's connection state into AppleTvActive; while it is false, the
        /// ProcessConnection loop treats the link as needing a reset.
        /// </summary>
        private void OnConnectionChanged()
        {
            SetSessionActive(_controller.IsConnected());
            stateChanged();
        }

        private void OnAppListChanged()
        {
            RaiseAppListChanged();
        }

        /// <summary>
        /// Wired to the session's text-input-ended callback in ProcessFrame.
        /// </summary>
        private void OnTextFocusChanged()
        {
            RaiseTextContentChanged();
            RaiseTextFocusChanged();
        }

        private void OnPowerStatusChanged()
        {
            RaisePowerChanged();
        }

        /// <summary>
        /// Recomputes each derived now-playing value, compares it with the cached copy and raises a
        /// notification only for values that changed. For example, going from Paused to Playing
        /// raises playingChanged and pausedChanged but not notPlayingChanged, because
        /// NowPlayingNotPlaying is false both before and after.
        /// </summary>
        private void OnNowPlayingChanged()
        {
            // Image URLs exist only when Identify registered the image on a Custom processor.
            if (_imageServerKey != null)
            {
                UpdateImageUrl();
            }

            var isPlaying = NowPlayingIsPlaying;
            if (_playingState != isPlaying)
            {
                _playingState = isPlaying;
                RaisePlayingChanged();
            }

            var isPaused = NowPlayingIsPaused;
            if (_pausedState != isPaused)
            {
                _pausedState = isPaused;
                RaisePausedChanged();
            }

            var notPlaying = NowPlayingNotPlaying;
            if (_notPlayingState != notPlaying)
            {
                _notPlayingState = notPlaying;
                RaiseNotPlayingChanged();
            }

            var title = NowPlayingTitle;
            if (_title != title)
            {
                _title = title;
                RaiseTitleChanged();
            }

            var duration = NowPlayingDuration;
            if (_duration != duration)
            {
                _duration = duration;
                RaiseDurationChanged();
            }

            var position = NowPlayingPosition;
            if (_position != position)
            {
                _position = position;
                RaisePositionChanged();
            }
        }

        /// <summary>
        /// Raises imageUrlChanged only when the URL string differs from the last one reported; an
        /// empty string means no image is available.
        /// </summary>
        private void UpdateImageUrl()
        {
            var imageUrl = NowPlayingImageUrl;
            if (_imageUrl == imageUrl)
            {
                return;
            }
            _imageUrl = imageUrl;
            RaiseImageUrlChanged();
        }

        /// <summary>
        /// Order matters: the name must be set before image registration and before
        /// RefreshLicenceManifest, which looks the device up by name. Discovery starts last, so
        /// OnServiceFound always has a name to compare against.
        /// </summary>
        public void Identify(string atvName, string licPath)
        {
            _appleTvName = atvName;

            if (_processorType == ProcessorType.Custom)
            {
                _imageServerKey = ImageServer.RegisterImage(atvName, ImageServerBasePort, ProvideNowPlayingImage);
            }

            LicenceWatcher.StartWatching(licPath);

            LicenceWatcher.AddChangedListener(OnLicenceManagerEvent);

            // May be null if no manifest has been loaded yet; RefreshLicenceManifest then does
            // nothing until OnLicenceManagerEvent delivers one.
            _licenceManifest = LicenceWatcher.GetManifest();
            
            RefreshLicenceManifest();

            MdnsListener.Start();
            MdnsListener.AddServiceListener(new EventHandler<ServiceRecord>(OnServiceFound));
            MdnsListener.AddLogListener(new EventHandler<MdnsListener.MdnsLogEventArgs>(OnDiscoveryLog));
            // Sends a query so advertisements are requested now rather than only when the device
            // announces itself.
            MdnsListener.SendQuery();
        }

        /// <summary>
        /// Drops the socket and session first, then the trial timer, then stops the loop flag and
        /// releases the licence service and the image registration.
        /// </summary>
        public void Dispose()
        {
            DisposeAppleTvSocket();
            CancelTrialMode();
            _processConnection = false;
            CleanupLicenceManifest();
            if (_imageServerKey != null)
            {
                ImageServer.UnregisterImage(_imageServerKey);
                _imageServerKey = null;
            }
            // Without a name, Identify never ran, so there are no watcher or discovery listeners
            // to remove.
            if (string.IsNullOrEmpty(_appleTvName))
            {
                return;
            }
            LicenceWatcher.RemoveChangedListener(OnLicenceManagerEvent);
            MdnsListener.RemoveServiceListener(new EventHandler<ServiceRecord>(OnServiceFound));
            MdnsListener.RemoveLogListener(new EventHandler<MdnsListener.MdnsLogEventArgs>(OnDiscoveryLog));
        }

        public bool AppleTvConnected
        {
            get { return _appleTvSocket != null && _appleTvSocketConnected; }
        }

        /// <summary>
        /// Verified becomes true when pairing reaches Success; Active follows the session's
        /// connection state. Any socket status change resets both to false.
        /// </summary>
        public bool AppleTvVerified { get; private set; }
        public bool AppleTvActive { get; private set; }

        /// <summary>
        /// Allowed to work while licensed by either path, or while a trial is running.
        /// </summary>
        private bool CanOperate()
        {
            return InTrialMode || LicenceIsOk;
        }

        /// <summary>
        /// Called from discovery and from licence refresh, possibly many times; only the first call
        /// queues ProcessConnection on a worker thread.
        /// </summary>
        private void StartProcessConnection()
        {
            try
            {
                _configureLock.Enter();
                if (!_processConnection)
                {
                    _processConnection = true;
                    CrestronInvoke.BeginInvoke(ProcessConnection);
                }
            }
            finally
            {
                _configureLock.Leave();
            }
        }

        public string TextContent
        {
            get
            {
                // Each accessor copies _controller into a local first, so a concurrent teardown
                // that nulls the field cannot fail the null check and the use in between.
                var appleTv = _controller;
                if (appleTv == null)
                {
                    return string.Empty;
                }
                return appleTv.ActiveText;
            }
        }

        public bool TextFocus
        {
            get
            {
                var appleTv = _controller;
                return appleTv != null && appleTv.TextInputActive;
            }
        }

        public bool PowerAwake
        {
            get
            {
                var controller = _controller;
                return controller != null && controller.IsAwake();
            }
        }

        public bool PowerAsleep
        {
            get
            {
                var controller = _controller;
                return controller != null && controller.IsAsleep();
            }
        }
        public bool PowerScreensaver
        {
            get
            {
                var appleTv = _controller;
                return appleTv != null && appleTv.IsScreensaver();
            }
        }
        public bool NowPlayingIsPlaying
        {
            get
            {
                var appleTv = _controller;
                return appleTv != null && appleTv.nowPlaying.Status == PlaybackStatus.Playing;
            }
        }
        public bool NowPlayingIsPaused
        {
            get
            {
                var appleTv = _controller;
                return appleTv != null && appleTv.nowPlaying.Status == PlaybackStatus.Paused;
            }
        }
        /// <summary>
        /// True for any status other than Playing or Paused, including when there is no session.
        /// </summary>
        public bool NowPlayingNotPlaying
        {
            get
            {
                return !NowPlayingIsPlaying && !NowPlayingIsPaused;
            }
        }

        public string NowPlayingTitle
        {
            get
            {
                var appleTv = _controller;
                // Both a missing session and a missing title give an empty string, never null.
                return (appleTv != null ? appleTv.nowPlaying.Metadata.Title : null) ?? string.Empty;
            }
        }

        public string NowPlayingDuration
        {
            get
            {
                var appleTv = _controller;
                return FormatNowPlayingTimes(appleTv != null ? appleTv.nowPlaying.Metadata.Duration : null);
            }
        }

        public string NowPlayingPosition
        {
            get
            {
                var appleTv = _controller;
                return FormatNowPlayingTimes(appleTv != null ? appleTv.nowPlaying.Metadata.TimeOffset : null);
            }
        }

        public byte[] NowPlayingImage
        {
            get
            {
                var appleTv = _controller;
                return appleTv != null ? appleTv.nowPlaying.ImageData : null;
            }
        }

        /// <summary>
        /// Empty when there is no registration or no image bytes, so listeners can tell that no
        /// artwork is available.
        /// </summary>
        public string NowPlayingImageUrl
        {
            get
            {
                if (_imageServerKey == null || NowPlayingImage == null)
                {
                    return string.Empty;
                }
                return ImageServer.BuildImageUrl(_imageServerKey);
            }
        }

        /// <summary>
        /// Rounds seconds to the nearest whole second, clamps negatives to zero and formats as
        /// H:MM:SS with unpadded hours. For example, 3725.6 rounds to 3726, giving 1 hour, 126 % 60
        /// = 2 minutes... more precisely 3726 % 3600 = 126, 126 / 60 = 2 and 3726 % 60 = 6, so
        /// "1:02:06". A null value gives "0:00:00".
        /// </summary>
        private string FormatNowPlayingTimes(double? val)
        {
            if (val == null)
            {
                return "0:00:00";
            }
            // Math.Round uses banker's rounding by default, so 2.5 becomes 2 and 3.5 becomes 4.
            var totalseconds = (int)Math.Round(val.Value);
            if (totalseconds < 0)
            {
                totalseconds = 0;
            }

            var hours = totalseconds / 3600;
            var minutes = (totalseconds % 3600) / 60;
            var seconds = totalseconds % 60;

            return hours + ":" + minutes.ToString("00") + ":" + seconds.ToString("00");
        }

        /// <summary>
        /// Runs on a CrestronInvoke thread. It checks immediately, then every 10 seconds, so a
        /// dropped link is retried within about 10 seconds.
        /// </summary>
        private void ProcessConnection(object o)
        {
            while (_processConnection)
            {
                // AppleTvActive becomes true only when the session reports connected, so a link
                // that is still pairing when the loop wakes is torn down and reopened.
                if (CanOperate() && AppleTvFound && !AppleTvActive)
                {
                    ResetConnection();
                }
                CrestronEnvironment.Sleep(10000);
            }
        }

        private void ResetConnection()
        {
            ResetConnectionInternal();
        }

        /// <summary>
        /// Drops the socket and session; used for manual resets, trial expiry and loss of the
        /// service-side licence.
        /// </summary>
        private void OnModuleCfgChange()
        {
            DisposeAppleTvSocket();
        }

        #endregion

        #region Connect to the Apple TV
        /// <summary>
        /// Always drops the current link first, then reconnects only if allowed; otherwise it logs
        /// each unmet condition, so both messages can appear.
        /// </summary>
        public void ConnectionReset()
        {
            OnModuleCfgChange();
            if (CanOperate() && AppleTvFound)
            {
                DebugLog("Connection restarting...");
                ResetConnection();
            }
            else
            {
                if (!AppleTvFound)
                {
                    Log("Cannot reset connection - Apple TV has not advertised.");
                }
                if (!CanOperate())
                {
                    Log("Cannot reset connection - The module is not licenced or trial mode has expired.");
                }
            }
        }

        /// <summary>
        /// DisposeAppleTvSocket takes _socketLock itself, so it runs before this method enters the
        /// lock. Uses the address and port last stored by OnServiceFound.
        /// </summary>
        private void ResetConnectionInternal()
        {
            //If there's an existing connection, make sure it's closed
            DisposeAppleTvSocket();
            try
            {
                _socketLock.Enter();
                //Buid a new IPEndPoint (we could be connecting to a zeroconf replacement)
                var appleTvEndpoint = new IPEndPoint(_appleTvIp, _appleTvPort);

                //Allocate and connect a new TCPClient
                _appleTvSocket = new TCPClient(appleTvEndpoint, 2000);

                //Watch for changes in the connection status (we don't have data events yet)
                _appleTvSocket.SocketStatusChange += OnSocketStatusChange;

                //Kick off a connection attempt
                var connectResult = _appleTvSocket.ConnectToServer();

                //Report if the connection attempt failed.
                if (connectResult != SocketErrorCodes.SOCKET_OK)
                {
                    DebugLog("Unable to connect to Apple TV: " + connectResult);
                }
            }
            finally
            {
                _socketLock.Leave();
            }
        }

        /// <summary>
        /// Disposes the session before the socket, because the session's transport wraps that
        /// socket. It is safe to call repeatedly: with no session and no socket it does nothing.
        /// </summary>
        private void DisposeAppleTvSocket()
        {
            try
            {
                _socketLock.Enter();

                if (_controller != null)
                {
                    _controller.Dispose();
                    _controller = null;
                }

                if (_appleTvSocket == null)
                {
                    return;
                }
                if (_appleTvSocket.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
                {
                    _appleTvSocket.DisconnectFromServer();
                }

                _appleTvSocket.SocketStatusChange -= OnSocketStatusChange;
                _appleTvSocket.Dispose();
                _appleTvSocket = null;
            }
            finally
            {
                _socketLock.Leave();
            }
        }

        /// <summary>
        /// Any status change clears Verified and Active and notifies listeners. On a connect, a
        /// fresh framer is set up and receiving is armed before the first pairing message is sent,
        /// so the device's reply has a receive pending.
        /// </summary>
        private void OnSocketStatusChange(TCPClient client, SocketStatus status)
        {
            _appleTvSocketConnected = _appleTvSocket.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED;
            Log("Apple TV '{0}' is '{1}'", _appleTvName, status);
            SetVerified(false);
            SetSessionActive(false);
            RaiseStateChanged();

            if (_appleTvSocketConnected)
            {
                _framer = new CompanionFramer();
                _framer.SetFrameHandler(ProcessFrame);

                _appleTvSocket.ReceiveDataAsync(OnDataReceived, null);
                StartVerification();
            }
        }

        /// <summary>
        /// A zero-byte callback feeds nothing. Exceptions from the framer or from frame handlers
        /// are logged and swallowed, so the receive can still be re-armed.
        /// </summary>
        private void OnDataReceived(TCPClient client, int numberOfBytesReceived, object o)
        {
            try
            {
                if (numberOfBytesReceived > 0)
                {
                    _framer.Feed(client.IncomingDataBuffer, numberOfBytesReceived);
                }
            }
            catch (Exception ex)
            {
                Log("A fault occurred processing the Apple TV message: {0}", ex.Message);
            }

            // Receiving stops once the module may no longer operate or the socket is down; no more
            // frames are processed until a new connection re-arms it.
            if (CanOperate() && client != null && client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                client.ReceiveDataAsync(OnDataReceived, null);
            }
        }

        /// <summary>
        /// Pairing frames go to the current PairingSession. Session and no-op frames are ignored
        /// until pairing has produced a session.
        /// </summary>
        private void ProcessFrame(byte[] frame)
        {
            switch (CompanionFramer.GetFrameType(frame))
            {
                case CompanionFramer.FrameType.PV_Next:
                    if (_pairing != null)
                    {
                        _pairing.ProcessMessage(CompanionFramer.ExtractPayload(frame));
                        switch (_pairing.State)
                        {
                            // At M3, the pairing session has a verify reply ready, and it is sent
                            // back over the same socket.
                            case PairingSession.PairingState.M3:
                                DebugLog("Initiating verification...");
                                var verify = _pairing.GetResponse();
                                _appleTvSocket.SendData(verify, verify.Length);
                                break;
                            // Handlers are attached before StartSession, so callbacks raised
                            // during startup are not missed. The session reuses the paired socket
                            // and the shared secret.
                            case PairingSession.PairingState.Success:
                                SetVerified(true);
                                RaiseStateChanged();
                                Log("Verification successful.");

                                _controller = new CompanionSession(new SocketTransport(_appleTvSocket), _pairing.GetSharedSecret());
                                _controller.SetLogHandler(DebugLog);
                                _controller.SetTextInputEnded(OnTextFocusChanged);
                                _controller.SetConnectionChanged(OnConnectionChanged);
                                _controller.SetAppListChanged(OnAppListChanged);
                                _controller.SetPowerStatusChanged(OnPowerStatusChanged);
                                _controller.SetNowPlayingChanged(OnNowPlayingChanged);
                                _controller.StartSession();
                                break;
                            case PairingSession.PairingState.BadIdentifier:
                                Log("Verification error. The Apple TV Identifier doesn't match the paired value.");
                                break;
                            default:
                                Log("Verifying failed: {0}", _pairing.State);
                                break;
                        }
                    }
                    else
                    {
                        Log("Verifying message received, but we're not verifying!");
                    }
                    break;
                case CompanionFramer.FrameType.E_OPACK:
                    if (_controller != null)
                    {
                        _controller.HandleFrame(frame);
                    }
                    break;
                case CompanionFramer.FrameType.NoOp:
                    if (_controller != null)
                    {
                        _controller.SendNoOp();
                    }
                    break;
                default:
                    Log("Unhandled Companion Protocol Frame Type! '{0}'", CompanionFramer.GetFrameType(frame));
                    break;
            }
        }

        /// <summary>
        /// Builds the pairing state from the device name and the current manifest, then sends its
        /// first message, M1, at once.
        /// </summary>
        private void StartVerification()
        {
            SetVerified(false);
            _pairing = new PairingSession(_appleTvName, _licenceManifest);
            var m1 = _pairing.GetResponse();
            _appleTvSocket.SendData(m1, m1.Length);
        }
        #endregion

        #region Send Commands to the Apple TV

        /// <summary>
        /// HidAction.Press sends a press with the flag true; any other action sends false. The
        /// command enum value is sent as its integer code.
        /// </summary>
        public void Navigate(HidCommand nav, HidAction act)
        {
            var appleTv = _controller;
            if (appleTv != null && CanOperate())
            {
                appleTv.SendHidEvent((int)nav, act == HidAction.Press);
            }
            else
            {
                Log("Cannot process command: '{0}' - No active session", nav);
            }
        }

        public void Tap(HidCommand nav)
        {
            var appleTv = _controller;
            if (appleTv != null && CanOperate())
            {
                appleTv.SendHidKey((int)nav);
            }
            else
            {
                Log("Cannot process command: '{0}' - No active session", nav);
            }
        }

        public void RequestAppList()
        {
            var appleTv = _controller;
            if (appleTv != null && CanOperate())
            {
                appleTv.RequestAppList();
            }
            else
            {
                Log("Cannot process app list refresh: No active session");
            }
        }

        internal void RefreshAppList()
        {
            var appleTv = _controller;
            if (appleTv != null && CanOperate())
            {
                appleTv.RequestAppListUpdate();
            }
            else
            {
                Log("Cannot process refresh app list: No active session");
            }
        }

        /// <summary>
        /// Returns 0 without a session or permission, while AppListCopy returns a one-entry message
        /// list in the same case.
        /// </summary>
        public int AppListCount
        {
            get
            {
                var appleTv = _controller;
                if (appleTv != null && CanOperate())
                {
                    return appleTv.GetAppCount();
                }
                return 0;
            }
        }

        public List<string> AppListCopy
        {
            get
            {
                var appleTv = _controller;
                if (appleTv != null && CanOperate())
                {
                    return appleTv.GetAppNames();
                }
                return new List<string> { "Apple TV session error." };
            }
        }

        /// <summary>
        /// Indices at or past the end throw IndexOutOfRangeException. A negative index passes the
        /// check, and the list indexer throws ArgumentOutOfRangeException. Without a session, it
        /// returns an empty string.
        /// </summary>
        public string GetAppNameByIndex(int idx)
        {
            var appleTv = _controller;
            if (appleTv != null && CanOperate())
            {
                var appList = appleTv.GetAppNames();
                if (idx < appList.Count)
                {
                    return appList[idx];
                }
                throw new IndexOutOfRangeException("The index was larger than the Apple TV application list size.");
            }
            return string.Empty;
        }

        public void LaunchAppByName(string appName)
        {
            var controller = _controller;
            if (controller != null && CanOperate())
            {
                controller.LaunchApp(appName);
            }
            else
            {
                Log("Cannot process command: Launch '{0}' - No active session", appName);
            }
        }


        public string AppleTvCurrentText { get; private set; }

        /// <summary>
        /// Returns nothing itself; the current text is read afterwards through TextContent.
        /// </summary>
        public void GetInputText()
        {
            var appleTv = _controller;
            if (appleTv != null && CanOperate())
            {
                appleTv.ResetTextInput();
            }
            else
            {
                Log("Cannot process command: Get Input text - No active session");
            }
        }

        public void TextEntry(string inputText)
        {
            var appleTv = _controller;
            if (appleTv != null && CanOperate())
            {
                appleTv.BeginTextInput(inputText);
            }
            else
            {
                Log("Cannot process command: TextInput - No active session");
            }
        }

        #endregion

        #region Service Discovery Refresh
        public bool AppleTvFound { get; private set; }
        /// <summary>
        /// Matches the advertised label to the configured name ignoring case. A changed address or
        /// port is stored for the next connection and does not move an existing link.
        /// </summary>
        private void OnServiceFound(object sender, ServiceRecord e)
        {
            if (e.GetLabel().ToLower() != _appleTvName.ToLower())
            {
                return;
            }
            AppleTvFound = true;
            if (_appleTvIp == null || !e.GetAddress().Equals(_appleTvIp) || e.GetPort() != _appleTvPort)
            {
                Log("Service Update '{0}' @ '{1}:{2}'", e.GetLabel(), e.GetAddress().ToString(), e.GetPort());
                _appleTvIp = e.GetAddress();
                _appleTvPort = e.GetPort();
            }
            RaiseStateChanged();
            // Safe to call on every advertisement, because StartProcessConnection starts the loop
            // only once.
            StartProcessConnection();
        }
        #endregion

        #region Communicate with Licence Manager
        public bool ConfigIsOk { get; private set; }

        /// <summary>
        /// &amp;&amp; binds tighter than ||: either the manifest key verified, or a service exists
        /// and reports the module licensed.
        /// </summary>
        public bool LicenceIsOk
        {
            get { return _licenceOk || _licenceService != null && _licenceService.IsLicensed(); }
        }

        public bool InTrialMode { get; private set; }

        private void OnLicenceManagerEvent(object sender, LicenceChangedArgs e)
        {
            Log("Licence file has been (re-)loaded");
            _licenceManifest = e.GetManifest();
            RefreshLicenceManifest();
        }

        private void OnSubscriptionStateArgs(object sender, StateChangedEventArgs e)
        {
            // Trial mode follows the service's trial. When the flag is false, the current link is
            // dropped; the reconnect loop will not bring it back while CanOperate is false. Either
            // way, any local trial timer is stopped.
            InTrialMode = e.GetSecondFlag();
            if (!e.GetFirstFlag())
            {
                OnModuleCfgChange();
            }
            CancelTrialMode();
            RaiseStateChanged();
        }

        /// <summary>
        /// There are three outcomes. If the key is present and verifies, the module is licensed and
        /// the trial is cancelled. If the key is present but fails, a fresh one-hour local trial
        /// starts on every refresh. If the key is empty, a LicenceService is built once and reports
        /// the trial state. A device missing from the manifest only logs a warning, yet the loop
        /// still starts; it will not connect unless CanOperate allows it.
        /// </summary>
        private void RefreshLicenceManifest()
        {
            if (_licenceManifest == null)
            {
                return;
            }

            var atvConfig = _licenceManifest.FindDevice(_appleTvName);
            ConfigIsOk = atvConfig != null;
            if (ConfigIsOk)
            {
                var key = LicenceVerifier.NormalizeMacAddress(atvConfig.LicenceKey);
                if (!string.IsNullOrEmpty(key))
                {
                    _licenceOk = LicenceVerifier.VerifyLicence(_appleTvName, key);
                    if (_licenceOk)
                    {
                        InTrialMode = false;
                        CancelTrialMode();
                    }
                    else
                    {
                        InTrialMode = true;
                        SafeStartTrialTimer();
                    }
                }
                else
                {
                    if (_licenceService != null)
                    {
                        ErrorLog.Notice("RefreshLicenceManifest - Licensing already initialised for this device, you may need to reboot for changes to take effect.");
                        // Returns before RaiseStateChanged and StartProcessConnection, so a repeat
                        // refresh with an empty key changes nothing.
                        return;
                    }

                    var builder = new LicenceBuilder();
                    builder.SetDeviceCode(_atvPairingName);
                    builder.SetProductName("CompanionLink");
                    builder.SetDescription("Apples - Done Differently");
                    builder.SetAllowTrial(true);
                    builder.SetEnabled(true);
                    _licenceService = new LicenceService(builder);
                    _licenceService.SetChangeHandler(_licenceService.GetChangeHandler() + new EventHandler<StateChangedEventArgs>(OnSubscriptionStateArgs));
                    InTrialMode = _licenceService.IsInTrial();
                }
            }
            else
            {
                ErrorLog.Warn("RefreshLicenceManifest - The processor cannot find an Apple TV with name '{0}'", _appleTvName);
            }
            RaiseStateChanged();
            StartProcessConnection();
        }

        private void CleanupLicenceManifest()
        {
            if (_licenceService == null)
            {
                return;
            }
            _licenceService.Dispose();
            _licenceService = null;
        }

        /// <summary>
        /// Replaces any running timer, so the hour restarts from now; 3600000 ms is one hour and
        /// the CTimer fires once.
        /// </summary>
        private void SafeStartTrialTimer()
        {
            CancelTrialMode();
            _trialModeTimer = new CTimer(SafeTrialTimerExpired, 3600000L);
            Log("Trial mode has started.");
        }

        /// <summary>
        /// When the trial ends, the link is dropped. The loop and receive re-arming then stay idle
        /// unless a licence becomes valid.
        /// </summary>
        private void SafeTrialTimerExpired(object o)
        {
            Log("Trial mode has ended.");
            InTrialMode = false;
            OnModuleCfgChange();
            CancelTrialMode();
            RaiseStateChanged();
        }

        /// <summary>
        /// Can be called repeatedly; it does nothing when no timer exists.
        /// </summary>
        private void CancelTrialMode()
        {
            if (_trialModeTimer == null)
            {
                return;
            }
            _trialModeTimer.Stop();
            _trialModeTimer.Dispose();
            _trialModeTimer = null;
        }
        #endregion

        #region Internal Action Methods
        /// <summary>
        /// Copies the delegate to a local, so an unsubscribe between the null check and the call
        /// cannot leave a null to invoke.
        /// </summary>
        internal void RaiseTextContentChanged()
        {
            var handler = textContentChanged;
            if (handler != null)
            {
                handler();
            }
        }

        private void RaiseTextFocusChanged()
        {
            var textFocusChanged = TextFocusChanged;
            if (textFocusChanged != null)
            {
                textFocusChanged();
            }
        }

        internal void RaiseStateChanged()
        {
            var handler = stateChanged;
            if (handler != null)
            {
                handler();
            }
        }

        internal void RaisePowerChanged()
        {
            var handler = powerChanged;
            if (handler != null)
            {
                handler();
            }
        }

        internal void RaiseAppListChanged()
        {
            var handler = appListChanged;
            if (handler != null)
            {
                handler();
            }
        }

        internal void RaiseImageUrlChanged()
        {
            var handler = imageUrlChanged;
            if (handler != null)
            {
                handler();
            }
        }

        internal void RaisePlayingChanged()
        {
            var handler = playingChanged;
            if (handler != null)
            {
                handler();
            }
        }

        internal void RaisePausedChanged()
        {
            var handler = pausedChanged;
            if (handler != null)
            {
                handler();
            }
        }

        internal void RaiseNotPlayingChanged()
        {
            var handler = notPlayingChanged;
            if (handler != null)
            {
                handler();
            }
        }

        internal void RaiseTitleChanged()
        {
            var handler = titleChanged;
            if (handler != null)
            {
                handler();
            }
        }

        internal void RaiseDurationChanged()
        {
            var handler = durationChanged;
            if (handler != null)
            {
                handler();
            }
        }

        internal void RaisePositionChanged()
        {
            var handler = positionChanged;
            if (handler != null)
            {
                handler();
            }
        }


        #endregion

        #region SafeUtils
        private void SetSessionActive(bool state)
        {
            AppleTvActive = state;
        }
        private void SetVerified(bool state)
        {
            AppleTvVerified = state;
        }
        #endregion

        #region Debug

        public bool DebugIsOn
        {
            get { return _debug; }
            set { _debug = value; }
        }

        private void OnDiscoveryLog(object sender, MdnsListener.MdnsLogEventArgs e)
        {
            // The discovery text is passed as an argument rather than as the format, so braces
            // inside it are not parsed by string.Format.
            DebugLog("{0}", e.GetMessage());
        }

        /// <summary>
        /// Formats only when debug is on, then wraps the result as a single argument, so braces in
        /// the formatted text are not parsed a second time by Log.
        /// </summary>
        private void DebugLog(string fmt_mesg, params object[] args)
        {
            if (DebugIsOn)
            {
                Log("[DEBUG] {0}", string.Format(fmt_mesg, args));
            }
        }

        public CLinkLogDelegate Logger
        {
            get { return _logger; }
            set { _logger = value; }
        }

        private void Log(string fmt_mesg, params object[] args)
        {
            // Every line is prefixed with the configured name and formatted before the null check,
            // so a malformed format string throws even with no logger attached.
            var str = string.Format("CompProt '{0}': ", _appleTvName) + string.Format(fmt_mesg, args);
            var logger = Logger;
            if (logger == null)
            {
                return;
            }
            logger(str);
        }

        public delegate void CLinkLogDelegate(string msg);
        #endregion

        /// <summary>
        /// Callback handed to ImageServer.RegisterImage; it supplies the current artwork bytes, or
        /// null when there is no session.
        /// </summary>
        private byte[] ProvideNowPlayingImage()
        {
            return NowPlayingImage;
        }
    }
}
