using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuaraNo.Common.Locking;

/// <summary>
/// Runs actions under a lock for the <c>T</c> and <c>TK</c> pair, so callers can depend on it and have <see cref="NativeLock{T, TK}"/> handed in
/// </summary>
/// <typeparam name="T">The type to lock</typeparam>
/// <typeparam name="TK">The value to hold the lock in struct</typeparam>
public interface ILock<T, TK>
    where TK : struct
{
    bool LockedAction(TK lockValue, Action<CancellationToken> action);

    bool LockedAction(TK lockValue, TimeSpan expiration, Action<CancellationToken> action);

    bool LockedAction(TK lockValue, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError);

    bool LockedAction(TK lockValue, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError, CancellationToken cancellationToken);

    Task<bool> LockedActionAsync(TK lockValue, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError, CancellationToken cancellationToken);

    bool WaitForLock(TK lockValue, TimeSpan retry, TimeSpan expiration, Action<CancellationToken> action);

    bool WaitForLock(TK lockValue, TimeSpan retry, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError);

    Task<bool> WaitForLockAsync(TK lockValue, TimeSpan retry, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError, CancellationToken cancellationToken);
}
