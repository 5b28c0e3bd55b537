/*
 * Replaces a launcher executable in an install directory with the only file allowed in a zip
 * package, then starts the new executable. It first waits for the calling process to exit and
 * extracts the package into a fresh temp folder. It then moves the old executable to a ".previous"
 * backup and moves the new one into place, restoring the backup if that move fails. Any failure
 * writes the exception text to a fixed temp file and returns exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace AnyingUpdater
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                if (args.Length != 3)
                {
                    throw new ArgumentException("用法：暗影更新助手.exe <父进程PID> <启动器更新包> <安装目录>");
                }
                // A non-numeric PID makes int.Parse throw, which lands in the outer catch.
                int parentPid = int.Parse(args[0]);
                var archivePath = Path.GetFullPath(args[1]);
                // Trimming lets a drive root be rejected below: "C:\" becomes "C:", whose path
                // root is also "C:".
                var installRoot = Path.GetFullPath(args[2]).TrimEnd(Path.DirectorySeparatorChar);
                if (!File.Exists(archivePath) || !Directory.Exists(installRoot) || Path.GetPathRoot(installRoot) == installRoot)
                {
                    throw new InvalidOperationException("启动器更新路径无效。");
                }
                // Waits up to 30 seconds for the parent to exit, then proceeds either way. An
                // ArgumentException means no such process is running.
                try { Process.GetProcessById(parentPid).WaitForExit(30000); } catch (ArgumentException) { }
                var workDir = Path.Combine(Path.GetTempPath(), "anying-launcher-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(workDir);
                try
                {
                    using (var archive = ZipFile.OpenRead(archivePath))
                    {
                        foreach (var item in archive.Entries)
                        {
                            // Any entry other than that exact name aborts before the install
                            // directory is touched. Entries inside folders are refused the same
                            // way.
                            if (item.FullName != "暗影启动器.exe")
                            {
                                throw new InvalidDataException("启动器更新包包含非允许文件：" + item.FullName);
                            }
                            // A duplicate entry throws because overwrite is false.
                            item.ExtractToFile(Path.Combine(workDir, item.FullName), false);
                        }
                    }
                    var source = Path.Combine(workDir, "暗影启动器.exe");
                    var target = Path.Combine(installRoot, "暗影启动器.exe");
                    var backup = target + ".previous";
                    // An empty package passes the loop, so this check catches it.
                    if (!File.Exists(source))
                    {
                        throw new InvalidDataException("启动器更新包缺少暗影启动器.exe。");
                    }
                    // The stale backup is removed first because File.Move fails when the
                    // destination exists.
                    if (File.Exists(backup))
                    {
                        File.Delete(backup);
                    }
                    if (File.Exists(target))
                    {
                        File.Move(target, backup);
                    }
                    try
                    {
                        File.Move(source, target);
                    }
                    catch
                    {
                        // The backup is restored only if no target exists, so a target that did
                        // arrive is not replaced.
                        if (File.Exists(backup) && !File.Exists(target))
                        {
                            File.Move(backup, target);
                        }
                        throw;
                    }
                    var launchInfo = new ProcessStartInfo(target);
                    launchInfo.WorkingDirectory = installRoot;
                    launchInfo.UseShellExecute = true;
                    Process.Start(launchInfo);
                }
                finally
                {
                    // Cleanup errors are swallowed so they cannot change the exit code.
                    try { Directory.Delete(workDir, true); } catch { }
                }
                return 0;
            }
            catch (Exception ex)
            {
                // The file is overwritten on each failure.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "anying-updater-error.txt"), ex.ToString());
                return 1;
            }
        }
    }
}
