using EvriTro.PluginSdk;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>The plug-in's start: the client calls Start once it has loaded the plug-in, Stop on unload.</summary>
public static class PluginExports
{
    internal static class Runtime
    {
        /// <summary>The running plug-in; null while stopped.</summary>
        public static volatile ElvaToPlugin? Plugin;
    }

    public static void Start(EvriTroHost host)
    {
        if (host.EngineApi < DalvizoPluginInfo.MinEngineApi)
        {
            host.Log($"[{DalvizoPluginInfo.Name}] needs engine API {DalvizoPluginInfo.MinEngineApi}; this client has {host.EngineApi}.");
            return;
        }
        Runtime.Plugin = new ElvaToPlugin(host);
    }

    public static void Stop()
    {
        var plugin = Runtime.Plugin;
        Runtime.Plugin = null;
        plugin?.Stop();
    }
}
