/*
 * Runs the program's built-in self-test. Run makes a unique scratch folder under Data.Home, checks
 * version rules, catalog validation, hashing, signatures, downloads and settings inline, then
 * calls the grouped test methods in a fixed order, and they all share that folder. Every check
 * goes through Assert, which counts into the static assertions field and throws on the first
 * failure, or through Reject, which expects its action to throw. Fixtures are built on disk (ZIP
 * files, config files, a registry key, a cached catalog bundle) and passed to ArchiveSupport,
 * ConfigStorage, Policy, Feed, Detector, VariantDetection and Installer. The outcome and the count
 * are written to test-results.json next to the executable, and Run returns 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
namespace SolvoNia {
internal static class SelfTest {
/// <summary>
/// Counts every Assert call, including the one that fails, so the saved result shows how far the
/// run got; Reject adds to it through Assert.
/// </summary>
static int assertions;
/// <summary>
/// Splits a command line the way Windows does, so TestArguments can check Data.Quote output against
/// it; the array it returns is allocated by the system and released with LocalFree.
/// </summary>
[DllImport("shell32.dll", SetLastError = true)] static extern IntPtr CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string commandLine, out int count);
[DllImport("kernel32.dll")] static extern IntPtr LocalFree(IntPtr memory);
/// <summary>
/// Writes a ZIP fixture with one entry per name. A name ending in a slash becomes an empty
/// directory entry, and every other name gets the text "payload " plus its name, so no file entry
/// is empty. File.Create overwrites an earlier fixture at the same path, which lets the unsafe-name
/// loop reuse bad.zip.
/// </summary>
static void ZipFixture(string path, params string[] names) {
using (FileStream stream = File.Create(path))
using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create)) {
foreach (var name in names) {
ZipArchiveEntry entry = zip.CreateEntry(name);
if (!name.EndsWith("/")) using (StreamWriter w = new StreamWriter(entry.Open())) w.Write("payload " + name);
}
}
}
/// <summary>
/// Checks ZIP handling in layers: inspection counts and path rules, extraction into a work folder,
/// merging into a target folder under each existing-file strategy, cancellation, and a ZIP that
/// wraps an installer started by Installer.Run.
/// </summary>
static void TestArchives(string dir) {
string zip = Path.Combine(dir, "folder.zip");
ZipFixture(zip, "Settings/base.ini", "Settings/sub/data.txt", "empty/");
ArchiveInfo info = ArchiveSupport.Inspect(zip);
// The fixture holds two files and one explicit directory entry, so the test expects exactly 1
// directory; the Settings and sub folders implied by the file paths are not counted.
Assert(info.files.Count == 2 && info.directories.Count == 1 && info.expandedBytes > 0, "ZIP contents and expanded size inspected");
string work = ArchiveSupport.WorkFolder();
// The work folder is removed in finally, so a failed check leaves no extracted files behind.
try {
ArchiveSupport.Extract(zip, work, null, CancellationToken.None);
Assert(File.Exists(Path.Combine(work, "Settings", "sub", "data.txt")) && Directory.Exists(Path.Combine(work, "empty")), "ZIP structure and empty directories preserved");
} finally { ArchiveSupport.RemoveWorkFolder(work); }
// Each name tries a different way out of the target: parent steps, a rooted path, a step back
// after a subfolder, a drive-style colon and a reserved device name. Inspect must throw for every
// one of them.
foreach (var unsafeName in new[] { "../outside.txt", "/absolute.txt", "a/../../outside.txt", "a:file.txt", "CON.txt" }) {
string bad = Path.Combine(dir, "bad.zip"); ZipFixture(bad, unsafeName);
Reject(() => ArchiveSupport.Inspect(bad), "unsafe archive path rejected: " + unsafeName);
}
// A.txt and a.txt would land on the same file on a case-insensitive file system, so inspection
// must refuse the pair.
string duplicate = Path.Combine(dir, "duplicate.zip"); ZipFixture(duplicate, "A.txt", "a.txt");
Reject(() => ArchiveSupport.Inspect(duplicate), "case-insensitive ZIP duplicates rejected");
// The entry named folder has no trailing slash, so it is a file, while folder/file.txt needs a
// directory with the same name.
string conflict = Path.Combine(dir, "conflict.zip"); ZipFixture(conflict, "folder", "folder/file.txt");
Reject(() => ArchiveSupport.Inspect(conflict), "ZIP file-directory collision rejected");
string link = Path.Combine(dir, "link.zip");
// Only the external attributes of this empty entry are set; the assertion below treats them as a
// link, which Inspect must refuse.
using (FileStream stream = File.Create(link)) using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create)) archive.CreateEntry("link").ExternalAttributes = unchecked((int)0xA1FF0000);
Reject(() => ArchiveSupport.Inspect(link), "ZIP symlink rejected");
// The file holds four bytes only, and Inspect must throw on it.
string truncated = Path.Combine(dir, "truncated.zip"); File.WriteAllBytes(truncated, new byte[] { 0x50, 0x4B, 0x03, 0x04 });
Reject(() => ArchiveSupport.Inspect(truncated), "truncated ZIP rejected");
// The artifact points at the valid folder.zip through a file URL, with its real hash and size; the
// false flag validates it as local, as Policy.Validate does in Run, which lets a file URL pass.
ConfigFile config = new ConfigFile { kind = "zip-folder", artifact = new Artifact { fileName = "folder.zip", url = new Uri(zip).AbsoluteUri, sha256 = Data.FileHash(zip), sizeBytes = new FileInfo(zip).Length }, targetDirectory = "%LOCALAPPDATA%", targetFileName = "folder", existingFile = "skip" };
ConfigStorage.Validate(config, false);
string target = Path.Combine(dir, "zip-target");
// The target already holds Settings/base.ini with user text at the same relative path as a ZIP
// file, and that overlap is what counts as a conflict.
Directory.CreateDirectory(Path.Combine(target, "Settings"));
File.WriteAllText(Path.Combine(target, "Settings", "base.ini"), "user setting");
Assert(ConfigStorage.HasConflictsAt(config, zip, target), "ZIP conflict detects existing matching file");
string nonConflict = Path.Combine(dir, "zip-no-conflict");
Directory.CreateDirectory(nonConflict);
File.WriteAllText(Path.Combine(nonConflict, "unrelated.txt"), "unrelated");
// Only files that would be overwritten count, so a target folder that exists with unrelated
// content is not a conflict.
Assert(!ConfigStorage.HasConflictsAt(config, zip, nonConflict), "existing ZIP target folder alone is not a conflict");
Assert(ConfigStorage.TargetFolder(config) == ConfigStorage.Target(config), "ZIP completion opens unpacked folder");
// With existingFile set to skip, one of the two ZIP files is already present and the other is new;
// the test expects 1 in each of the first two counts and the user's base.ini left untouched.
int[] zipCounts = ConfigStorage.ApplyFolderAt(config, zip, target, false, null, CancellationToken.None);
Assert(zipCounts[0] == 1 && zipCounts[1] == 1 && File.ReadAllText(Path.Combine(target, "Settings", "base.ini")) == "user setting", "ZIP folder merges while preserving existing files");
Assert(Directory.Exists(Path.Combine(target, "empty")), "ZIP folder retains empty directories");
// After the merge both ZIP files exist in the target, so the backup strategy replaces both and
// must leave two .bak files.
config.existingFile = "backup"; ConfigStorage.ApplyFolderAt(config, zip, target, false, null, CancellationToken.None);
Assert(Directory.GetFiles(target, "*.bak", SearchOption.AllDirectories).Length == 2, "ZIP replacement backs up each existing file");
// The token is cancelled before the call, so ApplyFolderAt must throw, and the target folder must
// not be created.
CancellationTokenSource cancel = new CancellationTokenSource(); cancel.Cancel();
Reject(() => ConfigStorage.ApplyFolderAt(config, zip, Path.Combine(dir, "cancelled-folder"), false, null, cancel.Token), "ZIP extraction cancellable");
Assert(!Directory.Exists(Path.Combine(dir, "cancelled-folder")), "cancelled ZIP makes no target folder");
// Builds a ZIP whose setup.exe is a copy of PackageFixture.exe from the program folder, plus two
// support files; the marker path is passed as the installer's only argument.
string installerZip = Path.Combine(dir, "installer.zip"), marker = Path.Combine(dir, "package-marker.txt");
using (FileStream stream = File.Create(installerZip))
using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create)) {
ZipArchiveEntry entry = archive.CreateEntry("payload/setup.exe");
using (Stream writer = entry.Open()) using (FileStream source = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PackageFixture.exe"))) source.CopyTo(writer);
foreach (string name in new[] { "data.cab", "InstallerSupport.dat" })
using (StreamWriter writer = new StreamWriter(archive.CreateEntry("payload/" + name).Open())) writer.Write(name + " fixture");
}
// Describes a zip-installer whose entry point is an exe inside the archive, with 0 as the only
// accepted exit code.
Release installerRelease = new Release { version = "1.0.0", enabled = true, status = "available", channel = "stable", platform = "windows", architecture = "any", artifact = new Artifact { fileName = "installer.zip", url = new Uri(installerZip).AbsoluteUri, sha256 = Data.FileHash(installerZip), sizeBytes = new FileInfo(installerZip).Length }, installation = new Install { type = "zip-installer", entryPoint = "payload/setup.exe", entryType = "exe-installer", requiresElevation=false, arguments = new[] { marker }, successExitCodes=new[]{0} }, detection = new Detection { type = "registry", registryKey = "ZipFixture" } };
Policy.ValidateRelease(installerRelease, false);
// Run is awaited synchronously, and the test expects 0 from the fixture run.
Assert(Installer.Run(installerRelease, installerZip, null, CancellationToken.None).GetAwaiter().GetResult() == 0, "ZIP fixture process completes");
string[] marked = File.ReadAllLines(marker);
Assert(marked.Length == 3 && marked[1] == "data.cab fixture" && marked[2] == "InstallerSupport.dat fixture", "ZIP installer sees CAB and DAT in working directory");
Assert(File.Exists(Path.Combine(marked[0], "data.cab")), "ZIP work files retained for potential child processes");
// Work files stay after the run, so the test removes the parent of the folder named on the first
// marker line itself.
ArchiveSupport.RemoveWorkFolder(Path.GetDirectoryName(marked[0]));
// Reusing the validated release with a parent-step entry point must make validation fail.
installerRelease.installation.entryPoint = "../outside.exe";
Reject(() => Policy.ValidateRelease(installerRelease, false), "invalid ZIP entrypoint rejected");
}
/// <summary>
/// Checks a single-file configuration: hash-checked download and offline reuse, token path
/// resolution, then how ApplyAt treats an existing target under skip, ask and backup. The order
/// matters because each step works on the file the previous step left.
/// </summary>
static void TestConfigs(string dir) {
string source = Path.Combine(dir, "configuration.xml"), target = Path.Combine(dir, "target", "configuration.xml");
File.WriteAllText(source, "configuration payload");
ConfigFile file = new ConfigFile { artifact = new Artifact { fileName = "config-test.xml", url = new Uri(source).AbsoluteUri, sha256 = Data.FileHash(source), sizeBytes = new FileInfo(source).Length }, targetDirectory = "%LOCALAPPDATA%\\TelbeLioConfigTest", targetFileName = "configuration.xml", existingFile = "skip" };
ConfigStorage.Validate(file, false);
var feed = new Feed(new Settings(), new UserState()); feed.Current = new LoadedCatalog { Remote = false };
// The first download copies the file URL into the cache; once Current.Cached is set, the second
// call must return the same cached path.
string cached = feed.DownloadArtifact(file.artifact, new Progress<DownloadStatus>(), CancellationToken.None, true).GetAwaiter().GetResult();
Assert(Feed.Matches(cached, file.artifact), "configuration download hash verified"); feed.Current.Cached = true;
Assert(feed.DownloadArtifact(file.artifact, new Progress<DownloadStatus>(), CancellationToken.None, true).GetAwaiter().GetResult() == cached, "cached config available offline");
Assert(ConfigStorage.ResolveDirectory("%DOCUMENTS%\\Shure\\Exclusions").EndsWith(Path.Combine("Shure","Exclusions")), "Documents resolves without hardcoded user");
Reject(() => ConfigStorage.ResolveDirectory("%APPDATA%\\..\\..\\..\\Windows"), "target cannot escape token root");
// Trace: the first ApplyAt copies into an empty target and returns true. After the target is
// rewritten, skip returns false and keeps it, and ask without approval returns false. Ask with
// approval replaces it and leaves one .bak, and backup replaces it again and leaves a second.
Assert(ConfigStorage.ApplyAt(file, source, target, false), "configuration copied");
File.WriteAllText(target, "user config");
Assert(!ConfigStorage.ApplyAt(file, source, target, false) && File.ReadAllText(target) == "user config", "existing configuration preserved by default");
file.existingFile = "ask";
Assert(!ConfigStorage.ApplyAt(file, source, target, false), "ask requires explicit approval");
Assert(ConfigStorage.ApplyAt(file, source, target, true) && Directory.GetFiles(Path.GetDirectoryName(target), "*.bak").Length == 1, "confirmed replacement creates backup");
File.WriteAllText(target, "another user config");
file.existingFile = "backup";
Assert(ConfigStorage.ApplyAt(file, source, target, false) && Directory.GetFiles(Path.GetDirectoryName(target), "*.bak").Length == 2, "backup strategy preserves each replaced file");
// The source no longer matches the recorded sha256, so ApplyAt must throw, and the target keeps
// the payload that the backup step copied there.
File.WriteAllText(source, "tampered");
Reject(() => ConfigStorage.ApplyAt(file, source, target, false), "tampered config rejected");
Assert(File.ReadAllText(target) == "configuration payload", "failed copy preserves target");
// A file name with a parent step must fail validation even though the directory is a valid token
// path.
file.targetFileName = "../outside.xml";
Reject(() => ConfigStorage.Validate(file, false), "configuration target filename traversal rejected");
}
/// <summary>
/// Checks how two variants of one app are told apart when both detect the same executable. A marker
/// XML file decides which variant is installed by containing or excluding a label, and it can also
/// supply the version.
/// </summary>
static void TestVariants(string dir) {
string config = Path.Combine(dir, "Copyright.xml");
string exe = Assembly.GetExecutingAssembly().Location;
// Both releases point at this running assembly, so the file check alone matches both and only the
// marker rules separate them. Standard excludes the label, while the other variant requires it and
// reads its version from the marker text.
Release standard = new Release { variant = "Standard", version = "5.4.0", enabled = true, status = "available", platform = "windows", architecture = "any", channel = "stable", detection = new Detection { type = "file", path = exe, versionSource = "fileVersion", markerPath = config, markerExcludes = "LEDTEK" } };
Release ledtek = new Release { variant = "LEDTEK", version = "1.0.0", enabled = true, status = "available", platform = "windows", architecture = "any", channel = "stable", detection = new Detection { type = "file", path = exe, versionSource = "fileVersion", markerVersionSource = "copyrightVersion", markerPath = config, markerContains = "LEDTEK" } };
AppEntry app = new AppEntry { id = "nova-test", defaultVariant = "Standard", recommendedVersion = "5.4.0", recommendedVersions = new Dictionary<string, string> { { "Standard", "5.4.0" }, { "LEDTEK", "1.0.0" } }, releases = new List<Release> { standard, ledtek } };
// The marker label with V1.0 yields 1.0.0 for the labelled variant and hides the standard release.
File.WriteAllText(config, "<CopyRightInfo><Version>(LEDTEK V1.0)</Version></CopyRightInfo>");
Assert(Detector.Find(app, standard) == null, "LEDTEK excludes standard detection");
Assert(Detector.Find(app, ledtek).Version == "1.0.0", "LEDTEK copyright version parsed");
Assert(VariantDetection.InstalledRelease(app) == ledtek, "only installed variant selected");
// Switch is true for a release of a variant other than the installed one, and false for the
// installed variant itself.
Assert(VariantDetection.Switch(app, standard) && !VariantDetection.Switch(app, ledtek), "switch distinguished from same-variant update");
Assert(Policy.Recommended(app, "LEDTEK") == ledtek && Policy.Recommended(app, null) == standard, "independent variant recommendations");
Assert(Policy.Legacy(app, "Standard").Count == 0, "LEDTEK is not legacy Standard");
// A plain four-part version without the label flips detection to the standard release.
File.WriteAllText(config, "<CopyRightInfo><Version>5.4.4.6</Version></CopyRightInfo>");
Assert(Detector.Find(app, standard) != null && Detector.Find(app, ledtek) == null, "standard excludes LEDTEK detection");
// Unparseable XML must not be read as either variant.
File.WriteAllText(config, "<broken>");
Assert(Detector.Find(app, standard) == null && Detector.Find(app, ledtek) == null, "malformed marker does not guess variant");
File.Delete(config);
// When the marker is missing, the standard release, which only excludes the label, still matches.
Assert(Detector.Find(app, standard) != null && Detector.Find(app, ledtek) == null, "missing marker does not claim LEDTEK");
// Worked: V1.2.3 gives 1.2.3, and V2.7 is padded to 2.7.0. A custom pattern joins its three groups
// 4, 5 and 6 as 4.5.6. An invalid pattern such as [ returns null instead of throwing.
Assert(VariantDetection.Version("(LEDTEK V1.2.3)", null) == "1.2.3", "future LEDTEK patch version");
Assert(VariantDetection.Version("unknown", null) == null, "unknown label remains unknown");
Assert(VariantDetection.Version("OtherVendor Pro V2.7", null) == "2.7.0", "arbitrary vendor version");
Assert(VariantDetection.Version("Release 4-5-6", @"(\d+)-(\d+)-(\d+)") == "4.5.6", "custom version pattern");
Assert(VariantDetection.Version("1.0", "[") == null, "invalid version pattern fails safely");
File.WriteAllText(config, "<Product><Edition>Custom V3.2</Edition></Product>");
// With markerXPath set, the text of that node, here Custom V3.2, comes back through the out
// parameter.
standard.detection.markerXPath = "/Product/Edition";
string custom;
Assert(VariantDetection.Matches(standard.detection, out custom) && custom == "Custom V3.2", "arbitrary XML node");
}
/// <summary>
/// Checks the parsing of registry command strings and which actions each app state allows. Eligible
/// takes the UI's German action names for install, update and uninstall.
/// </summary>
static void TestAppActions() {
// Surrounding quotes and a trailing ,0 icon index are stripped; an .ico path gives null.
Assert(Detector.IconExecutable("\"C:\\Program Files\\ShowCueBeast\\ShowCueBeast.exe\",0") == "C:\\Program Files\\ShowCueBeast\\ShowCueBeast.exe", "registered executable path");
Assert(Detector.IconExecutable("C:\\Program Files\\App\\App.exe,0") == "C:\\Program Files\\App\\App.exe", "unquoted display icon path");
Assert(Detector.IconExecutable("C:\\icon.ico,0") == null, "icon is not executable");
// The quotes keep the space in the executable name together, so the split yields exactly the path
// and one argument.
string[] uninstall = Detector.SplitCommand("\"C:\\Program Files\\App\\Uninstall App.exe\" /allusers");
Assert(uninstall.Length == 2 && uninstall[1] == "/allusers" && uninstall[0].EndsWith("Uninstall App.exe"), "uninstall argument parsing");
Release release = new Release { version = "2.0.0", enabled = true, status = "available", channel = "stable", platform = "windows", architecture = "any" };
Assert(AppActions.Eligible("Installieren", release, null, false), "install missing app");
Assert(!AppActions.Eligible("Aktualisieren", release, null, false), "update excludes missing app");
Assert(AppActions.Eligible("Aktualisieren", release, new Installed { Version = "1.0.0" }, false), "update old app");
Assert(!AppActions.Eligible("Aktualisieren", release, new Installed { Version = "2.0.0" }, false), "update excludes current app");
Assert(!AppActions.Eligible("Aktualisieren", release, new Installed { Version = "1.0.0" }, true), "batch respects version pin");
Assert(!AppActions.Eligible("Aktualisieren", release, new Installed { Version = "unknown" }, false), "batch excludes unknown version");
Assert(!AppActions.Eligible("Installieren", release, new Installed { Version = "1.0.0" }, false), "install excludes installed app");
Assert(!AppActions.Eligible("Deinstallieren", release, null, false), "uninstall excludes missing app");
// CanOpen requires the executable to exist on disk.
Assert(!AppActions.CanOpen(new Installed { Executable = "C:\\missing-hub-test.exe" }), "open excludes missing binary");
}
/// <summary>
/// Checks Policy.Legacy, the list of older releases offered besides the recommended 2.0.0.
/// </summary>
static void TestLegacy() {
Func<string,Release> release=(version)=>new Release{version=version,enabled=true,status="available",channel="stable",platform="windows",architecture="any"};
AppEntry app=new AppEntry{id="legacy-test",enabled=true,recommendedVersion="2.0.0",releases=new List<Release>{release("2.0.0"),release("1.9.0"),release("1.10.0"),release("3.0.0")}};
Release withdrawn=release("1.8.0"); withdrawn.status="withdrawn"; app.releases.Add(withdrawn);
Release beta=release("1.7.0"); beta.channel="beta"; app.releases.Add(beta);
var legacy=Policy.Legacy(app,null); Assert(legacy.Count==2,"legacy excludes current, newer, beta and withdrawn releases");
Assert(legacy[0].version=="1.10.0" && legacy[1].version=="1.9.0","legacy numeric ordering");
// A second 1.10.0 release must not add an entry.
app.releases.Add(release("1.10.0")); Assert(Policy.Legacy(app,null).Count==2,"legacy versions are unique");
app.enabled=false; Assert(Policy.Legacy(app,null).Count==0,"disabled apps have no installable legacy releases");
}
/// <summary>
/// Quotes each value with Data.Quote, lets Windows split test.exe plus the result, and requires
/// exactly two arguments, the second equal to the input. The values cover empty text, spaces,
/// quotes, backslashes before quotes, a trailing backslash and non-ASCII text.
/// </summary>
static void TestArguments() {
string[] values={"", "a b", "a\"b", "a\\\"b", "C:\\Program Files\\test\\", "a\\\\\"b", "évent ü"};
foreach (string expected in values) {
int count; IntPtr pointer=CommandLineToArgvW("test.exe "+Data.Quote(expected),out count);
// The array holds string pointers, and the one at offset IntPtr.Size is the second argument.
try { Assert(count==2 && Marshal.PtrToStringUni(Marshal.ReadIntPtr(pointer,IntPtr.Size))==expected,"Windows argument roundtrip: "+expected); }
finally { LocalFree(pointer); }
}
}
/// <summary>
/// Writes a real per-user uninstall entry and checks that Detector.Find reads its name, version,
/// icon and uninstall command; the key is removed in finally even when a check fails.
/// </summary>
static void TestRegistryDetection() {
// A name unique to the run keeps this entry apart from real uninstall entries and from other runs.
string name="SolvoNia Test "+Guid.NewGuid().ToString("N"), key="Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\"+name;
using (Microsoft.Win32.RegistryKey entry=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key)) { entry.SetValue("DisplayName",name); entry.SetValue("DisplayVersion","2.1.0.7"); entry.SetValue("DisplayIcon","\"C:\\Apps\\Test App\\App.exe\",0"); entry.SetValue("UninstallString","\"C:\\Apps\\Test App\\unins000.exe\" /SILENT"); }
try {
// The display name is searched in upper case, so matching must ignore case.
Release release=new Release{detection=new Detection{type="registry",displayName=name.ToUpperInvariant()}}; AppEntry app=new AppEntry{releases=new List<Release>{release}};
Installed found=Detector.Find(app,release);
Assert(found!=null && found.Version=="2.1.0+build.7" && found.Executable=="C:\\Apps\\Test App\\App.exe" && found.UninstallExecutable=="C:\\Apps\\Test App\\unins000.exe" && found.UninstallArguments.Length==1 && found.UninstallArguments[0]=="/SILENT","uninstall entry detected by display name");
// An exact versionMap entry replaces the normalized version.
release.detection.versionMap=new Dictionary<string,string>{{"2.1.0.7","2.1.0"}};
Assert(Detector.Find(app,release).Version=="2.1.0","uninstall entry version mapped");
// A searched name longer than the stored one finds nothing.
Assert(Detector.Find(app,new Release{detection=new Detection{type="registry",displayName=name+" Other"}})==null,"unmatched display name not installed");
} finally { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key,false); }
}
/// <summary>
/// Loads a catalog through a fresh Feed with empty user state, blocking on the task.
/// </summary>
static LoadedCatalog LoadCatalog(Settings settings) { return new Feed(settings,new UserState()).Load(CancellationToken.None).GetAwaiter().GetResult(); }
/// <summary>
/// Checks the embedded catalog, a local catalog file, refusal of a local file that breaks a rule,
/// and fallback to a signed cached bundle when the remote URL cannot be reached.
/// </summary>
static void TestCatalogLoad(string dir) {
Assert(!LoadCatalog(new Settings()).Remote,"embedded catalog loads and validates");
string local=Path.Combine(dir,"catalog.json");
File.WriteAllText(local,"{\"schemaVersion\":2,\"apps\":[{\"id\":\"local-app\",\"name\":\"Local App\",\"releases\":[]}]}");
LoadedCatalog loaded=LoadCatalog(new Settings{catalogUrl=local});
Assert(!loaded.Remote && loaded.Catalog.apps[0].id=="local-app","local catalog file loads");
// The id now contains a space and capitals, and the test expects Load to refuse it.
File.WriteAllText(local,"{\"schemaVersion\":2,\"apps\":[{\"id\":\"Local App\",\"name\":\"Local App\",\"releases\":[]}]}");
Reject(()=>LoadCatalog(new Settings{catalogUrl=local}),"local catalog breaking a rule refused");
// A port that was free a moment ago: the download fails and the last verified copy is used.
System.Net.Sockets.TcpListener listener=new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback,0); listener.Start(); int port=((System.Net.IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
// The cache folder is named by the hash of the UTF-8 URL, which is where the test expects Feed to
// look for this URL's last copy.
string url="https://127.0.0.1:"+port+"/catalog.json", cache=Path.Combine(Data.Home,"catalog-cache",Data.Hash(Encoding.UTF8.GetBytes(url)));
byte[] bytes=Encoding.UTF8.GetBytes("{\"schemaVersion\":2,\"apps\":[{\"id\":\"cached-app\",\"name\":\"Cached App\",\"releases\":[]}]}");
// Two temporary 2048-bit keys: one signs the cached bundle, and the other is a key the settings
// will not trust. Setting PersistKeyInCsp to false keeps them out of the key store.
using (RSACryptoServiceProvider signer=new RSACryptoServiceProvider(2048)) using (RSACryptoServiceProvider other=new RSACryptoServiceProvider(2048)) try {
signer.PersistKeyInCsp=false; other.PersistKeyInCsp=false;
// The bundle stores the catalog bytes and their SHA-256 RSA signature in Base64, together with the
// time of retrieval.
Data.Save(Path.Combine(cache,"bundle.json"),new Dictionary<string,string>{{"catalog",Convert.ToBase64String(bytes)},{"signature",Convert.ToBase64String(signer.SignData(bytes,CryptoConfig.MapNameToOID("SHA256")))},{"retrieved",DateTime.UtcNow.ToString("o")}});
LoadedCatalog offline=LoadCatalog(new Settings{catalogUrl=url,catalogSignatureUrl=url+".sig",trustedCatalogKeys=new[]{signer.ToXmlString(false)}});
Assert(offline.Cached && offline.Catalog.apps[0].id=="cached-app","verified cached catalog used offline");
// The same cache checked against a different public key must be refused, not used.
Reject(()=>LoadCatalog(new Settings{catalogUrl=url,catalogSignatureUrl=url+".sig",trustedCatalogKeys=new[]{other.ToXmlString(false)}}),"cached catalog of an untrusted key refused");
} finally { Directory.Delete(cache,true); }
}
/// <summary>
/// Throws on the first false value, so the remaining checks of the run are skipped; the counter is
/// raised before the throw.
/// </summary>
static void Assert(bool value, string name) { assertions++; if (!value) throw new Exception("Test fehlgeschlagen: " + name); }
/// <summary>
/// Any exception thrown by the action counts as a rejection, and an action that returns normally
/// fails the check.
/// </summary>
static void Reject(Action action, string name) { bool rejected=false; try { action(); } catch { rejected=true; } Assert(rejected,name); }
/// <summary>
/// Entry point of the self-test: it returns 0 when every check passes and 1 after the first
/// failure, writes test-results.json in both cases, and deletes the scratch folder in finally.
/// </summary>
public static int Run() {
string dir = Path.Combine(Data.Home, "tests-" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(dir);
try {
// Worked: 0.15.10 beats 0.15.2 by number, a release beats its rc, rc.10 beats rc.2, build metadata
// is ignored, and leading zeros make a version invalid.
Assert(Versions.Compare("0.15.10","0.15.2")>0,"numeric versions"); Assert(Versions.Compare("1.0.0","1.0.0-rc.2")>0,"prerelease"); Assert(Versions.Compare("1.0.0-rc.10","1.0.0-rc.2")>0,"numeric prerelease");
Assert(Versions.Compare("1.0.0+build1","1.0.0+build2")==0,"build metadata"); Assert(!Versions.Valid("01.0.0"),"leading zeros"); Assert(!Versions.Valid("1.0.0-01"),"prerelease leading zeros");
Assert(Versions.NormalizeInstalled("1.2.3.0")=="1.2.3","Windows version"); Assert(Data.Quote("a b")=="\"a b\"","argument quoting"); Assert(Data.Quote("C:\\test\\")=="\"C:\\test\\\\\"","trailing slash quoting");
// The installer fixture is plain text; here it is only downloaded and hashed, never run.
byte[] bytes=Encoding.UTF8.GetBytes("installer-test-not-executable"); string file=Path.Combine(dir,"test.exe"); File.WriteAllBytes(file,bytes);
Artifact artifact=new Artifact{fileName="test.exe",url=new Uri(file).AbsoluteUri,sha256=Data.Hash(bytes),sizeBytes=bytes.Length};
Release release=new Release{version="1.0.0",enabled=true,status="available",channel="stable",platform="windows",architecture="any",artifact=artifact,installation=new Install{type="exe-installer",arguments=new string[0], requiresElevation=false,successExitCodes=new[]{0}},detection=new Detection{type="registry",displayName="Hub Test App"}};
AppEntry app=new AppEntry{id="test-app",name="Test App",enabled=true,recommendedVersion="1.0.0",releases=new List<Release>{release}};
Catalog catalog=new Catalog{schemaVersion=2,apps=new List<AppEntry>{app}}; Policy.Validate(catalog,false);
Assert(Policy.Recommended(app,null)==release,"recommended release");
// Validating as remote must refuse the same catalog, because its artifact uses a file URL.
Reject(()=>Policy.Validate(catalog,true),"remote catalog rejects file URL");
// Appending changes both hash and size, and rewriting the original bytes restores the fixture for
// the download checks below.
Assert(Feed.Matches(file,artifact),"hash and size"); File.AppendAllText(file,"changed"); Assert(!Feed.Matches(file,artifact),"tampered installer"); File.WriteAllBytes(file,bytes);
// Each change is undone right after its Reject, so the next check starts from a valid catalog.
catalog.apps.Add(app); Reject(()=>Policy.Validate(catalog,false),"duplicate app"); catalog.apps.RemoveAt(1);
catalog.schemaVersion=3; Reject(()=>Policy.Validate(catalog,false),"unsupported schema"); catalog.schemaVersion=2;
app.recommendedVersion="2.0.0"; Reject(()=>Policy.Validate(catalog,false),"missing recommendation"); app.recommendedVersion="1.0.0";
using (RSACryptoServiceProvider rsa=new RSACryptoServiceProvider(2048)) {
rsa.PersistKeyInCsp=false; string signature=Convert.ToBase64String(rsa.SignData(bytes,CryptoConfig.MapNameToOID("SHA256"))); Feed.Verify(bytes,signature,new[]{rsa.ToXmlString(false)});
Reject(()=>Feed.Verify(Encoding.UTF8.GetBytes("tampered"),signature,new[]{rsa.ToXmlString(false)}),"invalid catalog signature");
Reject(()=>Feed.Verify(bytes,signature,new string[0]),"no trusted key");
}
// Current names the local file as its source, and Download returns the path of the cached copy.
Feed feed=new Feed(new Settings(),new UserState()); feed.Current=new LoadedCatalog{Catalog=catalog,Source=file};
string cached=feed.Download(release,new Progress<DownloadStatus>(),CancellationToken.None).GetAwaiter().GetResult(); Assert(Feed.Matches(cached,artifact),"local download");
// With Cached set the same path must come back; once the cached copy is deleted, Download must
// fail.
feed.Current.Cached=true; Assert(feed.Download(release,new Progress<DownloadStatus>(),CancellationToken.None).GetAwaiter().GetResult()==cached,"offline cached installer");
// The token is cancelled before Download starts, so the call must throw.
CancellationTokenSource cancellation=new CancellationTokenSource(); cancellation.Cancel();
Reject(()=>feed.Download(release,new Progress<DownloadStatus>(),cancellation.Token).GetAwaiter().GetResult(),"cancel download");
File.Delete(cached); Reject(()=>feed.Download(release,new Progress<DownloadStatus>(),CancellationToken.None).GetAwaiter().GetResult(),"offline missing installer");
Assert(!Policy.AllowedPortablePath("C:\\Windows\\test.exe"),"portable path restriction");
// Save and Load round-trip a pin through JSON on disk.
Data.Save(Path.Combine(dir,"state.json"),new UserState{pins=new Dictionary<string,string>{{"test-app","1.0.0"}}}); Assert(Data.Load<UserState>(Path.Combine(dir,"state.json"),null).pins["test-app"]=="1.0.0","settings roundtrip");
// User state that carries source, signature and key fields must not change a feed built from fixed
// Settings.
UserState overrideAttempt=Data.Read<UserState>("{\"source\":\"https://invalid.example/override.json\",\"signatureUrl\":\"https://invalid.example/sig\",\"keys\":[\"untrusted\"]}");
Feed hardened=new Feed(new Settings{catalogUrl="https://fixed.example/catalog.json",catalogSignatureUrl="https://fixed.example/catalog.json.sig",trustedCatalogKeys=new[]{"compiled-key"}},overrideAttempt);
Assert(hardened.Source=="https://fixed.example/catalog.json","user settings cannot override fixed feed"); Assert(hardened.SignatureUrl=="https://fixed.example/catalog.json.sig" && hardened.Keys[0]=="compiled-key","fixed signature and trust key");
Assert(Versions.NormalizeInstalled("8.1.6.159")=="8.1.6+build.159", "Windows build preserved as metadata");
Assert(Versions.Compare(Versions.NormalizeInstalled("8.1.6.159"),"8.1.6")==0, "Lake build matches release version");
Assert(!Versions.Valid(Versions.NormalizeInstalled("unknown")), "unknown remains unknown");
Detection mapped=new Detection{type="file",path="test",versionMap=new Dictionary<string,string>{{"5.4.2101.2901","5.4.0"}}}; AppEntry mappedApp=new AppEntry{releases=new List<Release>{new Release{detection=mapped}}};
Assert(Detector.ResolveVersion(mappedApp,mapped,"5.4.2101.2901")=="5.4.0", "Nova internal version maps to product version");
Assert(Detector.ResolveVersion(mappedApp,mapped,"5.4.2200.1")==null, "unmapped internal version stays unknown");
// A detection without its own map still uses the map of another release that detects the same
// path, while a different path falls back to plain normalization.
Detection sharedMap=new Detection{type="file",path="test"}; Assert(Detector.ResolveVersion(mappedApp,sharedMap,"5.4.2101.2901")=="5.4.0", "mapping shared across releases");
Assert(Detector.ResolveVersion(mappedApp,new Detection{type="file",path="other"},"8.1.6.159")=="8.1.6+build.159", "mapping scoped to detection identity");
// Once two releases map the same raw version to 5.4.0 and to 5.5.0, the answer is null.
mappedApp.releases.Add(new Release{detection=new Detection{type="file",path="test",versionMap=new Dictionary<string,string>{{"5.4.2101.2901","5.5.0"}}}}); Assert(Detector.ResolveVersion(mappedApp,mapped,"5.4.2101.2901")==null, "conflicting mapping stays unknown");
// The grouped tests run after the inline checks and share dir; the files they leave in it are
// removed by the finally block.
TestArchives(dir);
TestConfigs(dir);
TestVariants(dir);
TestAppActions();
TestLegacy();
TestArguments();
TestRegistryDetection();
TestCatalogLoad(dir);
// An anonymous object records the result and the number of checks made.
Data.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-results.json"),new{passed=true,assertions});
return 0;
} catch(Exception error){ Data.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"test-results.json"),new{passed=false,assertions,error=error.ToString()}); return 1; }
finally { Directory.Delete(dir,true); }
}
}
}
