using System.Reflection;
using System.Reflection.Emit;
using Utils;
using Xunit;

namespace Client.Tests
{
    // The package update of an exported game, against a test CDN, with user:// in a temp folder.
    public class PackageTests : IDisposable
    {
        private readonly CdnServer cdn = new();
        private readonly string root = Directory.CreateTempSubdirectory("client").FullName;
        private string UserDir => Path.Combine(root, "user");

        public PackageTests()
        {
            Environment.SetEnvironmentVariable("GODOT_USER_DIR", UserDir);
        }

        public void Dispose()
        {
            cdn.Dispose();
            Environment.SetEnvironmentVariable("GODOT_USER_DIR", null);
        }

        /// <summary>
        /// Completed stays null unless a state reports; Loaded becomes true only when
        /// StateLoadingPackages calls back.
        /// </summary>
        private record Outcome(List<string> Tips, int Progress, bool? Completed, bool Loaded);

        // The three states built into a StateMachine as EntryProxy.CheckPackageManifest builds them.
        private static Outcome Update(string address)
        {
            var tips = new List<string>();
            int progress = 0;
            bool? completed = null;
            bool loaded = false;
            Action<string> onTip = tips.Add;
            // Keeps the highest current value seen, so the reported order of progress events does
            // not matter.
            Action<int, int> onProgress = (total, current) => progress = Math.Max(progress, current);
            Event.Subscribe(EBridgeEvent.SetLoadingTip, onTip);
            Event.Subscribe(EBridgeEvent.SetLoadingProgress, onProgress);
            var env = new Dictionary<string, string> { ["cdn"] = address };
            try
            {
                // Stops on load or on any reported result, so a state that reports false ends the
                // run; MainThread throws TimeoutException after 30 seconds otherwise.
                MainThread.Run(() => new StateMachine(new StateUpdatingManifest(env, ok => completed = ok),
                        new StateDownloadingPackages(env, ok => completed = ok), new StateLoadingPackages(() => loaded = true)),
                    () => loaded || completed != null);
            }
            finally
            {
                // Event is static, so the handlers are removed even on failure; otherwise one
                // call's tips would leak into the lists of later calls.
                Event.Unsubscribe(EBridgeEvent.SetLoadingTip, onTip);
                Event.Unsubscribe(EBridgeEvent.SetLoadingProgress, onProgress);
            }
            return new Outcome(tips, progress, completed, loaded);
        }

        [Fact]
        public void UpdateFetchesNewAndChangedPackagesOnly()
        {
            // The manifest is a JSON array of [name, version] pairs; each name is served under
            // Packages/.
            cdn.Put("Packages.json", """[["Base.pck", "1"], ["Mods/XBot.pck", "1"]]""");
            cdn.Put("Packages/Base.pck", "base");
            cdn.Put("Packages/Mods/XBot.pck", "xbot");
            var first = Update(cdn.Address);
            Assert.True(first.Loaded);
            Assert.Equal(100, first.Progress);
            Assert.Contains("Loading Base.pck: True", first.Tips);
            Assert.Contains("Loading Mods/XBot.pck: True", first.Tips);
            // The saved manifest matches the served one byte for byte.
            Assert.Equal(File.ReadAllText(Path.Combine(cdn.Folder, "Packages.json")), File.ReadAllText(Path.Combine(UserDir, "Packages.json")));
            Assert.Equal("base", File.ReadAllText(Path.Combine(UserDir, "Packages/Base.pck")));
            Assert.Equal("xbot", File.ReadAllText(Path.Combine(UserDir, "Packages/Mods/XBot.pck")));

            cdn.Put("Packages.json", """[["Base.pck", "1"], ["Mods/XBot.pck", "2"]]""");
            cdn.Put("Packages/Mods/XBot.pck", "xbot 2");
            // Cleared so that only this run's requests are compared. Only Mods/XBot.pck moved from
            // version 1 to 2, so Base.pck must not be fetched.
            cdn.Requests.Clear();
            Assert.True(Update(cdn.Address).Loaded);
            Assert.Equal(["Packages.json", "Packages/Mods/XBot.pck"], cdn.Requests);
            Assert.Equal("xbot 2", File.ReadAllText(Path.Combine(UserDir, "Packages/Mods/XBot.pck")));

            cdn.Requests.Clear();
            // With an unchanged manifest, only the manifest itself is requested.
            var latest = Update(cdn.Address);
            Assert.True(latest.Loaded);
            Assert.Contains("Local Packages are Latest.", latest.Tips);
            Assert.Equal(["Packages.json"], cdn.Requests);
        }

