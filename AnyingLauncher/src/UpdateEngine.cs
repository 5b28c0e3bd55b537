/*
 * Downloads, verifies and installs client and launcher update packages, keeping the install
 * directory recoverable through a journal stored on disk. FetchManifest gets a release manifest,
 * verifies it and caches its raw text. VerifyInstalledFiles checks managed files against their
 * stored size and SHA-256. Install picks a matching patch or the full package, downloads it
 * (direct first, then through the system proxy), checks it, and hands it to ApplyArchive.
 * ApplyArchive records each file move in the journal before making it, so
 * RecoverInterruptedTransaction can undo a half-applied update when it fails or when the next
 * Install starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace AnyingLauncher
{
    internal sealed class UpdateEngine
    {
        /// <summary>
        /// Receives a status text and an overall percentage. Checking files reports 0–20,
        /// downloading 24–49, installing 58–92 and completion 100.
        /// </summary>
        private readonly Action<string, int> progress;
        internal UpdateEngine(Action<string, int> callback) { progress = callback; }

        /// <summary>
        /// Rolls the install directory back using the journal at Paths.ActiveTransaction and
        /// returns at once when no journal exists. A malformed journal, or a backup directory
        /// outside Paths.Work, throws InvalidDataException and leaves the journal in place.
        /// </summary>
        internal static void RecoverInterruptedTransaction()
        {
            if (!File.Exists(Paths.ActiveTransaction)) return;
            TransactionJournal journal = JsonStore.Read<TransactionJournal>(Paths.ActiveTransaction);
            if (journal == null || journal.schemaVersion != 1 || journal.items == null || String.IsNullOrWhiteSpace(journal.backupDirectory)) throw new InvalidDataException("上次更新事务记录损坏，请保留错误信息并重新下载完整客户端。");
            string backupRoot = Path.GetFullPath(journal.backupDirectory);
            if (!backupRoot.StartsWith(Paths.Work + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("上次更新事务备份路径越界。");
            // Items are undone newest first, reversing the order in which Record added them.
            // Record runs before the move, so a missing backup for a file that had an original
            // means the original was never moved and still sits at target. A file without an
            // original was created by the update and is deleted.
            for (int i = journal.items.Count - 1; i >= 0; i--)
            {
                JournalItem item = journal.items[i];
                string rel = Security.SafeRelative(item.path);
                string target = Path.Combine(Paths.Base, rel.Replace('/', Path.DirectorySeparatorChar));
                string backup = Path.Combine(backupRoot, rel.Replace('/', Path.DirectorySeparatorChar));
                if (item.hadOriginal)
                {
                    if (File.Exists(backup))
                    {
                        if (File.Exists(target)) File.Delete(target);
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Move(backup, target);
                    }
                }
                else if (File.Exists(target)) File.Delete(target);
            }
            if (journal.stateExisted)
            {
                // The state copy must lie inside the backup directory. When no state existed
                // before the update, any state written since is deleted instead.
                string savedState = Path.GetFullPath(journal.stateBackup ?? "");
                if (!savedState.StartsWith(backupRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(savedState)) throw new InvalidDataException("上次更新的版本状态备份缺失。");
                File.Copy(savedState, Paths.State, true);
            }
            else if (File.Exists(Paths.State)) File.Delete(Paths.State);
            // The journal is removed only after all files and the state are restored, so an
            // exception earlier leaves it for another attempt. The parent of the backup folder is
            // the transaction folder made by Install, and removing it is best-effort.
            File.Delete(Paths.ActiveTransaction);
            try { string transaction = Directory.GetParent(backupRoot).FullName; if (Directory.Exists(transaction)) Directory.Delete(transaction, true); } catch { }
        }

        /// <summary>
        /// Appends the three current versions as escaped query parameters. It uses "&amp;" when the
        /// configured URL already contains "?" and "?" otherwise. If both the direct request and
        /// the proxied request fail, both exceptions are kept inside one AggregateException.
        /// </summary>
        internal ReleaseManifest FetchManifest(LaunchConfig config, LocalState state)
        {
            string query = String.Format("launcherVersion={0}&clientVersion={1}&resourceVersion={2}", Uri.EscapeDataString(state.launcherVersion), Uri.EscapeDataString(state.clientVersion), Uri.EscapeDataString(state.resourceVersion));
            string separator = config.manifestUrl.IndexOf('?') >= 0 ? "&" : "?";
            // ServicePointManager settings are process-wide, so this also applies to every later
            // request in the launcher.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string url = config.manifestUrl + separator + query;
            try { return FetchManifestOnce(url, state.launcherVersion, true); }
            catch (Exception direct)
            {
                try { return FetchManifestOnce(url, state.launcherVersion, false); }
                catch (Exception proxied) { throw new InvalidOperationException("版本服务直连和系统代理均不可用。", new AggregateException(direct, proxied)); }
            }
        }
        /// <summary>
        /// The text is verified before it is cached, so Paths.CachedManifest only receives text
        /// that passed ManifestTrust.Verify. LoadCachedManifest later reads it back through the
        /// same check.
        /// </summary>
        private static ReleaseManifest FetchManifestOnce(string url, string launcherVersion, bool direct)
        {
            HttpWebRequest request = CreateRequest(url, 8000, 15000, "AnyingLauncher/" + launcherVersion, direct);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                string raw = reader.ReadToEnd();
                ReleaseManifest manifest = ManifestTrust.Verify(raw);
                JsonStore.WriteTextAtomic(Paths.CachedManifest, raw);
                return manifest;
            }
        }
        /// <summary>
        /// With direct set, Proxy is null and the system proxy is bypassed; otherwise the default
        /// proxy stays. timeout limits getting the response and readWriteTimeout limits each stream
        /// read, both in milliseconds.
        /// </summary>
        internal static HttpWebRequest CreateRequest(string url, int timeout, int readWriteTimeout, string userAgent, bool direct)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            if (direct) request.Proxy = null;
            request.Timeout = timeout;
            request.ReadWriteTimeout = readWriteTimeout;
            request.UserAgent = userAgent;
            return request;
        }
        internal static void ValidateManifest(ReleaseManifest manifest)
        {
            // Requires schema 1, product "anying", and both the client and launcher sections.
            if (manifest == null || manifest.schemaVersion != 1 || manifest.product != "anying" || manifest.client == null || manifest.launcher == null) throw new InvalidDataException("版本服务返回了不支持的清单。");
            if (manifest.client.updatePolicy != "optional" && manifest.client.updatePolicy != "required") throw new InvalidDataException("版本清单的更新级别无效。");
            if (manifest.client.fullPackage == null || String.IsNullOrWhiteSpace(manifest.client.fullPackage.url)) throw new InvalidDataException("版本清单缺少完整客户端包。");
            // A ticket shorter than 24 characters is rejected the same way as a missing one.
            if (String.IsNullOrWhiteSpace(manifest.client.versionTicket) || manifest.client.versionTicket.Length < 24) throw new InvalidDataException("版本清单缺少服务端版本票据。");
        }
        internal static ReleaseManifest LoadCachedManifest() { return ManifestTrust.Verify(File.ReadAllText(Paths.CachedManifest, Encoding.UTF8)); }

        /// <summary>
        /// Returns false when the state lists no managed files, so a fresh state leads
        /// RequiresFullPackage to demand the full package. Because of short-circuit evaluation, the
        /// loop stops at the first missing file, and a hash is computed only when the size matches.
        /// </summary>
        internal bool VerifyInstalledFiles(LocalState state)
        {
            if (state.managedFiles == null || state.managedFiles.Count == 0) return false;
            int count = 0;
            foreach (KeyValuePair<string, FileRecord> file in state.managedFiles)
            {
                string rel = Security.SafeRelative(file.Key);
                string target = Path.Combine(Paths.Base, rel.Replace('/', Path.DirectorySeparatorChar));
                // Scales the position to 0–20; for example, the 10th of 40 files reports 10*20/40
                // = 5.
                progress("正在检查本地文件 " + (++count) + "/" + state.managedFiles.Count, Math.Min(20, (count * 20 / state.managedFiles.Count)));
                if (!File.Exists(target) || new FileInfo(target).Length != file.Value.size || !Security.HashEquals(Security.Sha256(target), file.Value.sha256)) return false;
            }
            return true;
        }
        internal static bool RequiresFullPackage(bool forceRepair, bool installedFilesValid) { return forceRepair || !installedFilesValid; }

        /// <summary>
        /// Any journal left by an earlier run is rolled back first, so patch matching and file
        /// replacement start from a consistent directory.
        /// </summary>
        internal void Install(ReleaseManifest manifest, LocalState state, bool forceFull)
        {
            RecoverInterruptedTransaction();
            PackageRef package = manifest.client.fullPackage;
            string packageKind = "完整修复包";
            // Uses the first patch whose starting client and resource versions both equal the
            // current ones. Otherwise, or when forceFull is set, the full package is used.
            if (!forceFull && manifest.client.patches != null)
            {
                foreach (PatchRef patch in manifest.client.patches)
                    if (patch.fromClientVersion == state.clientVersion && patch.fromResourceVersion == state.resourceVersion && patch.package != null)
                    { package = patch.package; packageKind = "增量更新包"; break; }
            }
            Directory.CreateDirectory(Paths.Work);
            // Each attempt gets its own folder under Paths.Work, named from the UTC time to the
            // millisecond. ApplyArchive creates its stage and backup folders inside it.
            string transaction = Path.Combine(Paths.Work, "transaction-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"));
            string archive = Path.Combine(transaction, "update.zip");
            Directory.CreateDirectory(transaction);
            bool verified = false;
            bool fallbackToFull = false;
            // verified turns true only once the archive's size and hash match the manifest. After
            // that, a data error is no longer treated as a bad patch download.
            try { progress("正在下载" + packageKind, 24); Download(package, archive); progress("正在验证下载内容", 52); ValidateOuter(archive, package); verified=true; ApplyArchive(archive, transaction, state, manifest.client); progress("更新完成", 100); }
            catch (InvalidDataException) when (packageKind == "增量更新包" && !verified && !File.Exists(Paths.ActiveTransaction)) { fallbackToFull = true; }
            finally { if (!File.Exists(Paths.ActiveTransaction)) { try { if (Directory.Exists(transaction)) Directory.Delete(transaction, true); } catch { } } }
            // Only an InvalidDataException from a patch, raised before outer verification
            // succeeded and with no journal left behind, sets fallbackToFull; in practice that is
            // a ValidateOuter mismatch. The finally block keeps the transaction folder while a
            // journal exists, because recovery needs its backups. The retry passes forceFull, so
            // it falls back at most once.
            if (fallbackToFull) { progress("更新包校验失败，正在切换完整修复包", 15); Install(manifest, state, true); }
        }
        /// <summary>
        /// Downloads and checks the launcher archive, which must contain exactly one entry with the
        /// expected executable name. It then starts the helper from the base directory and exits,
        /// leaving the replacement of the running launcher to the helper. An older archive with the
        /// same version name is deleted first.
        /// </summary>
        internal void InstallLauncher(LauncherRelease release)
        {
            if (release == null || release.package == null) throw new InvalidOperationException("启动器需要更新，但版本清单没有提供更新包。");
            Directory.CreateDirectory(Paths.Work);
            string archive = Path.Combine(Paths.Work, "launcher-" + release.version + ".zip");
            if (File.Exists(archive)) File.Delete(archive);
            progress("正在下载启动器更新", 18); Download(release.package, archive); ValidateOuter(archive, release.package);

            using (ZipArchive z = ZipFile.OpenRead(archive)) { if (z.Entries.Count != 1 || z.Entries[0].FullName != "暗影启动器.exe") throw new InvalidDataException("启动器更新包内容无效。"); }
            string helper = Path.Combine(Paths.Base, "暗影更新助手.exe");
            if (!File.Exists(helper)) throw new FileNotFoundException("缺少暗影更新助手.exe，无法安全替换启动器。");
            // Passes the current process id, then the quoted archive path and the quoted base
            // directory.
            ProcessStartInfo psi = new ProcessStartInfo(helper, Process.GetCurrentProcess().Id + " \"" + archive + "\" \"" + Paths.Base + "\"");
            psi.WorkingDirectory = Paths.Base; psi.UseShellExecute = true; Process.Start(psi);
            ExitLauncher();
        }
        private static void ExitLauncher() { System.Windows.Forms.Application.Exit(); }

        /// <summary>
        /// Makes up to three rounds, each trying a direct download and then the system proxy. It
        /// waits 300 ms after the first round and 600 ms after the second. The thrown IOException
        /// carries only the last round's failures.
        /// </summary>
        private void Download(PackageRef package, string destination)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Exception failure = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try { DownloadOnce(package, destination, true); return; }
                catch (Exception direct)
                {
                    progress("直连下载失败，正在切换系统代理…", 24);
                    try { DownloadOnce(package, destination, false); return; }
                    catch (Exception proxied) { failure = new AggregateException(direct, proxied); }
                }
                if (attempt < 2) { progress("下载暂未完成，正在重试同一更新包…", 24); Thread.Sleep(300 * (attempt + 1)); }
            }
            throw new IOException("更新包下载暂不可用，请重试；已保留当前版本。", failure);
        }
        /// <summary>
        /// FileMode.Create truncates whatever an earlier attempt left, so each try starts from
        /// zero. For a 1000-byte package with 500 bytes read, the text shows 50% and the value is
        /// 24+12=36. Nothing is reported when the manifest size is 0 or less.
        /// </summary>
        private void DownloadOnce(PackageRef package, string destination, bool direct)
        {
            HttpWebRequest request = CreateRequest(package.url, 15000, 15000, "AnyingLauncher", direct);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[262144]; long total = 0; int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read); total += read;
                    if (package.size > 0) progress("正在下载更新 " + (total * 100 / package.size) + "%", 24 + (int)Math.Min(25, total * 25 / package.size));
                }
            }
        }
        private static void ValidateOuter(string path, PackageRef package)
        {
            // Size is compared first, so a download of the wrong length fails without being
            // hashed.
            if (new FileInfo(path).Length != package.size) throw new InvalidDataException("下载大小与版本清单不一致。");
            if (!Security.HashEquals(Security.Sha256(path), package.sha256)) throw new InvalidDataException("下载文件 SHA-256 校验失败。");
        }
        /// <summary>
        /// Extracts and checks every file into the stage folder before anything under Paths.Base
        /// changes. It then checks free space, writes the journal, swaps files in and saves the new
        /// state. Any failure after the journal is written is rolled back and rethrown.
        /// </summary>
        private void ApplyArchive(string archivePath, string transaction, LocalState state, ClientRelease release)
        {
            string stage = Path.Combine(transaction, "stage"); string backup = Path.Combine(transaction, "backup");
            Directory.CreateDirectory(stage); Directory.CreateDirectory(backup);
            PackageDocument doc; Dictionary<string, PackageFile> expected = new Dictionary<string, PackageFile>(StringComparer.OrdinalIgnoreCase);
            using (ZipArchive z = ZipFile.OpenRead(archivePath))
            {
                ZipArchiveEntry packageEntry = z.GetEntry("package.json"); if (packageEntry == null) throw new InvalidDataException("更新包缺少 package.json。");
                using (StreamReader r = new StreamReader(packageEntry.Open(), Encoding.UTF8)) doc = new JavaScriptSerializer().Deserialize<PackageDocument>(r.ReadToEnd());
                if (doc == null || doc.schemaVersion != 1 || (doc.kind != "full" && doc.kind != "incremental")) throw new InvalidDataException("更新包格式不受支持。");
                // Declared paths are normalised and compared without regard to case, so two
                // declarations differing only in case count as duplicates.
                foreach (PackageFile f in doc.files ?? new PackageFile[0]) { f.path = Security.SafeRelative(f.path); if (expected.ContainsKey(f.path)) throw new InvalidDataException("更新包声明了重复文件：" + f.path); expected[f.path] = f; }
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Every entry except package.json must be a file under "payload/"; its remaining
                // path must be declared and occur only once. Each extracted file must match its
                // declared size and hash, and afterwards every declared file must have been seen.
                foreach (ZipArchiveEntry entry in z.Entries)
                {
                    if (entry.FullName == "package.json") continue;
                    if (!entry.FullName.StartsWith("payload/", StringComparison.Ordinal) || entry.FullName.EndsWith("/")) throw new InvalidDataException("更新包包含未声明条目：" + entry.FullName);
                    string rel = Security.SafeRelative(entry.FullName.Substring(8)); PackageFile pf; if (!expected.TryGetValue(rel, out pf) || !seen.Add(rel)) throw new InvalidDataException("更新包文件与声明不一致：" + rel);
                    string outPath = Path.Combine(stage, rel.Replace('/', Path.DirectorySeparatorChar)); Directory.CreateDirectory(Path.GetDirectoryName(outPath)); entry.ExtractToFile(outPath, false);
                    if (new FileInfo(outPath).Length != pf.size || !Security.HashEquals(Security.Sha256(outPath), pf.sha256)) throw new InvalidDataException("更新包内部校验失败：" + rel);
                }
                if (seen.Count != expected.Count) throw new InvalidDataException("更新包缺少已声明文件。");
            }
            // Needs the archive size plus twice each file's size on the drive holding Paths.Base.
            // For example, a 100 MB archive with 300 MB of files needs 700 MB. The message adds 1
            // MB after integer division.
            long plannedBytes = new FileInfo(archivePath).Length; foreach (PackageFile pf in expected.Values) plannedBytes += pf.size * 2;
            DriveInfo drive = new DriveInfo(Path.GetPathRoot(Paths.Base)); if (drive.AvailableFreeSpace < plannedBytes) throw new IOException("磁盘空间不足，至少需要 " + (plannedBytes / 1024 / 1024 + 1) + " MB 可用空间。");
            // The old state is copied and the journal written before any file moves, so recovery
            // can always restore or remove the state.
            string stateBackup = Path.Combine(backup, "transaction-state.json"); bool stateExisted = File.Exists(Paths.State); if (stateExisted) File.Copy(Paths.State, stateBackup, true);
            TransactionJournal journal = new TransactionJournal { schemaVersion = 1, backupDirectory = backup, stateExisted = stateExisted, stateBackup = stateBackup, items = new List<JournalItem>() };
            JsonStore.WriteAtomic(Paths.ActiveTransaction, journal);
            try
            {
                int index = 0;
                List<string> deleted = new List<string>();
                foreach (string d in doc.deletedPaths ?? new string[0]) deleted.Add(Security.SafeRelative(d));
                // A full package also deletes every previously managed file it does not contain,
                // so the result matches the package exactly.
                if (doc.kind == "full" && state.managedFiles != null)
                    foreach (string managed in state.managedFiles.Keys) if (!expected.ContainsKey(managed) && !deleted.Contains(managed)) deleted.Add(Security.SafeRelative(managed));
                int total = expected.Count + deleted.Count;
                // Replacements run before deletions. With total 17, progress reaches 58+34 = 92
                // after the last step, and Math.Max avoids division by zero.
                foreach (PackageFile pf in expected.Values) { ReplaceOne(pf.path, stage, backup, journal); progress("正在安装文件", 58 + ((++index)*34/Math.Max(1,total))); }
                foreach (string rel in deleted) { BackupDelete(rel, backup, journal); progress("正在清理旧文件", 58 + ((++index) * 34 / Math.Max(1, total))); }
                // A full package starts a new file table. An incremental one copies the old table,
                // removes deleted paths and then overwrites changed records.
                Dictionary<string, FileRecord> next = doc.kind == "full" ? new Dictionary<string, FileRecord>(StringComparer.OrdinalIgnoreCase) : new Dictionary<string, FileRecord>(state.managedFiles ?? new Dictionary<string, FileRecord>(), StringComparer.OrdinalIgnoreCase);
                foreach (string rel in deleted) next.Remove(rel);
                foreach (PackageFile pf in expected.Values) next[pf.path] = new FileRecord { size = pf.size, sha256 = pf.sha256 };
                state.clientVersion = doc.targetClientVersion; state.resourceVersion = doc.targetResourceVersion; state.managedFiles = next; state.schemaVersion = 1;
                // The state is saved only after every file has moved. Deleting the journal
                // afterwards is what commits the update, so a crash before that deletion is rolled
                // back on the next start.
                JsonStore.WriteAtomic(Paths.State, state);
                File.Delete(Paths.ActiveTransaction);
            }
            catch { RecoverInterruptedTransaction(); throw; }
        }
        /// <summary>
        /// Rewrites the whole journal atomically after each new item and before the caller moves
        /// the file. That way the journal covers every move that may have happened.
        /// </summary>
        private static void Record(TransactionJournal journal, string relative, bool hadOriginal) { journal.items.Add(new JournalItem { path = relative, hadOriginal = hadOriginal }); JsonStore.WriteAtomic(Paths.ActiveTransaction, journal); }
        /// <summary>
        /// Moves the existing target into the backup folder, then moves the staged file into place.
        /// File.Move does not overwrite, so the target must be gone first.
        /// </summary>
        private static void ReplaceOne(string relative, string stage, string backup, TransactionJournal journal)
        {
            string rel = relative.Replace('/', Path.DirectorySeparatorChar); string source = Path.Combine(stage, rel); string target = Path.Combine(Paths.Base, rel); string backupPath = Path.Combine(backup, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target)); bool existed = File.Exists(target);
            Record(journal, relative, existed);
            if (existed) { Directory.CreateDirectory(Path.GetDirectoryName(backupPath)); File.Move(target, backupPath); }
            File.Move(source, target);
        }
        /// <summary>
        /// A missing target is skipped without a journal entry. Otherwise the file is moved into
        /// the backup folder rather than deleted, so a rollback can put it back.
        /// </summary>
        private static void BackupDelete(string relative, string backup, TransactionJournal journal)
        {
            string rel = relative.Replace('/', Path.DirectorySeparatorChar); string target = Path.Combine(Paths.Base, rel); if (!File.Exists(target)) return; string backupPath = Path.Combine(backup, rel);
            Record(journal, relative, true); Directory.CreateDirectory(Path.GetDirectoryName(backupPath)); File.Move(target, backupPath);
        }
    }
}
