/*
 * Sealed exception for initialization failures, built only from a message and an error code, with
 * no inner exception.
 */
namespace Dante.Core;

public sealed class DanteInitializationException : DanteException
{
    public DanteInitializationException(string message, int errorCode) : base(message, errorCode)
    {
    }
}
