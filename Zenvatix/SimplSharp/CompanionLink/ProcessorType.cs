namespace Zenvatix.SimplSharp.CompanionLink
{
    public enum ProcessorType
    {
        Home = 0,
        Custom = 1
    }
}
