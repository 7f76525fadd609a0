namespace EvriTro.Install;

/// <summary>Where the Dalvizo install lives: the environment first, then the current user's and the
/// machine's settings; the folder beside this plug-in when none names it.</summary>
internal static class DalvizoInstallPaths
{
    public const string CoreDirSetting = "DALVIZO_CORE_DIR";

    private static string? _coreDir;

    public static string CoreDir => _coreDir ??=
        SystemInstallSettings.Instance.EnvironmentVariable(CoreDirSetting) is { Length: > 0 } env ? env
        : SystemInstallSettings.Instance.CurrentUser("CoreDir") is { Length: > 0 } user ? user
        : SystemInstallSettings.Instance.LocalMachine("CoreDir") is { Length: > 0 } machine ? machine
        : AppContext.BaseDirectory;
}
