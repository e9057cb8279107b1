// Does the engine's part of starting the game, and no more (Godot 4 is not here: see README).
// The loading screen and the renderer are stood in for by printed lines.
using System.Diagnostics;
using Client;
using Godot;
using Utils;

// Sent to the entry once the loop ends, as a close request would reach it.
const int NotificationWMCloseRequest = 1006;

var entry = new Entry();
var mainScene = new Node { Name = "Main" };
entry.Root.AddChild(mainScene);
// The main scene is in place before _Initialize; after it, the scene hangs under the proxy's World
// node.
entry.CurrentScene = mainScene;

var proxy = EntryProxy.Instance;
// Subscribed before _Initialize so that loading events raised during start are printed too.
proxy.SubscribeBridgeEvent((int)EBridgeEvent.SetLoadingTitle, (string title) => Console.WriteLine($"[loading] title: {title}"));
proxy.SubscribeBridgeEvent((int)EBridgeEvent.SetLoadingTip, (string tip) => Console.WriteLine($"[loading] tip: {tip}"));
proxy.SubscribeBridgeEvent((int)EBridgeEvent.SetLoadingProgress, (int total, int current) => Console.WriteLine($"[loading] progress: {current}/{total}"));
proxy.SubscribeBridgeEvent((int)EBridgeEvent.SetLoadingVisible, (bool visible) => Console.WriteLine($"[loading] visible: {visible}"));

var closeRequested = false;
Console.CancelKeyPress += (_, e) =>
{
    // Cancelling keeps the process alive, so the loop ends and the close notification is still
    // sent.
    e.Cancel = true;
    closeRequested = true;
};

// Set before _Initialize so that awaits begun there post their continuations to this context,
// which RunFrame runs on this thread.
SynchronizationContext.SetSynchronizationContext(new GodotSynchronizationContext());
entry._Initialize();

var clock = Stopwatch.StartNew();
double lastFrame = 0, lastPrint = 0;
while (!Volatile.Read(ref closeRequested))
{
    Thread.Sleep(16);
    var now = clock.Elapsed.TotalSeconds;
    // The delta includes the sleep, about 0.016 s; true ends the loop.
    if (entry.RunFrame(now - lastFrame))
        break;
    lastFrame = now;
    if (now - lastPrint >= 1)
    {
        lastPrint = now;
        PrintTree(proxy.World, 0);
    }
}
entry._Notification(NotificationWMCloseRequest);

static void PrintTree(Node node, int depth)
{
    var rotation = node is Node3D node3D ? $" (Rotation.Y {node3D.Rotation.Y:F2})" : "";
    Console.WriteLine($"{new string(' ', 2 * depth)}{node.Name}{rotation}");
    foreach (var child in node.GetChildren())
        PrintTree(child, depth + 1);
}
