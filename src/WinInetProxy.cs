/*
 * Reads and writes the per-connection proxy settings of the default WinINET connection through one
 * shared routine, Access. Both directions build the same four-entry option array in unmanaged
 * memory. Entry 0 carries the flags, and entries 1 to 3 carry the server, the bypass list and the
 * auto-config URL, in that order. Reading copies the entries back into a new ProxySettings, and
 * writing applies the given object and returns that same object.
 */
using System;
using System.Runtime.InteropServices;

namespace Dralavan.Proxy
{
    internal static class WinInetProxy
    {
        [DllImport("wininet.dll", EntryPoint = "InternetQueryOptionW", SetLastError = true)]
        private static extern bool Query(IntPtr handle, int option, ref OptionList list, ref int length);
        [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
        private static extern bool Set(IntPtr handle, int option, ref OptionList list, int length);
        [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
        private static extern bool Notify(IntPtr handle, int option, IntPtr buffer, int length);
        [DllImport("kernel32.dll", EntryPoint = "GlobalFree")]
        private static extern IntPtr GlobalFree(IntPtr memory);
        public static ProxySettings Read() { return Access(null); }
        public static void Write(ProxySettings settings) { Access(settings); }
        /// <summary>
        /// A null value means query, and anything else means set. configuredFlags only affects
        /// reading: the first attempt asks for the flags under option id 10, and if WinINET rejects
        /// the call with error 87, the routine retries once using id 1.
        /// </summary>
        private static ProxySettings Access(ProxySettings value, bool configuredFlags = true)
        {
            int size = Marshal.SizeOf(typeof(Option)), error;
            // strings keeps the unmanaged copies made for writing so that finally can release
            // them. written counts how many entries were copied, which bounds the read-side
            // cleanup.
            IntPtr options = Marshal.AllocHGlobal(size * 4); IntPtr[] strings = new IntPtr[3];
            int written = 0;
            try
            {
                string[] values = value == null ? new string[3] : new string[] { value.Server, value.Bypass, value.AutoConfigUrl };

                for (int i = 0; i < 4; i++)
                {
                    Option option = new Option { Id = i == 0 && value == null && configuredFlags ? 10 : i + 1 };
                    // On write, a null string property is sent as an empty string rather than a
                    // null pointer.
                    if (i == 0) option.Value.Number = value == null ? 0 : value.Flags;
                    else if (value != null) option.Value.Text = strings[i - 1] = Marshal.StringToHGlobalUni(values[i - 1] ?? "");
                    Marshal.StructureToPtr(option, IntPtr.Add(options, size * i), false); written++;
                }
                OptionList list = new OptionList { Size = Marshal.SizeOf(typeof(OptionList)), Count = 4, Options = options };
                int length = list.Size;
                if (!(value == null ? Query(IntPtr.Zero, 75, ref list, ref length) : Set(IntPtr.Zero, 75, ref list, length)))
                {
                    error = Marshal.GetLastWin32Error();
                    if (value == null && configuredFlags && error == 87) return Access(null, false);
                    throw new System.ComponentModel.Win32Exception(error, "Unable to access WinINET proxy settings.");
                }
                if (value != null)
                {
                    // After a successful set, two more calls with no buffer are issued, and their
                    // results are not checked.
                    Notify(IntPtr.Zero, 39, IntPtr.Zero, 0);
                    Notify(IntPtr.Zero, 37, IntPtr.Zero, 0);
                    return value;
                }
                ProxySettings settings = new ProxySettings();
                for (int i = 0; i < 4; i++)
                {
                    Option option = (Option)Marshal.PtrToStructure(IntPtr.Add(options, size * i), typeof(Option));
                    if (i == 0) settings.Flags = option.Value.Number; else
                    {
                        // A null pointer returned by WinINET becomes an empty string.
                        string text = Marshal.PtrToStringUni(option.Value.Text) ?? "";
                        if (i == 1) settings.Server = text; if (i == 2) settings.Bypass = text; if (i == 3) settings.AutoConfigUrl = text;
                    }
                }
                return settings;
            }
            finally
            {
                if (value == null) // WinINET allocates retrieved strings.
                    for (int i = 1; i < written; i++)
                    {
                        Option option = (Option)Marshal.PtrToStructure(IntPtr.Add(options, size * i), typeof(Option));
                        if (option.Value.Text != IntPtr.Zero) GlobalFree(option.Value.Text);
                    }
                // Strings this class allocated for writing are released with FreeHGlobal, matching
                // StringToHGlobalUni. The strings WinINET returned were released with GlobalFree
                // above.
                foreach (IntPtr text in strings) if (text != IntPtr.Zero) Marshal.FreeHGlobal(text);
                Marshal.FreeHGlobal(options);
            }
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct Option { public int Id; public OptionValue Value; }
        /// <summary>
        /// Size must hold the header's own size, and Connection stays zero, so the default
        /// connection is used.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct OptionList { public int Size; public IntPtr Connection; public int Count; public int Error; public IntPtr Options; }
        /// <summary>
        /// Number and Text share offset 0 in an 8-byte union. Each entry therefore holds either the
        /// flags value or a string pointer, and its size stays 8 in both 32-bit and 64-bit
        /// processes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 8)]
        private struct OptionValue
        {
            [FieldOffset(0)] public int Number;
            [FieldOffset(0)] public IntPtr Text;
        }
    }
}
