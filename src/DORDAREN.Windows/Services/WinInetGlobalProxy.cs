/*
 * Reads and rewrites the system-wide WinInet proxy settings through the per-connection option API.
 * Read and Apply each build an unmanaged array of four Option records (flags, server, bypass list,
 * auto-config URL) that an OptionList points to. They pass that list to wininet.dll and free the
 * unmanaged memory in finally blocks. Enabled builds a Settings value that turns the proxy on, and
 * Matches calls Read to compare the live server string. After a successful write, Apply notifies
 * WinInet of the change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace DORDAREN.Windows.Services
{
    internal static class WinInetGlobalProxy
    {
        /// <summary>
        /// These are WinInet option identifiers. The values 75, 39 and 37 select the operation, 1
        /// to 4 name the per-connection fields, and Direct and Proxy are bits of the flags field.
        /// </summary>
        private const int PerConnectionOption = 75;
        private const int SettingsChanged = 39;
        private const int Refresh = 37;
        private const int Flags = 1;
        private const int ProxyServer = 2;
        private const int ProxyBypass = 3;
        private const int AutoConfigUrl = 4;
        private const int Direct = 1;
        private const int Proxy = 2;

        /// <summary>
        /// Value carries either the integer flags or a pointer to a Unicode string, depending on
        /// Kind. Using nint keeps it pointer-sized in both 32- and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Option { public int Kind; public nint Value; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OptionList
        {
            /// <summary>
            /// Size must hold this struct's byte size. Connection is left at zero, which selects
            /// the LAN connection.
            /// </summary>
            public int Size;
            public nint Connection;
            public int Count;
            public int Error;
            public nint Options;
        }

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetQueryOptionW(nint internet, int option, ref OptionList buffer, ref int bufferLength);

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOptionW(nint internet, int option, ref OptionList buffer, int bufferLength);

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOptionW(nint internet, int option, nint buffer, int bufferLength);

        internal sealed record Settings(int Flags, string? Server, string? Bypass, string? AutoConfigUrl);

        internal static Settings Read()
        {
            int[] kinds = [Flags, ProxyServer, ProxyBypass, AutoConfigUrl];
            int size = Marshal.SizeOf<Option>();
            nint options = Marshal.AllocHGlobal(size * kinds.Length);
            try
            {
                for (int i = 0; i < kinds.Length; i++)
                {
                    // Only Kind is set here, because WinInet fills each Value during the query.
                    Marshal.StructureToPtr(new Option { Kind = kinds[i] }, nint.Add(options, i * size), false);
                }
                OptionList list = new() { Size = Marshal.SizeOf<OptionList>(), Count = kinds.Length, Options = options };
                // length starts at the struct size and is passed by reference so the call can
                // update it.
                int length = list.Size;
                if (!InternetQueryOptionW(nint.Zero, PerConnectionOption, ref list, ref length))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not read the Windows LAN proxy.");
                }
                Option[] values = kinds.Select((_, i) => Marshal.PtrToStructure<Option>(nint.Add(options, i * size))).ToArray();
                try
                {
                    // A zero string pointer becomes null in the returned Settings.
                    return new Settings(values[0].Value.ToInt32(), Marshal.PtrToStringUni(values[1].Value), Marshal.PtrToStringUni(values[2].Value), Marshal.PtrToStringUni(values[3].Value));
                }
                finally
                {
                    // The loop starts at 1 because entry 0 holds the flags integer, not an
                    // allocated string. Only non-zero string pointers are freed.
                    for (int i = 1; i < values.Length; i++)
                    {
                        if (values[i].Value != nint.Zero) Marshal.FreeHGlobal(values[i].Value);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(options);
            }
        }

        internal static void Apply(Settings settings)
        {
            // Null strings become empty strings, so every pointer entry is a real allocation. The
            // flags value is stored directly in the pointer slot.
            List<(int Kind, nint Value)> values = [
                (Flags, new nint(settings.Flags)),
                (ProxyServer, Marshal.StringToHGlobalUni(settings.Server ?? string.Empty)),
                (ProxyBypass, Marshal.StringToHGlobalUni(settings.Bypass ?? string.Empty)),
                (AutoConfigUrl, Marshal.StringToHGlobalUni(settings.AutoConfigUrl ?? string.Empty))
            ];
            int size = Marshal.SizeOf<Option>();
            nint options = Marshal.AllocHGlobal(size * values.Count);
            try
            {
                for (int i = 0; i < values.Count; i++) Marshal.StructureToPtr(new Option { Kind = values[i].Kind, Value = values[i].Value }, nint.Add(options, i * size), false);
                OptionList list = new() { Size = Marshal.SizeOf<OptionList>(), Count = values.Count, Options = options };
                if (!InternetSetOptionW(nint.Zero, PerConnectionOption, ref list, list.Size))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows rejected the LAN proxy change.");
                }
                // These two calls are sent only after the write succeeds: one announces the change
                // and the next reloads settings. Their results are not checked.
                InternetSetOptionW(nint.Zero, SettingsChanged, nint.Zero, 0);
                InternetSetOptionW(nint.Zero, Refresh, nint.Zero, 0);
            }
            finally
            {
                Marshal.FreeHGlobal(options);
                // Skip(1) leaves the flags entry alone, since it is not a pointer.
                foreach ((int _, nint value) in values.Skip(1)) Marshal.FreeHGlobal(value);
            }
        }

        /// <summary>
        /// Both bits are combined, so 1 | 2 gives flags 3, with no auto-config URL.
        /// </summary>
        internal static Settings Enabled(string server, string bypass) => new(Direct | Proxy, server, bypass, null);

        internal static bool Matches(string server)
        {
            // Each call performs a fresh query, so a failed read throws Win32Exception here as
            // well. The server comparison ignores case.
            Settings current = Read();
            // A matching server string alone does not count if the Proxy flag is cleared.
            return (current.Flags & Proxy) != 0 && string.Equals(current.Server, server, StringComparison.OrdinalIgnoreCase);
        }
    }
}
