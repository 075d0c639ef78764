// Stand-in for StreamDeck-Tools (BarRaider.SdTools), the plug-in host's SDK, which the package
// registry does not serve. Only the logging level that the library names is here.
namespace BarRaider.SdTools
{
    public enum TracingLevel
    {
        DEBUG,
        INFO,
        WARN,
        ERROR
    }
}
