namespace EvriTro.Plugin.ElvaTo;

/// <summary>
/// Identity, target server and compatibility gate. One place, so the identity card, the status
/// output and the diagnostics never drift apart.
/// </summary>
internal static class DalvizoPluginInfo
{
    public const string Name = "ElvaTo";

    /// <summary>The plugin's version.</summary>
    public const string Version = "2026.11.15.3";

    /// <summary>Oldest engine API version the plugin runs on.</summary>
    public const uint MinEngineApi = 97;

    // The target server's identity; blank when the build has no target server.
    public const string ServerId = "";
    public const string ServerName = "";
    /// <summary>
    /// Empty arrays mean no host or world name is tied to the build, matching the blank ServerId
    /// above.
    /// </summary>
    public static readonly string[] ServerHosts = { };
    public static readonly string[] ServerWorldNames = { };
}
