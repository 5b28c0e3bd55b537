/*
 * Property bags that JavaScriptSerializer maps to and from JSON; the lowercase property names are
 * the JSON keys. ReleaseManifest has two roles: as the outer envelope it carries only
 * signedPayload and signature, and as the decoded payload it carries the launcher and client
 * releases. LocalState records the installed versions and a size and hash for each managed path.
 * PackageDocument lists the files a package writes and the paths it deletes. TransactionJournal
 * records, for each touched path, whether an original existed, together with the backup directory
 * and the prior state file.
 */
using System.Collections.Generic;

namespace AnyingLauncher {
 /// <summary>
 /// Describes one downloadable file by its URL, expected size and SHA-256 digest.
 /// </summary>
 internal sealed class PackageRef { public string url { get; set; } public long size { get; set; } public string sha256 { get; set; } }
 /// <summary>
 /// Names the client and resource versions that this patch package starts from.
 /// </summary>
 internal sealed class PatchRef { public string fromClientVersion { get; set; } public string fromResourceVersion { get; set; } public PackageRef package { get; set; } }
 internal sealed class LauncherRelease { public string version { get; set; } public string minimumVersion { get; set; } public string updatePolicy { get; set; } public PackageRef package { get; set; } }
 /// <summary>
 /// Besides the full package, patches offers alternative packages, each keyed by the versions it
 /// starts from.
 /// </summary>
 internal sealed class ClientRelease { public string version { get; set; } public string resourceVersion { get; set; } public string versionTicket { get; set; } public string minimumVersion { get; set; } public string updatePolicy { get; set; } public string[] notes { get; set; } public PackageRef fullPackage { get; set; } public PatchRef[] patches { get; set; } }
 internal sealed class ManifestSignature { public string algorithm { get; set; } public string keyId { get; set; } public string value { get; set; } }
 internal sealed class ReleaseManifest { public int schemaVersion { get; set; } public string product { get; set; } public string publishedAt { get; set; } public LauncherRelease launcher { get; set; } public ClientRelease client { get; set; } public string signedPayload { get; set; } public ManifestSignature signature { get; set; } }
 internal sealed class MaintenanceStatus { public bool active { get; set; } public string message { get; set; } }
 internal sealed class ServiceStatus { public string product { get; set; } public MaintenanceStatus maintenance { get; set; } }
 internal sealed class LaunchConfig { public string manifestUrl { get; set; } public string statusUrl { get; set; } public string host { get; set; } public int port { get; set; } public string title { get; set; } public string javaPath { get; set; } public string classPath { get; set; } public string mainClass { get; set; } }
 /// <summary>
 /// managedFiles maps a path string to the size and hash recorded for it.
 /// </summary>
 internal sealed class LocalState { public int schemaVersion { get; set; } public string launcherVersion { get; set; } public string clientVersion { get; set; } public string resourceVersion { get; set; } public Dictionary<string, FileRecord> managedFiles { get; set; } }
 internal sealed class FileRecord { public long size { get; set; } public string sha256 { get; set; } }
 /// <summary>
 /// kind, targetClientVersion and targetResourceVersion describe the result of the package. files
 /// lists content to write and deletedPaths lists entries to remove.
 /// </summary>
 internal sealed class PackageDocument { public int schemaVersion { get; set; } public string kind { get; set; } public string targetClientVersion { get; set; } public string targetResourceVersion { get; set; } public PackageFile[] files { get; set; } public string[] deletedPaths { get; set; } }
 internal sealed class PackageFile { public string path { get; set; } public long size { get; set; } public string sha256 { get; set; } }
 /// <summary>
 /// hadOriginal tells whether the path held a file before the transaction, which determines whether
 /// a backup exists for it.
 /// </summary>
 internal sealed class JournalItem { public string path { get; set; } public bool hadOriginal { get; set; } }
 /// <summary>
 /// stateExisted and stateBackup capture the local state file separately from the items list.
 /// </summary>
 internal sealed class TransactionJournal { public int schemaVersion { get; set; } public string backupDirectory { get; set; } public bool stateExisted { get; set; } public string stateBackup { get; set; } public List<JournalItem> items { get; set; } }
}
