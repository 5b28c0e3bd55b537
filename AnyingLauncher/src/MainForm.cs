using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace AnyingLauncher
{
    internal sealed class MainForm : Form
    {
        internal static readonly string LauncherVersion = typeof(MainForm).Assembly.GetName().Version.ToString(3);
        internal readonly Label status = new Label { Left = 16, Top = 16, Width = 448, Height = 40, Text = "正在准备…" };
        internal readonly ProgressBar bar = new ProgressBar { Left = 16, Top = 60, Width = 448, Height = 20 };
        internal readonly Button start = new Button { Left = 344, Top = 92, Width = 120, Height = 32, Text = "开始游戏", Enabled = false };
        internal readonly Button repair = new Button { Left = 216, Top = 92, Width = 120, Height = 32, Text = "修复客户端", Enabled = false };
        private LaunchConfig readyConfig;
        private ReleaseManifest readyManifest;

        internal MainForm()
        {
            Text = "暗影启动器"; ClientSize = new Size(480, 140); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            Controls.AddRange(new Control[] { status, bar, start, repair });
            Shown += delegate { Run(false); };
            start.Click += delegate { StartGame(); };
            repair.Click += delegate { Run(true); };
        }

        /// <summary>
        /// The check runs off the UI thread so the window keeps painting; its reports are marshalled
        /// back through Ui.
        /// </summary>
        private void Run(bool forceRepair)
        {
            start.Enabled = false; repair.Enabled = false;
            new Thread(() => { try { Check(forceRepair); } catch (Exception ex) { Report(Describe(ex), 0); } Ui(() => repair.Enabled = true); }) { IsBackground = true }.Start();
        }

        internal void Check(bool forceRepair)
        {
            // A transaction left by an interrupted update is rolled back before anything reads the
            // installed files or version.json.
            UpdateEngine.RecoverInterruptedTransaction();
            LaunchConfig config = JsonStore.Read<LaunchConfig>(Paths.Config);
            Ui(() => Text = config.title);
            // FetchManifest escapes the versions, so a first install starts from empty strings
            // rather than null.
            LocalState state = File.Exists(Paths.State) ? JsonStore.Read<LocalState>(Paths.State) : new LocalState { schemaVersion = 1, clientVersion = "", resourceVersion = "" };
            state.launcherVersion = LauncherVersion;
            Report("正在检查服务状态", 2);
            ServiceStatus service = null;
            // A status that cannot be read does not stop the launch; only a maintenance notice
            // does.
            try
            {
                using (WebResponse response = UpdateEngine.CreateRequest(config.statusUrl, 8000, 15000, "AnyingLauncher/" + LauncherVersion, true).GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) service = JsonStore.Parse<ServiceStatus>(reader.ReadToEnd());
            }
            catch (Exception) { }
            if (service != null && service.maintenance != null && service.maintenance.active) { Report(service.maintenance.message, 0); return; }
            Report("正在获取版本清单", 5);
            ReleaseManifest manifest;
            try { manifest = new UpdateEngine(Report).FetchManifest(config, state); }
            catch (Exception) when (File.Exists(Paths.CachedManifest)) { manifest = UpdateEngine.LoadCachedManifest(); }
            Prepare(config, state, manifest, forceRepair);
        }

        /// <summary>
        /// Everything after the verified manifest, so that tests can begin behind the signature
        /// check.
        /// </summary>
        internal void Prepare(LaunchConfig config, LocalState state, ReleaseManifest manifest, bool forceRepair)
        {
            UpdateEngine engine = new UpdateEngine(Report);
            LauncherRelease launcher = manifest.launcher;
            // A required launcher update, or one below the minimum version, runs without asking.
            // InstallLauncher hands over to the helper and ends the launcher.
            if (launcher.version != LauncherVersion && (launcher.updatePolicy == "required" || Below(LauncherVersion, launcher.minimumVersion) || Ask("发现启动器新版本 " + launcher.version + "，是否现在更新？")))
            {
                engine.InstallLauncher(launcher);
                return;
            }
            ClientRelease client = manifest.client;
            bool valid = engine.VerifyInstalledFiles(state);
            bool due = forceRepair || !valid || client.version != state.clientVersion || client.resourceVersion != state.resourceVersion;
            // Repairs, broken files, required updates and versions below the minimum are installed
            // without asking; an optional update can be declined and the installed client is used.
            if (due && (forceRepair || !valid || client.updatePolicy == "required" || Below(state.clientVersion, client.minimumVersion) || Ask("发现客户端新版本 " + client.version + "，是否现在更新？\n\n" + String.Join("\n", client.notes ?? new string[0]))))
                engine.Install(manifest, state, UpdateEngine.RequiresFullPackage(forceRepair, valid));
            readyConfig = config; readyManifest = manifest;
            Report("客户端已就绪，版本 " + state.clientVersion, 100);
            Ui(() => start.Enabled = true);
        }

        private void StartGame()
        {
            // Path.Combine keeps a rooted javaPath as it is and puts a relative one under Paths.Base.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Paths.Base, readyConfig.javaPath), String.Format("-cp \"{0}\" {1} {2} {3} {4}", readyConfig.classPath, readyConfig.mainClass, readyConfig.host, readyConfig.port, readyManifest.client.versionTicket));
            psi.WorkingDirectory = Paths.Base; psi.UseShellExecute = false;
            try { Process.Start(psi); Close(); }
            catch (Exception ex) { status.Text = ex.Message; }
        }

        /// <summary>
        /// FetchManifest and Download keep the direct and proxied errors in an AggregateException;
        /// their messages are shown too, so that a refused signature is not hidden behind the
        /// connection message.
        /// </summary>
        private static string Describe(Exception ex)
        {
            AggregateException inner = ex.InnerException as AggregateException;
            return inner == null ? ex.Message : ex.Message + " " + String.Join(" ", inner.InnerExceptions.Select(e => e.Message).Distinct());
        }
        private static bool Below(string version, string minimum) { Version installed, required; return Version.TryParse(version, out installed) && Version.TryParse(minimum, out required) && installed < required; }
        private bool Ask(string question) { bool yes = false; Ui(() => yes = MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes); return yes; }
        private void Report(string text, int percent) { Ui(() => { status.Text = text; bar.Value = Math.Max(0, Math.Min(100, percent)); }); }
        private void Ui(Action action) { if (InvokeRequired) Invoke(action); else action(); }
    }
}
