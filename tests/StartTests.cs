/*
 * Drives MainForm.Check and Prepare directly on the test thread against a TestServer and files in
 * Paths.Base. The tests cover a maintenance notice that stops before the manifest is fetched, the
 * rollback of an interrupted update transaction at the start of Check, and the start button
 * launching the configured client with its arguments.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace AnyingLauncher.Tests
{
    public sealed class StartTests
    {
        /// <summary>
        /// A status document with active maintenance; Check reports its message and returns before
        /// asking for the manifest.
        /// </summary>
        private const string Maintenance = "{\"product\":\"anying\",\"maintenance\":{\"active\":true,\"message\":\"服务器维护中\"}}";

        /// <summary>
        /// xUnit builds a new instance for each test, so Reset clears what the previous test left
        /// in Paths.Base.
        /// </summary>
        public StartTests() { Install.Reset(); }

        [Fact]
        public void MaintenanceShowsItsMessageAndStopsBeforeTheManifest()
        {
            using (TestServer server = new TestServer())
            using (MainForm form = new MainForm())
            {
                Install.Config(server);
                server.Files["status.json"] = Encoding.UTF8.GetBytes(Maintenance);
                // Called directly rather than through Run, so the form is in its final state as
                // soon as Check returns.
                form.Check(false);
                Assert.Equal("服务器维护中", form.status.Text);
                // The title comes from the "title" that Install.Config writes into
                // launch-config.json.
                Assert.Equal("暗影", form.Text);
                // Check returned on maintenance before Prepare, the only place that enables the
                // button.
                Assert.False(form.start.Enabled);
                Assert.DoesNotContain("manifest.json", server.Requested);
            }
        }

        [Fact]
        public void InterruptedUpdateIsRolledBackAtTheStart()
        {
            // The installed version 1 with data/a.txt holding "old"; the lines below then leave
            // the folder as an update to version 2 would when stopped halfway.
            Install.Installed("1", "data/a.txt", "old");
            string backup = Path.Combine(Paths.Work, "transaction-1", "backup");
            Directory.CreateDirectory(Path.Combine(backup, "data"));
            File.Move(Install.Full("data/a.txt"), Path.Combine(backup, "data", "a.txt"));
            // The state backup is taken while version.json still holds version 1, which the
            // rollback is expected to restore.
            File.Copy(Paths.State, Path.Combine(backup, "transaction-state.json"));
            Install.Write("data/a.txt", "new");
            Install.Write("data/b.txt", "added");
            Install.Write("version.json", "{\"schemaVersion\":1,\"clientVersion\":\"2\"}");
            // The journal names both paths: a.txt had an original in the backup, so it is put
            // back, while b.txt had none, so it is removed.
            JsonStore.WriteAtomic(Paths.ActiveTransaction, new TransactionJournal { schemaVersion = 1, backupDirectory = backup, stateExisted = true, stateBackup = Path.Combine(backup, "transaction-state.json"), items = new List<JournalItem> { new JournalItem { path = "data/a.txt", hadOriginal = true }, new JournalItem { path = "data/b.txt", hadOriginal = false } } });
            using (TestServer server = new TestServer())
            using (MainForm form = new MainForm())
            {
                Install.Config(server);
                // Maintenance stops Check right after the recovery, so only the rollback is under
                // test and no manifest is needed.
                server.Files["status.json"] = Encoding.UTF8.GetBytes(Maintenance);
                form.Check(false);
            }
            Assert.Equal("old", Install.Read("data/a.txt"));
            Assert.False(File.Exists(Install.Full("data/b.txt")));
            Assert.Equal("1", JsonStore.Read<LocalState>(Paths.State).clientVersion);
            Assert.False(File.Exists(Paths.ActiveTransaction));
        }

        [Fact]
        public void StartGameRunsTheClientWithTheConfiguredArguments()
        {
            using (TestServer server = new TestServer())
            using (MainForm form = new MainForm())
            {
                LaunchConfig config = Install.Config(server);
                Install.Write("fake-java", "#!/bin/sh\npwd > java-args.txt\nprintf '%s\\n' \"$@\" >> java-args.txt\n");
                Process.Start("chmod", "+x \"" + Install.Full("fake-java") + "\"").WaitForExit();
                LocalState state = Install.Installed("1", "client.zip", "client");
                // The manifest matches the installed version 1 and r1, so no update is due;
                // full.zip is served empty only to fill the package reference.
                form.Prepare(config, state, Install.Manifest("1", "optional", server.Serve("full.zip", new byte[0])), false);
                Assert.True(form.start.Enabled);
                // Click runs StartGame, which starts the process from readyConfig and
                // readyManifest and closes the form.
                Install.Click(form.start);
                // First line is the working directory, Paths.Base; then -cp, the class path
                // without its quotes, main class, host, port and the ticket. WaitFor is needed
                // because the script runs in its own process.
                Assert.Equal(new[] { Paths.Base, "-cp", "client.zip", "AnyingGameClient", "127.0.0.1", "7000", Install.Ticket }, Install.WaitFor(Install.Full("java-args.txt")).TrimEnd('\n').Split('\n'));
            }
        }
    }
}
