/*
 * The updater's work without any window: where the patch server is, its manifest, the scan of the
 * game folder against it and the saved state, the parallel download, the cleanup of dropped files,
 * the support files and shortcuts, and the staging and replacement of a newer updater. The form
 * and the headless modes call these members; worker threads only touch what they are handed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TorraVan
{
    internal static class UpdaterCore
    {
        private const string UpdaterExeName = "TorraVan.exe";
        private const string PatchUrlFileName = "patch_url.txt";
        private const string StateFileName = "patch_state.json";
        /// <summary>
        /// The game executables, in the order the form's constructor tests them.
        /// </summary>
        private static readonly string[] GameExeNames = { "PelleVia.exe", "PelleVia_Dev.exe" };
        private const int ParallelDownloads = 6;

        /// <summary>
        /// File names that a patch never overwrites or deletes: the updater's own files. A path
        /// counts as protected when either it or its bare file name is in the set.
        /// </summary>
        internal static readonly HashSet<string> ProtectedFiles =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) { UpdaterExeName, PatchUrlFileName, StateFileName };

        /// <summary>
        /// First non-empty line of patch_url.txt in the game folder, else in the updater's own
        /// folder, without a trailing '/'. Null when neither file holds one: no address is built
        /// in, and FetchManifest then reports it.
        /// </summary>
        internal static string LoadPatchBaseUrl(string targetDir, string appBaseDir)
        {
            foreach (string dir in new[] { targetDir, appBaseDir })
            {
                if (string.IsNullOrEmpty(dir))
                    continue;
                string file = Path.Combine(dir, PatchUrlFileName);
                if (!File.Exists(file))
                    continue;
                foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                {
                    if (!string.IsNullOrWhiteSpace(line))
                        return line.Trim().TrimEnd('/');
                }
            }
            return null;
        }

        /// <summary>
        /// GETs baseUrl/manifest.json within timeoutMs. An unreachable server, a missing address or
        /// a manifest without a file list throws, with a message the window shows.
        /// </summary>
        internal static PatchManifest FetchManifest(string baseUrl, int timeoutMs)
        {
            if (string.IsNullOrEmpty(baseUrl))
                throw new Exception("Chưa có địa chỉ máy chủ bản vá: không tìm thấy " + PatchUrlFileName +
                                    " trong thư mục game hay thư mục của trình cập nhật.");

            string json;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(baseUrl + "/manifest.json");
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                using (var resp = req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    json = reader.ReadToEnd();
            }
            catch (WebException ex)
            {
                throw new Exception("Không tải được manifest.json từ " + baseUrl + ": " + ex.Message, ex);
            }

            var ser = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
            var m = ser.Deserialize<PatchManifest>(json);
            if (m == null || m.files == null)
                throw new Exception("manifest.json không có danh sách tệp.");
            return m;
        }

        /// <summary>
        /// The --exe name when given; else the first game executable present in dir; else the
        /// first name, so a fresh install still knows what it will start.
        /// </summary>
        internal static string ResolveGameExeName(string dir, string explicitExe)
        {
            if (!string.IsNullOrEmpty(explicitExe))
                return explicitExe;
            foreach (string name in GameExeNames)
            {
                if (File.Exists(Path.Combine(dir, name)))
                    return name;
            }
            return GameExeNames[0];
        }

        /// <summary>
        /// The per-user folder install mode proposes: the local application-data folder
        /// (%LOCALAPPDATA% on Windows, ~/.local/share under Mono) followed by the game's folder
        /// name, as Browse appends it.
        /// </summary>
        internal static string DefaultInstallDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleVia");
        }

        /// <summary>
        /// The saved state of dir, or null when it has none or it cannot be read, in which case
        /// the next scan hashes every file.
        /// </summary>
        internal static PatchStateFile LoadState(string dir)
        {
            string file = Path.Combine(dir, StateFileName);
            if (!File.Exists(file))
                return null;
            try
            {
                var ser = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
                return ser.Deserialize<PatchStateFile>(File.ReadAllText(file, Encoding.UTF8));
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        internal static void SaveState(string dir, string version, Dictionary<string, PatchStateEntry> map)
        {
            var ser = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
            string json = ser.Serialize(new PatchStateFile { version = version, files = map });
            File.WriteAllText(Path.Combine(dir, StateFileName), json, new UTF8Encoding(false));
        }

        /// <summary>
        /// Sorts the manifest's files into pending and verified. A file missing locally or of
        /// another size is pending. One whose size and write time equal its saved entry, and whose
        /// saved hash is the manifest's, is trusted from the cache unless forceVerify; any other is
        /// hashed. Protected files are left out of both lists.
        /// </summary>
        internal static void ScanLocalFiles(string dir, PatchManifest manifest, PatchStateFile prevState, bool forceVerify,
            out List<PatchFile> pending, out long pendingBytes, out Dictionary<string, PatchStateEntry> verified,
            out int cacheHits, out int hashChecks)
        {
            pending = new List<PatchFile>();
            pendingBytes = 0;
            verified = new Dictionary<string, PatchStateEntry>(StringComparer.OrdinalIgnoreCase);
            cacheHits = 0;
            hashChecks = 0;

            var saved = new Dictionary<string, PatchStateEntry>(StringComparer.OrdinalIgnoreCase);
            if (prevState != null && prevState.files != null)
            {
                foreach (var kv in prevState.files)
                    saved[kv.Key] = kv.Value;
            }

            foreach (PatchFile pf in manifest.files)
            {
                if (IsProtected(pf.path))
                    continue;

                var info = new FileInfo(LocalPath(dir, pf.path));
                if (!info.Exists || info.Length != pf.size)
                {
                    pending.Add(pf);
                    pendingBytes += pf.size;
                    continue;
                }

                long mtime = info.LastWriteTimeUtc.Ticks;
                PatchStateEntry entry;
                if (!forceVerify && saved.TryGetValue(pf.path, out entry) && entry != null &&
                    entry.size == info.Length && entry.mtimeUtcTicks == mtime &&
                    string.Equals(entry.sha256, pf.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    verified[pf.path] = entry;
                    cacheHits++;
                    continue;
                }

                string hash = Sha256File(info.FullName);
                hashChecks++;
                if (string.Equals(hash, pf.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    verified[pf.path] = new PatchStateEntry { size = info.Length, mtimeUtcTicks = mtime, sha256 = hash };
                }
                else
                {
                    pending.Add(pf);
                    pendingBytes += pf.size;
                }
            }
        }

        /// <summary>
        /// The file's SHA-256 as lower-case hex.
        /// </summary>
        internal static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                byte[] hash = sha.ComputeHash(stream);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Fetches each pending file, ParallelDownloads at a time. Each one replaces the local copy
        /// only once its size and hash match, and is then recorded in verified under lockObj, so a
        /// failure elsewhere keeps it. progress (may be null) gets the bytes so far, the files
        /// completed and the current path. The first failure faults the task once all have ended.
        /// </summary>
        internal static async Task DownloadPendingParallelAsync(string baseUrl, string dir, List<PatchFile> pending,
            Dictionary<string, PatchStateEntry> verified, object lockObj, Action<long, int, string> progress)
        {
            long bytesDone = 0;
            int filesDone = 0;
            var gate = new SemaphoreSlim(ParallelDownloads);
            var tasks = new List<Task>();
            foreach (PatchFile pf in pending)
            {
                tasks.Add(Task.Run(async () =>
                {
                    await gate.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        string dest = LocalPath(dir, pf.path);
                        DownloadVerified(baseUrl, pf.path, dest, pf.size, pf.sha256, n =>
                        {
                            long sofar = Interlocked.Add(ref bytesDone, n);
                            if (progress != null)
                                progress(sofar, Volatile.Read(ref filesDone), pf.path);
                        });

                        var info = new FileInfo(dest);
                        lock (lockObj)
                        {
                            verified[pf.path] = new PatchStateEntry
                            {
                                size = info.Length,
                                mtimeUtcTicks = info.LastWriteTimeUtc.Ticks,
                                sha256 = pf.sha256.ToLowerInvariant()
                            };
                        }
                        int done = Interlocked.Increment(ref filesDone);
                        if (progress != null)
                            progress(Interlocked.Read(ref bytesDone), done, pf.path);
                    }
                    finally
                    {
                        gate.Release();
                    }
                }));
            }
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes the files that prevState lists and the manifest no longer does, never a
        /// protected one, and returns how many it deleted. Without a previous state nothing is
        /// known to be obsolete, so nothing is deleted.
        /// </summary>
        internal static int CleanupRemovedFiles(string dir, PatchStateFile prevState, PatchManifest manifest)
        {
            if (prevState == null || prevState.files == null)
                return 0;

            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (PatchFile pf in manifest.files)
                keep.Add(pf.path);

            int deleted = 0;
            foreach (string path in prevState.files.Keys)
            {
                if (keep.Contains(path) || IsProtected(path))
                    continue;
                string local = LocalPath(dir, path);
                if (File.Exists(local))
                {
                    File.Delete(local);
                    deleted++;
                }
            }
            return deleted;
        }

        /// <summary>
        /// Writes patch_url.txt and copies the running updater into dir under its own name (unless
        /// it runs from there). With createShortcuts, an Internet Shortcut (.url, plain text, no
        /// COM needed) to the game goes on the desktop and into the Start menu's programs; a
        /// folder the system does not have is skipped.
        /// </summary>
        internal static void EnsureSupportFilesAndShortcuts(string dir, string baseUrl, bool createShortcuts)
        {
            if (!string.IsNullOrEmpty(baseUrl))
                File.WriteAllText(Path.Combine(dir, PatchUrlFileName), baseUrl + Environment.NewLine, new UTF8Encoding(false));

            string self = Path.GetFullPath(typeof(UpdaterCore).Assembly.Location);
            string selfDest = Path.GetFullPath(Path.Combine(dir, UpdaterExeName));
            if (!string.Equals(self, selfDest, StringComparison.OrdinalIgnoreCase))
                File.Copy(self, selfDest, true);

            if (!createShortcuts)
                return;

            string exe = Path.Combine(dir, ResolveGameExeName(dir, null));
            string text = "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\nWorkingDirectory=" + dir +
                          "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n";
            foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
            {
                string path = Environment.GetFolderPath(folder);
                if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                    File.WriteAllText(Path.Combine(path, "PelleVia.url"), text, Encoding.ASCII);
            }
        }

        /// <summary>
        /// Steps of 1024 with one decimal above bytes: 999 gives "999 B", 12.5 MiB "12.5 MB".
        /// </summary>
        internal static string FormatSize(long bytes)
        {
            if (bytes < 1024)
                return bytes + " B";
            string[] units = { "KB", "MB", "GB" };
            double v = bytes / 1024.0;
            int i = 0;
            while (v >= 1024 && i < units.Length - 1)
            {
                v /= 1024;
                i++;
            }
            return v.ToString("0.0") + " " + units[i];
        }

        /// <summary>
        /// When the manifest names an updater whose hash differs from the one in dir, downloads it
        /// from baseUrl, checks its size and hash, and returns where it is staged: beside the
        /// updater, outside patch_staging, which RunApplyStaged deletes. Null when nothing is
        /// newer. Errors throw; the callers swallow them.
        /// </summary>
        internal static string TryPrepareSelfUpdate(string baseUrl, string dir, PatchManifest manifest)
        {
            if (manifest == null || string.IsNullOrEmpty(manifest.updaterSha256))
                return null;

            string current = Path.Combine(dir, UpdaterExeName);
            if (File.Exists(current) &&
                string.Equals(Sha256File(current), manifest.updaterSha256, StringComparison.OrdinalIgnoreCase))
                return null;

            string staged = current + ".new";
            DownloadVerified(baseUrl, UpdaterExeName, staged, manifest.updaterSize, manifest.updaterSha256, null);
            return staged;
        }

        /// <summary>
        /// Puts the staged updater in place of dir's, which may be the running process: its file
        /// is renamed aside to .old (a running executable can be renamed on Windows as under Mono)
        /// and the staged one is copied in. A staged file of TryPrepareSelfUpdate's is then
        /// removed; another (--self-replace's own executable) stays where it is.
        /// </summary>
        internal static void ScheduleSelfReplaceIfStaged(string stagedPath, string dir)
        {
            if (string.IsNullOrEmpty(stagedPath) || !File.Exists(stagedPath))
                return;

            string dest = Path.GetFullPath(Path.Combine(dir, UpdaterExeName));
            string old = dest + ".old";
            // The .old of an earlier replacement may still be held by a process that has not
            // ended; it is then left for the next time.
            try
            {
                if (File.Exists(old))
                    File.Delete(old);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            if (File.Exists(dest))
                File.Move(dest, old);
            File.Copy(stagedPath, dest);
            if (string.Equals(Path.GetFullPath(stagedPath), dest + ".new", StringComparison.OrdinalIgnoreCase))
                File.Delete(stagedPath);
        }

        private static bool IsProtected(string path)
        {
            return ProtectedFiles.Contains(path) || ProtectedFiles.Contains(Path.GetFileName(path.Replace('/', Path.DirectorySeparatorChar)));
        }

        /// <summary>
        /// Manifest paths use '/'; this is where one lies under dir.
        /// </summary>
        private static string LocalPath(string dir, string path)
        {
            return Path.Combine(dir, path.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// GETs baseUrl/path into dest + ".part", reporting each chunk's length to onBytes, then
        /// moves it over dest only if its size and SHA-256 match; otherwise the part is deleted and
        /// dest is left as it was.
        /// </summary>
        private static void DownloadVerified(string baseUrl, string path, string dest, long size, string sha256, Action<int> onBytes)
        {
            string part = dest + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            var segments = path.Split('/');
            for (int i = 0; i < segments.Length; i++)
                segments[i] = Uri.EscapeDataString(segments[i]);
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(baseUrl + "/" + string.Join("/", segments));
                req.Timeout = 30000;
                req.ReadWriteTimeout = 30000;
                using (var resp = req.GetResponse())
                using (var input = resp.GetResponseStream())
                using (var output = File.Create(part))
                {
                    var buffer = new byte[81920];
                    int n;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, n);
                        if (onBytes != null)
                            onBytes(n);
                    }
                }

                long got = new FileInfo(part).Length;
                if (got != size)
                    throw new Exception("Sai kích thước " + path + ": " + got + " thay vì " + size + " byte.");
                if (!string.Equals(Sha256File(part), sha256, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Sai SHA-256: " + path);
                // File.Move does not overwrite, so an existing target is deleted first.
                if (File.Exists(dest))
                    File.Delete(dest);
                File.Move(part, dest);
            }
            catch (WebException ex)
            {
                File.Delete(part);
                throw new Exception("Không tải được " + path + ": " + ex.Message, ex);
            }
            catch
            {
                File.Delete(part);
                throw;
            }
        }
    }
}
