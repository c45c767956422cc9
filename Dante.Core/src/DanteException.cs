/*
 * Abstract base exception that pairs each message with an integer error code.
 */
namespace Dante.Core;

public abstract class DanteException : Exception
{
    public int ErrorCode { get; }

    protected DanteException(string message, int errorCode) : base(message)
    {
        ErrorCode = errorCode;
    }

    /// <summary>
    /// Keeps the causing exception as InnerException while recording the same code.
    /// </summary>
    protected DanteException(string message, int errorCode, Exception innerException) : base(message, innerException)
    {
        ErrorCode = errorCode;
    }
}
