using EvriTro.PluginSdk;

namespace EvriTro.Plugin.Shared;

/// <summary>The DalvizoAi bot's activity, read through its "DalvizoAi.Activity" table.</summary>
internal static unsafe class DalvizoAiActivityReader
{
    /// <summary>The bot's activity flags; null when the bot exports no table or can't say.</summary>
    public static DalvizoAiActivity? Read(EvriTroHost host)
    {
        var table = (DalvizoAiActivityApiV1*)host.GetPluginInterface("DalvizoAi",
            DalvizoAiActivityApiV1.InterfaceName, DalvizoAiActivityApiV1.InterfaceVersion);
        uint flags;
        return table != null && table->GetActivityFlags != null && table->GetActivityFlags(&flags) != 0
            ? (DalvizoAiActivity)flags : null;
    }
}
