/*
 * Throttles calls per profile id with two sliding windows: a per-minute cap passed by each caller
 * and a fixed cap of one call per second. A caller that finds room in both windows records its
 * timestamp and returns at once. Otherwise it queues a TaskCompletionSource and, if no drain loop
 * runs for that profile, starts ProcessQueueAsync, which releases waiters in queue order and
 * sleeps until the oldest blocking timestamp leaves its window. All per-profile state is guarded
 * by that state's SyncRoot, and a timer drops states that sit idle longer than the cleanup
 * interval with nothing queued.
 */
namespace MeasureApi.Services.RateLimiting;

/// <summary>
/// Duas janelas de limitação por perfil de WS: um teto de RPM e um teto de 1 RPS.
/// Aguardando um slot, o chamador fica suspenso na fila - sem polling, sem busy-wait, sem CPU.
/// </summary>
public class RateLimiterService : IRateLimiter, IDisposable
{
    /// <summary>
    /// Constants may be used before their declaration; this is 60 × 1000 = 60000 ms.
    /// </summary>
    private const int _oneMinuteMs = 60 * _oneSecondMs;
    private const int _oneSecondMs = 1000;
    private const int _perSecondLimit = 1;
    private const int _schedulerPaddingMs = 10;

    /// <summary>
    /// Serves both as the timer period and as the idle age after which a state can be removed; it
    /// defaults to 300000 ms.
    /// </summary>
    private readonly int _cleanupIntervalMs;
    private readonly Timer _cleanupTimer;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, RateLimiterState> _states = new();

    public RateLimiterService(int? cleanupIntervalMs = null)
    {
        _cleanupIntervalMs = cleanupIntervalMs ?? 5 * _oneMinuteMs;
        _cleanupTimer = new Timer(CleanupStaleStates, null, _cleanupIntervalMs, _cleanupIntervalMs);
    }

    /// <summary>
    /// Aguarda um slot para o perfil informado, respeitando maxRequestsPerMinute (RPM).
    /// Também respeita o limite de 1 request por segundo simultaneamente.
    /// </summary>
    public async Task WaitForSlotAsync(string profileId, int maxRequestsPerMinute, CancellationToken cancellationToken = default)
    {
        // A cap of zero or less turns limiting off for this call, and no state is created for the
        // profile.
        if (maxRequestsPerMinute <= 0) return;

        RateLimiterState state;
        do
        {
            state = _states.GetOrAdd(profileId, _ => new RateLimiterState
            {
                MaxRequestsPerMinute = maxRequestsPerMinute
            });
            // The cleanup may drop the state between GetOrAdd and the lock; once touched under its
            // lock the state is kept, so the profile's current state is taken until one stays.
            lock (state.SyncRoot)
                state.LastAccessed = DateTimeOffset.UtcNow;
        }
        while (!_states.TryGetValue(profileId, out var current) || current != state);

        TaskCompletionSource<bool>? waiter;
        // Left at default when the token cannot cancel, so the Dispose in the finally block does
        // nothing.
        CancellationTokenRegistration registration = default;
        lock (state.SyncRoot)
        {
            state.LastAccessed = DateTimeOffset.UtcNow;
            // The latest caller's cap replaces the stored one, so the whole profile follows the
            // most recent value.
            state.MaxRequestsPerMinute = maxRequestsPerMinute;
            // Expired timestamps are pruned first so that they don't block the slot check.
            CleanOldTimestamps(state);

            if (CanAcquireSlot(state))
            {
                RecordAcquisition(state, DateTimeOffset.UtcNow);
                return;
            }

            // With RunContinuationsAsynchronously, the awaiting caller resumes on its own thread
            // rather than inside the drain loop that completes it.
            waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (cancellationToken.CanBeCanceled)
                registration = cancellationToken.Register(() => waiter.TrySetCanceled(cancellationToken));

            // A canceled waiter stays in the queue; the drain loop discards it when it reaches it.
            state.WaitingQueue.Enqueue(waiter);
            // Processing is only read and set under SyncRoot, so each state has at most one drain
            // loop running.
            if (!state.Processing)
            {
                state.Processing = true;
                _ = ProcessQueueAsync(profileId, state);
            }
        }

        try
        {
            await waiter.Task.ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            throw;
        }
        finally
        {
            // Unhooks the cancel callback once the wait ends, whether a slot was granted or the
            // wait was canceled.
            registration.Dispose();
        }
    }

    /// <summary>Remove o estado de rate limit de um perfil (volta a ficar sem limitação).</summary>
    public void Reset(string profileId)
    {
        // The next call for this profile creates a new state with empty windows.
        _states.TryRemove(profileId, out _);
    }

    /// <summary>Remove todos os estados de rate limit (volta todos os perfis a rodar sem limitação).</summary>
    public void ResetAll()
    {
        _states.Clear();
    }

    public void Dispose()
    {
        _cleanupTimer?.Dispose();
    }

