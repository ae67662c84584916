using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Obtetix.Windows.Tests;

/// <summary>
/// The test host is the shared dotnet executable, so on Linux NativeSignalEngine's ApplicationDirectory
/// search misses the test output; resolve obtetix_signal_engine there, where the build puts it.
/// </summary>
internal static class SignalEngineLoader
{
    /// <summary>
    /// A module initializer runs before any test code, so the resolver is in place before the first
    /// engine call. Returning zero falls back to the runtime's default probing for other names and
    /// when the load fails.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() =>
        NativeLibrary.SetDllImportResolver(typeof(SignalEngineLoader).Assembly, (name, _, _) =>
            name == "obtetix_signal_engine" &&
            NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, "obtetix_signal_engine.so"), out var handle)
                ? handle
                : IntPtr.Zero);
}
