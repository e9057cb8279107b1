/*
 * Creates or wires scene nodes for three proxy types. Create instantiates a fixed packed scene and
 * Attach takes an existing node. Both find the child named "NodeProxy" and call its public
 * InitProxy by reflection, passing the proxy object. If that method is missing, GetMethod returns
 * null and Invoke throws NullReferenceException. The `as` cast returns null when the scene root is
 * not the expected node type.
 */
using Godot;
using System.Reflection;

namespace NodeProxies
{
    public sealed class ProxyFactory
    {
        
        /// <summary>
        /// Overloads are picked by proxy type, and each one maps to its own scene path.
        /// </summary>
        public static CharacterBody3D Create(ProxySpectator proxy)
        {
            string path = "res://Prefabs/Spectator.tscn";
            Node node = GD.Load<PackedScene>(path).Instantiate();
            Node proxyNode = node.GetNode("NodeProxy");
            MethodInfo initProxyMethod = proxyNode.GetType().GetMethod("InitProxy");
            initProxyMethod.Invoke(proxyNode, new object[] { proxy });
            return node as CharacterBody3D;
        }
        
        /// <summary>
        /// Attach does not instantiate anything; it wires the given proxy to an existing node and
        /// returns that proxy.
        /// </summary>
        public static ProxySpectator Attach(ProxySpectator proxy, Node node)
        {
            Node proxyNode = node.GetNode("NodeProxy");
            MethodInfo initProxyMethod = proxyNode.GetType().GetMethod("InitProxy");
            initProxyMethod.Invoke(proxyNode, new object[] { proxy });            
            return proxy;
        }
        
        public static Node3D Create(ProxyTest3D proxy)
        {
            string path = "res://Scenes/Test3D.tscn";
            Node node = GD.Load<PackedScene>(path).Instantiate();
            Node proxyNode = node.GetNode("NodeProxy");
            MethodInfo initProxyMethod = proxyNode.GetType().GetMethod("InitProxy");
            initProxyMethod.Invoke(proxyNode, new object[] { proxy });
            return node as Node3D;
        }
        
        public static ProxyTest3D Attach(ProxyTest3D proxy, Node node)
        {
            Node proxyNode = node.GetNode("NodeProxy");
            MethodInfo initProxyMethod = proxyNode.GetType().GetMethod("InitProxy");
            initProxyMethod.Invoke(proxyNode, new object[] { proxy });            
            return proxy;
        }
        
        public static Node3D Create(ProxyXBot proxy)
        {
            string path = "res://Prefabs/XBot.tscn";
            Node node = GD.Load<PackedScene>(path).Instantiate();
            Node proxyNode = node.GetNode("NodeProxy");
            MethodInfo initProxyMethod = proxyNode.GetType().GetMethod("InitProxy");
            initProxyMethod.Invoke(proxyNode, new object[] { proxy });
            return node as Node3D;
        }
        
        public static ProxyXBot Attach(ProxyXBot proxy, Node node)
        {
            Node proxyNode = node.GetNode("NodeProxy");
            MethodInfo initProxyMethod = proxyNode.GetType().GetMethod("InitProxy");
            initProxyMethod.Invoke(proxyNode, new object[] { proxy });            
            return proxy;
        }
    
    }
}
