namespace EvriTro.Install;

/// <summary>Where the Dalvizo install lives: the environment first, then the current user's and the
/// machine's settings; the folder beside this plug-in when none names it.</summary>
internal static class DalvizoInstallPaths
{
    public const string CoreDirSetting = "DALVIZO_CORE_DIR";

    private static string? _coreDir;

    public static string CoreDir => _coreDir ??= From(SystemInstallSettings.Instance);

    internal static string From(IInstallSettingSource settings)
        => settings.EnvironmentVariable(CoreDirSetting) is { Length: > 0 } env ? env
            : settings.CurrentUser("CoreDir") is { Length: > 0 } user ? user
            : settings.LocalMachine("CoreDir") is { Length: > 0 } machine ? machine
            : AppContext.BaseDirectory;
}
