/*
 * Starts the game once for the process through the static Game class, as the host program does,
 * and checks what that start produces. The checks cover the World node under the root, the Test3D
 * scene replacing the main scene after one frame, and the spinning spectator. They also cover the
 * XBot proxy, NodeProxy's forwarding of callbacks, and a round trip with a LiteNetLib server.
 * Game.Entry is initialized no later than its first read, so whichever test reads it first
 * triggers the start. Values such as LoadingVisible and MainSceneParentAtStart are captured during
 * start so that later tests can still check them.
 */
using System.Collections.Concurrent;
using System.Net;
using Godot;
using LiteNetLib;
using LiteNetLib.Utils;
using Network;
using NodeProxies;
using Utils;
using Xunit;

namespace Client.Tests
{
    // The game started once for the process (EntryProxy is a singleton), as examples/Host starts it.
    static class Game
    {
        public static readonly List<bool> LoadingVisible = [];
        /// <summary>
        /// Declared before Entry so that these initializers run before Start; declared after it,
        /// the null! initializer would overwrite the scene that Start assigns.
        /// </summary>
        public static Node MainScene = null!, MainSceneParentAtStart = null!;
        public static readonly Entry Entry = Start();

        private static Entry Start()
        {
            var entry = new Entry();
            MainScene = new Node { Name = "Main" };
            entry.Root.AddChild(MainScene);
            entry.CurrentScene = MainScene;
            // Subscribed before _Initialize so that the visibility set during start is recorded;
            // the test expects exactly [false].
            EntryProxy.Instance.SubscribeBridgeEvent((int)EBridgeEvent.SetLoadingVisible, (bool visible) => LoadingVisible.Add(visible));
            entry._Initialize();
            // Captured right after start, because the first frame detaches the main scene.
            MainSceneParentAtStart = MainScene.GetParent();
            return entry;
        }
    }

    public class StartTests
    {
        [Fact]
        public void StartOpensTheTestSceneAndSpinsTheSpectator()
        {
            var entry = Game.Entry;
            var world = EntryProxy.Instance.World;
            // At start, the main scene has been moved under World, which sits directly under the
            // root.
            Assert.Same(world, Game.MainSceneParentAtStart);
            Assert.Same(entry.Root, world.GetParent());
            Assert.Equal([false], Game.LoadingVisible);

            // One frame leaves Test3D as World's only child and the main scene with no parent.
            entry.RunFrame(0);
            var test3D = Assert.IsType<Node3D>(Assert.Single(world.GetChildren()));
            Assert.Equal("Test3D", test3D.Name);
            Assert.Null(Game.MainScene.GetParent());
            var spectator = Assert.IsType<CharacterBody3D>(test3D.GetNode("Spectator"));

            // Read here because other tests may already have run frames on the same Entry.
            var before = spectator.Rotation.Y;
            entry.RunFrame(0.25);
            entry.RunFrame(0.5);
            // Two frames of 0.25 and 0.5 turn the spectator by 0.25 + 0.5 = 0.75, one unit of
            // Rotation.Y per second of delta.
            Assert.Equal(before + 0.75f, spectator.Rotation.Y, 0.0001f);
        }

        [Fact]
        public void XBotProxyHoldsTheScenesAnimationPlayer()
        {
            var proxy = new ProxyXBot();
            var xbot = ProxyFactory.Create(proxy);
            // Create gives the scene root it bound, and the proxy found the AnimationPlayer child
            // under that root.
            Assert.Same(xbot, proxy.Inst);
            Assert.Same(xbot.GetNode("AnimationPlayer"), proxy.AnimationPlayer);
            Assert.NotNull(proxy.AnimationPlayer);
        }

