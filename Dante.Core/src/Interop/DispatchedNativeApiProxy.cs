using System;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Dante.Core.Interop;

/// <summary>
/// Dispatches every public interface call to a dedicated native apartment thread.
/// </summary>
internal class DispatchedNativeApiProxy<T> : DispatchProxy
    where T : class
{
    private T? _target;
    private IDanteNativeDispatcher? _dispatcher;

    /// <summary>
    /// Creates a runtime proxy that implements <typeparamref name="T"/> and
    /// dispatches every call through <paramref name="dispatcher"/> to
    /// <paramref name="target"/> on the dispatcher's owned thread.
    /// </summary>
    public static T Create(T target, IDanteNativeDispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(dispatcher);

        // DispatchProxy builds the instance itself, so the target and dispatcher can only be
        // assigned after creation.
        T proxy = DispatchProxy.Create<T, DispatchedNativeApiProxy<T>>();
        DispatchedNativeApiProxy<T> dispatchProxy = (DispatchedNativeApiProxy<T>)(object)proxy;
        dispatchProxy._target = target;
        dispatchProxy._dispatcher = dispatcher;
        return proxy;
    }

    /// <inheritdoc />
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        if (targetMethod is null)
        {
            throw new MissingMethodException(typeof(T).FullName, "<unknown>");
        }

        // Null fields mean the proxy was not made through Create.
        T target = _target ?? throw new ObjectDisposedException(nameof(DispatchedNativeApiProxy<T>));
        IDanteNativeDispatcher dispatcher = _dispatcher
            ?? throw new ObjectDisposedException(nameof(DispatchedNativeApiProxy<T>));
        object?[] parameters = args ?? Array.Empty<object?>();

        // The whole reflective call runs on the dispatcher thread. When args is non-null,
        // parameters is that same array, so out and ref values written by the call reach the
        // caller.
        return dispatcher.Invoke(() =>
        {
            try
            {
                return targetMethod.Invoke(target, parameters);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                // Rethrows the target's own exception with its original stack. The throw below
                // never runs; it only satisfies the compiler.
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        });
    }
}
