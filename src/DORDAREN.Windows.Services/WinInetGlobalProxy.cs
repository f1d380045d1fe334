/*
 * Reads and writes the Windows LAN proxy for the default connection (handle 0) through WinInet's
 * per-connection option. Read and Apply both lay out an unmanaged array of Option entries and
 * point an OptionList header at it. Both use the same entry order: flags, server, bypass,
 * auto-config URL. Apply then sends settings-changed and refresh notifications. Enabled builds a
 * manual-proxy value for Apply, and Matches compares the live settings with a server string.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DORDAREN.Windows.Services;

internal static class WinInetGlobalProxy
{
    private const int PerConnectionOption = 75;
    private const int SettingsChanged = 39;
    private const int Refresh = 37;

    /// <summary>
    /// The first four are per-connection entry kinds; Direct and Proxy are bits inside the Flags
    /// entry's value.
    /// </summary>
    private const int Flags = 1;
    private const int ProxyServer = 2;
    private const int ProxyBypass = 3;
    private const int AutoConfigUrl = 4;
    private const int Direct = 1;
    private const int Proxy = 2;

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetQueryOptionW(nint internet, int option, ref OptionList buffer, ref int bufferLength);

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOptionW(nint internet, int option, ref OptionList buffer, int bufferLength);

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOptionW(nint internet, int option, nint buffer, int bufferLength);

    internal static Settings Read()
    {
        int[] kinds = [Flags, ProxyServer, ProxyBypass, AutoConfigUrl];
        int optionSize = Marshal.SizeOf<Option>();
        nint options = Marshal.AllocHGlobal(optionSize * kinds.Length);
        try
        {
            for (int i = 0; i < kinds.Length; i++)
                Marshal.StructureToPtr(new Option { Kind = kinds[i] }, options + i * optionSize, false);
            var list = new OptionList
            {
                Size = Marshal.SizeOf<OptionList>(),
                Count = kinds.Length,
                Options = options,
            };
            // The length passed by reference is the size of the OptionList header, not of the
            // entry array.
            int size = list.Size;
            if (!InternetQueryOptionW(0, PerConnectionOption, ref list, ref size))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not read the Windows LAN proxy.");
            Option[] results = kinds.Select((_, i) => Marshal.PtrToStructure<Option>(options + i * optionSize)).ToArray();
            try
            {
                // Index 0 carries the flag word itself in Value; indices 1 to 3 point to Unicode
                // strings, and a zero pointer becomes null.
                return new Settings((int)results[0].Value, Marshal.PtrToStringUni(results[1].Value), Marshal.PtrToStringUni(results[2].Value), Marshal.PtrToStringUni(results[3].Value));
            }
            finally
            {
                // String buffers are released even if building Settings throws; index 0 is skipped
                // because its Value is a number, not an allocation.
                for (int i = 1; i < results.Length; i++)
                    if (results[i].Value != 0)
                        Marshal.FreeHGlobal(results[i].Value);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(options);
        }
    }

    internal static void Apply(Settings settings)
    {
        // Null strings are sent as empty strings, so every string entry gets its own allocation;
        // the flags entry holds the integer directly.
        List<(int Kind, nint Value)> values =
        [
            (Flags, settings.Flags),
            (ProxyServer, Marshal.StringToHGlobalUni(settings.Server ?? string.Empty)),
            (ProxyBypass, Marshal.StringToHGlobalUni(settings.Bypass ?? string.Empty)),
            (AutoConfigUrl, Marshal.StringToHGlobalUni(settings.AutoConfigUrl ?? string.Empty)),
        ];
        int optionSize = Marshal.SizeOf<Option>();
        nint options = Marshal.AllocHGlobal(optionSize * values.Count);
        try
        {
            for (int i = 0; i < values.Count; i++)
                Marshal.StructureToPtr(new Option { Kind = values[i].Kind, Value = values[i].Value }, options + i * optionSize, false);
            var list = new OptionList
            {
                Size = Marshal.SizeOf<OptionList>(),
                Count = values.Count,
                Options = options,
            };
            if (!InternetSetOptionW(0, PerConnectionOption, ref list, list.Size))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows rejected the LAN proxy change.");
            // The results of these two notifications are not checked; the change itself has
            // already been accepted above.
            InternetSetOptionW(0, SettingsChanged, 0, 0);
            InternetSetOptionW(0, Refresh, 0, 0);
        }
        finally
        {
            Marshal.FreeHGlobal(options);
            // Skip(1) leaves out the flags entry, whose value was never allocated.
            foreach ((int _, nint value) in values.Skip(1))
                Marshal.FreeHGlobal(value);
        }
    }

    /// <summary>
    /// Direct | Proxy sets both bits (1 | 2 = 3); the null auto-config URL reaches WinInet as an
    /// empty string.
    /// </summary>
    internal static Settings Enabled(string server, string bypass) =>
        new(Flags: Direct | Proxy, Server: server, Bypass: bypass, AutoConfigUrl: null);

    internal static bool Matches(string server)
    {
        Settings current = Read();
        // Only the Proxy bit and a case-insensitive server comparison decide the result; bypass
        // and auto-config URL are ignored.
        return (current.Flags & Proxy) != 0
            && string.Equals(current.Server, server, StringComparison.OrdinalIgnoreCase);
    }

    internal sealed record Settings(int Flags, string? Server, string? Bypass, string? AutoConfigUrl);

    private struct Option
    {
        public int Kind;
        public nint Value;
    }

    /// <summary>
    /// Field order and types follow the native per-connection option list header; Connection stays
    /// zero for the default connection, and Error is never read.
    /// </summary>
    private struct OptionList
    {
        public int Size;
        public nint Connection;
        public int Count;
        public int Error;
        public nint Options;
    }
}
