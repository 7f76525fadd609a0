using System;

namespace EvriTro.Plugin.Shared;

/// <summary>
/// Members are single bits that combine; Combat with Looting is 12.
/// </summary>
[Flags]
public enum DalvizoAiActivity : uint
{
    None = 0,
    MacroRunning = 1,
    Buffing = 2,
    Combat = 4,
    Looting = 8,
    Salvaging = 16,
    Navigating = 32,
    ServerAction = 64,
    Crafting = 128,
    AutoCram = 256,
    PacedAction = 512
}

public struct DalvizoAiActivityApiV1
{
    public const string InterfaceName = "DalvizoAi.Activity";
    public const uint InterfaceVersion = 1;

    /// <summary>
    /// Fields stay in this order because it fixes the native table layout.
    /// </summary>
    public uint Version;
    public uint StructSize;
    public unsafe delegate* unmanaged[Cdecl]<uint*, int> GetActivityFlags;
}

public struct DalvizoAiStatusApiV1
{
    public const string InterfaceName = "DalvizoAi.Status";
    public const uint InterfaceVersion = 1;

    public uint Version;
    public uint StructSize;
    public unsafe delegate* unmanaged[Cdecl]<byte**, int> GetStatusJson;
}
