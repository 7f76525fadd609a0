using System;
using System.Runtime.InteropServices;

namespace EvriTro.Install;

/* The real install settings source: environment variables, and string values
   under Software\Dalvizo in the current user's or the machine's registry. */
internal sealed class SystemInstallSettings : IInstallSettingSource
{
    /// <summary>
    /// REG_SZ and REG_EXPAND_SZ are both accepted here.
    /// </summary>
    private const uint RRF_RT_REG_SZ = 0x00000002;
    // Per-machine values are read through the 32-bit view.
    private const uint RRF_SUBKEY_WOW6432KEY = 0x00020000;
    private const uint RRF_RT_REG_EXPAND_SZ = 0x00000004;
    private const int ERROR_SUCCESS = 0;
    // The cap bounds a bad read so a value cannot make us allocate unboundedly.
    private const int MaxValueBytes = 64 * 1024;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int RegGetValueW(
        IntPtr hkey,
        IntPtr subKey,
        IntPtr valueName,
        uint flags,
        IntPtr type,
        IntPtr data,
        IntPtr dataBytes);

    /// <summary>
    /// Private, so Instance is the only object of this type.
    /// </summary>
    private SystemInstallSettings()
    {
    }

    public static readonly SystemInstallSettings Instance = new();

    /// <summary>
    /// The cast through int sign-extends the value in 64-bit processes, which is the form the
    /// predefined registry roots take.
    /// </summary>
    private static readonly IntPtr HKEY_CURRENT_USER = new(unchecked((int)0x80000001));
    private static readonly IntPtr HKEY_LOCAL_MACHINE = new(unchecked((int)0x80000002));

    public string? EnvironmentVariable(string name)
    {
        return Environment.GetEnvironmentVariable(name);
    }

    // The value may be REG_SZ or REG_EXPAND_SZ; the latter comes back expanded.
    public string? CurrentUser(string valueName)
    {
        return ReadString(HKEY_CURRENT_USER, valueName, 0);
    }

    public string? LocalMachine(string valueName)
    {
        return ReadString(HKEY_LOCAL_MACHINE, valueName, RRF_SUBKEY_WOW6432KEY);
    }

    private static string? ReadString(IntPtr root, string valueName, uint viewFlag)
    {
        // All four start at zero so that finally frees only what was actually allocated.
        var subKey = IntPtr.Zero;
        var value = IntPtr.Zero;
        var size = IntPtr.Zero;
        var buffer = IntPtr.Zero;
        try
        {
            subKey = Marshal.StringToHGlobalUni(@"Software\Dalvizo");
            value = Marshal.StringToHGlobalUni(valueName);
            size = Marshal.AllocHGlobal(sizeof(int));
            var flags = RRF_RT_REG_SZ | viewFlag;

            // First call sizes the buffer (data = null reports the byte length).
            Marshal.WriteInt32(size, 0);
            if (RegGetValueW(root, subKey, value, flags, IntPtr.Zero, IntPtr.Zero, size) != ERROR_SUCCESS)
            {
                return null;
            }

            var bytes = Marshal.ReadInt32(size);
            // Fewer than two bytes cannot hold one UTF-16 char. Such values, and those over the
            // cap, read as null.
            if (bytes < sizeof(char) || bytes > MaxValueBytes)
            {
                return null;
            }

            // Two bytes beyond the reported length leave room for the NUL written below. For 10
            // reported bytes the buffer is 12.
            buffer = Marshal.AllocHGlobal(bytes + sizeof(char));
            // The capacity passed is bytes, not the buffer size, so the call never fills the extra
            // char.
            Marshal.WriteInt32(size, bytes);
            if (RegGetValueW(root, subKey, value, flags, IntPtr.Zero, buffer, size) != ERROR_SUCCESS)
            {
                return null;
            }

            // Terminate at the reported length so the read stays in bounds
            // rather than trusting the stored NUL to be inside it.
            var written = Math.Min(Marshal.ReadInt32(size), bytes);
            // An odd count is rounded down to a char boundary, so 9 bytes puts the NUL at offset
            // 8. The NUL lands at offset bytes at most, which is inside the buffer.
            Marshal.WriteInt16(buffer, written - (written % sizeof(char)), 0);
            return Marshal.PtrToStringUni(buffer);
        }
        catch
        {
            // Any marshalling failure reads the same as a missing value.
            return null;
        }
        finally
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }

            if (size != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(size);
            }

            if (value != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(value);
            }

            if (subKey != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(subKey);
            }
        }
    }
}
