using EvriTro.PluginSdk;

namespace EvriTro.Plugin.BrivoVo;

/// <summary>The plug-in's start: the client calls Start once it has loaded the plug-in, Stop on unload.</summary>
public static class PluginExports
{
    internal static class Runtime
    {
        /// <summary>The running plug-in; null while stopped.</summary>
        public static volatile BrivoVoPlugin? Plugin;
    }

    public static void Start(EvriTroHost host)
    {
        Runtime.Plugin = new BrivoVoPlugin(host);
    }

    public static void Stop()
    {
        var plugin = Runtime.Plugin;
        Runtime.Plugin = null;
        plugin?.Stop();
    }
}
