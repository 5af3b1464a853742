/*
 * Publishes the app's base directory and this process's id as environment variables, then calls
 * into the native runtime; the variables are set first so they already exist when that call runs.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            // Invariant culture keeps the id free of locale-specific digits or separators.
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", Environment.ProcessId.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }

    internal static class NativeMethods
    {
        // Loads the self-contained Windows App SDK runtime that lies beside the app.
        [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
