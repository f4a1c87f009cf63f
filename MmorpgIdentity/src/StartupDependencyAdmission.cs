/*
 * Models the result of checking a startup dependency (ready, retry or fatal, each with a code) and
 * provides a one-shot latch that startup code can await. Opening the latch completes one shared
 * task, so every current and later waiter is released.
 */
namespace Mmorpg.Identity;

public enum StartupDependencyDisposition
{
    Ready,
    Retry,
    Fatal
}

public enum StartupDependencyWaitOutcome
{
    Ready,
    Fatal
}

public readonly record struct StartupDependencyProbeResult(
    StartupDependencyDisposition Disposition,
    string Code)
{
    public static StartupDependencyProbeResult Ready() => new(StartupDependencyDisposition.Ready, "ready");

    public static StartupDependencyProbeResult Retry(string code) => new(StartupDependencyDisposition.Retry, code);

    public static StartupDependencyProbeResult Fatal(string code) => new(StartupDependencyDisposition.Fatal, code);
}

public readonly record struct StartupDependencyWaitResult(
    StartupDependencyWaitOutcome Outcome,
    string Code);

public sealed class StartupDependencyLatch
{
    /// <summary>
    /// Waiters' continuations run asynchronously, so they do not run inline inside the thread that
    /// calls Open.
    /// </summary>
    private readonly TaskCompletionSource _opened =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Uses an int because Interlocked works on int: 0 means closed, 1 means open.
    /// </summary>
    private int _isOpen;

    public bool IsOpen => Volatile.Read(ref _isOpen) != 0;

    public void Open()
    {
        // Only the first call sees 0 and completes the task, so repeated Open calls do nothing.
        if (Interlocked.Exchange(ref _isOpen, 1) == 0)
        {
            _opened.TrySetResult();
        }
    }

    public Task WaitAsync(CancellationToken cancellationToken = default)
    {
        // Cancelling the token ends only this caller's wait and leaves the latch closed.
        return IsOpen
            ? Task.CompletedTask
            : _opened.Task.WaitAsync(cancellationToken);
    }
}
