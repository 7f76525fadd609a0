namespace EvriTro.Install;

internal interface IInstallSettingSource
{
    string? EnvironmentVariable(string name);
    string? CurrentUser(string valueName);
    string? LocalMachine(string valueName);
}
