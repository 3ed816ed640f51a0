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
