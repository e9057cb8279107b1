/*
 * Turns the spectator body about its Y axis by delta radians each frame.
 */
using Utils;
using Godot;

namespace NodeProxies
{
    public class ProxySpectator : ProxySpectatorBase, IProcessable
    {
        public void Process(double delta)
        {
            Inst.RotateY((float)delta);
        }
    }
}
