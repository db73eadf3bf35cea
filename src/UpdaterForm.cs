/*
 * Runs the borderless updater window and the headless command-line modes. Main reads the switches
 * and either applies a staged patch, runs a dry check or a smoke test, or opens the form. Each
 * headless mode prints key=value lines and returns an exit code. Once the form is shown, it
 * fetches the manifest and scans local files against it and the saved state. It then launches the
 * game or offers a download, and parallel workers publish only counters, which a UI timer turns
 * into progress text. After a successful download it removes obsolete files, saves state, ensures
 * support files and schedules any staged self-update before starting the game.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorraVan
{
    /// <summary>
    /// One window instance covers a whole session: the check, the optional download, the finish and
    /// the launch. Its fields carry the scan results from the check into the download step.
    /// </summary>
    internal sealed class UpdaterForm : Form
    {
        /// <summary>
        /// Folder the updater itself runs from, with trailing separators trimmed. It is a second
        /// place to look for the patch URL.
        /// </summary>
        private readonly string appBaseDir;
        /// <summary>
        /// Folder being checked or installed. In install mode it can change through the text box or
        /// Browse, so every check re-reads it.
        /// </summary>
        private string targetDir;
        /// <summary>
        /// Depends on targetDir, so it is reloaded at the start of every check.
        /// </summary>
        private string patchBaseUrl;
        private readonly bool fromGame;
        private readonly bool forceUi;
        /// <summary>
        /// Decided once in the constructor. It sets the window height, the labels, the Close or
        /// Play role of the second button and whether shortcuts are created.
        /// </summary>
        private bool isInstallMode;
        private readonly bool noShortcut;
        private readonly bool noRun;
        private readonly bool forceVerify;

        private Panel headerPanel;
        private PictureBox picLogo;
        private Label lblTitle;
        private Label lblSubTitle;
        private Button btnCloseTop;
        private Label lblStatus;
        private Label lblDetail;
        private Label lblSpeed;
        private Label lblVersionHint;
        private Label lblDirLabel;
        private TextBox txtDir;
        private CapyRoundButton btnBrowse;
        private CapyProgressBar progressBar;
        private CapyRoundButton btnUpdate;
        private CapyRoundButton btnPlay;

        private bool draggingWindow;
        private Point dragStartCursor;
        private Point dragStartForm;

        /// <summary>
        /// Null means no check has succeeded yet; the primary button then acts as a retry instead
        /// of a download.
        /// </summary>
        private PatchManifest manifest;
        /// <summary>
        /// State as it was before this session's download. The cleanup step compares it with the
        /// manifest to find obsolete files, so it must be read before SaveState overwrites it.
        /// </summary>
        private PatchStateFile prevState;
        /// <summary>
        /// Per-path results that both the scan and the download workers fill in, with
        /// case-insensitive keys. Workers change it under stateLock, and it is what gets written
        /// back as the saved state.
        /// </summary>
        private Dictionary<string, PatchStateEntry> verifiedMap;
        private readonly object stateLock;
        /// <summary>
        /// Files the last scan found missing or changed; pendingBytes is their total size and the
        /// denominator for the progress bar.
        /// </summary>
        private List<PatchFile> pendingFiles;
        private long pendingBytes;
        /// <summary>
        /// Guards against re-entry. While it is true, the close button, Browse and both click
        /// handlers do nothing.
        /// </summary>
        private bool isDownloading;
        /// <summary>
        /// Path returned by TryPrepareSelfUpdate. It is passed to ScheduleSelfReplaceIfStaged just
        /// before the process exits.
        /// </summary>
        private string stagedUpdaterPath;

        /// <summary>
        /// Written by the download callback through Interlocked and read by the UI timer, so worker
        /// threads never touch controls.
        /// </summary>
        private long liveDownloadedBytes;
        private int liveCompletedFiles;
        private string liveCurrentPath;
        private Stopwatch downloadSw;
        private System.Windows.Forms.Timer uiTimer;

        /// <summary>
        /// Resolves the working folder, decides between install and update mode, loads the patch
        /// URL, styles the window and builds the controls. The first check is deferred until the
        /// window is shown.
        /// </summary>
        public UpdaterForm(bool fromGame, bool forceUi, bool forceInstall, string customDir, bool noShortcut, bool noRun, bool forceVerify)
        {
            this.fromGame = fromGame;
            this.forceUi = forceUi;
            this.noShortcut = noShortcut;
            this.noRun = noRun;
            this.forceVerify = forceVerify;
            verifiedMap = new Dictionary<string, PatchStateEntry>(StringComparer.OrdinalIgnoreCase);
            stateLock = new object();
            pendingFiles = new List<PatchFile>();
            liveCurrentPath = "";

            appBaseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            // With no --dir the updater's own folder is treated as the game folder; a relative
            // --dir is made absolute against the current directory.
            string workDir = string.IsNullOrEmpty(customDir) ? appBaseDir : Path.GetFullPath(customDir);
            bool hasExe = File.Exists(Path.Combine(workDir, "PelleVia.exe")) ||
                          File.Exists(Path.Combine(workDir, "PelleVia_Dev.exe"));

            // The --install switch forces install mode. Otherwise install mode applies only when
            // not launched from the game and neither game executable sits in the working folder. A
            // launch from the game therefore always updates in place.
            isInstallMode = forceInstall || (!fromGame && !hasExe);
            if (isInstallMode)
            {
                // Install mode with no --dir uses UpdaterCore's default install folder, and the
                // text box starts with that path.
                targetDir = string.IsNullOrEmpty(customDir)
                    ? UpdaterCore.DefaultInstallDir()
                    : Path.GetFullPath(customDir);
            }
            else
            {
                targetDir = workDir;
            }

            patchBaseUrl = UpdaterCore.LoadPatchBaseUrl(targetDir, appBaseDir);

            Text = isInstallMode ? "PelleVia — Cài Đặt Trực Tuyến" : "PelleVia — Cập Nhật Tự Động";
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            // The install layout is 44 px taller, to make room for the folder row that BuildUi
            // adds there.
            ClientSize = new Size(460, isInstallMode ? 286 : 242);
            BackColor = Color.FromArgb(255, 249, 238);
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            DoubleBuffered = true;

            // Uses the game executable's icon if it exists, otherwise the updater's own. Any
            // failure is swallowed so the window still opens with the default icon.
            try
            {
                string exeRef = Path.Combine(targetDir, UpdaterCore.ResolveGameExeName(targetDir, null));
                if (File.Exists(exeRef))
                    Icon = Icon.ExtractAssociatedIcon(exeRef);
                else
                    Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }

            BuildUi();
            // The check starts only after the window is visible, so its status text and marquee
            // are seen while it waits on the network.
            Shown += async (s, e) => await CheckForUpdatesAsync();
        }

        /// <summary>
        /// With no system border, a 2.5 px frame is drawn just inside the edges; the 1 px inset and
        /// Width - 3 keep the whole pen stroke on the form.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var borderPen = new Pen(Color.FromArgb(61, 36, 16), 2.5f))
                e.Graphics.DrawRectangle(borderPen, 1, 1, Width - 3, Height - 3);
        }

        /// <summary>
        /// Returns null when the resource is missing or cannot be decoded, which leaves the header
        /// PictureBox empty rather than failing the build.
        /// </summary>
        private Image LoadEmbeddedLogo()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                using (var stream = assembly.GetManifestResourceStream("capy_logo.png"))
                {
                    // The image is copied, as one read from a stream needs that stream for its
                    // whole life.
                    if (stream != null)
                        using (var image = Image.FromStream(stream))
                            return new Bitmap(image);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Gives the borderless window a drag handle: a left press records where the cursor and the
        /// form were, and each move shifts the form by the cursor's offset. Press at (500,300) with
        /// the form at (100,100), move to (520,310), and the form goes to (120,110).
        /// </summary>
        private void HookDrag(Control c)
        {
            c.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left)
                {
                    draggingWindow = true;
                    dragStartCursor = Cursor.Position;
                    dragStartForm = Location;
                }
            };
            c.MouseMove += (s, e) =>
            {
                if (draggingWindow)
                    Location = new Point(dragStartForm.X + Cursor.Position.X - dragStartCursor.X,
                        dragStartForm.Y + Cursor.Position.Y - dragStartCursor.Y);
            };
            // Any button release ends the drag, including a right click made during a left drag.
            c.MouseUp += (s, e) => draggingWindow = false;
        }

        /// <summary>
        /// Lays controls out top to bottom with a running y. It starts at 72, just below the 58 px
        /// header, and the install-only folder row pushes everything down by 38.
        /// </summary>
        private void BuildUi()
        {
            headerPanel = new Panel
            {
                Location = new Point(2, 2),
                Size = new Size(Width - 4, 58),
                BackColor = Color.FromArgb(74, 43, 19)
            };
            Controls.Add(headerPanel);
            HookDrag(headerPanel);

            picLogo = new PictureBox
            {
                Location = new Point(14, 9),
                Size = new Size(40, 40),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Image = LoadEmbeddedLogo()
            };
            headerPanel.Controls.Add(picLogo);
            HookDrag(picLogo);

            lblTitle = new Label
            {
                Text = "PelleVia",
                Location = new Point(62, 8),
                Size = new Size(280, 24),
                Font = new Font("Segoe UI", 12.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(255, 249, 238),
                BackColor = Color.Transparent
            };
            headerPanel.Controls.Add(lblTitle);
            HookDrag(lblTitle);

            lblSubTitle = new Label
            {
                Text = isInstallMode ? "Cài đặt trực tuyến Cloudflare R2" : "Kiểm tra & tải bản vá tự động",
                Location = new Point(62, 32),
                Size = new Size(310, 18),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(245, 214, 167),
                BackColor = Color.Transparent
            };
            headerPanel.Controls.Add(lblSubTitle);
            HookDrag(lblSubTitle);

            btnCloseTop = new Button
            {
                Text = "✕",
                Location = new Point(headerPanel.Width - 42, 12),
                Size = new Size(32, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(98, 59, 28),
                ForeColor = Color.FromArgb(255, 249, 238),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnCloseTop.FlatAppearance.BorderSize = 0;
            btnCloseTop.MouseEnter += (s, e) => btnCloseTop.BackColor = Color.FromArgb(232, 72, 85);
            btnCloseTop.MouseLeave += (s, e) => btnCloseTop.BackColor = Color.FromArgb(98, 59, 28);
            // Ignored during a download, so this button cannot end the process while files are
            // being written.
            btnCloseTop.Click += (s, e) => { if (!isDownloading) Application.Exit(); };
            headerPanel.Controls.Add(btnCloseTop);

            int y = 72;

            if (isInstallMode)
            {
                lblDirLabel = new Label
                {
                    Text = "Thư mục:",
                    Location = new Point(18, y + 4),
                    Size = new Size(72, 20),
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(92, 56, 24)
                };
                Controls.Add(lblDirLabel);

                txtDir = new TextBox
                {
                    Text = targetDir,
                    Location = new Point(92, y + 1),
                    Size = new Size(272, 24),
                    BackColor = Color.FromArgb(255, 253, 247),
                    ForeColor = Color.FromArgb(61, 36, 16),
                    BorderStyle = BorderStyle.FixedSingle
                };
                Controls.Add(txtDir);

                // Browse adjusts only the text box. The new folder is scanned the next time the
                // primary button is clicked, which sees it differ from targetDir.
                btnBrowse = new CapyRoundButton
                {
                    Text = "Chọn...",
                    Location = new Point(370, y - 1),
                    Size = new Size(72, 28),
                    FillColor = Color.FromArgb(244, 227, 193),
                    FillHoverColor = Color.FromArgb(252, 238, 208),
                    ForeColor = Color.FromArgb(61, 36, 16),
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold)
                };
                btnBrowse.Click += (s, e) => BrowseInstallDir();
                Controls.Add(btnBrowse);

                y += 38;
            }

            var statusCard = new Panel
            {
                Location = new Point(18, y),
                Size = new Size(424, 72),
                BackColor = Color.FromArgb(255, 243, 218)
            };
            // Draws a 1 px-inset border on the status card; the Width - 1 and Height - 1 keep it
            // inside the panel.
            statusCard.Paint += (s, e) =>
            {
                using (var borderPen = new Pen(Color.FromArgb(226, 196, 142), 1.5f))
                    e.Graphics.DrawRectangle(borderPen, 0, 0, statusCard.Width - 1, statusCard.Height - 1);
            };
            Controls.Add(statusCard);

            lblStatus = new Label
            {
                Text = "Đang kết nối máy chủ Cloudflare R2...",
                Location = new Point(12, 8),
                Size = new Size(400, 20),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(61, 36, 16)
            };
            statusCard.Controls.Add(lblStatus);

            lblDetail = new Label
            {
                Text = "Đang kiểm tra phiên bản trò chơi...",
                Location = new Point(12, 30),
                Size = new Size(300, 18),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(114, 80, 52)
            };
            statusCard.Controls.Add(lblDetail);

            lblSpeed = new Label
            {
                Text = "",
                Location = new Point(314, 30),
                Size = new Size(98, 18),
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(46, 139, 34)
            };
            statusCard.Controls.Add(lblSpeed);

            lblVersionHint = new Label
            {
                Text = "",
                Location = new Point(12, 49),
                Size = new Size(400, 17),
                Font = new Font("Segoe UI", 8f, FontStyle.Italic),
                ForeColor = Color.FromArgb(145, 106, 68),
                AutoEllipsis = true
            };
            statusCard.Controls.Add(lblVersionHint);

            // Moves past the 72 px card plus a 12 px gap.
            y += 84;

            progressBar = new CapyProgressBar
            {
                Location = new Point(18, y),
                Size = new Size(424, 24),
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 28
            };
            Controls.Add(progressBar);

            y += 34;

            // Both buttons stay disabled until the first check ends, whatever its result.
            btnUpdate = new CapyRoundButton
            {
                Text = isInstallMode ? "Cài đặt ngay" : "Cập nhật ngay",
                Location = new Point(18, y),
                Size = new Size(206, 40),
                FillColor = Color.FromArgb(242, 134, 27),
                FillHoverColor = Color.FromArgb(255, 158, 52),
                ForeColor = Color.White,
                Enabled = false
            };
            btnUpdate.Click += async (s, e) => await OnPrimaryButtonClickAsync();
            Controls.Add(btnUpdate);

            btnPlay = new CapyRoundButton
            {
                Text = isInstallMode ? "Đóng" : "Vào game",
                Location = new Point(236, y),
                Size = new Size(206, 40),
                FillColor = isInstallMode ? Color.FromArgb(244, 227, 193) : Color.FromArgb(67, 168, 42),
                FillHoverColor = isInstallMode ? Color.FromArgb(252, 238, 208) : Color.FromArgb(84, 190, 56),
                ForeColor = isInstallMode ? Color.FromArgb(61, 36, 16) : Color.White,
                Enabled = false
            };
            btnPlay.Click += (s, e) => OnSecondaryButtonClick();
            Controls.Add(btnPlay);

            // Fires every 120 ms on the UI thread. It runs only between the start and end of a
            // download, to copy the live counters into the labels.
            uiTimer = new System.Windows.Forms.Timer { Interval = 120 };
            uiTimer.Tick += (s, e) => RefreshDownloadProgressUi();
        }

        /// <summary>
        /// Does nothing during a download. Unless the chosen folder already ends in the game's
        /// folder name or already holds the game executable, a subfolder with that name is
        /// appended. Picking D:\Games yields D:\Games\ followed by that name.
        /// </summary>
        private void BrowseInstallDir()
        {
            if (isDownloading)
                return;

            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Chọn thư mục cài đặt PelleVia";
                dlg.SelectedPath = targetDir;
                if (dlg.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
                {
                    string full = Path.GetFullPath(dlg.SelectedPath);
                    if (!full.EndsWith("PelleVia", StringComparison.OrdinalIgnoreCase) &&
                        !File.Exists(Path.Combine(full, "PelleVia.exe")))
                    {
                        full = Path.Combine(full, "PelleVia");
                    }
                    if (txtDir != null)
                        txtDir.Text = full;
                }
            }
        }

        /// <summary>
        /// Acts as a retry when no manifest exists. Otherwise it downloads, after first re-checking
        /// if the user edited the install folder.
        /// </summary>
        private async Task OnPrimaryButtonClickAsync()
        {
            if (isDownloading)
                return;

            if (manifest == null)
            {
                await CheckForUpdatesAsync();
                return;
            }

            // The pending list belongs to the folder that was scanned. If the text box now names a
            // different folder, that folder is scanned before anything is downloaded.
            if (isInstallMode && txtDir != null && !string.IsNullOrWhiteSpace(txtDir.Text))
            {
                string newDir = Path.GetFullPath(txtDir.Text.Trim());
                if (!string.Equals(newDir, targetDir, StringComparison.OrdinalIgnoreCase))
                {
                    targetDir = newDir;
                    await CheckForUpdatesAsync();
                    // The check failed or found nothing to fetch in the new folder; it has
                    // already shown the result, so no download starts.
                    if (manifest == null || pendingFiles.Count == 0)
                        return;
                }
            }

            await DownloadAndApplyAsync();
        }

        /// <summary>
        /// It exits while no manifest exists, while files are still pending (it is "Hủy" in install
        /// mode, and the update is mandatory) or when an error path has set the close label. Only a
        /// complete, up-to-date install reaches the game launch.
        /// </summary>
        private void OnSecondaryButtonClick()
        {
            if (isDownloading)
                return;

            if (manifest == null || pendingFiles.Count > 0 || string.Equals(btnPlay.Text, "Đóng", StringComparison.Ordinal))
            {
                Application.Exit();
                return;
            }

            LaunchGameAndExit();
        }

        /// <summary>
        /// Resets the buttons and bar, waits for the game to close when launched from it, and
        /// fetches the manifest and scans on worker threads. It ends in one of three outcomes: up
        /// to date, update offered, or the error view with a retry.
        /// </summary>
        private async Task CheckForUpdatesAsync()
        {
            btnUpdate.Enabled = false;
            btnUpdate.Size = new Size(206, 40);
            btnPlay.Visible = true;
            btnPlay.Enabled = false;
            lblSpeed.Text = "";
            progressBar.Style = ProgressBarStyle.Marquee;

            // A launch from the game waits up to 8 s for the game process to disappear before its
            // files are touched. The wait runs on the pool so the window keeps painting.
            if (fromGame)
            {
                lblStatus.Text = "Đang chờ game đóng hoàn toàn...";
                string procName = Path.GetFileNameWithoutExtension(
                    UpdaterCore.ResolveGameExeName(targetDir, null));
                await Task.Run(() => WaitForGameExit(procName, 8000));
            }

            // Uses the folder typed in install mode, so an edit made before Retry is honoured.
            if (isInstallMode && txtDir != null && !string.IsNullOrWhiteSpace(txtDir.Text))
                targetDir = Path.GetFullPath(txtDir.Text.Trim());

            patchBaseUrl = UpdaterCore.LoadPatchBaseUrl(targetDir, appBaseDir);

            lblStatus.Text = "Đang tải thông tin phiên bản từ R2...";
            try
            {
                // Fetched on a worker thread; a failure here lands in the catch below and leaves
                // manifest null.
                manifest = await Task.Run(() => UpdaterCore.FetchManifest(patchBaseUrl, 12000));
                lblStatus.Text = "Đang đối chiếu dữ liệu (" + manifest.files.Count + " tệp)...";

                prevState = UpdaterCore.LoadState(targetDir);

                List<PatchFile> scanPending = null;
                long scanBytes = 0;
                Dictionary<string, PatchStateEntry> scanVerified = null;
                int cacheHits = 0, hashChecks = 0;

                // ScanLocalFiles fills out parameters, which go into captured locals on the worker
                // thread. They are copied into the fields only after the await, back on the UI
                // thread.
                await Task.Run(() =>
                {
                    UpdaterCore.ScanLocalFiles(
                        targetDir,
                        manifest,
                        prevState,
                        forceVerify,
                        out scanPending,
                        out scanBytes,
                        out scanVerified,
                        out cacheHits,
                        out hashChecks);
                });

                pendingFiles = scanPending;
                pendingBytes = scanBytes;
                verifiedMap = scanVerified;

                progressBar.Style = ProgressBarStyle.Continuous;
                progressBar.Minimum = 0;
                progressBar.Maximum = 1000;
                progressBar.Value = 0;

                // Nothing to fetch. The verified results are saved so the next scan can rely on
                // the cache; this is skipped when the folder does not exist yet, and save errors
                // are ignored.
                if (pendingFiles.Count == 0)
                {
                    if (Directory.Exists(targetDir))
                    {
                        try { UpdaterCore.SaveState(targetDir, manifest.version, verifiedMap); }
                        catch { }
                    }

                    // With --force-ui, or in install mode, the result is shown and the window
                    // stays open. Otherwise the updater carries on silently to the game.
                    if (forceUi || isInstallMode)
                    {
                        lblStatus.Text = "Game đang ở phiên bản mới nhất (v" + manifest.version + ")!";
                        lblDetail.Text = "Khớp đủ " + manifest.files.Count + " tệp (cache nhanh: " + cacheHits + ").";
                        lblVersionHint.Text = string.IsNullOrWhiteSpace(manifest.notes)
                            ? "Tất cả dữ liệu đã đồng bộ."
                            : manifest.notes;
                        progressBar.Value = 1000;
                        btnUpdate.Text = isInstallMode ? "Đã cài đủ" : "Kiểm tra lại";
                        btnUpdate.Enabled = !isInstallMode;
                        btnPlay.Text = "Vào game";
                        btnPlay.FillColor = Color.FromArgb(67, 168, 42);
                        btnPlay.FillHoverColor = Color.FromArgb(84, 190, 56);
                        btnPlay.ForeColor = Color.White;
                        btnPlay.Enabled = true;
                        return;
                    }

                    try
                    {
                        // Silent path: it tries to stage a newer updater before starting the game.
                        // A staging failure is swallowed so the game still launches.
                        stagedUpdaterPath = await Task.Run(() => UpdaterCore.TryPrepareSelfUpdate(patchBaseUrl, targetDir, manifest));
                    }
                    catch { }

                    LaunchGameAndExit();
                    return;
                }

                if (isInstallMode)
                {
                    lblStatus.Text = "Sẵn sàng cài đặt PelleVia v" + manifest.version;
                    lblDetail.Text = "Cần tải " + pendingFiles.Count + "/" + manifest.files.Count + " tệp (" +
                                     UpdaterCore.FormatSize(pendingBytes) + ") qua R2 CDN.";
                    btnUpdate.Text = "Cài đặt ngay";
                    btnPlay.Text = "Hủy";
                    btnPlay.Enabled = true;
                }
                else
                {
                    lblStatus.Text = "Có bản cập nhật mới v" + manifest.version + "!";
                    lblDetail.Text = "Cần tải " + pendingFiles.Count + " tệp (" + UpdaterCore.FormatSize(pendingBytes) + ") — bắt buộc cập nhật.";
                    btnUpdate.Text = "Cập nhật ngay";
                    // In update mode the patch is mandatory. The primary button spans both slots
                    // and the Play button is hidden, so only updating or closing remains.
                    btnUpdate.Size = new Size(424, 40);
                    btnPlay.Visible = false;
                    btnPlay.Enabled = false;
                }

                lblVersionHint.Text = string.IsNullOrWhiteSpace(manifest.notes)
                    ? "Phiên bản v" + manifest.version + " đã sẵn sàng qua Cloudflare R2."
                    : manifest.notes;
                btnUpdate.Enabled = true;

                // A launch from the game starts the download at once without waiting for a click.
                if (fromGame)
                    await DownloadAndApplyAsync();
            }
            catch (Exception ex)
            {
                // Clearing the manifest makes the next primary click run a fresh check instead of
                // a download.
                manifest = null;
                progressBar.Style = ProgressBarStyle.Continuous;
                progressBar.Value = 0;
                lblStatus.Text = "Không kiểm tra được máy chủ cập nhật";
                lblDetail.Text = "Vui lòng kiểm tra kết nối mạng và bấm 'Thử lại'.";
                lblVersionHint.Text = "Chi tiết: " + ex.Message;
                btnUpdate.Text = "Thử lại";
                btnUpdate.Size = new Size(206, 40);
                btnUpdate.Enabled = true;

                btnPlay.Visible = true;
                btnPlay.Text = "Đóng";
                btnPlay.Enabled = true;
            }
        }

        /// <summary>
        /// Downloads the pending files, then removes obsolete files, saves state, ensures support
        /// files and optionally stages a self-update, then launches the game or exits. On failure
        /// it saves what was verified and offers a retry.
        /// </summary>
        private async Task DownloadAndApplyAsync()
        {
            if (isDownloading)
                return;

            // An empty list means the last scan found nothing; a re-check is done instead of a
            // download.
            if (pendingFiles.Count == 0)
            {
                await CheckForUpdatesAsync();
                return;
            }

            // The guard is set before the first await, so a second click during the waits below
            // cannot start a parallel run.
            isDownloading = true;
            btnUpdate.Enabled = false;
            btnPlay.Enabled = false;
            if (txtDir != null) txtDir.Enabled = false;
            if (btnBrowse != null) btnBrowse.Enabled = false;

            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.Minimum = 0;
            progressBar.Maximum = 1000;
            progressBar.Value = 0;

            // Counters are reset before the timer starts, so the first tick never shows figures
            // from an earlier attempt.
            liveDownloadedBytes = 0;
            liveCompletedFiles = 0;
            liveCurrentPath = "";
            downloadSw = Stopwatch.StartNew();
            uiTimer.Start();

            try
            {
                // In update mode it waits once more, up to 6 s, for the game process, since the
                // user may have started it after the check.
                if (!isInstallMode)
                {
                    string procName = Path.GetFileNameWithoutExtension(
                        UpdaterCore.ResolveGameExeName(targetDir, null));
                    await Task.Run(() => WaitForGameExit(procName, 6000));
                }

                // Install mode may point at a folder that does not exist yet.
                Directory.CreateDirectory(targetDir);

                await UpdaterCore.DownloadPendingParallelAsync(
                    patchBaseUrl,
                    targetDir,
                    pendingFiles,
                    verifiedMap,
                    stateLock,
                    (bytesDone, filesDone, path) =>
                    {
                        Interlocked.Exchange(ref liveDownloadedBytes, bytesDone);
                        Interlocked.Exchange(ref liveCompletedFiles, filesDone);
                        liveCurrentPath = path;
                    });

                // The timer is stopped before the finishing labels are set, so a late tick cannot
                // overwrite them.
                uiTimer.Stop();
                downloadSw.Stop();

                lblStatus.Text = "Đang hoàn tất & dọn tệp cũ...";
                lblDetail.Text = "Cấu hình lối tắt & kiểm tra đồng bộ...";
                lblSpeed.Text = "";

                // The order matters. Cleanup reads prevState before SaveState replaces the saved
                // state. Shortcuts are made only in install mode without --no-shortcut. A new
                // updater is staged only in update mode, and a staging error does not fail the
                // update.
                await Task.Run(() =>
                {
                    UpdaterCore.CleanupRemovedFiles(targetDir, prevState, manifest);
                    UpdaterCore.SaveState(targetDir, manifest.version, verifiedMap);
                    UpdaterCore.EnsureSupportFilesAndShortcuts(
                        targetDir,
                        patchBaseUrl,
                        isInstallMode && !noShortcut);

                    if (!isInstallMode)
                    {
                        try
                        {
                            stagedUpdaterPath = UpdaterCore.TryPrepareSelfUpdate(patchBaseUrl, targetDir, manifest);
                        }
                        catch { }
                    }
                });

                progressBar.Value = 1000;
                lblStatus.Text = isInstallMode ? "Cài đặt hoàn tất! Đang mở PelleVia..." : "Cập nhật hoàn tất! Đang mở game...";
                lblDetail.Text = "Phiên bản v" + manifest.version + " đã sẵn sàng.";

                // With --no-run the game is not started, but any staged updater is still scheduled
                // to replace this one before the process exits.
                if (noRun)
                {
                    isDownloading = false;
                    btnPlay.Text = "Vào game";
                    btnPlay.Enabled = true;
                    UpdaterCore.ScheduleSelfReplaceIfStaged(stagedUpdaterPath, targetDir);
                    Application.Exit();
                    return;
                }

                // A short pause keeps the completion message visible before the window closes.
                await Task.Delay(400);
                LaunchGameAndExit();
            }
            catch (Exception ex)
            {
                uiTimer.Stop();
                if (downloadSw != null)
                    downloadSw.Stop();

                try
                {
                    // Persists whatever verifiedMap holds at the point of failure, so results
                    // recorded so far outlive the error. The version is empty if no manifest is
                    // loaded.
                    if (Directory.Exists(targetDir) && verifiedMap.Count > 0)
                        UpdaterCore.SaveState(targetDir, manifest != null ? manifest.version : "", verifiedMap);
                }
                catch { }

                // Clearing the guard and re-enabling the folder controls lets the user retry or
                // pick another folder.
                isDownloading = false;
                if (txtDir != null) txtDir.Enabled = true;
                if (btnBrowse != null) btnBrowse.Enabled = true;

                lblSpeed.Text = "";
                lblStatus.Text = isInstallMode ? "Cài đặt gặp gián đoạn (có thể tải tiếp)" : "Cập nhật gặp lỗi";
                lblDetail.Text = "Bấm 'Thử lại' để tải tiếp phần còn lại.";
                lblVersionHint.Text = "Lỗi: " + ex.Message;
                btnUpdate.Text = "Thử lại";
                btnUpdate.Size = new Size(206, 40);
                btnUpdate.Enabled = true;

                btnPlay.Visible = true;
                btnPlay.Text = "Đóng";
                btnPlay.Enabled = true;
            }
        }

        /// <summary>
        /// Turns the live counters into the bar, status, detail and speed text on each timer tick.
        /// With 50 MiB pending and 12.5 MiB done after 5 s: pct1000 = 250 (25.0%) and the speed
        /// reads 2.5 MB/s.
        /// </summary>
        private void RefreshDownloadProgressUi()
        {
            // Ticks that arrive after disposal or after the download ended are ignored.
            if (IsDisposed || !isDownloading)
                return;

            // A floor of 1 prevents division by zero when the pending sizes total 0. Clamping done
            // keeps the bar at or below 1000 even if the reported bytes exceed the total.
            long total = Math.Max(1L, pendingBytes);
            long done = Math.Min(total, Interlocked.Read(ref liveDownloadedBytes));
            int completedFiles = Volatile.Read(ref liveCompletedFiles);
            int totalFiles = Math.Max(1, pendingFiles.Count);
            int pct1000 = (int)Math.Min(1000L, done * 1000L / total);

            // A floor of 0.2 s stops the first ticks from showing a huge speed.
            double elapsed = downloadSw != null ? Math.Max(0.2, downloadSw.Elapsed.TotalSeconds) : 1.0;
            double speedMbps = (done / (1024.0 * 1024.0)) / elapsed;

            progressBar.Value = pct1000;
            lblStatus.Text = (isInstallMode ? "Đang cài đặt trực tuyến" : "Đang tải bản vá") +
                             " (" + completedFiles + "/" + totalFiles + " tệp) — " + (pct1000 / 10.0).ToString("0.0") + "%";

            // Only the file name is shown, so the detail line stays short.
            string fileName = string.IsNullOrEmpty(liveCurrentPath) ? "" : Path.GetFileName(liveCurrentPath);
            lblDetail.Text = UpdaterCore.FormatSize(done) + " / " + UpdaterCore.FormatSize(total) +
                             "  " + fileName;
            lblSpeed.Text = speedMbps.ToString("0.0") + " MB/s";
        }

        /// <summary>
        /// Schedules the staged updater replacement first, then starts the game from its own
        /// folder. A missing executable or a start failure is reported in a message box, and the
        /// process exits in every case.
        /// </summary>
        private void LaunchGameAndExit()
        {
            try
            {
                UpdaterCore.ScheduleSelfReplaceIfStaged(stagedUpdaterPath, targetDir);

                string exeName = UpdaterCore.ResolveGameExeName(targetDir, null);
                string exe = Path.Combine(targetDir, exeName);
                if (File.Exists(exe))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exe,
                        WorkingDirectory = targetDir,
                        UseShellExecute = true
                    });
                }
                else
                {
                    MessageBox.Show("Không tìm thấy " + exeName + " trong " + targetDir,
                        "PelleVia", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không mở được game: " + ex.Message, "PelleVia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            Application.Exit();
        }

        /// <summary>
        /// Polls every 250 ms until no process with that name exists, or until maxMs has passed;
        /// 8000 ms allows at most 32 polls. A timeout returns silently and the caller carries on.
        /// </summary>
        private static void WaitForGameExit(string procName, int maxMs)
        {
            // An empty name falls back to the default game process name.
            if (string.IsNullOrEmpty(procName))
                procName = "PelleVia";

            for (int t = 0; t < maxMs; t += 250)
            {
                Process[] procs = Process.GetProcessesByName(procName);
                if (procs == null || procs.Length == 0)
                    return;
                foreach (Process p in procs)
                    p.Dispose();
                Thread.Sleep(250);
            }
        }

        /// <summary>
        /// Returns the token after the first case-insensitive match. A name given as the last
        /// argument has no value and yields null, because the loop stops one short of the end.
        /// ["--dir","D:\x"] gives "D:\x".
        /// </summary>
        private static string ArgValue(string[] args, string name)
        {
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                    return args[i + 1];
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive presence test over every token, value slots included.
        /// </summary>
        private static bool HasArg(string[] args, string name)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Headless check that fetches the manifest and scans without downloading, then prints the
        /// counts. It returns 0 on success and 2 on any error. The saved state is refreshed only
        /// when nothing is pending and the folder exists.
        /// </summary>
        private static int RunDryCheck(string customDir, bool forceVerify, string logPath)
        {
            var sb = new StringBuilder();
            var sw = Stopwatch.StartNew();
            string appBase = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            string targetDir = string.IsNullOrEmpty(customDir) ? appBase : Path.GetFullPath(customDir);
            string baseUrl = UpdaterCore.LoadPatchBaseUrl(targetDir, appBase);

            try
            {
                PatchManifest m = UpdaterCore.FetchManifest(baseUrl, 15000);
                PatchStateFile prev = UpdaterCore.LoadState(targetDir);
                List<PatchFile> pending;
                long bytes;
                Dictionary<string, PatchStateEntry> verified;
                int hits, checks;
                UpdaterCore.ScanLocalFiles(targetDir, m, prev, forceVerify, out pending, out bytes, out verified, out hits, out checks);
                if (pending.Count == 0 && Directory.Exists(targetDir))
                    UpdaterCore.SaveState(targetDir, m.version, verified);
                sw.Stop();

                // Output is key=value lines, with the first line giving the overall result flag.
                sb.AppendLine("DRY_CHECK_OK=1");
                sb.AppendLine("dir=" + targetDir);
                sb.AppendLine("version=" + m.version);
                sb.AppendLine("totalFiles=" + m.files.Count);
                sb.AppendLine("pending=" + pending.Count);
                sb.AppendLine("pendingBytes=" + bytes);
                sb.AppendLine("cacheHits=" + hits);
                sb.AppendLine("hashChecks=" + checks);
                sb.AppendLine("elapsedMs=" + sw.ElapsedMilliseconds);
                WriteLogAndStdout(sb.ToString(), logPath);
                return 0;
            }
            catch (Exception ex)
            {
                sw.Stop();
                sb.AppendLine("DRY_CHECK_OK=0");
                sb.AppendLine("error=" + ex.Message);
                WriteLogAndStdout(sb.ToString(), logPath);
                return 2;
            }
        }

        /// <summary>
        /// Exercises the whole pipeline in a scratch folder and passes only if four things hold: a
        /// rescan finds nothing pending, the stale file is gone, the updater was copied and the URL
        /// file was written. It returns 0 on pass, 3 when a check fails and 4 on an exception.
        /// </summary>
        private static int RunSmokeTest(string customDir, string logPath)
        {
            var sb = new StringBuilder();
            var sw = Stopwatch.StartNew();
            string appBase = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            string targetDir = string.IsNullOrEmpty(customDir)
                ? Path.Combine(Path.GetTempPath(), "capy_updater_smoke")
                : Path.GetFullPath(customDir);
            string baseUrl = UpdaterCore.LoadPatchBaseUrl(targetDir, appBase);

            try
            {
                // Any existing contents of the test folder are deleted first, including a folder
                // given with --dir.
                if (Directory.Exists(targetDir))
                    Directory.Delete(targetDir, true);
                Directory.CreateDirectory(targetDir);

                // The test uses up to five of the smallest non-empty files whose paths contain no
                // "..", to keep the download small.
                PatchManifest full = UpdaterCore.FetchManifest(baseUrl, 15000);
                var smallest = new List<PatchFile>(full.files);
                smallest.Sort((a, b) => a.size.CompareTo(b.size));
                var subset = new List<PatchFile>();
                for (int i = 0; i < smallest.Count && subset.Count < 5; i++)
                {
                    if (smallest[i].size > 0 && !smallest[i].path.Contains(".."))
                        subset.Add(smallest[i]);
                }

                var testManifest = new PatchManifest
                {
                    version = full.version,
                    buildTime = full.buildTime,
                    notes = "smoke-test",
                    totalFiles = subset.Count,
                    totalBytes = 0,
                    files = subset
                };

                // A file that appears in the fake previous state but not in the test manifest, so
                // the cleanup should treat it as removed and delete it.
                string stalePath = "old_obsolete_asset.txt";
                string staleDest = Path.Combine(targetDir, stalePath);
                File.WriteAllText(staleDest, "stale", Encoding.UTF8);
                var prevState = new Dictionary<string, PatchStateEntry>(StringComparer.OrdinalIgnoreCase);
                prevState[stalePath] = new PatchStateEntry { size = 5, mtimeUtcTicks = 1, sha256 = "00" };
                // The fake state is saved and read back, so prevFile comes through the same
                // LoadState path that real runs use.
                UpdaterCore.SaveState(targetDir, "0.0.0", prevState);
                PatchStateFile prevFile = UpdaterCore.LoadState(targetDir);

                List<PatchFile> pending;
                long bytes;
                Dictionary<string, PatchStateEntry> verified;
                int pendingHits, pendingChecks;
                UpdaterCore.ScanLocalFiles(targetDir, testManifest, prevFile, false, out pending, out bytes, out verified, out pendingHits, out pendingChecks);

                var verifiedLock = new object();
                // Blocks on the async download, since this mode has no message loop; a null
                // progress callback is passed.
                UpdaterCore.DownloadPendingParallelAsync(baseUrl, targetDir, pending, verified, verifiedLock, null)
                    .GetAwaiter().GetResult();

                int cleaned = UpdaterCore.CleanupRemovedFiles(targetDir, prevFile, testManifest);
                UpdaterCore.SaveState(targetDir, testManifest.version, verified);

                // Passing false skips shortcut creation while still writing the support files that
                // the checks below look for.
                UpdaterCore.EnsureSupportFilesAndShortcuts(targetDir, baseUrl, false);

                PatchStateFile afterState = UpdaterCore.LoadState(targetDir);
                List<PatchFile> pending2;
                long bytes2;
                Dictionary<string, PatchStateEntry> verified2;
                int hits2, checks2;
                // The second scan runs against the freshly saved state; every test file should be
                // found with none pending.
                UpdaterCore.ScanLocalFiles(targetDir, testManifest, afterState, false, out pending2, out bytes2, out verified2, out hits2, out checks2);

                bool staleRemoved = !File.Exists(staleDest);
                bool copiedSelf = File.Exists(Path.Combine(targetDir, "TorraVan.exe"));
                bool urlSaved = File.Exists(Path.Combine(targetDir, "patch_url.txt"));
                sw.Stop();

                sb.AppendLine("SMOKE_TEST_OK=" + (pending2.Count == 0 && staleRemoved && copiedSelf && urlSaved ? "1" : "0"));
                sb.AppendLine("dir=" + targetDir);
                sb.AppendLine("downloaded=" + pending.Count);
                sb.AppendLine("bytes=" + bytes);
                sb.AppendLine("cleanedCount=" + cleaned);
                sb.AppendLine("staleRemoved=" + staleRemoved);
                sb.AppendLine("updaterCopied=" + copiedSelf);
                sb.AppendLine("urlSaved=" + urlSaved);
                sb.AppendLine("rescanPending=" + pending2.Count);
                sb.AppendLine("rescanCacheHits=" + hits2);
                sb.AppendLine("elapsedMs=" + sw.ElapsedMilliseconds);
                WriteLogAndStdout(sb.ToString(), logPath);
                return pending2.Count == 0 && staleRemoved && copiedSelf && urlSaved ? 0 : 3;
            }
            catch (Exception ex)
            {
                sw.Stop();
                sb.AppendLine("SMOKE_TEST_OK=0");
                sb.AppendLine("error=" + ex.ToString());
                WriteLogAndStdout(sb.ToString(), logPath);
                return 4;
            }
        }

        /// <summary>
        /// Console errors are ignored. The log is written only when a path is given: its folder is
        /// created, the file is overwritten, and the text is UTF-8 without a byte-order mark.
        /// Errors while writing the log are not caught here.
        /// </summary>
        private static void WriteLogAndStdout(string text, string logPath)
        {
            try { Console.Write(text); } catch { }
            if (!string.IsNullOrEmpty(logPath))
            {
                string dir = Path.GetDirectoryName(logPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(logPath, text, new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// Waits first for the given process id, then polls by name every 80 ms. Both phases share
        /// one maxMs budget, because the stopwatch starts before the pid wait. A pid that is
        /// missing or cannot be opened is skipped.
        /// </summary>
        private static void WaitForPidAndGameExit(int waitPid, string procName, int maxMs)
        {
            if (string.IsNullOrEmpty(procName))
                procName = "PelleVia";

            var sw = Stopwatch.StartNew();
            if (waitPid > 0)
            {
                try
                {
                    using (var p = Process.GetProcessById(waitPid))
                    {
                        if (!p.HasExited)
                            p.WaitForExit(maxMs);
                    }
                }
                catch { }
            }

            while (sw.ElapsedMilliseconds < maxMs)
            {
                Process[] procs = Process.GetProcessesByName(procName);
                if (procs == null || procs.Length == 0)
                    return;
                foreach (Process p in procs)
                    p.Dispose();
                Thread.Sleep(80);
            }
        }

        /// <summary>
        /// Moves a file over its destination, creating the destination folder. Because File.Move
        /// does not overwrite, an existing target is deleted first. It makes up to six attempts 150
        /// ms apart and rethrows the last error.
        /// </summary>
        private static void MoveFileWithRetry(string srcPath, string destPath)
        {
            string dir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            Exception last = null;
            for (int attempt = 0; attempt < 6; attempt++)
            {
                try
                {
                    if (File.Exists(destPath))
                        File.Delete(destPath);
                    File.Move(srcPath, destPath);
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    Thread.Sleep(150);
                }
            }

            throw last ?? new IOException("Không thể ghi đè tệp: " + destPath);
        }

        /// <summary>
        /// Applies files already downloaded into patch_staging. Each entry is checked against its
        /// SHA-256 and moved into place, then obsolete files are removed, the state is saved and
        /// the staging folder is deleted. On failure it reports and, unless --no-run is set, opens
        /// the full updater window in from-game, forced-UI, verify mode. It returns 0 on success
        /// and 5 on failure.
        /// </summary>
        private static int RunApplyStaged(string customDir, int waitPid, string explicitExe, bool selfReplace, bool noRun, string logPath)
        {
            var sb = new StringBuilder();
            string appBase = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            string targetDir = string.IsNullOrEmpty(customDir) ? appBase : Path.GetFullPath(customDir);
            string gameExe = UpdaterCore.ResolveGameExeName(targetDir, explicitExe);
            string procName = Path.GetFileNameWithoutExtension(gameExe);
            string stagingDir = Path.Combine(targetDir, "patch_staging");
            string manifestPath = Path.Combine(stagingDir, "staged_manifest.json");

            try
            {
                // With --no-run the files are applied without waiting for the game to close.
                if (!noRun)
                    WaitForPidAndGameExit(waitPid, procName, 12000);

                if (!File.Exists(manifestPath))
                    throw new FileNotFoundException("Không tìm thấy staged_manifest.json", manifestPath);

                string json = File.ReadAllText(manifestPath, Encoding.UTF8);
                // Raises the serializer's length limit to 32 MiB so a large file list can be read.
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
                var staged = ser.Deserialize<StagedPatchManifest>(json);
                if (staged == null || staged.files == null)
                    throw new Exception("Dữ liệu staged_manifest.json không hợp lệ.");

                // The trailing separator makes the prefix checks exact: a root of C:\Game\ does
                // not match C:\Game2\x.
                string rootFull = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string stagingFull = Path.GetFullPath(stagingDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

                var savedState = UpdaterCore.LoadState(targetDir);
                // Starts from a case-insensitive copy of the saved state, so applied files are
                // merged with earlier entries; it starts empty when no state exists.
                var stateMap = savedState != null && savedState.files != null
                    ? new Dictionary<string, PatchStateEntry>(savedState.files, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, PatchStateEntry>(StringComparer.OrdinalIgnoreCase);

                int applied = 0;
                foreach (PatchFile pf in staged.files)
                {
                    if (pf == null || string.IsNullOrEmpty(pf.path))
                        continue;

                    // Manifest paths use '/'. Any entry containing ".." aborts the whole apply
                    // before anything is touched for it.
                    string rel = pf.path.Replace('/', Path.DirectorySeparatorChar);
                    if (rel.Contains(".."))
                        throw new Exception("Đường dẫn staged không hợp lệ: " + pf.path);

                    // An entry is skipped if its full relative path or its bare file name is
                    // protected. Skipped entries are neither moved nor recorded in the state.
                    string fileName = Path.GetFileName(rel);
                    if (UpdaterCore.ProtectedFiles.Contains(pf.path) ||
                        UpdaterCore.ProtectedFiles.Contains(fileName))
                        continue;

                    string srcPath = Path.GetFullPath(Path.Combine(stagingDir, rel));
                    string destPath = Path.GetFullPath(Path.Combine(targetDir, rel));
                    // After resolving to full paths, the source must lie inside the staging folder
                    // and the destination inside the install root.
                    if (!srcPath.StartsWith(stagingFull, StringComparison.OrdinalIgnoreCase) ||
                        !destPath.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Đường dẫn vượt phạm vi cài đặt: " + pf.path);

                    if (!File.Exists(srcPath))
                        throw new FileNotFoundException("Thiếu tệp đã tải trong patch_staging: " + pf.path, srcPath);

                    string hash = UpdaterCore.Sha256File(srcPath);
                    if (!string.Equals(hash, pf.sha256, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Sai SHA-256 trong patch_staging: " + pf.path);

                    MoveFileWithRetry(srcPath, destPath);

                    // The entry is built from the destination after the move, so its size and
                    // write time match what a later scan will see. The hash is stored in lower
                    // case.
                    var info = new FileInfo(destPath);
                    stateMap[pf.path] = new PatchStateEntry
                    {
                        size = info.Length,
                        mtimeUtcTicks = info.LastWriteTimeUtc.Ticks,
                        sha256 = hash.ToLowerInvariant()
                    };
                    applied++;
                }

                int cleaned = 0;
                // Runs only when the staged manifest carries the full file list. Files that the
                // old state knew but the list lacks are deleted, and their paths are dropped from
                // the state map.
                if (staged.allManifestFiles != null && staged.allManifestFiles.Count > 0)
                {
                    var mf = new PatchManifest { version = staged.version, files = staged.allManifestFiles };
                    cleaned = UpdaterCore.CleanupRemovedFiles(targetDir, savedState, mf);

                    var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (PatchFile pf in staged.allManifestFiles)
                    {
                        if (pf != null && !string.IsNullOrEmpty(pf.path))
                            keep.Add(pf.path);
                    }

                    // Paths are gathered first and removed afterwards, because a dictionary cannot
                    // change while its keys are being enumerated.
                    var stale = new List<string>();
                    foreach (string path in stateMap.Keys)
                    {
                        if (!keep.Contains(path))
                            stale.Add(path);
                    }
                    foreach (string path in stale)
                        stateMap.Remove(path);
                }

                UpdaterCore.SaveState(targetDir, staged.version ?? "", stateMap);

                try
                {
                    // The staging folder is deleted only after the state is saved; a delete
                    // failure is ignored.
                    if (Directory.Exists(stagingDir))
                        Directory.Delete(stagingDir, true);
                }
                catch { }

                // With --self-replace, when this updater runs from somewhere other than the
                // install's updater path, its own executable is scheduled to replace the installed
                // copy.
                if (selfReplace)
                {
                    string exePath = Path.GetFullPath(Application.ExecutablePath);
                    string selfDest = Path.GetFullPath(Path.Combine(targetDir, "TorraVan.exe"));
                    if (!string.Equals(exePath, selfDest, StringComparison.OrdinalIgnoreCase))
                        UpdaterCore.ScheduleSelfReplaceIfStaged(exePath, targetDir);
                }

                sb.AppendLine("APPLY_STAGED_OK=1");
                sb.AppendLine("dir=" + targetDir);
                sb.AppendLine("version=" + (staged.version ?? ""));
                sb.AppendLine("applied=" + applied);
                sb.AppendLine("cleaned=" + cleaned);
                WriteLogAndStdout(sb.ToString(), logPath);

                // The game starts only if its executable exists; otherwise the mode ends without a
                // message.
                if (!noRun)
                {
                    string exe = Path.Combine(targetDir, gameExe);
                    if (File.Exists(exe))
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = exe,
                            WorkingDirectory = targetDir,
                            UseShellExecute = true
                        });
                    }
                }

                return 0;
            }
            catch (Exception ex)
            {
                sb.AppendLine("APPLY_STAGED_OK=0");
                sb.AppendLine("error=" + ex.ToString());
                WriteLogAndStdout(sb.ToString(), logPath);
                // Outside --no-run, the interactive window takes over and redoes the update with
                // full verification.
                if (!noRun)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new UpdaterForm(true, true, false, targetDir, false, false, true));
                }
                return 5;
            }
        }

        /// <summary>
        /// Sets TLS 1.2 and allows 16 connections per host for parallel downloads. Modes are chosen
        /// in priority order: --apply-staged, then --dry-check, then --smoke-test, otherwise the
        /// window. The headless modes return their own exit codes, and the window returns 0.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.DefaultConnectionLimit = 16;

            // A null argument array is treated as empty, so the lookups below never see null.
            string[] fixedArgs = args ?? new string[0];

            string dir = ArgValue(fixedArgs, "--dir");
            string logPath = ArgValue(fixedArgs, "--log");
            bool verifyFiles = HasArg(fixedArgs, "--verify");
            bool noRun = HasArg(fixedArgs, "--no-run");

            if (HasArg(fixedArgs, "--apply-staged"))
            {
                int pid = 0;
                // A missing or non-numeric --pid leaves 0, which skips the wait on a specific
                // process.
                int.TryParse(ArgValue(fixedArgs, "--pid") ?? "", out pid);
                string explicitExe = ArgValue(fixedArgs, "--exe");
                bool selfReplace = HasArg(fixedArgs, "--self-replace");
                return RunApplyStaged(dir, pid, explicitExe, selfReplace, noRun, logPath);
            }

            if (HasArg(fixedArgs, "--dry-check"))
                return RunDryCheck(dir, verifyFiles, logPath);

            if (HasArg(fixedArgs, "--smoke-test"))
                return RunSmokeTest(dir, logPath);

            bool fromGame = HasArg(fixedArgs, "--from-game");
            bool forceUi = HasArg(fixedArgs, "--force-ui");
            bool forceInstall = HasArg(fixedArgs, "--install");
            bool noShortcut = HasArg(fixedArgs, "--no-shortcut");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpdaterForm(fromGame, forceUi, forceInstall, dir, noShortcut, noRun, verifyFiles));
            return 0;
        }
    }
}
