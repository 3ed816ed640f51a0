using System;
using System.Text;
using System.Runtime.CompilerServices;

using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Newtonsoft.Json;
using Zenvatix.Licensing;

namespace telbetia
{
    internal static class LicenceWatcher
    {
        static CTimer _timer;
        static DateTime _lastWrite;
        static EventHandler<LicenceChangedArgs> _changed;
        static LicenceManifest _manifest;
        static int _dueTime = 5000;
        static int _repeatTime = 30000;
        static string _path = "\\nvram\\Zenvatix\\licence.json";
        static CCriticalSection _lock = new CCriticalSection();
        static bool _running = false;

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void AddChangedListener(EventHandler<LicenceChangedArgs> handler)
        {
            _changed += handler;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void RemoveChangedListener(EventHandler<LicenceChangedArgs> handler)
        {
            _changed -= handler;
        }

        public static LicenceManifest GetManifest()
        {
            return _manifest;
        }

        public static void StartWatching(string path)
        {
            _path = path;

            try
            {
                _lock.Enter();

                if (!_running)
                {
                    _timer = new CTimer(CheckLicence, null, _dueTime, _repeatTime);
                    _running = true;
                }
            }
            finally { _lock.Leave(); }
        }

        private static void CheckLicence(object state)
        {
            try
            {
                _lock.Enter();

                if (File.Exists(_path))
                {
                    var info = new FileInfo(_path);

                    if (info.LastWriteTime > _lastWrite)
                    {
                        using (var reader = new StreamReader(_path, Encoding.UTF8))
                        {
                            var json = reader.ReadToEnd();
                            _manifest = JsonConvert.DeserializeObject<LicenceManifest>(json);
                        }

                        _lastWrite = info.LastWriteTime;

                        var handler = _changed;
                        if (handler != null)
                        {
                            var args = new LicenceChangedArgs();
                            args.SetManifest(_manifest);
                            handler(null, args);
                        }
                    }
                }
                else
                {
                    ErrorLog.Warn("LicenceWatcher: The licence file cannot be found at " + _path);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Error("LicenceWatcher: Encountered an error while reading the licence file: " + ex.Message);
            }
            finally { _lock.Leave(); }
        }

        public static void StopWatching()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }

            _running = false;
        }
    }
}
