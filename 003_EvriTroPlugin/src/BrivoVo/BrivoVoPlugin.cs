using EvriTro.PluginSdk;

namespace EvriTro.Plugin.BrivoVo;

/// <summary>The running plug-in: what it registers with the host at start, and takes back at stop.</summary>
internal sealed class BrivoVoPlugin
{
    private readonly EvriTroHost _host;

    public BrivoVoPlugin(EvriTroHost host)
    {
        _host = host;
    }

    public void Stop()
    {
    }
}
