/*
 * Acquire returns an IDisposable, which callers end with using or an explicit Dispose.
 */
namespace DantePreset.Core.Services;

public interface IInteractiveDanteUiLock
{
    IDisposable Acquire();
}
