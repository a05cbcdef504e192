/*
 * Scoped locking for ILockable objects. LockAsync acquires through AddLock and returns a holder,
 * or null when the item is null or AddLock declines. Disposing the holder calls ReleaseLock once.
 * The synchronous variants block on the async path, and a finalizer releases a holder that was
 * never disposed.
 */
using Ixdalin.DFA.Helpers;
using System;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Ixdalin.DFA;

public static class SingleLock
{
    #region --- static extensions ------------------------------------------------------------------------------------

    public static SingleLock<T> Lock<T>(this T item) where T : class, ILockable => SingleLock<T>.Lock(item);

    public static SingleLock<T> Lock<T>(this T item, out T t) where T : class, ILockable
        => SingleLock<T>.Lock(item, out t);

    public static Task<SingleLock<T>> LockAsync<T>(this T item, CancellationToken cancelToken = default) where T : class, ILockable
        => SingleLock<T>.LockAsync(item, cancelToken);

    public static Task<SingleLock<T>> LockAsync<T>(this T item, out T t, CancellationToken cancelToken = default) where T : class, ILockable
        => SingleLock<T>.LockAsync(item, out t, cancelToken);

    #endregion
}

/// <summary>
/// Represents a disposable object that holds a lock on a <see cref="ILockable"/> object.<br/>
/// On disposal the included object gets unlocked.
/// </summary>
public sealed class SingleLock<T> : IDisposable where T : class, ILockable
{
    private T? _Item;

    public T? Item => _Item;

    #region --- static creators ---------------------------------------------------------------------------------------

    /// <summary>
    /// Blocks the calling thread on the async acquire; failures surface as an AggregateException
    /// from Result.
    /// </summary>
    public static SingleLock<T>? Lock(T item) => LockAsync(item).Result;

    public static SingleLock<T>? Lock(T item, out T t)
    {
        t = item;
        return LockAsync(item).Result;
    }

    public static async Task<SingleLock<T>?> LockAsync(T item, CancellationToken cancelToken = default)
    {
        if (item == null)
            return null;
        SingleLock<T> l = new();
        if (!await l.AttachAsync(item, cancelToken).ConfigureAwait(false))
            return null;
        return l;
    }

    /// <summary>
    /// Not async, because async methods cannot have out parameters, so t is set here and the rest
    /// is delegated.
    /// </summary>
    public static Task<SingleLock<T>?> LockAsync(T item, out T t, CancellationToken cancelToken)
    {
        t = item;
        return LockAsync(item, cancelToken);
    }

    #endregion

    /// <inheritdoc/>
    public override int GetHashCode() => base.GetHashCode();

    #region --- helpers -----------------------------------------------------------------------------------------------

    public SingleLock<T> Out(out T? item)
    {
        item = _Item;
        return this;
    }

    ~SingleLock()
    {
        Release();
    }

    /// <summary>
    /// Releases the lock
    /// </summary>
    public void Dispose()
    {
        Release();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// _Item is cleared before ReleaseLock runs, so Dispose, the finalizer or a later Attach
    /// release one acquired item only once.
    /// </summary>
    private void Release()
    {
        if (_Item is null) return;

        var item = _Item;
        _Item = null;
        item.ReleaseLock();
    }

    /// <summary>
    /// Retrieves the contained <see cref="ILockable"/> object
    /// </summary>
    public static implicit operator T?(SingleLock<T> locker) => locker.Item;

    public bool Attach(T item) => AttachAsync(item, CancellationToken.None).Result;

    public async Task<bool> AttachAsync(T item,
        CancellationToken cancelToken = default)
    {
        if (ReferenceEquals(_Item, item))
            return true;    // alread locked

        Release();

        if (item == null)
            return true;    // nothing to do, was already released

        // On failure the holder stays empty, because the previous item was already released above.
        if (!await item.AddLock(cancelToken).ConfigureAwait(false)) return false;
        _Item = item;
        // Dispose may have suppressed finalization earlier, so it is turned back on whenever a new
        // item is held.
        GC.ReRegisterForFinalize(this);
        return true;
    }

    #endregion

}
