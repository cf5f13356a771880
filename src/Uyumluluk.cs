// Members that .NET Framework 4.8 lacks and no package serves right; only those the code calls.
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    internal enum HighDpiMode { SystemAware }
}

internal static class UygulamaUyumu
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    extension(System.Windows.Forms.Application)
    {
        /// <summary>
        /// SystemAware on Windows is the process-wide DPI awareness; elsewhere there is none to set.
        /// </summary>
        public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode mod)
            => Environment.OSVersion.Platform == PlatformID.Win32NT && SetProcessDPIAware();
    }
}

namespace OblaRel
{
    internal static class OrtamUyumu
    {
        extension(Environment)
        {
            /// <summary>
            /// The installer's own file. Under Mono the process is the runtime, so the entry
            /// assembly's location is used.
            /// </summary>
            public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
        }
    }
}
