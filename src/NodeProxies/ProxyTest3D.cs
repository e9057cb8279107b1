/*
 * Concrete Test3D proxy; all of its behaviour comes from ProxyTest3DBase.
 */
using Godot;

namespace NodeProxies
{
    public class ProxyTest3D : ProxyTest3DBase
    {
    }
}
