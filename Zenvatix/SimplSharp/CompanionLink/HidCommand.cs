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
