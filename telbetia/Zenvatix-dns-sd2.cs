using System.Collections.Generic;

namespace telbetia
{
    /// <summary>
    /// Static lookups shared by every user; they stay null until assigned elsewhere.
    /// </summary>
    internal sealed class KeyIndexMaps
    {
        internal static Dictionary<string, int> PrimaryIndex;
        internal static Dictionary<string, int> SecondaryIndex;
    }
}

namespace Zenvatix.Protocol.CompanionLink
{
    public enum PlaybackStatus
    {
        Unknown = 0,
        Playing = 1,
        Paused = 2,
        Stopped = 3
    }
}

namespace Zenvatix.SimplSharp.CompanionLink
{
    /// <summary>
    /// Each press is expected to be paired with a release.
    /// </summary>
    public enum HidAction
    {
        Press = 0,
        Release = 1
    }

    public enum ProcessorType
    {
        Home = 0,
        Custom = 1
    }
}

namespace Zenvatix.SimplSharp.CompanionLink
{
    /// <summary>
    /// HID button codes sent in "_hidC"; TV is the Home button.
    /// </summary>
    public enum HidCommand
    {
        Up = 1,
        Down = 2,
        Left = 3,
        Right = 4,
        Menu = 5,
        Select = 6,
        TV = 7,
        VolumeUp = 8,
        VolumeDown = 9,
        Siri = 10,
        Screensaver = 11,
        Sleep = 12,
        Wake = 13,
        PlayPause = 14,
        ChannelUp = 15,
        ChannelDown = 16,
        Guide = 17,
        PageUp = 18,
        PageDown = 19
    }
}

namespace Zenvatix.SimplSharp
{
    public interface IStorageManager
    {
        T Get<T>(string key);
        void Set<T>(string key, T value);
        void Set(AStorableObject value);
        void Clear(string key);
    }
}
