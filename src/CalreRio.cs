/*
 * Installs a panel extension, shipped as a zip resource inside this assembly, into CEP extension
 * folders, behind a single-instance entry point. Program reads its switches, takes a named mutex
 * and hands it to the main window. InstallerCore supplies the steps: GetInstallTargets lists where
 * to install, ScanInstalledCopies finds existing copies, ExtractEmbeddedExtensionTo and
 * WriteTargetMarker lay down a copy, and VerifyExtensionInstall checks it. The marker text written
 * into an install is read back by the scan as the copy's TargetLabel. MigrateLegacyCaptinoAuth
 * finds old logins through ScanInstalledCopies, so it has to run before RemoveExistingCopies
 * deletes those folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;

namespace CalreRio
{
    /// <summary>
    /// P/Invoke declarations used by InstallBundledFonts to add fonts to the running session and
    /// announce the change to open windows.
    /// </summary>
    internal static class NativeMethods
    {
        public const uint WM_FONTCHANGE = 0x001D;
        public const uint SMTO_ABORTIFHUNG = 0x0002;
        /// <summary>
        /// Windows treats this handle value as every top-level window, so one message reaches them
        /// all.
        /// </summary>
        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);

        /// <summary>
        /// Returns the number of fonts added; InstallBundledFonts treats zero as failure.
        /// </summary>
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        public static extern int AddFontResourceW(string lpFileName);

        /// <summary>
        /// Used instead of SendMessage so a window that is not responding cannot block the
        /// installer; with SMTO_ABORTIFHUNG the call gives up on hung windows.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr SendMessageTimeout(
            IntPtr hWnd,
            uint Msg,
            UIntPtr wParam,
            IntPtr lParam,
            uint fuFlags,
            uint uTimeout,
            out UIntPtr lpdwResult);
    }

    /// <summary>
    /// One place the extension can go: the bundle folder is created under CepRoot. The shared
    /// per-user entry leaves PremiereDir and ExecutablePath null and Year at 0.
    /// </summary>
    internal sealed class PremiereTarget
    {
        public string Id;
        public string Label;
        public string ShortLabel;
        public string CepRoot;
        public string PremiereDir;
        public string ExecutablePath;
        /// <summary>
        /// Parsed from the install folder name, for example 2024 from "Adobe Premiere Pro 2024";
        /// sorting on it puts the newest first.
        /// </summary>
        public int Year;
        public bool RequiresAdmin;
        public bool Recommended;
        public int SortOrder;
    }

    /// <summary>
    /// An extension folder found on disk. Version stays "0.0.0" when its manifest cannot be read,
    /// and TargetLabel stays null when it has no marker file.
    /// </summary>
    internal sealed class InstalledCopy
    {
        public string Path;
        public string Label;
        /// <summary>
        /// The trimmed marker text, which is the full Label of the target the copy was installed
        /// for.
        /// </summary>
        public string TargetLabel;
        public string CepRoot;
        public string Version;
        public bool RequiresAdmin;
    }

    /// <summary>
    /// UpdateRequired is set only when the server sends a minimumVersion above the running version;
    /// DownloadPage is null when the server omits it.
    /// </summary>
    internal sealed class RemoteVersionInfo
    {
        public string Version;
        public bool UpdateAvailable;
        public bool UpdateRequired;
        public string DownloadPage;
    }

    /// <summary>
    /// Also the return type of ReadManifest, which fills only Version and Runtime;
    /// VerifyExtensionInstall adds Path and FileCount.
    /// </summary>
    internal sealed class VerifyResult
    {
        public string Path;
        public string Version;
        public string Runtime;
        public int FileCount;
    }

    internal static class Program
    {
        /// <summary>
        /// Takes the single-instance mutex that MainInstallerForm releases before it relaunches
        /// itself elevated, then opens the window with the --auto-action and --self-test-gui
        /// switches.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Stays null unless --auto-action is followed by a value; a trailing --auto-action
            // with nothing after it, and any unknown argument, are ignored.
            string autoAction = null;
            bool selfTestGui = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--auto-action" && i + 1 < args.Length)
                {
                    // The pre-increment consumes the value so the loop does not test it as a
                    // switch.
                    autoAction = args[++i];
                }
                else if (args[i] == "--self-test-gui")
                {
                    selfTestGui = true;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Not owned at creation, so ownership comes only from the wait below. Waiting five
            // seconds gives an instance that has just released the mutex time to exit.
            Mutex mutex = new Mutex(false, "CalreRio.ValnorioInstaller");
            bool owned;
            try
            {
                owned = mutex.WaitOne(5000);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex means the previous owner ended without releasing it; the wait
                // still grants ownership, so it is treated as acquired.
                owned = true;
            }
            if (!owned)
            {
                MessageBox.Show("Valnorio Installer is already running.", "Valnorio");
                return;
            }
            Application.Run(new MainInstallerForm(mutex, autoAction, selfTestGui));
            // Keeps the mutex reachable until the message loop ends, so it cannot be finalized and
            // its handle closed while the window is open.
            GC.KeepAlive(mutex);
        }
    }

    internal static class InstallerCore
    {
        /// <summary>
        /// Name of the folder created under each CEP root; the scan looks for exactly this folder
        /// name.
        /// </summary>
        public const string BundleId = "ir.torlalio.valnorio.premiere";
        private const string PackageResource = "Valnorio.package.zip";
        private const string ManifestEntry = "CSXS/manifest.xml";
        private const string MarkerFile = "valnorio-target.txt";
        private const string LegacyAuthFile = "captino-auth.json";
        private const string DefaultReleaseInfoUrl = "https://product-site.example/valnorio/release.json";

        public static bool HasEmbeddedPackage()
        {
            // GetManifestResourceStream yields null for a missing resource, and a using block
            // accepts null, so this answers without throwing.
            using (Stream s = OpenResource(PackageResource))
            {
                return s != null;
            }
        }

        public static string GetEmbeddedPackageVersion()
        {
            // Call HasEmbeddedPackage first: with no resource the stream is null and ZipArchive
            // throws.
            using (ZipArchive zip = new ZipArchive(OpenResource(PackageResource)))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // Names are compared after backslashes become slashes, so archives made with
                    // either separator match.
                    if (EntryName(entry) == ManifestEntry)
                    {
                        using (Stream s = entry.Open())
                        {
                            // Returns the empty string, not null, when the root element has no
                            // ExtensionBundleVersion.
                            return ReadManifest(s).Version;
                        }
                    }
                }
            }
            throw new InvalidDataException("The embedded package has no " + ManifestEntry + ".");
        }

        public static Icon LoadEmbeddedIcon()
        {
            try
            {
                using (Stream s = OpenResource("Valnorio.icon.ico"))
                {
                    // A missing resource gives a null stream, which the Icon constructor rejects;
                    // that failure and a bad icon both end in the catch and return null.
                    return new Icon(s);
                }
            }
            catch
            {
                return null;
            }
        }

        public static Image LoadEmbeddedLogo()
        {
            try
            {
                using (Stream s = OpenResource("Valnorio.logo.png"))
                using (Image img = Image.FromStream(s))
                {
                    // Copied into a new Bitmap because an image loaded from a stream needs that
                    // stream to stay open, and this one is disposed at the end of the block.
                    return new Bitmap(img);
                }
            }
            catch
            {
                return null;
            }
        }

        public static void ExtractEmbeddedExtensionTo(string dest)
        {
            // Existing files are overwritten, but files already in dest that the package lacks are
            // left in place.
            Directory.CreateDirectory(dest);
            using (ZipArchive zip = new ZipArchive(OpenResource(PackageResource)))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string name = EntryName(entry);
                    // Entries ending in a slash are directory entries and carry no data.
                    if (name.Length == 0 || name.EndsWith("/")) continue;
                    string file = Path.Combine(dest, name.Replace('/', Path.DirectorySeparatorChar));
                    // Parent folders are created for each file because archives do not always
                    // contain directory entries.
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    entry.ExtractToFile(file, true);
                }
            }
        }

        /// <summary>
        /// The shared per-user tier comes first, then one Program Files target per Premiere Pro
        /// found, newest first. bestPremiereExe is the newest Premiere's executable, else null.
        /// </summary>
        public static List<PremiereTarget> GetInstallTargets(out string bestPremiereExe)
        {
            List<PremiereTarget> targets = new List<PremiereTarget>();
            targets.Add(new PremiereTarget
            {
                Id = "appdata-shared",
                Label = "All Premiere versions (AppData — No Admin, recommended)",
                ShortLabel = "All Premiere versions",
                CepRoot = UserCepRoot(),
                Recommended = true
            });
            bestPremiereExe = null;

            string adobeDir = Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles"), "Adobe");
            // With no Adobe folder, only the shared per-user target is returned.
            if (!Directory.Exists(adobeDir)) return targets;
            List<PremiereTarget> found = new List<PremiereTarget>();
            foreach (string dir in Directory.GetDirectories(adobeDir, "Adobe Premiere Pro *"))
            {
                int year;
                string exe = Path.Combine(dir, "Adobe Premiere Pro.exe");
                // The text after the prefix must parse as a whole number: "Adobe Premiere Pro
                // 2024" gives 2024, while "Adobe Premiere Pro 2024 Beta" fails the parse and is
                // skipped, as is any folder without the executable.
                if (!int.TryParse(Path.GetFileName(dir).Substring("Adobe Premiere Pro ".Length), out year) || !File.Exists(exe)) continue;
                found.Add(new PremiereTarget
                {
                    Id = "premiere-" + year,
                    Label = "Premiere Pro " + year + " only (Program Files — Admin)",
                    ShortLabel = "Premiere Pro " + year,
                    CepRoot = Path.Combine(dir, "CEP", "extensions"),
                    PremiereDir = dir,
                    ExecutablePath = exe,
                    Year = year,
                    RequiresAdmin = true
                });
            }
            // Descending by year, so found[0] is the newest: 2023, 2025, 2024 sorts to 2025, 2024,
            // 2023.
            found.Sort(delegate(PremiereTarget a, PremiereTarget b) { return b.Year.CompareTo(a.Year); });
            if (found.Count > 0) bestPremiereExe = found[0].ExecutablePath;
            targets.AddRange(found);
            return targets;
        }

        /// <summary>
        /// Looks in the per-user CEP folder, the all-users one and each Premiere's own. Only the
        /// per-user copy can be removed without admin rights.
        /// </summary>
        public static List<InstalledCopy> ScanInstalledCopies()
        {
            string bestExe;
            List<InstalledCopy> copies = new List<InstalledCopy>();
            List<PremiereTarget> roots = GetInstallTargets(out bestExe);
            // GetInstallTargets always returns at least the shared entry at index 0, so index 1 is
            // valid and the all-users root is checked second, before the per-version folders.
            roots.Insert(1, new PremiereTarget
            {
                ShortLabel = "All users (Common Files)",
                CepRoot = Path.Combine(Environment.GetEnvironmentVariable("CommonProgramFiles(x86)"), "Adobe", "CEP", "extensions"),
                RequiresAdmin = true
            });
            foreach (PremiereTarget root in roots)
            {
                string dir = Path.Combine(root.CepRoot, BundleId);
                if (!Directory.Exists(dir)) continue;
                InstalledCopy copy = new InstalledCopy
                {
                    Path = dir,
                    Label = root.ShortLabel,
                    CepRoot = root.CepRoot,
                    Version = "0.0.0",
                    RequiresAdmin = root.RequiresAdmin
                };
                // Any manifest read or parse error, or an empty version attribute, leaves the
                // "0.0.0" placeholder.
                try
                {
                    using (Stream s = File.OpenRead(Path.Combine(dir, "CSXS", "manifest.xml")))
                    {
                        string version = ReadManifest(s).Version;
                        if (version.Length > 0) copy.Version = version;
                    }
                }
                catch { }
                string marker = Path.Combine(dir, MarkerFile);
                if (File.Exists(marker)) copy.TargetLabel = File.ReadAllText(marker).Trim();
                copies.Add(copy);
            }
            return copies;
        }

        /// <summary>
        /// Compares dotted versions part by part as numbers, so 1.10.0 is newer than 1.9.2. A
        /// missing or non-numeric part counts as 0.
        /// </summary>
        public static bool VersionLessThan(string a, string b)
        {
            // Example: "1.10.0" against "1.9.2" ties at 1, then 10 against 9 returns false. "1.2"
            // against "1.2.1" reaches the third part as 0 against 1 and returns true. Equal
            // versions fall through to false.
            string[] pa = a.Split('.');
            string[] pb = b.Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int x = 0;
                int y = 0;
                // A failed TryParse sets its out value to 0, which is how a non-numeric part such
                // as "2-beta" counts as 0.
                if (i < pa.Length) int.TryParse(pa[i], out x);
                if (i < pb.Length) int.TryParse(pb[i], out y);
                if (x != y) return x < y;
            }
            return false;
        }

        public static List<Process> GetRunningPremiereProcesses()
        {
            // The name has no ".exe"; an empty list means nothing matched.
            return new List<Process>(Process.GetProcessesByName("Adobe Premiere Pro"));
        }

        /// <summary>
        /// Asks each Premiere to close its main window, then polls the process list until none is
        /// left or the time is up.
        /// </summary>
        public static bool ClosePremiereGracefully(int timeoutMs)
        {
            foreach (Process p in GetRunningPremiereProcesses())
            {
                // CloseMainWindow only posts a close request, so Premiere may still show a save
                // prompt; a process that throws is skipped.
                try { p.CloseMainWindow(); } catch { }
            }
            Stopwatch watch = Stopwatch.StartNew();
            // Returns true at once when nothing is running; otherwise checks every 200 ms, about
            // 50 checks for a 10000 ms timeout.
            while (GetRunningPremiereProcesses().Count > 0)
            {
                if (watch.ElapsedMilliseconds >= timeoutMs) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public static bool IsElevated()
        {
            // Under UAC an administrator's unelevated token reports false, because the
            // Administrators group in that token is deny-only.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Older Captino builds kept the saved login inside the extension folder. It is copied to
        /// the per-user Valnorio data folder before the old copies are removed, unless a login is
        /// already there.
        /// </summary>
        public static void MigrateLegacyCaptinoAuth(Action<string> log)
        {
            string saved = Path.Combine(Environment.GetEnvironmentVariable("APPDATA"), "Valnorio", "auth.json");
            // An existing saved login is never overwritten.
            if (File.Exists(saved)) return;
            // The first legacy file in scan order wins: per-user, then all-users, then newest
            // Premiere first.
            foreach (InstalledCopy copy in ScanInstalledCopies())
            {
                string legacy = Path.Combine(copy.Path, LegacyAuthFile);
                if (!File.Exists(legacy)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(saved));
                File.Copy(legacy, saved);
                log("Migrated saved Captino login from " + copy.Path);
                return;
            }
        }

        /// <summary>
        /// Continues after a failure and returns the paths it could not delete, an empty list when
        /// all succeeded. A folder already gone is still logged as removed.
        /// </summary>
        public static List<string> RemoveExistingCopies(List<InstalledCopy> copies, Action<string> log)
        {
            List<string> failed = new List<string>();
            foreach (InstalledCopy copy in copies)
            {
                try
                {
                    if (Directory.Exists(copy.Path)) Directory.Delete(copy.Path, true);
                    log("Removed " + copy.Path);
                }
                catch (Exception ex)
                {
                    log("Could not remove " + copy.Path + ": " + ex.Message);
                    failed.Add(copy.Path);
                }
            }
            return failed;
        }

        public static void WriteTargetMarker(string dest, PremiereTarget target)
        {
            // Overwrites any earlier marker; ScanInstalledCopies reads this text back as
            // TargetLabel.
            File.WriteAllText(Path.Combine(dest, MarkerFile), target.Label);
        }

        public static VerifyResult VerifyExtensionInstall(string dest, string expectedVersion)
        {
            string manifest = Path.Combine(dest, "CSXS", "manifest.xml");
            if (!File.Exists(manifest))
            {
                throw new InvalidOperationException("Verification failed: no manifest at " + manifest);
            }
            VerifyResult result;
            using (Stream s = File.OpenRead(manifest))
            {
                result = ReadManifest(s);
            }
            // Exact string match, unlike VersionLessThan, so "1.2" does not match "1.2.0".
            if (result.Version != expectedVersion)
            {
                throw new InvalidOperationException("Verification failed: found v" + result.Version + ", expected v" + expectedVersion + ".");
            }
            result.Path = dest;
            // Counts every file under dest at any depth, including the marker file if it was
            // written first.
            result.FileCount = Directory.GetFiles(dest, "*", SearchOption.AllDirectories).Length;
            return result;
        }

        /// <summary>
        /// Copies each bundled font to the per-user fonts folder, registers it for the user and
        /// adds it to the session, then broadcasts WM_FONTCHANGE once. A font that fails is logged
        /// and skipped.
        /// </summary>
        public static void InstallBundledFonts(string extensionPath, Action<string> log)
        {
            // The per-user fonts folder, so no admin rights are needed.
            string fontsDir = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"), "Microsoft", "Windows", "Fonts");
            Directory.CreateDirectory(fontsDir);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts"))
            {
                // Scans the whole extracted tree; only .ttf and .otf files are used, compared
                // case-insensitively.
                foreach (string font in Directory.GetFiles(extensionPath, "*", SearchOption.AllDirectories))
                {
                    string ext = Path.GetExtension(font).ToLowerInvariant();
                    if (ext != ".ttf" && ext != ".otf") continue;
                    string name = Path.GetFileName(font);
                    try
                    {
                        string installed = Path.Combine(fontsDir, name);
                        File.Copy(font, installed, true);
                        // The value name is the file name plus " (TrueType)" for .otf files too,
                        // and the data is the full path of the copied file.
                        key.SetValue(Path.GetFileNameWithoutExtension(font) + " (TrueType)", installed);
                        // The registry entry makes the font load in later sessions;
                        // AddFontResourceW makes it usable now without signing out.
                        if (NativeMethods.AddFontResourceW(installed) == 0)
                        {
                            throw new IOException("Windows did not accept the font file.");
                        }
                        log("Installed font " + name);
                    }
                    catch (Exception ex)
                    {
                        log("Font " + name + " skipped: " + ex.Message);
                    }
                }
            }
            UIntPtr result;
            // Sent even when no font was installed; each window gets up to 1000 ms and the result
            // is ignored.
            NativeMethods.SendMessageTimeout(NativeMethods.HWND_BROADCAST, NativeMethods.WM_FONTCHANGE,
                UIntPtr.Zero, IntPtr.Zero, NativeMethods.SMTO_ABORTIFHUNG, 1000, out result);
        }

        /// <summary>
        /// Lets Premiere Pro load the unsigned panel, for the CSXS versions of its releases.
        /// </summary>
        public static void EnablePlayerDebugMode(Action<string> log)
        {
            for (int n = 9; n <= 12; n++)
            {
                // CreateSubKey opens the key if it exists, else creates it; writing under the
                // current user needs no admin rights.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Adobe\CSXS." + n))
                {
                    key.SetValue("PlayerDebugMode", "1");
                }
            }
            log("PlayerDebugMode enabled for CSXS.9 to CSXS.12.");
        }

        /// <summary>
        /// Reads the release info (version, minimumVersion, downloadPage) from the product site,
        /// or from VALNORIO_RELEASE_INFO_URL where that is set. Returns null on any failure.
        /// </summary>
        public static RemoteVersionInfo FetchRemoteVersion(string currentVersion, int timeoutMs)
        {
            // Network errors, timeouts, malformed JSON and a missing "version" key all end in the
            // catch, so a null result does not show which of them happened.
            try
            {
                string url = Environment.GetEnvironmentVariable("VALNORIO_RELEASE_INFO_URL");
                // An empty variable counts as unset and the default address is used.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(string.IsNullOrEmpty(url) ? DefaultReleaseInfoUrl : url);
                request.Timeout = timeoutMs;
                // Timeout bounds GetResponse, while ReadWriteTimeout bounds reading the body.
                request.ReadWriteTimeout = timeoutMs;
                Dictionary<string, string> info;
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    info = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
                }
                string minimum;
                string page;
                info.TryGetValue("minimumVersion", out minimum);
                info.TryGetValue("downloadPage", out page);
                // Example: running 1.4.0 with version 1.5.0 and minimumVersion 1.4.1 sets both
                // flags; with no minimumVersion, UpdateRequired is false.
                return new RemoteVersionInfo
                {
                    Version = info["version"],
                    UpdateAvailable = VersionLessThan(currentVersion, info["version"]),
                    UpdateRequired = minimum != null && VersionLessThan(currentVersion, minimum),
                    DownloadPage = page
                };
            }
            catch
            {
                return null;
            }
        }

        private static Stream OpenResource(string name)
        {
            // Returns null when no resource has that exact name.
            return typeof(InstallerCore).Assembly.GetManifestResourceStream(name);
        }

        private static string EntryName(ZipArchiveEntry entry)
        {
            return entry.FullName.Replace('\\', '/');
        }

        private static string UserCepRoot()
        {
            // The roaming per-user CEP folder.
            return Path.Combine(Environment.GetEnvironmentVariable("APPDATA"), "Adobe", "CEP", "extensions");
        }

        private static VerifyResult ReadManifest(Stream stream)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(stream);
            // Takes the first CSXS RequiredRuntime anywhere in the document, and reports "unknown"
            // when there is none.
            XmlAttribute runtime = (XmlAttribute)doc.SelectSingleNode("//RequiredRuntime[@Name='CSXS']/@Version");
            return new VerifyResult
            {
                Version = doc.DocumentElement.GetAttribute("ExtensionBundleVersion"),
                Runtime = runtime != null ? runtime.Value : "unknown"
            };
        }
    }
}
