using BarRaider.SdTools;

namespace StreamDeckLogger
{
    /// <summary>
    /// The library's logger. Callers check ShouldILog (or ShouldILogLevel2 for the chattier
    /// messages) before calling Log; both are off until the plug-in turns them on.
    /// </summary>
    public class MyLogger
    {
        public static bool ShouldILog { get; set; } = false;
        public static bool ShouldILogLevel2 { get; set; } = false;

        /// <summary>
        /// Writes one line with the level and the message to standard error.
        /// </summary>
        public static void Log(TracingLevel level, string message)
        {
            Console.Error.WriteLine($"{level}: {message}");
        }
    }
}
