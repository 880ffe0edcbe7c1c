// Stand-in for the Godot engine (GodotSharp 4.4.1): the main thread's synchronization context. As in
// the engine, an await that resumes later runs its continuation on the main thread during a frame
// (SceneTree.Step), not on a pool thread.
using System.Collections.Concurrent;

namespace Godot;

public sealed class GodotSynchronizationContext : SynchronizationContext
{
    private readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _queue = new();

    public override void Post(SendOrPostCallback d, object? state) => _queue.Enqueue((d, state));

    public void ExecutePendingContinuations()
    {
        while (_queue.TryDequeue(out var work)) work.Callback(work.State);
    }
}
