/*
 * Client start-up: Init moves the current scene under a new "World" node. In builds with the
 * "template" feature it then runs a chain of states. StateUpdatingManifest fetches Packages.json
 * from the "cdn" base address and keeps only the entries whose value differs from the saved copy.
 * StateDownloadingPackages fetches those packs, and StateLoadingPackages mounts every listed pack
 * before the test scene replaces the current world. The new manifest waits as
 * Packages.json.download and replaces Packages.json only once the packs are on disk, so an
 * interrupted update is diffed again on the next run.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using Utils;

namespace Client
{
	class StateUpdatingManifest : Utils.EmptyState
	{
		private Dictionary<string, string> env;
		private Action<bool> complete;

		public StateUpdatingManifest(Dictionary<string, string> env, Action<bool> complete)
		{
			this.env = env;
			this.complete = complete;
		}

		public override async void EnterState(Utils.StateMachine stateMachine, params object[] args)
		{
			Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingTitle, "Updating Package Manifest...");
			Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingTip, "Checking...");
			Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingProgress, 100, 0);
			
			string cdn = env.GetValueOrDefault("cdn");
			string manifestSavePath = Utils.Helper.GetWritePath("Packages.json");
			string manifestDownloadPath = Utils.Helper.GetWritePath("Packages.json.download");
			string manifestAddress = cdn + "/Packages.json";

			// The saved manifest is read before the download, because the download goes to a
			// separate path. A null result is treated below as having no local manifest.
			string[][] localManifest = await Utils.Helper.GetSavedJsonAsync<string[][]>(manifestSavePath);
			var downloader = new Utils.Downloader();
			try
			{
				downloader.DownloadToLocal(manifestAddress, manifestDownloadPath);
				downloader.onProgress += (total, curr) =>
				{
					// The cast to double keeps the fraction from truncating to 0 before the
					// multiply: 512 of 2048 bytes gives 25.
					var percent = (int)(100 * ((double)curr / total));
					Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingTip, $"Downloading Manifest ({percent}%)");
					Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingProgress, 100, percent);
				};
				await downloader.Wait();
			}
			catch (Exception)
			{
				Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingTip, $"Updating Manifest Failed!");
				await Utils.Extensions.Wait(10);
				// If the download fails but a saved manifest exists, the packs already on disk are
				// loaded unchanged. Otherwise complete(false) only shows a failure tip.
				if (localManifest != null)
				{
					Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingTip, $"Try Using Local Manifest.");
					stateMachine.Enter<StateLoadingPackages>();
				}
				else
				{
					complete(false);
				}
				return;
			}

			Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingTip, "Packages Manifest Updated.");
			string[][] remoteManifest = await Utils.Helper.GetSavedJsonAsync<string[][]>(manifestDownloadPath);
			if (localManifest == null)
			{
				await Utils.Extensions.Wait(10);
				// First install, with nothing to diff against: every remote entry, where e[0] is
				// the pack name and e[1] its value, goes to the download state.
				var map = new Dictionary<string, string>(remoteManifest.Map(e => new KeyValuePair<string, string>(e[0], e[1])));
				stateMachine.Enter<StateDownloadingPackages>(map);
				return;
			}

			var remote = new Dictionary<string, string>(remoteManifest.Map(e => new KeyValuePair<string, string>(e[0], e[1])));
			var local = new Dictionary<string, string>(localManifest.Map(e => new KeyValuePair<string, string>(e[0], e[1])));

			// Entries whose value matches are dropped, leaving new or changed packs. Local
			// {a:1,b:2} against remote {a:1,b:3,c:1} leaves {b:3,c:1}. Packs that exist only
			// locally are ignored.
			foreach (var item in local)
			{
				if (item.Value == remote.GetValueOrDefault(item.Key))
					remote.Remove(item.Key);
			}

			await Utils.Extensions.Wait(10);
			stateMachine.Enter<StateDownloadingPackages>(remote);
		}
	}
	
	class StateDownloadingPackages : Utils.EmptyState
	{
		private Dictionary<string, string> env;
		private Action<bool> complete;

		public StateDownloadingPackages(Dictionary<string, string> env, Action<bool> complete)
		{
			this.env = env;
			this.complete = complete;
		}

		public override async void EnterState(Utils.StateMachine stateMachine, params object[] args)
		{
			// args[0] must be the dictionary of packs to fetch, passed by StateUpdatingManifest.
			var manifest = (args[0] as Dictionary<string, string>);
			Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingTitle, "Downloading Packages.");

			// Nothing changed, but the downloaded manifest is still promoted so Packages.json
			// matches the server.
			if (manifest.Count == 0)
			{
				Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingProgress, 100, 100);
				Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingTip, "Local Packages are Latest.");
				File.Move(Utils.Helper.GetWritePath("Packages.json.download"), Utils.Helper.GetWritePath("Packages.json"), true);
				await Utils.Extensions.Wait(10);
				stateMachine.Enter<StateLoadingPackages>();
				return;
			}

			Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingTip, "Start Downloading Packages...");
			Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingProgress, 100, 0);
			var downloader = new Utils.Downloader();
			string cdn = env.GetValueOrDefault("cdn");
			try
			{
				downloader.onProgress += (total, curr) =>
				{
					var percent = (int)(100 * ((double)curr / total));
					Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingTip, $"Downloading Packages ({percent}%)");
					Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingProgress, 100, percent);
				};
				foreach (var e in manifest.Keys)
				{
					// Names come from the remote manifest and become file paths under Packages/. A
					// rejected name throws into the catch below, which aborts the whole update.
					if (!IsPackageName(e))
						throw new InvalidDataException($"Invalid package name: {e}");
					string saveTo = Utils.Helper.GetWritePath("Packages/" + e);
					string address = cdn + "/Packages/" + e;
					// Every pack is queued on one downloader and a single Wait covers them all, so
					// progress reflects the whole batch.
					downloader.DownloadToLocal(address, saveTo);
				}
				await downloader.Wait();
			}
			catch (Exception)
			{
				complete(false);
				return;
			}

			Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingTip, "All Packages are Downloaded.");
			// The manifest is promoted only here, after every pack succeeded. Until then the old
			// Packages.json still describes the files on disk.
			File.Move(Utils.Helper.GetWritePath("Packages.json.download"), Utils.Helper.GetWritePath("Packages.json"), true);
			await Utils.Extensions.Wait(10);
			stateMachine.Enter<StateLoadingPackages>();
		}

		/// <summary>
		/// Accepts only relative names that cannot climb out of Packages/: no null or empty name,
		/// no rooted path, no ':' and no ".." segment under either slash. "maps/a.pck" passes and
		/// "x/../b" fails.
		/// </summary>
		private static bool IsPackageName(string name)
		{
			if (string.IsNullOrEmpty(name) || Path.IsPathRooted(name) || name.Contains(':'))
				return false;
			foreach (var part in name.Split('/', '\\'))
			{
				if (part == "..")
					return false;
			}
			return true;
		}
	}

	class StateLoadingPackages : Utils.EmptyState
	{
		private Action complete;
		public StateLoadingPackages(Action complete)
		{
			this.complete = complete;
		}

		public override async void EnterState(Utils.StateMachine stateMachine, params object[] args)
		{
			string manifestSavePath = Utils.Helper.GetWritePath("Packages.json");
			// Reads the promoted manifest and mounts every pack it lists, not only the ones just
			// downloaded.
			string[][] localManifest = await Utils.Helper.GetSavedJsonAsync<string[][]>(manifestSavePath);
			var manifest = new Dictionary<string, string>(localManifest.Map(e => new KeyValuePair<string, string>(e[0], e[1])));

			Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingTitle, "Loading Packages.");
			Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingProgress, 100, 0);

			int i = 0;
			foreach (var pck in manifest.Keys)
			{
				// Invalid names are skipped, but they still advance i so the progress bar can
				// reach 100.
				if (!IsPackageName(pck))
				{
					i++;
					continue;
				}
				string path = Utils.Helper.GetWritePath("Packages/" + pck);
				var res = ProjectSettings.LoadResourcePack(path);
				Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingTip, $"Loading {pck}: {res}");
				// With 4 packs, the second one loaded gives 100 * 2 / 4 = 50.
				Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingProgress, 100, (int)(100d * (i + 1) / manifest.Keys.Count));
				i++;
			}
			Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingTip, "Packages Loaded.");
			await Utils.Extensions.Wait(10);
			// complete is LoadTestScene, supplied by EntryProxy.
			complete();
		}

		private static bool IsPackageName(string name)
		{
			if (string.IsNullOrEmpty(name) || Path.IsPathRooted(name) || name.Contains(':'))
				return false;
			foreach (var part in name.Split('/', '\\'))
			{
				if (part == "..")
					return false;
			}
			return true;
		}
	}

	
	/// <summary>
	/// Single client entry point: it holds the scene tree, the World root and the start-up
	/// environment.
	/// </summary>
	public class EntryProxy
	{
		
		public static EntryProxy Instance { get; private set; }
		public SceneTree Entry { get; private set; }
		public Node World { get; private set; }
		public Node CurrentWorld { get; private set; }
		public Dictionary<string, string> Env { get; private set; }
		
		public EntryProxy()
		{
			// A second construction throws, so Instance always refers to the first object.
			if (Instance != null)
			    throw new Exception();
			Instance = this;
		}

		/// <summary>
		/// The event id arrives as an int and is cast to EBridgeEvent, so callers can subscribe
		/// without the enum type.
		/// </summary>
		public void SubscribeBridgeEvent(int e, Delegate callback)
		{
			Utils.Event.Subscribe((Utils.EBridgeEvent)e, callback);
		}

		public void Init(SceneTree entry, Dictionary<string, string> args)
		{
			Entry = entry;
			Env = args;
			World = new Node() { Name = "World" };
			// The current scene is captured before it is detached from Root, then re-added under
			// World. World thus owns every scene swapped in later.
			CurrentWorld = this.Entry.CurrentScene;
			this.Entry.Root.RemoveChild(this.Entry.CurrentScene);
			this.Entry.Root.AddChild(World);
			World.AddChild(CurrentWorld);
			Utils.Extensions.AddLog("Hello client");
			CheckPackageManifest();
		}

		private void LoadTestScene()
		{
			// The old world is queued for freeing before the Test3D scene from ProxyFactory takes
			// its place.
			CurrentWorld.QueueFree();
			CurrentWorld = NodeProxies.ProxyFactory.Create(new NodeProxies.ProxyTest3D());
			World.AddChild(CurrentWorld);
			Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingVisible, false);
		}

		private void CheckPackageManifest()
		{
			// Builds without the "template" feature skip the package update and show the test
			// scene directly.
			if(!OS.HasFeature("template"))
			{
				LoadTestScene();
				return;
			}

			// StateUpdatingManifest and StateDownloadingPackages report failure through
			// OnUpdateComplete. StateLoadingPackages finishes by calling LoadTestScene.
			var stateMachine = new Utils.StateMachine(new StateUpdatingManifest(Env, OnUpdateComplete), new StateDownloadingPackages(Env, OnUpdateComplete), new StateLoadingPackages(LoadTestScene));
		}

		private void OnUpdateComplete(bool success)
		{
			// Success needs no action here, because the loading state continues the flow.
			if (success)
				return;
			Utils.Event.Invoke<Utils.EBridgeEvent>(Utils.EBridgeEvent.SetLoadingTip, $"Update Failed.");
		}

		public bool Process(double delta)
		{
			// Broadcasts Tick with the delta to every ERootEvent subscriber, such as
			// NetworkProxy.OnTick. The method always returns false.
			Utils.Event.Invoke<Utils.ERootEvent>(Utils.ERootEvent.Tick, delta);
			return false;
		}

		public void Notification(int what)
		{
			Utils.Extensions.AddLog("Notification, {0}", what);
		}
	}
}
