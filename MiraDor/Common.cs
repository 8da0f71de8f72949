using CIC_SDK;

namespace MiraDor
{
    /// <summary>
    /// State shared by MiraDor's windows.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// The connected device, or null.
        /// </summary>
        public static Device Device { get; set; }

        /// <summary>
        /// The names of the device's events, one for each of its up to 10 events.
        /// </summary>
        public static string[] EventNames { get; } = new string[10];
    }
}
