using EvriTro.PluginSdk;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>The running plug-in: what it registers with the host at start, and takes back at stop.</summary>
internal sealed class ElvaToPlugin
{
    private readonly EvriTroHost _host;

    public ElvaToPlugin(EvriTroHost host)
    {
        _host = host;
    }

    public void Stop()
    {
    }
}
