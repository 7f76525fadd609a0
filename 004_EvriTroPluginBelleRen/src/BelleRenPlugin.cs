using EvriTro.PluginSdk;

namespace EvriTro.Plugin.BelleRen;

/// <summary>The running plug-in: what it registers with the host at start, and takes back at stop.</summary>
internal sealed class BelleRenPlugin
{
    private readonly EvriTroHost _host;

    public BelleRenPlugin(EvriTroHost host)
    {
        _host = host;
    }

    public void Stop()
    {
    }
}
