using System.Collections.Concurrent;
using SDM.Flow.Abstractions;

namespace Plugin.FlowNodes.Data.Nodes;

public class FlowEventManager : IFlowEventService
{
    /// <summary>
    /// Handles are only reset here, never removed, so there is one entry per distinct event name.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ManualResetEventSlim> _events = new();
    private static readonly ConcurrentDictionary<string, object?> _eventData = new();
    // Trigger and the resets take this lock, so a handle is never left set with its payload removed.
    private static readonly object _gate = new();

    public void Trigger(string eventName, object? data = null)
    {
        // The payload is stored before the handle is set, so a waiter woken by Set() finds it when
        // it reads _eventData.
        lock (_gate)
        {
            _eventData[eventName] = data;
            _events.GetOrAdd(eventName, _ => new ManualResetEventSlim(false)).Set();
        }
        FlowRuntimeState.Publisher?.PublishEventState(eventName, true, data);
    }

    /// <summary>
    /// Waits on a worker thread so the calling flow is not blocked during the wait.
    /// Always gets the current handle from _events — safe to call concurrently with Reset()/Trigger().
    /// </summary>
    public async Task<(bool Received, object? Data)> WaitAsync(string eventName, int timeoutMs, CancellationToken ct)
    {
        var evt = _events.GetOrAdd(eventName, _ => new ManualResetEventSlim(false));
        try
        {
            // ManualResetEventSlim.Wait treats -1 as an infinite wait and throws on other negative
            // timeouts. The token also stops a task that has not started yet.
            bool received = await Task.Run(() => evt.Wait(timeoutMs, ct), ct);
            if (!received) return (false, null);
            _eventData.TryGetValue(eventName, out var data);
            return (true, data);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported the same way as a timeout, so callers never see
            // OperationCanceledException.
            return (false, null);
        }
    }

    public void Reset(string eventName)
    {
        // Reset the existing handle in-place (thread-safe; does not replace the dictionary entry).
        // This ensures concurrent Wait() calls in other async flows always see a valid ManualResetEventSlim.
        lock (_gate)
        {
            if (_events.TryGetValue(eventName, out var evt))
                evt.Reset();
            _eventData.TryRemove(eventName, out _);
        }
        FlowRuntimeState.Publisher?.PublishEventState(eventName, false);
    }

    public void ClearAll()
    {
        // No state change is published, unlike Reset().
        ResetHandlesOnly();
    }

    internal static void ResetHandlesOnly()
    {
        lock (_gate)
        {
            foreach (var evt in _events.Values)
                evt.Reset();
            _eventData.Clear();
        }
    }
}
