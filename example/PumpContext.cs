/*
 * A single-threaded SynchronizationContext that runs async work on the calling thread. Run
 * installs it, posts the action, and executes queued callbacks one at a time until the queue is
 * empty and no counted operation is outstanding; then it restores the previous context. Callbacks
 * posted from other threads wake the waiting loop through Monitor.Pulse. A callback's exception
 * goes to onError and the loop carries on.
 */
namespace Talletro.Identity.Example;

sealed class PumpContext : SynchronizationContext
{
    readonly Queue<(SendOrPostCallback Callback, object? State)> _Queue = new();
    /// <summary>
    /// Counts operations that have started but not completed. While it is above zero, an empty
    /// queue means more work may still arrive, so Next waits instead of ending.
    /// </summary>
    int _Operations;

    public static void Run(Action action, Action<Exception> onError)
    {
        var previous = Current;
        var context = new PumpContext();
        SetSynchronizationContext(context);
        try
        {
            context.Post(_ => action(), null);
            while (context.Next() is { } item)
            {
                try
                {
                    item.Callback(item.State);
                }
                catch (Exception e)
                {
                    // An exception ends only that callback; the callbacks after it still run.
                    onError(e);
                }
            }
        }
        finally
        {
            SetSynchronizationContext(previous);
        }
    }

    (SendOrPostCallback Callback, object? State)? Next()
    {
        lock (_Queue)
        {
            // The condition is rechecked after each wake, because OperationCompleted pulses even
            // when nothing was queued.
            while (_Queue.Count == 0)
            {
                if (_Operations == 0)
                    return null;
                Monitor.Wait(_Queue);
            }
            return _Queue.Dequeue();
        }
    }

    public override void Post(SendOrPostCallback d, object? state)
    {
        lock (_Queue)
        {
            _Queue.Enqueue((d, state));
            Monitor.Pulse(_Queue);
        }
    }

    /// <summary>
    /// Send queues the callback instead of running it at once, so the caller does not wait for it.
    /// </summary>
    public override void Send(SendOrPostCallback d, object? state) => Post(d, state);

    public override void OperationStarted()
    {
        lock (_Queue)
            _Operations++;
    }

    public override void OperationCompleted()
    {
        lock (_Queue)
        {
            _Operations--;
            Monitor.Pulse(_Queue);
        }
    }

    /// <summary>
    /// Returning the same instance keeps every captured continuation on this one queue.
    /// </summary>
    public override SynchronizationContext CreateCopy() => this;
}
