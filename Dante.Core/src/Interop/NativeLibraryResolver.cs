/*
 * Registers, when the module loads, a DllImport resolver for this assembly that loads DanteWrapper
 * only from DanteWrapper.dll in the application base directory. Other library names fall through
 * to default resolution, and load failures are rethrown as typed exceptions.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Dante.Core.Interop;

/// <summary>
/// Resolves the application-bundled Dante native library instead of allowing
/// .NET to consult global native DLL search locations.
/// </summary>
internal static class NativeLibraryResolver
{
    private const string DanteWrapperLibraryName = "DanteWrapper";

    /// <summary>
    /// Runs before any other code in the assembly, so the resolver is in place before the first
    /// P/Invoke.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        NativeLibrary.SetDllImportResolver(
            typeof(NativeLibraryResolver).Assembly,
            ResolveDanteNativeLibrary);
    }

    private static nint ResolveDanteNativeLibrary(
        string libraryName,
        Assembly assembly,
        DllImportSearchPath? searchPath)
    {
        if (!libraryName.Equals(DanteWrapperLibraryName, StringComparison.OrdinalIgnoreCase))
        {
            // Zero tells the runtime to resolve this library in its usual way.
            return nint.Zero;
        }

        string path = Path.Combine(AppContext.BaseDirectory, "DanteWrapper.dll");

        try
        {
            if (!File.Exists(path))
            {
                throw new DllNotFoundException(
                    $"Native library '{DanteWrapperLibraryName}' " +
                    $"was not found.\nExpected path:\n{path}");
            }

            return NativeLibrary.Load(path);
        }
        catch (BadImageFormatException ex)
        {
            throw new DllNotFoundException(
                "Failed to load '" + path + "'. Possible x86/x64 mismatch.",
                ex);
        }
        catch (Exception ex) when (ex is DllNotFoundException or FileNotFoundException)
        {
            // Also catches the DllNotFoundException thrown above, so a missing file surfaces as
            // DanteNativeLibraryMissingException carrying the name and path.
            throw new DanteNativeLibraryMissingException(DanteWrapperLibraryName, path);
        }
    }
}
