namespace EvriTro.Install;

/// <summary>
/// Where an install setting can be read from: the environment, the current user, the local machine.
/// Every lookup may return null, so callers must handle missing values.
/// </summary>
internal interface IInstallSettingSource
{
    string? EnvironmentVariable(string name);
    string? CurrentUser(string valueName);
    string? LocalMachine(string valueName);
}