        /// <summary>
        /// Implements every interface that NodeProxy checks, and records each call in order.
        /// </summary>
        private class RecordingProxy : IProcessable, IInputHandler, IUnhandledInput, INotification, IEntrance
        {
            public readonly List<string> Calls = [];
            /// <summary>
            /// NodeProxy finds this method by reflection and passes its parent, here the Node3D
            /// "Scene".
            /// </summary>
            public void InitProxy(Node3D inst) => Calls.Add("InitProxy " + inst.Name);
            public void Process(double delta) => Calls.Add("Process " + delta);
            public void Input(InputEvent e) => Calls.Add("Input");
            public void UnhandledInput(InputEvent e) => Calls.Add("UnhandledInput");
            public void Notification(int what) => Calls.Add("Notification " + what);
            public void EnterTree() => Calls.Add("EnterTree");
            public void ExitTree() => Calls.Add("ExitTree");
        }

        [Fact]
        public void NodeProxyHandsEachCallbackToTheMatchingInterface()
        {
            var tree = new SceneTree();
            var scene = new Node3D { Name = "Scene" };
            var node = new NodeProxy();
            scene.AddChild(node);
            var proxy = new RecordingProxy();
            // Bound before the scene enters the tree, so InitProxy is recorded before EnterTree,
            // which adding the scene under the root triggers.
            node.InitProxy(proxy);
            tree.Root.AddChild(scene);
            tree.RunFrame(0.5);
            node._Input(new InputEvent());
            node._UnhandledInput(new InputEvent());
            node._Notification(1006);
            // Removing the scene from the root propagates ExitTree down to the NodeProxy, the last
            // call expected.
            tree.Root.RemoveChild(scene);
            Assert.Equal(["InitProxy Scene", "EnterTree", "Process 0.5", "Input", "UnhandledInput", "Notification 1006", "ExitTree"], proxy.Calls);
        }

        [Fact]
        public void NetworkProxyTalksToALiteNetLibServerOverFrames()
        {
            var listener = new EventBasedNetListener();
            // AutoRecycle returns each reader to the pool once its event handler returns.
            var server = new NetManager(listener) { AutoRecycle = true };
            var processor = new NetPacketProcessor();
            NetworkPacket? received = null;
            // SubscribeReusable reuses one packet instance, so its fields are copied into a new
            // packet that outlives the call.
            processor.SubscribeReusable<NetworkPacket>(packet =>
                received = new NetworkPacket { NetworkEvent = packet.NetworkEvent, Payload = packet.Payload });
            listener.ConnectionRequestEvent += request => request.Accept();
            listener.PeerConnectedEvent += peer =>
            {
                var greeting = new NetDataWriter();
                // Written as a bare string, not through the packet processor; the client's "We
                // got:" log line shows it was read that way.
                greeting.Put("Hello from the server");
                peer.Send(greeting, DeliveryMethod.ReliableOrdered);
            };
            listener.NetworkReceiveEvent += (peer, reader, channel, method) => processor.ReadAllPackets(reader);
            // Port 0 picks any free port; IPv6None leaves IPv6 off.
            Assert.True(server.Start(IPAddress.Loopback, IPAddress.IPv6None, 0));
            try
            {
                var log = new ConcurrentQueue<string>();
                // The logger feeds a queue so that the first run can wait for the client's log
                // line.
                Extensions.SetLogger(log.Enqueue);
                var network = new NetworkProxy();
                void Frame(double delta)
                {
                    // Each pumped frame runs a whole game frame, then handles the server's pending
                    // events on this thread.
                    Game.Entry.RunFrame(delta);
                    server.PollEvents();
                }

                // The first run ends once the greeting is logged, the second once the server has
                // parsed the client's packet; each times out after 30 seconds.
                MainThread.Run(() => network.StartClient("127.0.0.1", server.LocalPort),
                    () => log.Contains("We got: Hello from the server"), Frame);
                MainThread.Run(() => network.SendNetworkLog("client says hi"), () => received != null, Frame);
                Assert.Equal(ENetworkEvent.Log, received!.NetworkEvent);
                Assert.Equal("client says hi", received.Payload);
            }
            finally
            {
                // Stopped in finally so that the server closes even when an assertion or timeout
                // fails the test.
                server.Stop();
            }
        }
    }
}
