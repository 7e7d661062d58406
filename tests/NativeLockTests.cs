/*
 * Tests NativeLock by claiming and releasing keys directly with GetLock and Release, and by
 * running actions that block on events, throw, or outlast their expiration. After each action, the
 * tests check whether the key is free again. xUnit builds a new class instance for each test, so
 * every test starts with its own lock and no keys held.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using QuaraNo.Common.Encryption;
using QuaraNo.Common.Locking;
using Xunit;

namespace QuaraNo.Common.Tests;

public class NativeLockTests
{
    /// <summary>
    /// Upper bound on every wait, so a failing test ends instead of hanging.
    /// </summary>
    private static readonly TimeSpan Long = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Built without an application lifetime, so these tests rely on expiration and explicit
    /// cancellation only.
    /// </summary>
    private readonly NativeLock<object, int> _lock = new(new RandomHelper());

    [Fact]
    public void ClaimAndRelease()
    {
        Assert.True(_lock.GetLock(1));
        Assert.False(_lock.GetLock(1));
        Assert.True(_lock.GetLock(2));
        _lock.Release(1);
        Assert.True(_lock.GetLock(1));
    }

    [Fact]
    public async Task LockedAction_RunsAndRefusesTheSameKeyWhileRunning()
    {
        using var started = new ManualResetEventSlim();
        using var hold = new ManualResetEventSlim();
        var first = Task.Run(() => _lock.LockedAction(1, _ => { started.Set(); hold.Wait(Long); }));
        Assert.True(started.Wait(Long));
        var ranSecond = false;
        // Key 1 is still held by the first action, so this call returns false without running its
        // action.
        Assert.False(_lock.LockedAction(1, _ => ranSecond = true));
        Assert.False(ranSecond);
        hold.Set();
        Assert.True(await first);
        // Succeeds only if the key was released once the first action ended.
        Assert.True(_lock.GetLock(1));
    }

    [Fact]
    public void LockedAction_ErrorReachesOnErrorAndFreesTheKey()
    {
        Exception? error = null;
        // The synchronous overload reports the failure by returning false, and the exception goes
        // to onError.
        Assert.False(_lock.LockedAction(1, Long, _ => throw new InvalidOperationException(), ex => error = ex));
        Assert.IsType<InvalidOperationException>(error);
        Assert.True(_lock.GetLock(1));
    }

    [Fact]
    public void LockedAction_ExpiredActionIsCancelledAndFreesTheKey()
    {
        using var cancelled = new ManualResetEventSlim();
        // Expires after 100 ms, while the action would wait up to 10 seconds on its token.
        Assert.False(_lock.LockedAction(1, TimeSpan.FromMilliseconds(100), token =>
        {
            if (token.WaitHandle.WaitOne(Long)) cancelled.Set();
        }));
        // The key is expected to be free as soon as the call returns false, even if the action is
        // still ending.
        Assert.True(_lock.GetLock(1));
        Assert.True(cancelled.Wait(Long));
    }

    [Fact]
    public async Task LockedActionAsync_ErrorIsThrownOrHandedToOnError()
    {
        // With onError null, the asynchronous overload lets the exception escape.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _lock.LockedActionAsync(1, Long, _ => throw new InvalidOperationException(), null, default));
        Assert.True(_lock.GetLock(1));

        Exception? error = null;
        // With onError given, the same failure is expected to return true rather than false.
        Assert.True(await _lock.LockedActionAsync(2, Long, _ => throw new InvalidOperationException(), ex => error = ex, default));
        Assert.IsType<InvalidOperationException>(error);
    }

    [Fact]
    public void WaitForLock_RunsOnceTheKeyIsReleased()
    {
        Assert.True(_lock.GetLock(1));
        // The release comes from another thread after about 200 ms, well inside the retry window.
        _ = Task.Delay(200).ContinueWith(_ => _lock.Release(1));
        var ran = false;
        Assert.True(_lock.WaitForLock(1, Long, Long, _ => ran = true));
        Assert.True(ran);
    }

    [Fact]
    public async Task WaitForLockAsync_GivesUpOrThrowsWhileTheKeyIsHeld()
    {
        var ran = false;
        // Key 1 is not held here, yet a zero retry is expected to give false.
        Assert.False(await _lock.WaitForLockAsync(1, TimeSpan.Zero, Long, _ => ran = true, null, default));

        Assert.True(_lock.GetLock(1));
        Assert.False(await _lock.WaitForLockAsync(1, TimeSpan.FromMilliseconds(300), Long, _ => ran = true, null, default));
        Assert.False(ran);

        // Key 1 stays held by this test, so only the 100 ms token can end the wait, and it should
        // throw rather than return false.
        using var cancel = new CancellationTokenSource(100);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            _lock.WaitForLockAsync(1, Long, Long, _ => ran = true, null, cancel.Token));
        Assert.False(ran);
    }

    [Fact]
    public async Task StoppingTheApplicationCancelsTheRunningAction()
    {
        // A real ApplicationLifetime, so StopApplication raises its stopping token.
        var lifetime = new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance);
        var hostLock = new NativeLock<object, int>(lifetime, new RandomHelper());
        using var started = new ManualResetEventSlim();
        var cancelled = false;
        var run = Task.Run(() => hostLock.LockedAction(1, token =>
        {
            started.Set();
            cancelled = token.WaitHandle.WaitOne(Long);
        }));
        Assert.True(started.Wait(Long));
        lifetime.StopApplication();
        // True because the action ended normally after seeing cancellation.
        Assert.True(await run);
        Assert.True(cancelled);
    }
}
