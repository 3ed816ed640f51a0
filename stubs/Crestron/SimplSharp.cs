// Stand-in for the Crestron processor's SIMPL# runtime (Crestron.SimplSharp): the members this project
// calls, doing their work on .NET. Settings come from environment variables (see README).
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Crestron.SimplSharp
{
    internal static class Processor
    {
        // CRESTRON_ROOT is the folder that stands for the processor's file system.
        internal static string Map(string path)
        {
            var root = Environment.GetEnvironmentVariable("CRESTRON_ROOT") ?? Environment.CurrentDirectory;
            return System.IO.Path.Combine(root, path.Replace('\\', '/').TrimStart('/'));
        }

        internal static void Run(Action action, string what)
        {
            try { action(); }
            catch (Exception e) { ErrorLog.Error("Unhandled exception in {0}: {1}", what, e); }
        }

        internal static void StartThread(Action action, string what)
        {
            new Thread(() => Run(action, what)) { IsBackground = true }.Start();
        }
    }

    public sealed class CCriticalSection : IDisposable
    {
        readonly object _sync = new object();
        public void Enter() { Monitor.Enter(_sync); }
        public void Leave() { Monitor.Exit(_sync); }
        public void Dispose() { }
    }

    public delegate void CTimerCallbackFunction(object userSpecific);

    public sealed class CTimer : IDisposable
    {
        readonly Timer _timer;
        readonly long _repeat;

        public CTimer(CTimerCallbackFunction callback, long dueTime) : this(callback, null, dueTime, Timeout.Infinite) { }

        public CTimer(CTimerCallbackFunction callback, object userObject, long dueTime, long repeatPeriod)
        {
            _repeat = repeatPeriod;
            _timer = new Timer(_ => Processor.Run(() => callback(userObject), "CTimer"), null, dueTime, repeatPeriod);
        }

        public bool Disposed { get; private set; }

        public void Stop()
        {
            if (!Disposed) _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Reset(long dueTime)
        {
            if (!Disposed) _timer.Change(dueTime, _repeat);
        }

        public void Dispose()
        {
            Disposed = true;
            _timer.Dispose();
        }
    }

    public static class ErrorLog
    {
        public static void Error(string message, params object[] args) { Write("Error", message, args); }
        public static void Warn(string message, params object[] args) { Write("Warning", message, args); }
        public static void Notice(string message, params object[] args) { Write("Notice", message, args); }

        static void Write(string level, string message, object[] args)
        {
            Console.Error.WriteLine("{0}: {1}", level, args.Length == 0 ? message : string.Format(message, args));
        }
    }

    public static class CrestronConsole
    {
        public static void PrintLine(string message) { Console.WriteLine(message); }
    }

    public enum EthernetAdapterType { EthernetLANAdapter, EthernetCSAdapter }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET { GET_CURRENT_IP_ADDRESS, GET_MAC_ADDRESS }

        public static short GetAdapterdIdForSpecifiedAdapterType(EthernetAdapterType type) { return 0; }

        // The machine's first adapter with an IPv4 address, loopback only when it is the only one.
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapterId)
        {
            var adapter = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback).First();
            if (parameter == ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS)
                return string.Join(":", adapter.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
            return adapter.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString();
        }
    }

    public delegate void CrestronSharpHelperDelegate(object userObject);

    public static class CrestronInvoke
    {
        public static void BeginInvoke(CrestronSharpHelperDelegate callback, object userObject = null)
        {
            Processor.StartThread(() => callback(userObject), "CrestronInvoke");
        }
    }

    public enum eDevicePlatform { Appliance, Server }

    public static class CrestronEnvironment
    {
        public static eDevicePlatform DevicePlatform { get { return eDevicePlatform.Appliance; } }
        public static void Sleep(int milliseconds) { Thread.Sleep(milliseconds); }
    }

    public sealed class SimplSharpString
    {
        readonly string _value;
        public SimplSharpString(string value) { _value = value; }
        public override string ToString() { return _value; }
        public static implicit operator SimplSharpString(string value) { return new SimplSharpString(value); }
    }

    public class CEvent
    {
        readonly AutoResetEvent _event = new AutoResetEvent(false);
        public void Close() { _event.Dispose(); }
        public bool Reset() { return _event.Reset(); }
        public bool Set() { return _event.Set(); }
        public bool Wait(int timeOutInMs) { return _event.WaitOne(timeOutInMs); }
    }

    public class CMutex
    {
        readonly SemaphoreSlim _mutex = new SemaphoreSlim(1, 1);
        public void Close() { _mutex.Dispose(); }
        public void ReleaseMutex() { _mutex.Release(); }
        public bool WaitForMutex() { _mutex.Wait(); return true; }
    }
}

namespace Crestron.SimplSharp.Reflection
{
    public static class Assembly
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static System.Reflection.Assembly GetExecutingAssembly() { return System.Reflection.Assembly.GetCallingAssembly(); }
    }
}

namespace Crestron.SimplSharp.Cryptography
{
    public sealed class MD5
    {
        readonly System.Security.Cryptography.MD5 _md5 = System.Security.Cryptography.MD5.Create();
        public static MD5 Create() { return new MD5(); }
        public byte[] ComputeHash(byte[] buffer) { return _md5.ComputeHash(buffer); }
    }
}
