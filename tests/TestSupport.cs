/*
 * Test fixtures shared by the launcher tests. TestServer serves byte arrays over HTTP on the
 * loopback address and records each path asked for, on a background thread. Install writes the
 * launch config, installed files and version.json into Paths.Base, builds manifests and zip
 * packages, and clears that folder between tests. Sizes and SHA-256 hashes all come from
 * Install.Hash over the same bytes, so version.json records, manifest package references and
 * package.json entries agree with the files unless a test changes them on purpose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Every test works in Paths.Base, the test assembly's folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AnyingLauncher.Tests
{
    /// <summary>
    /// Serves files from memory on 127.0.0.1 and records the paths asked for.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        /// <summary>
        /// Listens only on the Url prefix built in the constructor.
        /// </summary>
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Keys are request paths without the leading slash, e.g. "status.json" for Url +
        /// "status.json".
        /// </summary>
        internal readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Appended under a lock on the listener thread; tests read it after their calls return.
        /// </summary>
        internal readonly List<string> Requested = new List<string>();
        internal readonly string Url;

        internal TestServer()
        {
            // Port 0 lets the system choose a free port; the probe is stopped at once so the
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/"; probe.Stop();
            // HttpListener prefixes must end in "/", which Url does.
            listener.Prefixes.Add(Url); listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, which ends this thread.
                try { context = listener.GetContext(); } catch (Exception) { return; }
                // "/full.zip" becomes "full.zip", the form used as a key in Files.
                string path = context.Request.Url.AbsolutePath.TrimStart('/');
                byte[] body;
                lock (Requested) Requested.Add(path);
                // A known path gets its bytes with a matching Content-Length; any other path gets
                // an empty 404.
                if (Files.TryGetValue(path, out body)) { context.Response.ContentLength64 = body.Length; context.Response.OutputStream.Write(body, 0, body.Length); }
                else context.Response.StatusCode = 404;
                // Closing the response sends it and frees the connection for the next request.
                context.Response.Close();
            }
        }

        /// <summary>Serves the bytes under name and returns the manifest's PackageRef for them.</summary>
        internal string Serve(string name, byte[] bytes)
        {
            // A second call with the same name replaces the bytes served.
            Files[name] = bytes;
            // Doubled braces are literal braces in String.Format; e.g. for 3 bytes under
            // "full.zip" the result is {"url":"<Url>full.zip","size":3,"sha256":"<hash>"}.
            return String.Format("{{\"url\":\"{0}{1}\",\"size\":{2},\"sha256\":\"{3}\"}}", Url, name, bytes.Length, Install.Hash(bytes));
        }

        public void Dispose() { listener.Close(); }
    }

    internal static class Install
    {
        /// <summary>
        /// Used as versionTicket in every manifest from Manifest, and expected as the last launch
        /// argument.
        /// </summary>
        internal const string Ticket = "ticket-0123456789abcdefghij";

        internal static void Reset()
        {
            // Deletes the data and work folders and the files the tests create; File.Delete does
            // not throw when a file is missing, so a clean folder is fine.
            foreach (string dir in new[] { "data", Paths.Work }) { string full = Path.Combine(Paths.Base, dir); if (Directory.Exists(full)) Directory.Delete(full, true); }
            foreach (string file in new[] { "client.zip", "version.json", "launch-config.json", "fake-java", "java-args.txt" }) File.Delete(Path.Combine(Paths.Base, file));
        }

        internal static string Full(string relative) { return Path.Combine(Paths.Base, relative); }
        internal static string Read(string relative) { return File.ReadAllText(Full(relative)); }
        /// <summary>
        /// Creates the parent folder first so nested paths such as data/a.txt can be written.
        /// </summary>
        internal static void Write(string relative, string text) { Directory.CreateDirectory(Path.GetDirectoryName(Full(relative))); File.WriteAllText(Full(relative), text); }
        /// <summary>Waits up to ten seconds for a file that another process writes, then reads it.</summary>
        internal static string WaitFor(string path)
        {
            // Polls every 100 ms, 100 times at most; the extra 200 ms gives the writer time to
            // finish after the file appears. If it never appears, ReadAllText throws.
            for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            return File.ReadAllText(path);
        }
        /// <summary>
        /// Lowercase hex without dashes: 64 characters for any input.
        /// </summary>
        internal static string Hash(byte[] bytes) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }

        internal static LaunchConfig Config(TestServer server)
        {
            // Both URLs point at the test server; javaPath is relative, so StartGame resolves it
            // under Paths.Base.
            Write("launch-config.json", "{\"manifestUrl\":\"" + server.Url + "manifest.json\",\"statusUrl\":\"" + server.Url + "status.json\",\"host\":\"127.0.0.1\",\"port\":7000,\"title\":\"暗影\",\"javaPath\":\"fake-java\",\"classPath\":\"client.zip\",\"mainClass\":\"AnyingGameClient\"}");
            return JsonStore.Read<LaunchConfig>(Paths.Config);
        }

        /// <summary>
        /// Writes the files of an installed client and its version.json, as a finished update leaves
        /// them, and returns that state.
        /// </summary>
        internal static LocalState Installed(string version, params string[] pathsAndTexts)
        {
            StringBuilder records = new StringBuilder();
            // Arguments come in pairs of path and text, so an odd count runs past the end of the
            // array.
            for (int i = 0; i < pathsAndTexts.Length; i += 2)
            {
                Write(pathsAndTexts[i], pathsAndTexts[i + 1]);
                byte[] bytes = Encoding.UTF8.GetBytes(pathsAndTexts[i + 1]);
                // A comma goes before each record but the first, giving a valid JSON object of
                // path to size and hash.
                records.AppendFormat("{0}\"{1}\":{{\"size\":{2},\"sha256\":\"{3}\"}}", i == 0 ? "" : ",", pathsAndTexts[i], bytes.Length, Hash(bytes));
            }
            // resourceVersion is "r" plus the version, the same rule Manifest and Package use, so
            // a matching manifest finds no resource change.
            Write("version.json", "{\"schemaVersion\":1,\"clientVersion\":\"" + version + "\",\"resourceVersion\":\"r" + version + "\",\"managedFiles\":{" + records + "}}");
            return JsonStore.Read<LocalState>(Paths.State);
        }

        /// <summary>
        /// A manifest as ManifestTrust hands it on once the signature checks out: parsed by
        /// JsonStore.Parse and passed through ValidateManifest.
        /// </summary>
        internal static ReleaseManifest Manifest(string clientVersion, string policy, string fullPackage, string patches = "[]", string launcher = "{\"version\":\"1.0.0\"}")
        {
            // {1} appears twice, so client version "3" gives resourceVersion "r3"; launcher,
            // fullPackage and patches are inserted as raw JSON.
            ReleaseManifest manifest = JsonStore.Parse<ReleaseManifest>(String.Format("{{\"schemaVersion\":1,\"product\":\"anying\",\"launcher\":{0},\"client\":{{\"version\":\"{1}\",\"resourceVersion\":\"r{1}\",\"versionTicket\":\"{2}\",\"updatePolicy\":\"{3}\",\"fullPackage\":{4},\"patches\":{5}}}}}", launcher, clientVersion, Ticket, policy, fullPackage, patches));
            // Validated here so tests get a manifest in the same state that Prepare receives after
            // FetchManifest.
            UpdateEngine.ValidateManifest(manifest);
            return manifest;
        }

        /// <summary>
        /// An update package: package.json declaring each file, the files under payload/, and an
        /// entry that package.json does not declare when undeclared is given.
        /// </summary>
        internal static byte[] Package(string kind, string version, string[] deletedPaths, string[] pathsAndTexts, string undeclared = null)
        {
            MemoryStream buffer = new MemoryStream();
            // The archive must be disposed before ToArray so that its central directory is written
            // to the buffer.
            using (ZipArchive zip = new ZipArchive(buffer, ZipArchiveMode.Create))
            {
                List<string> files = new List<string>();
                for (int i = 0; i < pathsAndTexts.Length; i += 2)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(pathsAndTexts[i + 1]);
                    // Each declared file records its path without the payload/ prefix, while the
                    // entry itself is stored under payload/.
                    files.Add(String.Format("{{\"path\":\"{0}\",\"size\":{1},\"sha256\":\"{2}\"}}", pathsAndTexts[i], bytes.Length, Hash(bytes)));
                    Entry(zip, "payload/" + pathsAndTexts[i], bytes);
                }
                // One byte stored outside package.json's file list, for tests that expect the
                // package to be refused.
                if (undeclared != null) Entry(zip, undeclared, new byte[1]);
                // An empty deletedPaths gives [] rather than [""], since the quotes are only added
                // when there is at least one path.
                Entry(zip, "package.json", Encoding.UTF8.GetBytes(String.Format("{{\"schemaVersion\":1,\"kind\":\"{0}\",\"targetClientVersion\":\"{1}\",\"targetResourceVersion\":\"r{1}\",\"files\":[{2}],\"deletedPaths\":[{3}]}}", kind, version, String.Join(",", files), deletedPaths.Length == 0 ? "" : "\"" + String.Join("\",\"", deletedPaths) + "\"")));
            }
            // MemoryStream.ToArray still works after the archive has closed the stream.
            return buffer.ToArray();
        }

        internal static void Entry(ZipArchive zip, string name, byte[] bytes) { using (Stream stream = zip.CreateEntry(name).Open()) stream.Write(bytes, 0, bytes.Length); }

        /// <summary>Raises the button's Click as a mouse click does, through its wired handlers.</summary>
        internal static void Click(Button button) { typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(button, new object[] { EventArgs.Empty }); }
    }
}
