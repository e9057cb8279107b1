/*
 * Keeps the wrapped CharacterBody3D and its scene-unique Camera3D child; call InitProxy before
 * reading either property.
 */
using Godot;

namespace NodeProxies
{
    public abstract class ProxySpectatorBase
    {
        public CharacterBody3D Inst { get; protected set; }
        public Camera3D Camera3d { get; protected set; }

        public virtual void InitProxy(CharacterBody3D inst)
        {
            Inst = inst;
            Camera3d = Inst.GetNode<Camera3D>("%Camera3D");
        }
    }
}
