/*
 * Integration tests start the installer as a separate process in a StandInWorld and check only
 * what it leaves on disk. The GUI self-test must exit by itself with code 0. The install job must
 * replace an older copy, carry over its captino login, and register a font and debug-mode values.
 * The confirmed uninstall must remove both the per-user and the all-users copies.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CalreRio.Tests
{
    /// <summary>
    /// The jobs as the program runs them: Valnorio.exe under Mono, on the DISPLAY the tests are
    /// given, in a stand-in world.
    /// </summary>
    public class InstallerJobTests
    {
        [Fact]
        public void SelfTestGui_OpensTheWindowAndClosesItself()
        {
            using (StandInWorld world = new StandInWorld())
            using (Process installer = world.StartInstaller("--self-test-gui"))
            {
                // 60000 ms gives the window one minute to close itself; false fails the test.
                Assert.True(installer.WaitForExit(60000));
                Assert.Equal(0, installer.ExitCode);
            }
        }

        [Fact]
        public void AutoActionInstall_ReplacesAnOlderCopyAndKeepsItsCaptinoLogin()
        {
            using (StandInWorld world = new StandInWorld())
            {
                string old = world.AddCopy(Path.Combine(world.PremiereDir(2024), "CEP", "extensions"), "1.0.0");
                File.WriteAllText(Path.Combine(old, "captino-auth.json"), "{\"token\":\"kept\"}");
                // Mono keeps registry keys as values.xml files under ~/.mono/registry, so this
                // file appearing shows the key was written.
                string debugMode = Path.Combine(world.Home, ".mono", "registry", "CurrentUser", "software", "adobe", "csxs.12", "values.xml");

                // PlayerDebugMode is the last step before the success dialog.
                world.RunInstallerUntil("--auto-action install", delegate { return File.Exists(debugMode); });

                string copy = Path.Combine(world.AppData, "Adobe", "CEP", "extensions", StandInWorld.BundleId);
                // The older copy inside the Premiere folder must be gone, and the new copy goes to
                // the per-user AppData tier.
                Assert.False(Directory.Exists(old));
                Assert.Contains("ExtensionBundleVersion=\"" + InstallerCore.GetEmbeddedPackageVersion() + "\"",
                    File.ReadAllText(Path.Combine(copy, "CSXS", "manifest.xml")));
                Assert.StartsWith("All Premiere versions", File.ReadAllText(Path.Combine(copy, "valnorio-target.txt")));
                // The token comes from the old copy's captino-auth.json, and it is moved to
                // Valnorio/auth.json before that copy's folder is deleted.
                Assert.Equal("{\"token\":\"kept\"}", File.ReadAllText(Path.Combine(world.AppData, "Valnorio", "auth.json")));
                Assert.True(File.Exists(Path.Combine(world.LocalAppData, "Microsoft", "Windows", "Fonts", "Comfortaa-Regular.ttf")));
                // The font is registered under the user's Mono registry fonts key, next to the
                // .ttf in the per-user fonts folder.
                Assert.Contains("Comfortaa-Regular (TrueType)", File.ReadAllText(Path.Combine(world.Home, ".mono", "registry",
                    "CurrentUser", "software", "microsoft", "windows nt", "currentversion", "fonts", "values.xml")));
                Assert.Contains("PlayerDebugMode", File.ReadAllText(debugMode));
            }
        }

        [Fact]
        public void AutoActionUninstallConfirmed_RemovesEveryCopy()
        {
            using (StandInWorld world = new StandInWorld())
            {
                string perUser = world.AddCopy(Path.Combine(world.AppData, "Adobe", "CEP", "extensions"), "1.4.0");
                string allUsers = world.AddCopy(Path.Combine(world.CommonFiles, "Adobe", "CEP", "extensions"), "1.2.0");

                // The job counts as done only when both copies are gone, whatever their versions
                // or admin needs.
                world.RunInstallerUntil("--auto-action uninstall-confirmed",
                    delegate { return !Directory.Exists(perUser) && !Directory.Exists(allUsers); });
            }
        }
    }
}
