using Microsoft.Extensions.Hosting;
using System;
using System.Threading;
using System.Threading.Tasks;
using QuaraNo.Common.Encryption;
using QuaraNo.Common.Threading;

namespace QuaraNo.Common.Locking;

/// <summary>
/// Basic Native lock by type
/// </summary>
/// <typeparam name="T">The type to lock</typeparam>
/// <typeparam name="TK">The value to hold the lock in struct. Important to keep this down to a simple value since it needs to be held in memory</typeparam>
/// <param name="random"></param>
public class NativeLock<T, TK>(RandomHelper random) : NativeLockByStruct<TK>, ILock<T, TK>
    where TK : struct
{
    public readonly RandomHelper RandomHelper = random;

    public readonly IHostApplicationLifetime? ApplicationLifetime;

    public NativeLock(IHostApplicationLifetime applicationLifetime, RandomHelper random) : this(random)
    {
        ApplicationLifetime = applicationLifetime;
        // Ties every call that uses the default token to application shutdown, so work is
        // cancelled when the host stops.
        CancellationToken = applicationLifetime.ApplicationStopping;
    }

    public virtual CancellationToken CancellationToken { get; set; } = CancellationToken.None;


    /// <summary>
    /// Locks for the <c>T</c> and <c>TK</c> pair
    /// </summary>
    /// <param name="lockValue"></param>
    /// <param name="action"></param>
    /// <returns></returns>
    public virtual bool LockedAction(TK lockValue, Action<CancellationToken> action) =>
        LockedAction(lockValue, Timeout.InfiniteTimeSpan, action, null);

    /// <summary>
    /// Locks for the <c>T</c> and <c>TK</c> pair
    /// </summary>
    /// <param name="lockValue"></param>
    /// <param name="expiration"></param>
    /// <param name="action"></param>
    /// <returns></returns>
    public virtual bool LockedAction(TK lockValue, TimeSpan expiration, Action<CancellationToken> action) =>
        LockedAction(lockValue, expiration, action, null);

    /// <summary>
    /// Locks for the <c>T</c> and <c>TK</c> pair
    /// </summary>
    /// <param name="lockValue"></param>
    /// <param name="expiration"></param>
    /// <param name="action"></param>
    /// <param name="onError">Invoked if we encountered an error on the task. The <see cref="Exception"/> is non-null for this action.</param>
    /// <returns></returns>
    public virtual bool LockedAction(TK lockValue, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError) =>
        LockedAction(lockValue, expiration, action, onError, CancellationToken);

    /// <summary>
    /// Locks for the <c>T</c> and <c>TK</c> pair
    /// </summary>
    /// <param name="lockValue"></param>
    /// <param name="expiration"></param>
    /// <param name="action"></param>
    /// <param name="onError">Invoked if we encountered an error on the task</param>
    /// <param name="cancellationToken">The cancellation token to uses for this <paramref name="action"/></param>
    /// <returns></returns>
    public virtual bool LockedAction(TK lockValue, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError, CancellationToken cancellationToken)
    {
        if (!GetLock(lockValue))
        {
            return false;
        }

        // Release is passed to the runner so the key is freed when the action ends; if this
        // returns false the caller should not assume the work ran.
        return TaskRunner.RunWithExpiration(cancellationToken, expiration, action, () => Release(lockValue), onError);
    }

    /// <summary>
    /// Blocks the thread
    /// </summary>
    /// <param name="resetEvent"></param>
    /// <param name="expiration"></param>
    protected virtual void WaitOne(ManualResetEvent resetEvent, TimeSpan expiration) => resetEvent.WaitOne(expiration);

    public virtual bool WaitForLock(TK lockValue, TimeSpan retry, TimeSpan expiration, Action<CancellationToken> action) =>
        WaitForLock(lockValue, retry, expiration, action, null);

    /// <summary>
    /// We wait for the lock to expire before running the action
    /// </summary>
    /// <param name="lockValue"></param>
    /// <param name="retry"></param>
    /// <param name="expiration"></param>
    /// <param name="action"></param>
    /// <param name="onError"></param>
    /// <returns></returns>
    public virtual bool WaitForLock(TK lockValue, TimeSpan retry, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError) =>
        WaitForLockAsync(lockValue, retry, expiration, action, onError, CancellationToken).GetAwaiter().GetResult();

    public virtual async Task<bool> WaitForLockAsync(TK lockValue, TimeSpan retry, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError, CancellationToken cancellationToken)
    {
        // Each wait is a random span up to a tenth of the retry budget, so a 2000 ms budget gives
        // waits of at most 200 ms and at least about ten attempts.
        var timeoutMaximumWait = retry.TotalMilliseconds / 10;
        // A zero or negative retry span makes no attempt at all and returns false.
        while (retry.TotalMilliseconds > 0)
        {
            if (await LockedActionAsync(lockValue, expiration, action, onError, cancellationToken))
                return true;

            var randomWaitTime = TimeSpan.FromMilliseconds(RandomHelper.Double(0.001f, timeoutMaximumWait));
            // The budget shrinks only by the time slept, not by time spent in the action, so the
            // real wall-clock wait can exceed the retry span.
            retry = retry.Subtract(randomWaitTime);
            // Cancelling the token makes this delay throw instead of returning false.
            await Task.Delay(randomWaitTime, cancellationToken);
        }
        return false;

    }

    public virtual async Task<bool> LockedActionAsync(TK lockValue, TimeSpan expiration, Action<CancellationToken> action, Action<Exception>? onError, CancellationToken cancellationToken)
    {
        if (!GetLock(lockValue)) return false;
        Exception? exception = null;
        // The error is captured rather than thrown here so that the lock below is always released
        // before it is reported.
        await TaskRunner.RunWithExpirationAsync(cancellationToken, expiration, action, null, (ex) => exception = ex, null);
        // Release happens after the action finishes or expires, so a second caller with the same
        // key is refused until then.
        Release(lockValue);
        if (exception != null)
        {
            // With no handler the captured exception is rethrown to the caller, after the key has
            // been released.
            if (onError != null)
                onError.Invoke(exception);
            else
                throw exception;
        }
        return true;
    }
}
