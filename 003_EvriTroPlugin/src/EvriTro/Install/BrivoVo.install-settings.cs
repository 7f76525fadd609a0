namespace EvriTro.Install;

/// <summary>
/// Every lookup may return null, so callers must handle missing values.
/// </summary>
internal interface IInstallSettingSource
{
    string? EnvironmentVariable(string name);
    string? CurrentUser(string valueName);
    string? LocalMachine(string valueName);
}
