// Stand-in for the Godot 4 engine's resources, loader, project settings and OS (GodotSharp names and
// signatures): see README. The scenes are placeholders for the editor's .tscn files, with only the
// nodes that the scripts look up.
namespace Godot
{
    public partial class Resource : GodotObject { }

    public partial class InputEvent : Resource { }

    public partial class PackedScene(Func<Node> instantiate) : Resource
    {
        public Node Instantiate() => instantiate();
    }

    public static class GD
    {
        private static readonly Dictionary<string, PackedScene> scenes = new()
        {
            ["res://Scenes/Test3D.tscn"] = new(() => Scene(new Node3D { Name = "Test3D" },
                Load<PackedScene>("res://Prefabs/Spectator.tscn").Instantiate())),
            ["res://Prefabs/Spectator.tscn"] = new(() => Scene(new CharacterBody3D { Name = "Spectator" },
                new Camera3D { Name = "Camera3D" })),
            ["res://Prefabs/XBot.tscn"] = new(() => Scene(new Node3D { Name = "XBot" },
                new AnimationPlayer { Name = "AnimationPlayer" })),
        };

        public static T Load<T>(string path) where T : class => scenes.GetValueOrDefault(path) as T;

        // Each scene's root holds a "NodeProxy" node whose script is the class of that name.
        private static Node Scene(Node root, params Node[] children)
        {
            var script = AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => !assembly.IsDynamic)
                .SelectMany(assembly => assembly.GetExportedTypes())
                .FirstOrDefault(type => type.Name == "NodeProxy" && type.IsSubclassOf(typeof(Node)));
            var proxy = script == null ? new Node() : (Node)Activator.CreateInstance(script);
            proxy.Name = "NodeProxy";
            root.AddChild(proxy);
            foreach (var child in children)
                root.AddChild(child);
            return root;
        }
    }

    public static class ProjectSettings
    {
        // user:// is the folder named by GODOT_USER_DIR, by default one under the temp folder.
        public static string GlobalizePath(string path)
        {
            if (!path.StartsWith("user://"))
                return path;
            var dir = System.Environment.GetEnvironmentVariable("GODOT_USER_DIR");
            if (string.IsNullOrEmpty(dir))
                dir = Path.Combine(Path.GetTempPath(), "godot-user");
            return Path.Combine(dir, path["user://".Length..]);
        }

        public static bool LoadResourcePack(string pack, bool replaceFiles = true, int offset = 0) => File.Exists(pack);
    }

    public static class OS
    {
        // GODOT_FEATURES: comma-separated feature names; "template" marks an exported game.
        public static bool HasFeature(string tagName) =>
            (System.Environment.GetEnvironmentVariable("GODOT_FEATURES") ?? "").Split(',').Contains(tagName);

        public static string[] GetCmdlineUserArgs()
        {
            var args = System.Environment.GetCommandLineArgs()[1..];
            var separator = Array.IndexOf(args, "--");
            return separator < 0 ? args : args[(separator + 1)..];
        }
    }
}
