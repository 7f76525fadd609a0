using EvriTro.PluginSdk;

namespace EvriTro.Plugin.LordeMex;

/// <summary>The running plug-in: what it registers with the host at start, and takes back at stop.</summary>
internal sealed class LordeMexPlugin
{
    private readonly EvriTroHost _host;

    public LordeMexPlugin(EvriTroHost host)
    {
        _host = host;
    }

    public void Stop()
    {
    }
}
