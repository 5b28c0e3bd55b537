/*
 * Runs MainForm.Prepare against packages served by a TestServer and checks the installed files,
 * version.json and the start button afterwards. The cases cover a fresh install, a patch with
 * fallback to the full package, packages that break a rule and must change nothing, a repair of a
 * file edited by hand, and a launcher package with an extra entry.
 */
using System.IO;
using System.IO.Compression;
using Xunit;

namespace AnyingLauncher.Tests
{
    public sealed class UpdateTests
    {
        private static readonly string[] None = new string[0];
        /// <summary>
        /// A full package for version 2 with client.zip and data/a.txt, built once and shared by
        /// the tests that install or repair version 2.
        /// </summary>
        private static readonly byte[] Full2 = Install.Package("full", "2", None, new[] { "client.zip", "client 2", "data/a.txt", "a2" });

        /// <summary>
        /// Clears Paths.Base before each test, since xUnit creates a new instance for each one.
        /// </summary>
        public UpdateTests() { Install.Reset(); }

        /// <summary>
        /// The same empty state Check builds when there is no version.json.
        /// </summary>
        private static LocalState Fresh() { return new LocalState { schemaVersion = 1, clientVersion = "", resourceVersion = "" }; }

        [Fact]
        public void FreshFolderGetsTheFullPackage()
        {
            using (TestServer server = new TestServer())
            using (MainForm form = new MainForm())
            {
                // The empty installed version differs from "2", so an update is due and the full
                // package is the only source offered.
                form.Prepare(Install.Config(server), Fresh(), Install.Manifest("2", "optional", server.Serve("full.zip", Full2)), false);
                Assert.Equal("client 2", Install.Read("client.zip"));
                Assert.Equal("a2", Install.Read("data/a.txt"));
                LocalState state = JsonStore.Read<LocalState>(Paths.State);
                Assert.Equal("2", state.clientVersion);
                Assert.Equal("r2", state.resourceVersion);
                // One record per file in Full2.
                Assert.Equal(2, state.managedFiles.Count);
                Assert.True(form.start.Enabled);
            }
        }

        /// <summary>
        /// With a correct patch hash the patch's "a3" is installed; with a wrong one the full
        /// package's "full a3" is installed instead.
        /// </summary>
        [Theory]
        [InlineData(false, "a3")]
        [InlineData(true, "full a3")]
        public void InstalledVersionGetsItsPatchOrFallsBackToTheFullPackage(bool patchHashWrong, string updated)
        {
            using (TestServer server = new TestServer())
            using (MainForm form = new MainForm())
            {
                LocalState state = Install.Installed("2", "client.zip", "client 2", "data/a.txt", "a2", "data/b.txt", "b2");
                // The full package for version 3 does not list data/b.txt at all.
                string full = server.Serve("full.zip", Install.Package("full", "3", None, new[] { "client.zip", "client 2", "data/a.txt", "full a3" }));
                // The patch changes data/a.txt and deletes data/b.txt.
                string patch = server.Serve("patch.zip", Install.Package("incremental", "3", new[] { "data/b.txt" }, new[] { "data/a.txt", "a3" }));
                // Putting a "0" in front of the hash makes it match no download, so the patch is
                // refused once fetched.
                if (patchHashWrong) patch = patch.Replace("\"sha256\":\"", "\"sha256\":\"0");
                // The patch is keyed to version 2 and r2, which match the installed state.
                form.Prepare(Install.Config(server), state, Install.Manifest("3", "required", full, "[{\"fromClientVersion\":\"2\",\"fromResourceVersion\":\"r2\",\"package\":" + patch + "}]"), false);
                Assert.Equal(updated, Install.Read("data/a.txt"));
                Assert.False(File.Exists(Install.Full("data/b.txt")));
                Assert.Equal("3", JsonStore.Read<LocalState>(Paths.State).clientVersion);
                // full.zip is fetched only when the patch was refused.
                Assert.Equal(patchHashWrong, server.Requested.Contains("full.zip"));
            }
        }

        /// <summary>
        /// One case adds an entry under payload/ that package.json does not declare; the other
        /// declares a path outside the installed folders. Each message names the path without its
        /// payload/ prefix.
        /// </summary>
        [Theory]
        [InlineData("data/a.txt", "payload/data/undeclared.txt", "更新包文件与声明不一致：data/undeclared.txt")]
        [InlineData("other/a.txt", null, "更新包试图修改非游戏文件：other/a.txt")]
        public void PackageBreakingARuleIsRefusedAndChangesNothing(string path, string undeclared, string message)
        {
            using (TestServer server = new TestServer())
            using (MainForm form = new MainForm())
            {
                LocalState state = Install.Installed("2", "data/a.txt", "a2");
                // The raw text of version.json, compared after the refusal to show the file was
                // not rewritten.
                string version = File.ReadAllText(Paths.State);
                string full = server.Serve("full.zip", Install.Package("full", "3", None, new[] { path, "a3" }, undeclared));
                // Called directly, so the refusal reaches the test as an exception instead of
                // being reported by Run.
                Assert.Equal(message, Assert.Throws<InvalidDataException>(() => form.Prepare(Install.Config(server), state, Install.Manifest("3", "required", full), false)).Message);
                Assert.Equal("a2", Install.Read("data/a.txt"));
                Assert.Equal(version, File.ReadAllText(Paths.State));
                // The exception comes before Prepare enables the button.
                Assert.False(form.start.Enabled);
            }
        }

        [Fact]
        public void RepairPutsBackAFileChangedByHand()
        {
            using (TestServer server = new TestServer())
            using (MainForm form = new MainForm())
            {
                LocalState state = Install.Installed("2", "client.zip", "client 2", "data/a.txt", "a2");
                // The file no longer matches the hash recorded in version.json.
                Install.Write("data/a.txt", "changed");
                // forceRepair is true, so the install runs even though the manifest version equals
                // the installed one.
                form.Prepare(Install.Config(server), state, Install.Manifest("2", "optional", server.Serve("full.zip", Full2)), true);
                Assert.Equal("a2", Install.Read("data/a.txt"));
                Assert.True(form.start.Enabled);
            }
        }

        [Fact]
        public void LauncherPackageWithAnotherEntryIsRefused()
        {
            using (TestServer server = new TestServer())
            using (MainForm form = new MainForm())
            {
                MemoryStream buffer = new MemoryStream();
                // The package holds the launcher executable plus readme.txt, one entry more than
                // allowed.
                using (ZipArchive zip = new ZipArchive(buffer, ZipArchiveMode.Create)) { Install.Entry(zip, "暗影启动器.exe", new byte[1]); Install.Entry(zip, "readme.txt", new byte[1]); }
                // A required launcher policy makes Prepare install it without asking.
                string launcher = "{\"version\":\"9.0.0\",\"updatePolicy\":\"required\",\"package\":" + server.Serve("launcher.zip", buffer.ToArray()) + "}";
                Assert.Equal("启动器更新包内容无效。", Assert.Throws<InvalidDataException>(() => form.Prepare(Install.Config(server), Fresh(), Install.Manifest("2", "optional", server.Serve("full.zip", Full2), "[]", launcher), false)).Message);
                Assert.False(form.start.Enabled);
                // The launcher install fails before the client is checked, so the client package
                // is never requested.
                Assert.DoesNotContain("full.zip", server.Requested);
            }
        }
    }
}
