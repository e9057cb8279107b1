/*
 * Hands the engine's main-loop callbacks to one EntryProxy: _Initialize first gives the user
 * command-line arguments to ModuleManager.InitModules, then passes a dictionary built from them to
 * proxy.Init; _Process and _Notification only forward.
 */
using Godot;
using System.Collections.Generic;

namespace Client
{
	// The game's main loop type (application/run/main_loop_type): the class that the engine calls.
	public partial class Entry : SceneTree
	{
		private readonly EntryProxy proxy = new EntryProxy();

		public override void _Initialize()
		{
			string[] args = OS.GetCmdlineUserArgs();
			Modules.ModuleManager.InitModules(args);
			var env = new Dictionary<string, string>();
			foreach (var arg in args)
			{
				int separator = arg.IndexOf('=');
				// IndexOf finds the first '=', so "--cdn=a=b" maps cdn to "a=b"; separator > 2
				// skips an empty key such as "--=x", and "--flag" without '=' is skipped.
				if (arg.StartsWith("--") && separator > 2)
					env[arg[2..separator]] = arg[(separator + 1)..];
			}
			proxy.Init(this, env);
		}

		public override bool _Process(double delta)
		{
			return proxy.Process(delta);
		}

		public override void _Notification(int what)
		{
			proxy.Notification(what);
		}
	}
}
