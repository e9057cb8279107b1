using Godot;
using Utils;

namespace NodeProxies
{
	// The script of the "NodeProxy" node in each scene: binds a proxy to the scene's root and
	// hands the node's callbacks on to it.
	public partial class NodeProxy : Node
	{
		private object proxy;

		public void InitProxy(object proxy)
		{
			this.proxy = proxy;
			proxy.GetType().GetMethod("InitProxy").Invoke(proxy, new object[] { GetParent() });
		}

		public override void _Process(double delta)
		{
			(proxy as IProcessable)?.Process(delta);
		}

		public override void _Input(InputEvent e)
		{
			(proxy as IInputHandler)?.Input(e);
		}

		public override void _UnhandledInput(InputEvent e)
		{
			(proxy as IUnhandledInput)?.UnhandledInput(e);
		}

		public override void _Notification(int what)
		{
			(proxy as INotification)?.Notification(what);
		}

		public override void _EnterTree()
		{
			(proxy as IEntrance)?.EnterTree();
		}

		public override void _ExitTree()
		{
			(proxy as IEntrance)?.ExitTree();
		}
	}
}