    private void CleanupStaleStates(object? state)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var kvp in _states)
        {
            // An unlocked pre-check that is repeated under the lock, because a caller may update
            // LastAccessed in between.
            if ((now - kvp.Value.LastAccessed).TotalMilliseconds > _cleanupIntervalMs)
            {
                lock (kvp.Value.SyncRoot)
                {
                    // A state is kept while it has waiters or a running loop, so that no queued
                    // caller loses its state.
                    if ((now - kvp.Value.LastAccessed).TotalMilliseconds > _cleanupIntervalMs
                        && kvp.Value.WaitingQueue.Count == 0 && !kvp.Value.Processing)
                    {
                        _states.TryRemove(kvp.Key, out _);
                    }
                }
            }
        }
    }

    private class RateLimiterState
    {
        public Queue<DateTimeOffset> MinuteTimestamps { get; } = new();
        public Queue<DateTimeOffset> SecondTimestamps { get; } = new();
        public Queue<TaskCompletionSource<bool>> WaitingQueue { get; } = new();
        public object SyncRoot { get; } = new();
        public DateTimeOffset LastAccessed { get; set; } = DateTimeOffset.UtcNow;
        public int MaxRequestsPerMinute { get; set; }
        public bool Processing { get; set; }
    }

    private async Task ProcessQueueAsync(string profileId, RateLimiterState state)
    {
        try
        {
            while (true)
            {
                TaskCompletionSource<bool>? nextWaiter = null;
                var delayMs = 0;

                lock (state.SyncRoot)
                {
                    state.LastAccessed = DateTimeOffset.UtcNow;
                    CleanOldTimestamps(state);

                    // At most one waiter is granted per pass; canceled waiters are dequeued
                    // without using a slot.
                    while (state.WaitingQueue.Count > 0 && CanAcquireSlot(state))
                    {
                        var waiter = state.WaitingQueue.Dequeue();
                        if (waiter.Task.IsCanceled)
                            continue;

                        RecordAcquisition(state, DateTimeOffset.UtcNow);
                        nextWaiter = waiter;
                        break;
                    }

                    if (nextWaiter == null)
                    {
                        if (state.WaitingQueue.Count == 0)
                        {
                            state.Processing = false;
                            return;
                        }

                        // Example: the one-second window is full with a timestamp 400 ms old, so
                        // 1000 − 400 = 600, plus 10 gives 610 ms. The padding makes sure the
                        // timestamp is past the cutoff when the loop wakes.
                        delayMs = GetNextAvailableDelay(state) + _schedulerPaddingMs;
                    }
                }

                if (nextWaiter != null)
                {
                    // The result is set outside the lock, and the loop continues at once to see
                    // whether the next waiter can also go.
                    nextWaiter.TrySetResult(true);
                    continue;
                }

                try
                {
                    await Task.Delay(delayMs, CancellationToken.None).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                }
            }
        }
        catch (Exception)
        {
            // Any failure ends the loop, and the finally block clears Processing so that the next
            // queued caller starts a new loop.
            return;
        }
        finally
        {
            lock (state.SyncRoot)
            {
                if (state.Processing)
                    state.Processing = false;
            }
        }
    }

    private static bool CanAcquireSlot(RateLimiterState state)
    {
        return state.MinuteTimestamps.Count < state.MaxRequestsPerMinute
            && state.SecondTimestamps.Count < _perSecondLimit;
    }

    private static void RecordAcquisition(
        RateLimiterState state,
        DateTimeOffset timestamp)
    {
        state.MinuteTimestamps.Enqueue(timestamp);
        state.SecondTimestamps.Enqueue(timestamp);
    }

    private static void CleanOldTimestamps(RateLimiterState state)
    {
        var now = DateTimeOffset.UtcNow;
        // A timestamp exactly 60000 ms old counts as expired, because the checks below use <=.
        var minuteCutoff = now.AddMilliseconds(-_oneMinuteMs);
        var secondCutoff = now.AddMilliseconds(-_oneSecondMs);

        while (state.MinuteTimestamps.Count > 0 && state.MinuteTimestamps.Peek() <= minuteCutoff)
            state.MinuteTimestamps.Dequeue();

        while (state.SecondTimestamps.Count > 0 && state.SecondTimestamps.Peek() <= secondCutoff)
            state.SecondTimestamps.Dequeue();
    }

    private static int GetNextAvailableDelay(RateLimiterState state)
    {
        var now = DateTimeOffset.UtcNow;
        var minuteDelay = 0;
        var secondDelay = 0;

        // Example: the cap is 3 with 3 timestamps and the oldest is 20000 ms old, so the wait is
        // 60000 − 20000 = 40000 ms.
        if (state.MinuteTimestamps.Count >= state.MaxRequestsPerMinute && state.MinuteTimestamps.Count > 0)
            minuteDelay = (int)Math.Max(0, _oneMinuteMs - (now - state.MinuteTimestamps.Peek()).TotalMilliseconds);

        if (state.SecondTimestamps.Count >= _perSecondLimit && state.SecondTimestamps.Count > 0)
            secondDelay = (int)Math.Max(0, _oneSecondMs - (now - state.SecondTimestamps.Peek()).TotalMilliseconds);

        // Both windows must have room, so the longer of the two waits is used.
        return Math.Max(minuteDelay, secondDelay);
    }
}
