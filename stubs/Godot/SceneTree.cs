// Stand-in for the Godot 4 engine's main loop, scene tree and main-thread synchronization context
// (GodotSharp names and signatures): see README. RunFrame is where the engine would run one frame.
using System.Collections.Concurrent;

namespace Godot
{
    public partial class MainLoop : GodotObject
    {
        public virtual void _Initialize() { }

        public virtual bool _Process(double delta) => false;
    }

    public partial class SceneTree : MainLoop
    {
        public Window Root { get; } = new() { Name = "root" };
        public Node CurrentScene { get; set; }

        public SceneTree()
        {
            Root.PropagateEnterTree(this);
        }

        // One frame: the main loop, every node in the tree, the queued frees, then the
        // continuations that `await` left for the main thread. Returns the main loop's quit request.
        public bool RunFrame(double delta)
        {
            var quit = _Process(delta);
            Root.PropagateProcess(delta);
            Node.FreeQueued();
            (SynchronizationContext.Current as GodotSynchronizationContext)?.ExecutePendingContinuations();
            return quit;
        }
    }

    public sealed class GodotSynchronizationContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> queue = new();

        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

        public void ExecutePendingContinuations()
        {
            while (queue.TryDequeue(out var item))
                item.callback(item.state);
        }
    }
}
