/*
 * Builds a host whose container hands out NativeLock for ILock, then prints each result in turn:
 * two keys each run, a held key is refused and later gained by waiting, a failing action reaches
 * onError, and stopping the host cancels a running action. Every step shares one lock instance.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using QuaraNo.Common.Encryption;
using QuaraNo.Common.Locking;

var builder = Host.CreateApplicationBuilder(args);
// The host's own log lines are left out so that only the results are printed.
builder.Logging.ClearProviders();
builder.Services.AddSingleton<RandomHelper>();
// The container picks NativeLock's IHostApplicationLifetime constructor by itself.
builder.Services.AddSingleton(typeof(ILock<,>), typeof(NativeLock<,>));
using var host = builder.Build();
await host.StartAsync();
var locks = host.Services.GetRequiredService<ILock<Program, int>>();

var ran = 0;
// The && chain stops at the first false, so ran == 2 is reached only when both keys ran.
Console.WriteLine($"Keys 1 and 2 each ran their action: {locks.LockedAction(1, _ => ran++) && locks.LockedAction(2, _ => ran++) && ran == 2}");

using var held = new ManualResetEventSlim();
using var release = new ManualResetEventSlim();
var holder = Task.Run(() => locks.LockedAction(1, _ => { held.Set(); release.Wait(); }));
// Waiting here ensures the holder owns key 1 before the refused claim is tried.
held.Wait();
Console.WriteLine($"Key 1 refused while an action holds it: {!locks.LockedAction(1, _ => { })}");
// Set from another task after about 200 ms, so WaitForLock has to wait for key 1 rather than get
// it at once.
_ = Task.Delay(200).ContinueWith(_ => release.Set());
Console.WriteLine($"WaitForLock got key 1 once it was free: {locks.WaitForLock(1, TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan, _ => { })}");
await holder;

locks.LockedAction(3, TimeSpan.FromSeconds(5), _ => throw new InvalidOperationException("the action failed"),
    ex => Console.WriteLine($"onError got: {ex.Message}"));

using var started = new ManualResetEventSlim();
var cancelled = false;
var running = Task.Run(() => locks.LockedAction(4, token => { started.Set(); cancelled = token.WaitHandle.WaitOne(TimeSpan.FromSeconds(10)); }));
started.Wait();
// The action is still blocked in its 10-second wait here, so cancelled becomes true only if
// stopping signals its token.
await host.StopAsync();
await running;
Console.WriteLine($"Stopping the host cancelled the running action's token: {cancelled}");
