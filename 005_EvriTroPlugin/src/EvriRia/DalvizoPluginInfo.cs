/*
 * Holds the plugin's fixed identity constants: its name, version, minimum engine API, and server
 * id, name, host and world-name lists.
 */
namespace EvriTro.Plugin.EvriRia;

internal static class DalvizoPluginInfo
{
    public const string Name = "EvriRia";
    public const string Version = "2026.10.31.4";
    public const uint MinEngineApi = 92;
    public const string ServerId = "";
    public const string ServerName = "";
    public static readonly string[] ServerHosts = new string[0];
    public static readonly string[] ServerWorldNames = new string[0];
}
