using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuaraNo.Common.Threading;

/// <summary>
/// Runs an action that is given up on once its expiration has passed
/// </summary>
public static class TaskRunner
{
    /// <summary>
    /// Runs <paramref name="action"/> until it ends or <paramref name="expiration"/> has passed
    /// </summary>
    /// <returns>true only when the action ran to its end in time</returns>
    public static bool RunWithExpiration(CancellationToken cancellationToken, TimeSpan expiration, Action<CancellationToken> action, Action? onFinished, Action<Exception>? onError) =>
        RunWithExpirationAsync(cancellationToken, expiration, action, onFinished, onError, null).GetAwaiter().GetResult();

    /// <summary>
    /// Runs <paramref name="action"/> until it ends or <paramref name="expiration"/> has passed
    /// </summary>
    /// <param name="cancellationToken">Cancels the token that the action is given</param>
    /// <param name="expiration"><see cref="Timeout.InfiniteTimeSpan"/> never expires</param>
    /// <param name="action"></param>
    /// <param name="onFinished">Invoked once when the run is over, whatever happened</param>
    /// <param name="onError">Invoked with the action's exception, which is not thrown</param>
    /// <param name="onExpired">Invoked when the expiration passed before the action ended</param>
    /// <returns>true only when the action ran to its end in time</returns>
    public static async Task<bool> RunWithExpirationAsync(CancellationToken cancellationToken, TimeSpan expiration, Action<CancellationToken> action, Action? onFinished, Action<Exception>? onError, Action? onExpired)
    {
        // The call returns once the action ends or this expires, so it may be disposed with the call.
        using var expiry = new CancellationTokenSource(expiration);
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, expiry.Token);
        var task = Task.Run(() => action(source.Token));
        // Disposed only when the action ends: a source disposed under a running action would
        // never tell it to stop.
        _ = task.ContinueWith(_ => source.Dispose(), TaskScheduler.Default);
        try
        {
            await Task.WhenAny(task, Task.Delay(Timeout.Infinite, expiry.Token)).ConfigureAwait(false);
            // Checked rather than which task won, since an action that stops on the expired token
            // can end before the delay does.
            if (expiry.IsCancellationRequested)
            {
                onExpired?.Invoke();
                return false;
            }
            await task.ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            onError?.Invoke(ex);
            return false;
        }
        finally
        {
            onFinished?.Invoke();
        }
    }
}
