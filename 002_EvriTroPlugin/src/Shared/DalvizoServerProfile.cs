/*
 * Holds the server profile's string keys and values, plus the version 1 native function table
 * whose one entry, GetProfileJson, takes a byte pointer and an int and returns an int.
 */
namespace EvriTro.Plugin.Shared;

/// <summary>The keys and values of the server profile.</summary>
public static class DalvizoServerProfile
{
    public const int Schema = 1;

    /// <summary>
    /// Botting values are compared as plain strings; unknown stands apart from the three answers.
    /// </summary>
    public const string BottingUnknown = "unknown";
    public const string BottingAllowed = "allowed";
    public const string BottingRestricted = "restricted";
    public const string BottingForbidden = "forbidden";

    public const string ValueDifficultyTier = "difficultyTier";
    public const string ValueDifficultyHealthPercent = "difficultyHealthPercent";
    public const string ValueVendorBank = "vendorBank";
    public const string ValueVendorBankPyreals = "vendorBankPyreals";
}

/// <summary>The server profile interface, version 1.</summary>
public unsafe struct DalvizoServerProfileApiV1
{
    public const string InterfaceName = "DalvizoServer.Profile";
    public const uint InterfaceVersion = 1u;

    /// <summary>
    /// Field order fixes the native table layout, so Version and StructSize stay ahead of the
    /// pointer.
    /// </summary>
    public uint Version;
    public uint StructSize;
    public delegate* unmanaged[Cdecl]<byte*, int, int> GetProfileJson;
}
