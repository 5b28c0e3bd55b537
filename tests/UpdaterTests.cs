using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace AnyingLauncher.Tests
{
    public sealed class UpdaterTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "anying-updater-test-" + Guid.NewGuid().ToString("N"));
        private readonly string install, temp, package, helper = Path.Combine(Paths.Base, "暗影更新助手.exe");

        public UpdaterTests()
        {
            install = Path.Combine(root, "install"); temp = Path.Combine(root, "tmp"); package = Path.Combine(root, "launcher.zip");
            Directory.CreateDirectory(install); Directory.CreateDirectory(temp);
            File.WriteAllText(Path.Combine(install, "暗影启动器.exe"), "old launcher");
        }

        public void Dispose() { Directory.Delete(root, true); }

        /// <summary>
        /// Runs the helper as the launcher does, for a launcher that has already ended, with its
        /// temp folder (where it reports errors) inside the test folder.
        /// </summary>
        private int RunHelper()
        {
            Process ended = Process.Start("true"); ended.WaitForExit();
            ProcessStartInfo psi = new ProcessStartInfo(helper, ended.Id + " \"" + package + "\" \"" + install + "\"") { UseShellExecute = false };
            psi.EnvironmentVariables["TMPDIR"] = temp;
            using (Process process = Process.Start(psi)) { process.WaitForExit(); return process.ExitCode; }
        }

        [Fact]
        public void HelperSwapsInTheNewLauncherKeepsTheOldOneAndStartsIt()
        {
            // The new "launcher" is a copy of the helper: started with no arguments it writes its
            // usage error to the temp folder, which shows that it was started.
            using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create)) zip.CreateEntryFromFile(helper, "暗影启动器.exe");
            Assert.Equal(0, RunHelper());
            Assert.Equal(File.ReadAllBytes(helper), File.ReadAllBytes(Path.Combine(install, "暗影启动器.exe")));
            Assert.Equal("old launcher", File.ReadAllText(Path.Combine(install, "暗影启动器.exe.previous")));
            Assert.Contains("用法", Install.WaitFor(Path.Combine(temp, "anying-updater-error.txt")));
        }

        [Fact]
        public void HelperRefusesAPackageWithAnotherEntry()
        {
            using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create)) { zip.CreateEntryFromFile(helper, "暗影启动器.exe"); zip.CreateEntry("readme.txt"); }
            Assert.Equal(1, RunHelper());
            Assert.Equal("old launcher", File.ReadAllText(Path.Combine(install, "暗影启动器.exe")));
            Assert.False(File.Exists(Path.Combine(install, "暗影启动器.exe.previous")));
            Assert.Contains("readme.txt", File.ReadAllText(Path.Combine(temp, "anying-updater-error.txt")));
        }
    }
}
