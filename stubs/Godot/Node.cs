// Stand-in for the Godot 4 engine's node classes (GodotSharp names and signatures), so that the
// client scripts build and run without the engine: see README. Only the members the project calls.
namespace Godot
{
    public partial class GodotObject
    {
        public virtual void _Notification(int what) { }
    }

    public partial class Node : GodotObject
    {
        private static readonly List<Node> queuedForDeletion = [];
        private readonly List<Node> children = [];
        private Node parent;
        private SceneTree tree;

        public string Name { get; set; } = "";

        /// <summary>
        /// Unlike Godot, which refuses a node that already has a parent, this stub does not check,
        /// so such a node ends up in two child lists.
        /// </summary>
        public void AddChild(Node node)
        {
            node.parent = this;
            children.Add(node);
            if (tree != null)
                node.PropagateEnterTree(tree);
        }

        public void RemoveChild(Node node)
        {
            if (!children.Remove(node))
                return;
            node.parent = null;
            if (tree != null)
                node.PropagateExitTree();
        }

        public Node GetParent() => parent;

        public Collections.Array<Node> GetChildren() => [.. children];

        // "A", "A/B", or "%A" for the node named A anywhere below; null when missing.
        public Node GetNode(string path)
        {
            // Godot's '%' finds only nodes marked as unique names within the same scene owner;
            // this stub takes any descendant with that name.
            if (path.StartsWith('%'))
                return FindBelow(path[1..]);
            Node node = this;
            foreach (var name in path.Split('/'))
                node = node?.children.Find(child => child.Name == name);
            return node;
        }

        public T GetNode<T>(string path) where T : class => GetNode(path) as T;

        // The node leaves its parent at the end of the frame.
        public void QueueFree()
        {
            // Godot also deletes the node and its children after the frame; this stub only
            // detaches it, so the node can still be used.
            if (!queuedForDeletion.Contains(this))
                queuedForDeletion.Add(this);
        }

        public virtual void _Process(double delta) { }

        public virtual void _Input(InputEvent @event) { }

        public virtual void _UnhandledInput(InputEvent @event) { }

        public virtual void _EnterTree() { }

        public virtual void _ExitTree() { }

        private Node FindBelow(string name)
        {
            foreach (var child in children)
            {
                var found = child.Name == name ? child : child.FindBelow(name);
                if (found != null)
                    return found;
            }
            return null;
        }

        internal void PropagateEnterTree(SceneTree tree)
        {
            this.tree = tree;
            _EnterTree();
            foreach (var child in children.ToArray())
                child.PropagateEnterTree(tree);
        }

        private void PropagateExitTree()
        {
            foreach (var child in children.ToArray())
                child.PropagateExitTree();
            _ExitTree();
            tree = null;
        }

        internal void PropagateProcess(double delta)
        {
            _Process(delta);
            foreach (var child in children.ToArray())
                child.PropagateProcess(delta);
        }

        internal static void FreeQueued()
        {
            var queued = queuedForDeletion.ToArray();
            queuedForDeletion.Clear();
            foreach (var node in queued)
                node.parent?.RemoveChild(node);
        }
    }

    public partial class Window : Node { }

    public struct Vector3(float x, float y, float z)
    {
        public float X = x, Y = y, Z = z;
    }

    public partial class Node3D : Node
    {
        public Vector3 Rotation { get; set; }

        public void RotateY(float angle)
        {
            Rotation = new Vector3(Rotation.X, Rotation.Y + angle, Rotation.Z);
        }
    }

    public partial class CharacterBody3D : Node3D { }

    public partial class Camera3D : Node3D { }

    public partial class AnimationPlayer : Node { }
}

namespace Godot.Collections
{
    public class Array<T> : List<T> { }
}
