namespace Dante.Core.Interop;

/// <summary>
/// Runs native operations on the single thread that owns the native library (implemented by <see cref="DanteNativeDispatcher"/>).
/// </summary>
public interface IDanteNativeDispatcher
{
    bool CheckAccess { get; }
    void Start(Action initialize, Action utilsStep, Action cleanup);
    void Stop();
    void Invoke(Action action);
    T Invoke<T>(Func<T> action);
    Task<T> InvokeAsync<T>(Func<T> action);
}
