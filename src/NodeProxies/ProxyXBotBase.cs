using Godot;

namespace NodeProxies
{
    /// <summary>
    /// Holds the XBot root node and caches its unique-named %AnimationPlayer child when InitProxy
    /// runs. Both properties are null until then.
    /// </summary>
    public abstract class ProxyXBotBase
    {
        public Node3D Inst { get; protected set; }
        public AnimationPlayer AnimationPlayer { get; protected set; }
        
        
        protected ProxyXBotBase()
        {
        }

        public virtual void InitProxy(Node3D inst)
        {
            Inst = inst;
            AnimationPlayer = Inst.GetNode<AnimationPlayer>("%AnimationPlayer");
        }
        
    }
}
