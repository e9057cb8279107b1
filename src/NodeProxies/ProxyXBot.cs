/*
 * Concrete XBot proxy; all of its behaviour comes from ProxyXBotBase.
 */
using Godot;

namespace NodeProxies
{
    public class ProxyXBot : ProxyXBotBase
    {
    }
}
