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
}
