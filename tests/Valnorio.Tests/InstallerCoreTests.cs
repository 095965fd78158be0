/*
 * Unit tests drive InstallerCore directly, each inside a StandInWorld created and disposed by its
 * own using block, so the folders and copies a test sets up stay within that block. They cover the
 * order and admin flags of install targets, scanning of installed copies including a broken
 * manifest, finding and closing a running Premiere, numeric version comparison, the update check
 * against a local HttpListener, verification of an extracted package, and auth migration when a
 * login is already saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace CalreRio.Tests
{
    /// <summary>
    /// The rules the jobs rest on, through InstallerCore in a stand-in world.
    /// </summary>
    public class InstallerCoreTests
    {
        [Fact]
        public void Targets_ListSharedTierThenEachPremiereNewestFirst_AndOnlyAppDataCopiesNeedNoAdmin()
        {
            using (StandInWorld world = new StandInWorld())
            {
                string best;
                // The expected list is the per-user shared tier first, then one target per
                // Premiere folder from the newest year to the oldest, and best is the executable
                // in the newest folder.
                List<PremiereTarget> targets = InstallerCore.GetInstallTargets(out best);
                Assert.Equal(new[] { "appdata-shared", "premiere-2024", "premiere-2023" },
                    targets.ConvertAll(delegate(PremiereTarget t) { return t.Id; }).ToArray());
                // Only the per-user AppData tier is expected to need no elevation; both
                // per-Premiere targets do.
                Assert.Equal(new[] { false, true, true },
                    targets.ConvertAll(delegate(PremiereTarget t) { return t.RequiresAdmin; }).ToArray());
                Assert.Equal(Path.Combine(world.PremiereDir(2024), "Adobe Premiere Pro.exe"), best);

                string perUser = world.AddCopy(Path.Combine(world.AppData, "Adobe", "CEP", "extensions"), "1.3.0");
                // A valnorio-target.txt beside a copy supplies its TargetLabel, which is checked
                // on copies[0] below.
                File.WriteAllText(Path.Combine(perUser, "valnorio-target.txt"), "All Premiere versions");
                world.AddCopy(Path.Combine(world.CommonFiles, "Adobe", "CEP", "extensions"), "1.2.0");
                string inPremiere = world.AddCopy(Path.Combine(world.PremiereDir(2023), "CEP", "extensions"), "1.1.0");
                // Overwriting the 2023 copy's manifest with text that is not XML checks that the
                // scan still lists that copy, with version 0.0.0, instead of failing.
                File.WriteAllText(Path.Combine(inPremiere, "CSXS", "manifest.xml"), "not xml");

                List<InstalledCopy> copies = InstallerCore.ScanInstalledCopies();
                // The expected order is per-user, then common files, then inside the 2023 folder,
                // and only the per-user copy needs no admin.
                Assert.Equal(new[] { "1.3.0", "1.2.0", "0.0.0" },
                    copies.ConvertAll(delegate(InstalledCopy c) { return c.Version; }).ToArray());
                Assert.Equal(new[] { false, true, true },
                    copies.ConvertAll(delegate(InstalledCopy c) { return c.RequiresAdmin; }).ToArray());
                Assert.Equal("All Premiere versions", copies[0].TargetLabel);
            }
        }

        [Fact]
        public void RunningPremiere_IsFoundAndClosed()
        {
            using (StandInWorld world = new StandInWorld())
            using (Process premiere = Process.Start(Path.Combine(world.PremiereDir(2024), "Adobe Premiere Pro.exe")))
            {
                // The wait polls because the new process may not be listed as soon as
                // Process.Start returns.
                StandInWorld.WaitFor(delegate { return InstallerCore.GetRunningPremiereProcesses().Count == 1; });
                // 7000 is the wait passed to the call; the empty list afterwards confirms that
                // true means the process really ended.
                Assert.True(InstallerCore.ClosePremiereGracefully(7000));
                Assert.Empty(InstallerCore.GetRunningPremiereProcesses());
            }
        }

        [Fact]
        public void VersionLessThan_ComparesEachPartAsANumber()
        {
            // Each part is compared as an integer, so 9 < 10 makes 1.9.2 older, although "1.9.2"
            // sorts after "1.10.0" as plain text.
            Assert.True(InstallerCore.VersionLessThan("1.9.2", "1.10.0"));
            Assert.False(InstallerCore.VersionLessThan("1.10.0", "1.9.2"));
            // A shorter version whose leading parts match is not counted as older: 1.4 against
            // 1.4.0 gives false.
            Assert.False(InstallerCore.VersionLessThan("1.4", "1.4.0"));
        }

        [Fact]
        public void UpdateCheck_TellsAvailableAndRequiredUpdates_AndNullWhenOffline()
        {
            HttpListener site = new HttpListener();
            // Next(20000, 60000) picks a port from 20000 to 59999, which makes a clash with
            // another listener unlikely.
            int port = new Random().Next(20000, 60000);
            site.Prefixes.Add("http://127.0.0.1:" + port + "/");
            site.Start();
            // The environment variable points the update check at the local listener, and the
            // finally block clears it so it does not carry into other tests.
            Environment.SetEnvironmentVariable("VALNORIO_RELEASE_INFO_URL", "http://127.0.0.1:" + port + "/release.json");
            try
            {
                // The answers are served one per request: the first sets the minimum at 1.5.0,
                // above 1.4.0, so an update is required; the second is newer with minimum 1.0.0,
                // so an update is only available; the third equals 1.4.0, so no update is
                // available.
                string[] answers =
                {
                    "{\"version\":\"2.0.0\",\"minimumVersion\":\"1.5.0\",\"downloadPage\":\"https://product-site.example/v2\"}",
                    "{\"version\":\"1.4.1\",\"minimumVersion\":\"1.0.0\"}",
                    "{\"version\":\"1.4.0\"}"
                };
                // The answers are served from a pool thread because GetContext blocks until a
                // request comes in, while the test thread makes the requests.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    foreach (string answer in answers)
                    {
                        HttpListenerContext context = site.GetContext();
                        byte[] body = Encoding.UTF8.GetBytes(answer);
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });

                // 4500 is the timeout passed to each fetch, and each call takes the next queued
                // answer.
                RemoteVersionInfo required = InstallerCore.FetchRemoteVersion("1.4.0", 4500);
                Assert.True(required.UpdateRequired);
                Assert.Equal("2.0.0", required.Version);
                Assert.Equal("https://product-site.example/v2", required.DownloadPage);
                RemoteVersionInfo note = InstallerCore.FetchRemoteVersion("1.4.0", 4500);
                Assert.True(note.UpdateAvailable);
                Assert.False(note.UpdateRequired);
                Assert.False(InstallerCore.FetchRemoteVersion("1.4.0", 4500).UpdateAvailable);

                site.Stop();
                // After Stop nothing answers, so the fetch fails and is expected to return null
                // instead of throwing.
                Assert.Null(InstallerCore.FetchRemoteVersion("1.4.0", 4500));
            }
            finally
            {
                site.Close();
                Environment.SetEnvironmentVariable("VALNORIO_RELEASE_INFO_URL", null);
            }
        }

        [Fact]
        public void VerifyExtensionInstall_CountsTheFiles_AndRejectsAnotherVersionOrNoManifest()
        {
            using (StandInWorld world = new StandInWorld())
            {
                string dest = Path.Combine(world.AppData, "Adobe", "CEP", "extensions", StandInWorld.BundleId);
                string version = InstallerCore.GetEmbeddedPackageVersion();
                InstallerCore.ExtractEmbeddedExtensionTo(dest);

                VerifyResult result = InstallerCore.VerifyExtensionInstall(dest, version);
                Assert.Equal("9.0", result.Runtime);
                // The count must match every file under dest, including files in subfolders.
                Assert.Equal(Directory.GetFiles(dest, "*", SearchOption.AllDirectories).Length, result.FileCount);
                // A version that does not match, or a missing manifest, must make verification
                // throw InvalidOperationException.
                Assert.Throws<InvalidOperationException>(delegate { InstallerCore.VerifyExtensionInstall(dest, "9.9.9"); });
                File.Delete(Path.Combine(dest, "CSXS", "manifest.xml"));
                Assert.Throws<InvalidOperationException>(delegate { InstallerCore.VerifyExtensionInstall(dest, version); });
            }
        }

        [Fact]
        public void MigrateLegacyCaptinoAuth_LeavesAnExistingLoginAlone()
        {
            using (StandInWorld world = new StandInWorld())
            {
                string old = world.AddCopy(Path.Combine(world.CommonFiles, "Adobe", "CEP", "extensions"), "1.0.0");
                File.WriteAllText(Path.Combine(old, "captino-auth.json"), "old");
                string saved = Path.Combine(world.AppData, "Valnorio", "auth.json");
                Directory.CreateDirectory(Path.GetDirectoryName(saved));
                File.WriteAllText(saved, "current");

                // The old copy has a captino-auth.json, but Valnorio/auth.json already exists, so
                // migration must leave the saved login as it is; the callback passed here does
                // nothing.
                InstallerCore.MigrateLegacyCaptinoAuth(delegate { });
                Assert.Equal("current", File.ReadAllText(saved));
            }
        }
    }
}
