namespace Dante.Core;

/// <summary>
/// Raised when required native Dante libraries are not present in the trusted library directory.
/// </summary>
public sealed class DanteNativeLibraryMissingException : DanteException
{
    /// <summary>
    /// Uses -1 as its error code, distinct from a native error code returned by the library.
    /// </summary>
    public const int MissingNativeLibraryErrorCode = -1;

    public DanteNativeLibraryMissingException(string libraryName, string expectedPath)
        : base($"Native Dante library '{libraryName}' was not found at the trusted path '{expectedPath}'.", MissingNativeLibraryErrorCode)
    {
        LibraryName = libraryName;
        ExpectedPath = expectedPath;
    }

    public string LibraryName { get; }

    public string ExpectedPath { get; }
}
