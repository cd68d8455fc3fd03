/*
 * Stops a clone's processes through injected callbacks: validate first, count, and terminate only
 * if the count is nonzero. After terminating it polls the count up to 20 times, by default 250 ms
 * apart, about 5 seconds, and throws if zero is never seen. The optional wait replaces the default
 * delay.
 */
using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure;

/// <summary>Validates and confirms non-disruptive stop semantics independently of unmanaged Sandboxie calls.</summary>
internal static class SandboxStopOperation
{
    internal static async Task RunAsync(
        Func<CancellationToken, Task> validate,
        Func<CancellationToken, Task<uint>> count,
        Func<CancellationToken, Task> terminate,
        CancellationToken token,
        Func<CancellationToken, Task>? wait = null)
    {
        token.ThrowIfCancellationRequested();
        await validate(token);
        token.ThrowIfCancellationRequested();
        if (await count(token) == 0) { return; }
        token.ThrowIfCancellationRequested();
        await terminate(token);
        for (var attempt = 0; attempt < 20; attempt++)
        {
            token.ThrowIfCancellationRequested();
            if (await count(token) == 0) { return; }
            await (wait?.Invoke(token) ?? Task.Delay(250, token));
        }
        throw new ProbeException("stop_not_observed");
    }
}
