using Godot;

namespace NodeProxies
{
    /// <summary>
    /// Holds the Test3D root node. InitProxy stores that node and attaches a new ProxySpectator to
    /// its unique-named %Spectator child through ProxyFactory.Attach.
    /// </summary>
    public abstract class ProxyTest3DBase
    {
        public Node3D Inst { get; protected set; }
        public ProxySpectator Spectator { get; protected set; }
        
        
        protected ProxyTest3DBase()
        {
        }

        public virtual void InitProxy(Node3D inst)
        {
            Inst = inst;
            Spectator = ProxyFactory.Attach(new ProxySpectator(), Inst.GetNode<Node>("%Spectator"));
        }
        
    }
}
