using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalreRio.Tests
{
    /// <summary>
    /// A stand-in Windows world laid by stubs/world.sh in a temporary folder. This process's
    /// APPDATA, LOCALAPPDATA, ProgramFiles and CommonProgramFiles(x86) point into it, and
    /// StartInstaller runs Valnorio.exe in it.
    /// </summary>
    internal sealed class StandInWorld : IDisposable
    {
        public const string BundleId = "ir.torlalio.valnorio.premiere";
        public readonly string Root = Path.Combine(Path.GetTempPath(), "valnorio-test-" + Guid.NewGuid().ToString("N"));
        public readonly string AppData;
        public readonly string LocalAppData;
        public readonly string ProgramFiles;
        public readonly string CommonFiles;
        public readonly string Home;

        public StandInWorld()
        {
            AppData = Path.Combine(Root, "AppData", "Roaming");
            LocalAppData = Path.Combine(Root, "AppData", "Local");
            ProgramFiles = Path.Combine(Root, "Program Files");
            CommonFiles = Path.Combine(Root, "Program Files (x86)", "Common Files");
            Home = Path.Combine(Root, "home");
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(stubs, "stubs", "world.sh")))
            {
                stubs = Path.GetDirectoryName(stubs);
            }
            Process prep = Process.Start("bash", "\"" + Path.Combine(stubs, "stubs", "world.sh") + "\" \"" + Root + "\" \"" + ExeDir + "\"");
            prep.WaitForExit();
            Assert.Equal(0, prep.ExitCode);
            Environment.SetEnvironmentVariable("APPDATA", AppData);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", LocalAppData);
            Environment.SetEnvironmentVariable("ProgramFiles", ProgramFiles);
            Environment.SetEnvironmentVariable("CommonProgramFiles(x86)", CommonFiles);
        }

        public static string ExeDir
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        public string PremiereDir(int year)
        {
            return Path.Combine(ProgramFiles, "Adobe", "Adobe Premiere Pro " + year);
        }

        /// <summary>
        /// Writes a copy of the given version into a CEP extensions folder, as an older installer
        /// would have left it.
        /// </summary>
        public string AddCopy(string cepRoot, string version)
        {
            string copy = Path.Combine(cepRoot, BundleId);
            Directory.CreateDirectory(Path.Combine(copy, "CSXS"));
            File.WriteAllText(Path.Combine(copy, "CSXS", "manifest.xml"),
                "<ExtensionManifest ExtensionBundleId=\"" + BundleId + "\" ExtensionBundleVersion=\"" + version + "\" />");
            return copy;
        }

        /// <summary>
        /// Starts Valnorio.exe under Mono as start.sh does, with no reachable release info.
        /// </summary>
        public Process StartInstaller(string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(ExeDir, "Valnorio.exe") + "\" " + args);
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["HOME"] = Home;
            psi.EnvironmentVariables["VALNORIO_RELEASE_INFO_URL"] = "http://127.0.0.1:1/release.json";
            return Process.Start(psi);
        }

        /// <summary>
        /// Runs Valnorio.exe until the job is seen done, then ends it: a finished job leaves a
        /// dialog open.
        /// </summary>
        public void RunInstallerUntil(string args, Func<bool> done)
        {
            using (Process installer = StartInstaller(args))
            {
                try
                {
                    WaitFor(done);
                }
                finally
                {
                    installer.Kill();
                }
            }
        }

        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 60000, "timed out");
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
