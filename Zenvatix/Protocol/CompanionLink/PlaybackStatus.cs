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
