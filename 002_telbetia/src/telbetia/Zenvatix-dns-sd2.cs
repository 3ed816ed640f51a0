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
