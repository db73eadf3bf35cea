/*
 * Exercises the updater end to end against a local PatchServer. The helpers publish a three-file
 * game on the server and point a fresh temp install folder at it through patch_url.txt. Tests then
 * call UpdaterCore in the same order the window does, run the updater with command-line flags and
 * read back its exit code and named output values, or drive the real install window on its own UI
 * thread. State saved by one UpdateLikeTheForm pass is what the next scan and cleanup read, so
 * several tests install once and then change the server or the local files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace TorraVan.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// The window's check and download, in the order the form calls UpdaterCore; returns the
        /// cleanup count.
        /// </summary>
        private static int UpdateLikeTheForm(string dir)
        {
            // GameDir writes the server's base address into patch_url.txt before this reads it.
            string baseUrl = UpdaterCore.LoadPatchBaseUrl(dir, null);
            PatchManifest manifest = UpdaterCore.FetchManifest(baseUrl, 12000);
            // The previous state is read before anything is downloaded or saved, because cleanup
            // compares its file list with the new manifest; on a fresh folder cleanup returns 0,
            // as the dry-check test asserts.
            PatchStateFile prev = UpdaterCore.LoadState(dir);
            // Without forced verification, files whose size and saved write time match the state
            // count as cache hits; the rest land in pending, and verified collects entries for
            // files already known good.
            UpdaterCore.ScanLocalFiles(dir, manifest, prev, false, out var pending, out _, out var verified, out _, out _);
            Directory.CreateDirectory(dir);
            // Each downloaded file that checks out is added to verified; a hash mismatch makes
            // this throw, as the download test shows, so the cleanup and save after it do not run.
            UpdaterCore.DownloadPendingParallelAsync(baseUrl, dir, pending, verified, new object(), null).GetAwaiter().GetResult();
            // Returns how many files from the previous state that the new manifest no longer lists
            // were deleted; after b.txt is dropped on the server this is 1.
            int cleaned = UpdaterCore.CleanupRemovedFiles(dir, prev, manifest);
            // Saving comes last and records the manifest version with only the verified files,
            // which the next scan then counts as cache hits.
            UpdaterCore.SaveState(dir, manifest.version, verified);
            // The Update test expects TorraVan.exe in the folder after this pass, although none of
            // the three served files is that updater.
            UpdaterCore.EnsureSupportFilesAndShortcuts(dir, baseUrl, false);
            return cleaned;
        }

        private static PatchServer GameServer()
        {
            // The files are 4, 5 and 5 bytes, 14 in all, which the dry check reports as
            // pendingBytes; the nested path with a space checks that subfolders and spaces survive
            // the round trip.
            var server = new PatchServer();
            server.Write("PelleVia.exe", "game");
            server.Write("data/a.pak", "alpha");
            server.Write("data/sub dir/b.txt", "bravo");
            // Publish follows the writes so that the manifest lists them under 1.0.0; tests that
            // change served files publish again.
            server.Publish("1.0.0");
            return server.Start();
        }

        private static string GameDir(PatchServer server)
        {
            // Each call makes a new temp folder with a PelleVia subfolder, so no two installs
            // share files.
            string dir = Path.Combine(PatchServer.TempDir(), "PelleVia");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "patch_url.txt"), server.BaseUrl);
            return dir;
        }

        /// <summary>
        /// Opens the install window on its own UI thread as Main does, and returns once it is shown
        /// and its first check has started. It needs an X display (the README runs xvfb-run).
        /// </summary>
        private static Thread OpenInstallWindow(string dir, out UpdaterForm form)
        {
            // shown is handed back only after the Shown event fires, so the caller never gets a
            // form that is not yet displayed.
            UpdaterForm shown = null;
            var ready = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                var f = new UpdaterForm(false, false, true, dir, true, false, false);
                f.Shown += (s, e) => { shown = f; ready.Set(); };
                Application.Run(f);
            }) { IsBackground = true };
            ui.Start();
            // Fails the test if the window is not shown within 20 seconds.
            Assert.True(ready.Wait(20000));
            form = shown;
            return ui;
        }

        /// <summary>Waits up to 20 s for an enabled control of the window that matches.</summary>
        private static Control WaitFor(UpdaterForm form, Func<Control, bool> match)
        {
            // Declared null first so that the lambda can call itself. The search is depth-first in
            // Controls order and returns the first enabled match, and it still descends into
            // disabled containers.
            Func<Control, Control> find = null;
            find = parent =>
            {
                foreach (Control c in parent.Controls)
                {
                    if (c.Enabled && match(c))
                        return c;
                    Control inner = find(c);
                    if (inner != null)
                        return inner;
                }
                return null;
            };
            // 200 polls of 100 ms give the 20 second limit.
            for (int i = 0; i < 200; i++)
            {
                // Controls belong to the UI thread, so the tree walk runs there through Invoke and
                // only the found control comes back.
                var found = (Control)form.Invoke((Func<Control>)(() => find(form)));
                if (found != null)
                    return found;
                Thread.Sleep(100);
            }
            throw new TimeoutException("the window never showed what the test waits for");
        }

        private static void Click(UpdaterForm form, string text)
        {
            // Matching only enabled buttons with this exact caption also waits out any time the
            // window keeps the button disabled.
            var button = (Button)WaitFor(form, c => c is Button && c.Text == text);
            form.Invoke((Action)button.PerformClick);
        }

        [Fact]
        public void InstallWindow_ChecksAnEditedFolderBeforeDownloadingAndPlayStartsAnInstalledGame()
        {
            using (var server = GameServer())
            {
                // Copies the PelleVia.exe built beside the tests over the served one so that Play
                // launches a real program; publishing again refreshes its manifest entry.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelleVia.exe"), Path.Combine(server.Folder, "PelleVia.exe"), true);
                server.Publish("1.0.0");
                string installed = GameDir(server);
                // This folder is fully installed before the window opens, so later the window has
                // nothing left to download in it.
                UpdateLikeTheForm(installed);
                // This folder's address names a port that nothing serves.
                string unreachable = GameDir(new PatchServer());

                // The window starts on a third folder and begins its first check; the test then
                // retargets it through the folder box.
                Thread ui = OpenInstallWindow(GameDir(server), out UpdaterForm form);
                Control box = WaitFor(form, c => c is TextBox);
                WaitFor(form, c => c.Text == "Cài đặt ngay");
                // Pointing the box at the unreachable folder makes the install attempt fail its
                // server check, which the window reports with a retry button and the check-failed
                // message.
                form.Invoke((Action)(() => box.Text = unreachable));
                Click(form, "Cài đặt ngay");
                WaitFor(form, c => c.Text == "Thử lại");
                WaitFor(form, c => c.Text == "Không kiểm tra được máy chủ cập nhật");

                // Switching to the installed folder and retrying finds every file in place, which
                // is what lets the Play button be clicked next.
                form.Invoke((Action)(() => box.Text = installed));
                Click(form, "Thử lại");
                Click(form, "Vào game");
                // The UI thread ends only when Application.Run returns, so this proves that Play
                // closed the window.
                Assert.True(ui.Join(20000));
                string log = Path.Combine(installed, "game_started.log");
                // Up to 100 polls of 100 ms for the launched game to write game_started.log into
                // its folder.
                for (int i = 0; i < 100 && !File.Exists(log); i++)
                    Thread.Sleep(100);
                Assert.True(File.Exists(log));
            }
        }

        [Fact]
        public void DryCheck_CountsPendingThenCacheHitsAfterInstallThenHashChecksWithVerify()
        {
            using (var server = GameServer())
            {
                string dir = GameDir(server);
                // Quote keeps the temp path as one argument even if it contains spaces.
                string args = "--dry-check --dir " + PatchServer.Quote(dir);

                // On a folder with nothing installed all three files are pending: 4 + 5 + 5 = 14
                // bytes.
                Assert.Equal(0, PatchServer.RunUpdater(args, out var empty));
                Assert.Equal("1", empty["DRY_CHECK_OK"]);
                Assert.Equal("3", empty["pending"]);
                Assert.Equal("14", empty["pendingBytes"]);

                // This first install has no previous state, so cleanup deletes nothing.
                Assert.Equal(0, UpdateLikeTheForm(dir));
                Assert.Equal("bravo", File.ReadAllText(Path.Combine(dir, "data", "sub dir", "b.txt")));

                // The saved state now matches every file by size and write time, so all three are
                // cache hits and none is hashed.
                Assert.Equal(0, PatchServer.RunUpdater(args, out var cached));
                Assert.Equal("0", cached["pending"]);
                Assert.Equal("3", cached["cacheHits"]);
                Assert.Equal("0", cached["hashChecks"]);

                // --verify bypasses the cache and hashes all three files, which still match, so
                // nothing is pending.
                Assert.Equal(0, PatchServer.RunUpdater(args + " --verify", out var verified));
                Assert.Equal("0", verified["pending"]);
                Assert.Equal("0", verified["cacheHits"]);
                Assert.Equal("3", verified["hashChecks"]);
            }
        }

        [Fact]
        public void DryCheck_WithoutAddressOrWithServerDown_Exits2()
        {
            string dir = PatchServer.TempDir();
            // An empty folder has no patch_url.txt, so dry check exits 2 with DRY_CHECK_OK 0 and
            // an error naming that file.
            Assert.Equal(2, PatchServer.RunUpdater("--dry-check --dir " + PatchServer.Quote(dir), out var noUrl));
            Assert.Equal("0", noUrl["DRY_CHECK_OK"]);
            Assert.Contains("patch_url.txt", noUrl["error"]);

            // This server is never started, so fetching manifest.json from its address fails and
            // the exit code is again 2.
            var down = new PatchServer();
            File.WriteAllText(Path.Combine(dir, "patch_url.txt"), down.BaseUrl);
            Assert.Equal(2, PatchServer.RunUpdater("--dry-check --dir " + PatchServer.Quote(dir), out var unreachable));
            Assert.Contains("manifest.json", unreachable["error"]);
        }

        [Fact]
        public void SmokeTest_Passes()
        {
            using (var server = GameServer())
            {
                string dir = GameDir(server);
                // The smoke test downloads all three served files into the folder and reports that
                // count.
                Assert.Equal(0, PatchServer.RunUpdater("--smoke-test --dir " + PatchServer.Quote(dir), out var output));
                Assert.Equal("1", output["SMOKE_TEST_OK"]);
                Assert.Equal("3", output["downloaded"]);
            }
        }

        private static string Stage(string dir, string path, string content, string sha256)
        {
            string staging = Path.Combine(dir, "patch_staging");
            // Only the data subfolder is created, so path must sit directly under data; the
            // content is written again even if the caller already wrote it.
            Directory.CreateDirectory(Path.Combine(staging, "data"));
            File.WriteAllText(Path.Combine(staging, path), content);
            // size uses content.Length, which equals the byte count for the ASCII text these tests
            // stage.
            var staged = new StagedPatchManifest
            {
                version = "2.0.0",
                files = new List<PatchFile> { new PatchFile { path = path, size = content.Length, sha256 = sha256 } }
            };
            // The staged manifest carries version 2.0.0, which a successful apply saves into the
            // state file.
            File.WriteAllText(Path.Combine(staging, "staged_manifest.json"), new JavaScriptSerializer().Serialize(staged));
            return "--apply-staged --no-run --dir " + PatchServer.Quote(dir);
        }

        [Fact]
        public void ApplyStaged_MovesCheckedFilesSavesStateAndRemovesStaging()
        {
            string dir = PatchServer.TempDir();
            string stagedFile = Path.Combine(dir, "patch_staging", "data", "new.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(stagedFile));
            File.WriteAllText(stagedFile, "fresh");
            // The expected hash is taken from the staged file itself, so the apply check passes.
            string args = Stage(dir, "data/new.txt", "fresh", UpdaterCore.Sha256File(stagedFile));

            Assert.Equal(0, PatchServer.RunUpdater(args, out var output));
            Assert.Equal("1", output["applied"]);
            Assert.Equal("fresh", File.ReadAllText(Path.Combine(dir, "data", "new.txt")));
            Assert.False(Directory.Exists(Path.Combine(dir, "patch_staging")));
            PatchStateFile state = UpdaterCore.LoadState(dir);
            Assert.Equal("2.0.0", state.version);
            Assert.True(state.files.ContainsKey("data/new.txt"));
        }

        [Fact]
        public void ApplyStaged_WrongHash_Exits5AndLeavesDestination()
        {
            string dir = PatchServer.TempDir();
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            File.WriteAllText(Path.Combine(dir, "data", "new.txt"), "old");
            string args = Stage(dir, "data/new.txt", "fresh", new string('0', 64));

            // Because the staged manifest's digest is not the staged file's, the run exits 5 with
            // APPLY_STAGED_OK 0, and the existing file keeps its old content.
            Assert.Equal(5, PatchServer.RunUpdater(args, out var output));
            Assert.Equal("0", output["APPLY_STAGED_OK"]);
            Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "data", "new.txt")));
        }

        [Fact]
        public void Update_FetchesChangedFileAndDeletesDroppedOne()
        {
            using (var server = GameServer())
            {
                string dir = GameDir(server);
                UpdateLikeTheForm(dir);

                // a.pak grows from 5 to 7 bytes and b.txt leaves the server before version 1.1.0
                // is published.
                server.Write("data/a.pak", "ALPHA-2");
                File.Delete(Path.Combine(server.Folder, "data", "sub dir", "b.txt"));
                server.Publish("1.1.0");

                // Cleanup deletes the one file the old state had and the new manifest lacks; the
                // saved state then lists the two remaining files.
                Assert.Equal(1, UpdateLikeTheForm(dir));
                Assert.Equal("ALPHA-2", File.ReadAllText(Path.Combine(dir, "data", "a.pak")));
                Assert.False(File.Exists(Path.Combine(dir, "data", "sub dir", "b.txt")));
                Assert.True(File.Exists(Path.Combine(dir, "TorraVan.exe")));

                PatchStateFile state = UpdaterCore.LoadState(dir);
                Assert.Equal("1.1.0", state.version);
                Assert.Equal(2, state.files.Count);
            }
        }

        [Fact]
        public void Scan_TrustsMatchingCacheEntryUnlessVerifyIsForced()
        {
            using (var server = GameServer())
            {
                string dir = GameDir(server);
                UpdateLikeTheForm(dir);
                PatchManifest manifest = UpdaterCore.FetchManifest(server.BaseUrl, 12000);

                // Same size and saved write time, other content: only hashing can tell.
                string file = Path.Combine(dir, "data", "a.pak");
                File.WriteAllText(file, "ALPHA");
                PatchStateFile state = UpdaterCore.LoadState(dir);
                // Copying the file's new write time into the state entry makes both size and time
                // match, so the scan trusts the cache.
                state.files["data/a.pak"].mtimeUtcTicks = File.GetLastWriteTimeUtc(file).Ticks;
                UpdaterCore.ScanLocalFiles(dir, manifest, state, false, out var pending, out _, out var verified, out int hits, out int checks);
                Assert.Empty(pending);
                Assert.Equal(3, hits);
                // verified is keyed by upper-cased paths, so the lookup uses DATA/A.PAK.
                Assert.True(verified.ContainsKey("DATA/A.PAK"));

                // Forcing verify hashes all three files; only a.pak differs, so it alone is
                // pending with its 5 bytes.
                UpdaterCore.ScanLocalFiles(dir, manifest, state, true, out pending, out long bytes, out verified, out hits, out checks);
                Assert.Equal("data/a.pak", Assert.Single(pending).path);
                Assert.Equal(5, bytes);
                Assert.Equal(0, hits);
                Assert.Equal(3, checks);
            }
        }

        [Fact]
        public void Download_WrongHash_FaultsKeepsLocalFileAndRecordsTheRest()
        {
            using (var server = GameServer())
            {
                string dir = GameDir(server);
                File.WriteAllText(Path.Combine(dir, "PelleVia.exe"), "mine");
                PatchManifest manifest = UpdaterCore.FetchManifest(server.BaseUrl, 12000);
                // Altering the expected digest makes the served PelleVia.exe fail its check after
                // download.
                manifest.files.Find(f => f.path == "PelleVia.exe").sha256 = new string('a', 64);

                // With no previous state nothing is cached, and the local "mine" does not match
                // the altered digest, so all three files are pending.
                UpdaterCore.ScanLocalFiles(dir, manifest, null, false, out var pending, out _, out var verified, out _, out _);
                Assert.Equal(3, pending.Count);
                var ex = Assert.ThrowsAny<Exception>(() =>
                    UpdaterCore.DownloadPendingParallelAsync(server.BaseUrl, dir, pending, verified, new object(), null).GetAwaiter().GetResult());

                Assert.Contains("PelleVia.exe", ex.Message);
                // The failed download never replaces the local file, while the two good files are
                // still recorded in verified.
                Assert.Equal("mine", File.ReadAllText(Path.Combine(dir, "PelleVia.exe")));
                Assert.Equal(2, verified.Count);

                // The retry, after the form saves what was verified, fetches only the rest.
                UpdaterCore.SaveState(dir, "", verified);
                UpdaterCore.ScanLocalFiles(dir, manifest, UpdaterCore.LoadState(dir), false, out pending, out _, out _, out int hits, out _);
                Assert.Equal("PelleVia.exe", Assert.Single(pending).path);
                Assert.Equal(2, hits);
            }
        }

        [Fact]
        public void ProtectedFiles_AreNeverPendingNorCleanedUp()
        {
            string dir = PatchServer.TempDir();
            // TorraVan.exe and patch_url.txt are the updater's own files; old.pak is an ordinary
            // game file.
            foreach (string name in new[] { "patch_url.txt", "TorraVan.exe", "old.pak" })
                File.WriteAllText(Path.Combine(dir, name), "x");
            var manifest = new PatchManifest
            {
                files = new List<PatchFile> { new PatchFile { path = "patch_url.txt", size = 9, sha256 = "00" } }
            };

            // Although the manifest lists patch_url.txt with a size and digest the local file does
            // not have, it is not made pending.
            UpdaterCore.ScanLocalFiles(dir, manifest, null, false, out var pending, out _, out _, out _, out _);
            Assert.Empty(pending);

            var prev = new PatchStateFile { files = new Dictionary<string, PatchStateEntry>() };
            foreach (string name in new[] { "patch_url.txt", "TorraVan.exe", "old.pak", "gone.pak" })
                prev.files[name] = new PatchStateEntry();
            manifest.files.Clear();
            // With an empty manifest, cleanup weighs all four previous entries: old.pak is deleted
            // and counted, gone.pak does not exist and is not counted, and the two protected files
            // stay.
            Assert.Equal(1, UpdaterCore.CleanupRemovedFiles(dir, prev, manifest));
            Assert.False(File.Exists(Path.Combine(dir, "old.pak")));
            Assert.True(File.Exists(Path.Combine(dir, "patch_url.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "TorraVan.exe")));
            // Without a previous state, cleanup has no file list to work from and deletes nothing.
            Assert.Equal(0, UpdaterCore.CleanupRemovedFiles(dir, null, manifest));
        }

        [Fact]
        public void SelfUpdate_StagesNewerUpdaterAndReplacesTheFoldersOne()
        {
            using (var server = GameServer())
            {
                server.Write("TorraVan.exe", "updater build 2");
                server.Publish("1.0.0");
                string dir = GameDir(server);
                File.WriteAllText(Path.Combine(dir, "TorraVan.exe"), "updater build 1");
                PatchManifest manifest = UpdaterCore.FetchManifest(server.BaseUrl, 12000);
                // The server holds TorraVan.exe, but the published manifest leaves it out, so
                // ordinary scans and downloads never touch the updater.
                Assert.DoesNotContain(manifest.files, f => f.path == "TorraVan.exe");

                string staged = UpdaterCore.TryPrepareSelfUpdate(server.BaseUrl, dir, manifest);
                Assert.NotNull(staged);
                // The newer updater is staged outside patch_staging, so applying staged game files
                // does not pick it up.
                Assert.False(staged.StartsWith(Path.Combine(dir, "patch_staging")));
                // Replacing copies the staged build over the folder's TorraVan.exe and removes the
                // staged file.
                UpdaterCore.ScheduleSelfReplaceIfStaged(staged, dir);

                Assert.Equal("updater build 2", File.ReadAllText(Path.Combine(dir, "TorraVan.exe")));
                Assert.False(File.Exists(staged));
                // Once the folder's updater matches the server's, no self-update is prepared and
                // null comes back.
                Assert.Null(UpdaterCore.TryPrepareSelfUpdate(server.BaseUrl, dir, manifest));
            }
        }
    }
}
