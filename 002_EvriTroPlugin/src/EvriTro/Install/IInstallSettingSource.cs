#nullable disable
using EvriTro.PluginSdk;
using EvriTro.Install;

namespace EvriTro.Install;

/// <summary>
/// Where an install setting can be read from: the environment, the current user, the local machine.
/// </summary>
internal interface IInstallSettingSource
{
    /// <summary>
    /// Nullable checks are off in this file, so these string results carry no non-null promise.
    /// </summary>
    string EnvironmentVariable(string name);
    string CurrentUser(string valueName);
    string LocalMachine(string valueName);
}