        [Fact]
        public void UpdateKeepsTheSavedManifestUntilThePackagesAreDownloadedAndFallsBackToIt()
        {
            cdn.Put("Packages.json", """[["Base.pck", "1"], ["Mods/XBot.pck", "1"]]""");
            cdn.Put("Packages/Base.pck", "base");
            cdn.Put("Packages/Mods/XBot.pck", "xbot");
            Assert.True(Update(cdn.Address).Loaded);

            cdn.Put("Packages.json", """[["Base.pck", "1"], ["Mods/XBot.pck", "2"]]""");
            // The new version cannot be downloaded (404), so the update reports false instead of
            // loading.
            File.Delete(Path.Combine(cdn.Folder, "Packages/Mods/XBot.pck"));
            Assert.Equal(false, Update(cdn.Address).Completed);

            // A zero-byte package counts as downloaded and replaces the old file (checked below).
            cdn.Put("Packages/Mods/XBot.pck", "");
            cdn.Requests.Clear();
            Assert.True(Update(cdn.Address).Loaded);
            // XBot.pck is fetched again, so the failed run did not leave version 2 recorded as
            // local; Base.pck is still not fetched.
            Assert.Equal(["Packages.json", "Packages/Mods/XBot.pck"], cdn.Requests);
            Assert.Equal("", File.ReadAllText(Path.Combine(UserDir, "Packages/Mods/XBot.pck")));

            // A port nobody listens on stands for an unreachable CDN; the update falls back to the
            // saved manifest and loads the local packages.
            var offline = Update("http://127.0.0.1:" + CdnServer.FreePort());
            Assert.Contains("Try Using Local Manifest.", offline.Tips);
            Assert.Contains("Loading Mods/XBot.pck: True", offline.Tips);
            Assert.True(offline.Loaded);
        }

        [Fact]
        public void UpdateFailsWhenTheCdnIsDownAndNoManifestIsSaved()
        {
            // Each test has a fresh user folder, so there is no saved manifest to fall back to
            // here.
            var outcome = Update("http://127.0.0.1:" + CdnServer.FreePort());
            Assert.Contains("Updating Manifest Failed!", outcome.Tips);
            Assert.Equal(false, outcome.Completed);
            Assert.False(outcome.Loaded);
        }

        [Fact]
        public void UpdateRefusesAPackageNameThatLeavesThePackagesFolder()
        {
            // Packages/../evil.pck would resolve to the served evil.pck at the CDN root. The final
            // assertion checks that no copy lands anywhere under root.
            cdn.Put("Packages.json", """[["../evil.pck", "1"]]""");
            cdn.Put("evil.pck", "evil");
            var outcome = Update(cdn.Address);
            Assert.Equal(false, outcome.Completed);
            Assert.False(outcome.Loaded);
            Assert.Empty(Directory.GetFiles(root, "evil.pck", SearchOption.AllDirectories));
        }

        [Fact]
        public void GetNetworkJsonSavesAndParsesTheFileAndGivesDefaultOn404()
        {
            cdn.Put("data.json", """[["a", "1"]]""");
            var saveTo = Path.Combine(root, "data.json");
            // With a save path, the raw text is written as received; the later call without one
            // gets the type's default, null, on a 404.
            var data = Helper.GetNetworkJson<string[][]>(cdn.Address + "/data.json", saveTo);
            Assert.Equal([["a", "1"]], data);
            Assert.Equal("""[["a", "1"]]""", File.ReadAllText(saveTo));
            Assert.Null(Helper.GetNetworkJson<string[][]>(cdn.Address + "/missing.json"));
        }

        [Fact]
        public async Task GetNetworkJsonAsyncAwaitsTheAnswerWithoutBlocking()
        {
            cdn.Put("data.json", """[["a", "1"]]""");
            var answer = new TaskCompletionSource();
            // Holds the server's answer until answer is set, so the task can be seen unfinished;
            // the 5-second delay releases the server if the test stops earlier.
            cdn.Hold = Task.WhenAny(answer.Task, Task.Delay(5000));
            var data = Helper.GetNetworkJsonAsync<string[][]>(cdn.Address + "/data.json");
            Assert.False(data.IsCompleted);
            answer.SetResult();
            Assert.Equal([["a", "1"]], await data);
        }

        [Fact]
        public async Task DownloadReportsProgressAndStopsWhenAsked()
        {
            cdn.Put("pack", new byte[20000]);
            var saveTo = Path.Combine(root, "pack");
            var progress = new List<(long, long)>();
            // The callback gets (total, read) and returns false to go on. Returning true, as the
            // last call does, ends the download with OperationCanceledException.
            await Helper.Download(cdn.Address + "/pack", saveTo, (total, read) =>
            {
                progress.Add((total, read));
                return false;
            });
            Assert.Equal((20000L, 20000L), progress[^1]);
            Assert.Equal(20000, new FileInfo(saveTo).Length);
            await Assert.ThrowsAsync<OperationCanceledException>(() => Helper.Download(cdn.Address + "/pack", saveTo, (total, read) => true));
        }

        [Fact]
        public async Task LoadFromAddressGivesTheServedAssemblyAndNullOn404()
        {
            // Builds a one-type assembly in memory and serves its bytes as a DLL.
            var builder = new PersistedAssemblyBuilder(new AssemblyName("ServedPack"), typeof(object).Assembly);
            builder.DefineDynamicModule("ServedPack").DefineType("ServedType", TypeAttributes.Public).CreateType();
            using var dll = new MemoryStream();
            builder.Save(dll);
            cdn.Put("ServedPack.dll", dll.ToArray());

            var assembly = await AssemblyLoader.LoadFromAddressAsync(cdn.Address + "/ServedPack.dll");
            Assert.Equal("ServedPack", assembly!.GetName().Name);
            Assert.NotNull(assembly.GetType("ServedType"));
            // A 404 gives null rather than an exception.
            Assert.Null(await AssemblyLoader.LoadFromAddressAsync(cdn.Address + "/missing.dll"));
        }
    }
}
