using System.Diagnostics;
using Godot;

namespace Client.Tests
{
    // Runs work as the host does: on this thread, with the engine stand-in's main-thread context,
    // pumping its continuations (a frame each time) until done.
    static class MainThread
    {
        public static void Run(Action start, Func<bool> done, Action<double>? frame = null)
        {
            var previous = SynchronizationContext.Current;
            var context = new GodotSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                start();
                var clock = Stopwatch.StartNew();
                while (!done())
                {
                    if (clock.Elapsed > TimeSpan.FromSeconds(30))
                        throw new TimeoutException();
                    Thread.Sleep(5);
                    if (frame != null)
                        frame(0.005);
                    else
                        context.ExecutePendingContinuations();
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }
    }
}
