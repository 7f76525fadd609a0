using System;

namespace EvriTro.Plugin.Shared;

/// <summary>What the bot is busy with, as bit flags.
/// Members are single bits that combine; Combat with Looting is 12.</summary>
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
    PacedAction = 512,
}

/// <summary>The bot's activity interface, version 1.</summary>
public unsafe struct DalvizoAiActivityApiV1
{
    public const string InterfaceName = "DalvizoAi.Activity";
    public const uint InterfaceVersion = 1u;

    public uint Version;
    public uint StructSize;
    /// <summary>
    /// Fields stay in this order because it fixes the native table layout.
    /// </summary>
    public delegate* unmanaged[Cdecl]<uint*, int> GetActivityFlags;
}

/// <summary>The bot's status interface, version 1.</summary>
public unsafe struct DalvizoAiStatusApiV1
{
    public const string InterfaceName = "DalvizoAi.Status";
    public const uint InterfaceVersion = 1u;

    public uint Version;
    public uint StructSize;
    public delegate* unmanaged[Cdecl]<byte**, int> GetStatusJson;
}

/// <summary>The bot's yield interface, version 1: hold the bot for the player, and release it.</summary>
public unsafe struct DalvizoAiYieldApiV1
{
    public const string InterfaceName = "DalvizoAi.Yield";
    public const uint InterfaceVersion = 1u;
    public const uint MaxHoldMs = 3000u;

    public uint Version;
    public uint StructSize;
    public delegate* unmanaged[Cdecl]<uint, int> HoldForPlayer;
    public delegate* unmanaged[Cdecl]<int> ReleaseHold;
}
