/*
 * Builds the window that installs, updates or removes a Premiere Pro extension package, or only
 * removes existing copies when no package is embedded. On first show it scans targets and
 * installed copies, starts a timer that keeps a banner in step with running Premiere processes,
 * and fetches remote version info on a pool thread. Install and uninstall do their file work on a
 * pool thread and report back through SafeUi, AddLog and SetProgress, while _busy blocks a second
 * action. When admin rights are needed the form relaunches itself elevated with an auto-action
 * argument and closes, and the new instance replays that action.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace CalreRio
{
    internal sealed class MainInstallerForm : Form
    {
        /// <summary>
        /// May be null; every use below checks for that before touching it.
        /// </summary>
        private readonly Mutex _mutex;
        /// <summary>
        /// Action string, such as the one ElevateSelf passes as --auto-action, replayed 250 ms
        /// after the form is shown. Only "install", "uninstall" and "uninstall-confirmed" are acted
        /// on, compared case-insensitively; any other value is ignored.
        /// </summary>
        private readonly string _autoAction;
        /// <summary>
        /// When true the form closes itself shortly after being shown and skips both the remote
        /// check and any auto action.
        /// </summary>
        private readonly bool _selfTestGui;
        private readonly string _packageVersion;
        /// <summary>
        /// False switches the form into uninstall-only mode: the title, version label, destination
        /// card and button row all change, and _packageVersion is "0.0.0".
        /// </summary>
        private readonly bool _hasPackage;
        private readonly Icon _appIcon;
        /// <summary>
        /// May be null; the logo paint handler then draws a filled circle instead.
        /// </summary>
        private readonly Image _brandImage;

        // Layout controls
        private Label _lblVersion;
        private Label _lblUpdate;
        private Panel _premiereBanner;
        private Label _lblPremiereState;
        private Button _btnClosePremiere;
        private Panel _destCard;
        private Label _lblDestSummary;
        private Button _btnToggleTargets;
        private Panel _targetPanel;
        private CheckedListBox _targetList;
        private Label _lblTargetHint;
        private Label _lblStatus;
        private Panel _progressTrack;
        /// <summary>
        /// Read by the progress track's paint handler to size the bar; SetProgress clamps it to
        /// 0–100 before it is stored.
        /// </summary>
        private int _progressValue;
        private Label _stepsHeader;
        private ListBox _steps;
        private Button _btnInstall;
        private Button _btnUpdate;
        private Button _btnUninstall;
        private Button _btnDownload;
        private Button _btnLaunchPremiere;
        private Button _btnCancel;

        /// <summary>
        /// Flipped by the Options button; ApplyCompactLayout shows the target panel only when this
        /// is set and a package exists.
        /// </summary>
        private bool _targetsExpanded;

        // Theme — dark navy with teal accent
        private static readonly Color Bg = Color.FromArgb(9, 11, 16);
        private static readonly Color PanelBg = Color.FromArgb(16, 20, 27);
        private static readonly Color PanelBorder = Color.FromArgb(34, 45, 61);
        private static readonly Color Accent = Color.FromArgb(45, 212, 191);
        private static readonly Color AccentHover = Color.FromArgb(94, 234, 212);
        private static readonly Color Danger = Color.FromArgb(248, 113, 113);
        private static readonly Color DangerHover = Color.FromArgb(252, 165, 165);
        private static readonly Color WarnBg = Color.FromArgb(48, 32, 14);
        private static readonly Color WarnFg = Color.FromArgb(251, 191, 36);
        private static readonly Color TextColor = Color.FromArgb(238, 242, 247);
        private static readonly Color Muted = Color.FromArgb(139, 151, 168);
        private static readonly Color Success = Color.FromArgb(74, 222, 128);

        /// <summary>
        /// Kept in the same order as the items in _targetList, because ResolveSelectedTargets maps
        /// checked indices back to this list by position; RefreshLocalScan rebuilds both together.
        /// </summary>
        private List<PremiereTarget> _targets = new List<PremiereTarget>();
        /// <summary>
        /// Copies found by the last scan. They drive button visibility and the version banner, and
        /// they are the folders that both install and uninstall remove.
        /// </summary>
        private List<InstalledCopy> _existing = new List<InstalledCopy>();
        /// <summary>
        /// Filled through the out parameter of GetInstallTargets; when it is null or empty the Open
        /// Premiere button is never shown after an install.
        /// </summary>
        private string _bestPremiereExe;
        /// <summary>
        /// Set while an install or uninstall worker runs. Both Begin actions return early while it
        /// is set, and UpdateButtonsState disables every action button, Close included.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Set only when remote info reports a required update, and nothing in this class clears
        /// it. For the rest of this window's life Install and Update stay hidden and Download is
        /// shown in their place.
        /// </summary>
        private bool _blockInstall;
        /// <summary>
        /// Replaced by the remote download page whenever the remote check returns a non-blank one.
        /// </summary>
        private string _remoteDownloadUrl = "https://product-site.example/download";

        /// <summary>
        /// Created in OnFormShown; the FormClosing handler stops it, disposes it and nulls the
        /// field.
        /// </summary>
        private Timer _premierePollTimer;
        private Timer _selfTestTimer;

        public MainInstallerForm(Mutex mutex, string autoAction, bool selfTestGui)
        {
            _mutex = mutex;
            _autoAction = autoAction;
            _selfTestGui = selfTestGui;
            _hasPackage = InstallerCore.HasEmbeddedPackage();
            _packageVersion = _hasPackage ? InstallerCore.GetEmbeddedPackageVersion() : "0.0.0";
            _appIcon = InstallerCore.LoadEmbeddedIcon();
            _brandImage = InstallerCore.LoadEmbeddedLogo();
            InitializeUi();
        }

        private void InitializeUi()
        {
            Icon = _appIcon;
            // Without a package the title shows the uninstall mode and no version number.
            Text = _hasPackage ? "Valnorio v" + _packageVersion : "Valnorio — Uninstall";
            ClientSize = new Size(540, 610);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = Bg;
            ForeColor = TextColor;
            TopMost = true;
            AutoScaleDimensions = new SizeF(96F, 96F);
            // Scaling is based on 96 dpi, so the fixed pixel positions used throughout this form
            // grow on higher-DPI displays.
            AutoScaleMode = AutoScaleMode.Dpi;

            Panel topAccent = new Panel { Dock = DockStyle.Top, Height = 4, BackColor = Accent };

            Panel logoBox = new Panel
            {
                Location = new Point(26, 20),
                Size = new Size(54, 54),
                BackColor = Bg
            };
            // Stretches the logo to the 54x54 box. Without one it fills a circle inset by 2 pixels
            // on each side, which makes it 50x50.
            logoBox.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                if (_brandImage != null)
                {
                    e.Graphics.DrawImage(_brandImage, 0, 0, logoBox.Width, logoBox.Height);
                    return;
                }
                using (SolidBrush b = new SolidBrush(Accent))
                {
                    e.Graphics.FillEllipse(b, 2, 2, logoBox.Width - 4, logoBox.Height - 4);
                }
            };

            Label title = new Label
            {
                Text = "Valnorio",
                Location = new Point(92, 22),
                Size = new Size(220, 32),
                Font = new Font("Segoe UI", 18.5f, FontStyle.Bold),
                ForeColor = TextColor,
                BackColor = Bg
            };

            Label sub = new Label
            {
                Text = "Smart Installer & Updater for Adobe Premiere Pro  |  product-site.example",
                Location = new Point(92, 54),
                Size = new Size(422, 22),
                Font = new Font("Segoe UI", 9.2f),
                ForeColor = Muted,
                BackColor = Bg
            };

            // Card at (26,90), 488x74, holding the version line and the update status line that
            // the scan and remote check rewrite.
            Panel verCard = CreateBorderedCard(26, 90, 488, 74);
            _lblVersion = new Label
            {
                Text = _hasPackage ? "Package: v" + _packageVersion : "Valnorio Manager (Uninstall Mode)",
                Location = new Point(16, 12),
                Size = new Size(456, 24),
                Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                ForeColor = TextColor,
                BackColor = PanelBg
            };
            _lblUpdate = new Label
            {
                Text = "Scanning Premiere Pro & existing installs…",
                Location = new Point(16, 38),
                Size = new Size(456, 26),
                Font = new Font("Segoe UI", 9.2f),
                ForeColor = Muted,
                BackColor = PanelBg
            };
            verCard.Controls.Add(_lblVersion);
            verCard.Controls.Add(_lblUpdate);

            _premiereBanner = new Panel
            {
                Location = new Point(26, 174),
                Size = new Size(488, 40),
                BackColor = PanelBg
            };
            // Drawing at Width-1 and Height-1 keeps the one-pixel outline inside the panel; the
            // other outlined panels use the same pattern.
            _premiereBanner.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(PanelBorder))
                {
                    e.Graphics.DrawRectangle(p, 0, 0, _premiereBanner.Width - 1, _premiereBanner.Height - 1);
                }
            };
            _lblPremiereState = new Label
            {
                Text = "Checking Premiere Pro status…",
                Location = new Point(14, 10),
                Size = new Size(338, 20),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Muted,
                BackColor = PanelBg
            };
            // Shown only while RefreshPremiereProcessBanner finds Premiere processes running.
            _btnClosePremiere = CreateStyledButton("Close Premiere", 358, 6, 120, 28, WarnFg,
                Color.FromArgb(253, 224, 71), true, Color.FromArgb(24, 24, 27));
            _btnClosePremiere.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
            _btnClosePremiere.Visible = false;
            _btnClosePremiere.Click += delegate { OnClosePremiereClick(); };
            _premiereBanner.Controls.Add(_lblPremiereState);
            _premiereBanner.Controls.Add(_btnClosePremiere);

            _destCard = new Panel
            {
                Location = new Point(26, 222),
                Size = new Size(488, 38),
                BackColor = PanelBg
            };
            _destCard.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(PanelBorder))
                {
                    e.Graphics.DrawRectangle(p, 0, 0, _destCard.Width - 1, _destCard.Height - 1);
                }
            };
            _lblDestSummary = new Label
            {
                Text = "Destination: All Premiere versions (AppData — No Admin)",
                Location = new Point(14, 9),
                Size = new Size(370, 20),
                Font = new Font("Segoe UI", 9f),
                ForeColor = Muted,
                BackColor = PanelBg
            };
            _btnToggleTargets = CreateStyledButton("Options", 392, 6, 86, 26,
                Color.FromArgb(24, 31, 43), PanelBorder, false, TextColor);
            _btnToggleTargets.Font = new Font("Segoe UI", 8.5f);
            _btnToggleTargets.Visible = false;
            // Each click flips _targetsExpanded, renames the button and reruns the layout, so the
            // target panel appears or disappears and everything below it shifts.
            _btnToggleTargets.Click += delegate
            {
                _targetsExpanded = !_targetsExpanded;
                _btnToggleTargets.Text = _targetsExpanded ? "Hide" : "Options";
                ApplyCompactLayout();
            };
            _destCard.Controls.Add(_lblDestSummary);
            _destCard.Controls.Add(_btnToggleTargets);

            // Advanced target options (hidden by default)
            _targetPanel = CreateBorderedCard(26, 268, 488, 104);
            // Stays hidden until the Options toggle expands it; ApplyCompactLayout owns its
            // visibility from then on.
            _targetPanel.Visible = false;
            _lblTargetHint = new Label
            {
                Text = "Keep \"All Premiere versions\" checked for conflict-free updates without Admin:",
                Location = new Point(16, 10),
                Size = new Size(456, 18),
                Font = new Font("Segoe UI", 8.5f),
                ForeColor = Muted,
                BackColor = PanelBg
            };
            // CheckOnClick lets a single click toggle an item. The checked state is read only when
            // an install starts, in ResolveSelectedTargets.
            _targetList = new CheckedListBox
            {
                Location = new Point(16, 32),
                Size = new Size(456, 62),
                BackColor = Bg,
                ForeColor = TextColor,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9.2f),
                CheckOnClick = true
            };
            _targetPanel.Controls.Add(_lblTargetHint);
            _targetPanel.Controls.Add(_targetList);

            // This position is provisional; ApplyCompactLayout moves the status, progress, log and
            // button rows to match which cards are visible.
            _lblStatus = new Label
            {
                Text = "Ready — account login and settings stay saved on updates.",
                Location = new Point(26, 274),
                Size = new Size(488, 22),
                Font = new Font("Segoe UI", 9.2f),
                ForeColor = Muted,
                BackColor = Bg
            };

            _progressTrack = new Panel
            {
                Location = new Point(26, 302),
                Size = new Size(488, 10),
                BackColor = Color.FromArgb(21, 27, 36)
            };
            _progressTrack.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(PanelBorder))
                {
                    e.Graphics.DrawRectangle(p, 0, 0, _progressTrack.Width - 1, _progressTrack.Height - 1);
                }
                // Clamps again before drawing. The track is 488 wide, leaving 486 inside the
                // border: at 50 percent fillW = round(486 × 0.5) = 243 pixels, and at 1 percent
                // round(4.86) = 5.
                int pct = Math.Min(100, Math.Max(0, _progressValue));
                if (pct <= 0) return;
                int fillW = (int)Math.Round((_progressTrack.Width - 2) * (pct / 100.0));
                if (fillW <= 0) return;
                Rectangle fill = new Rectangle(1, 1, fillW, _progressTrack.Height - 2);
                // The horizontal gradient spans only the filled rectangle, running from the hover
                // tint to the accent colour.
                using (LinearGradientBrush b = new LinearGradientBrush(
                    fill, AccentHover, Accent, LinearGradientMode.Horizontal))
                {
                    e.Graphics.FillRectangle(b, fill);
                }
            };

            _stepsHeader = new Label
            {
                Text = "Activity log",
                Location = new Point(26, 322),
                Size = new Size(488, 18),
                Font = new Font("Segoe UI", 8.8f),
                ForeColor = Muted,
                BackColor = Bg
            };

            _steps = new ListBox
            {
                Location = new Point(26, 344),
                Size = new Size(488, 174),
                BackColor = PanelBg,
                ForeColor = TextColor,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 9f),
                HorizontalScrollbar = true
            };

            // Tighter compact button row near bottom
            int btnY = 536;
            // Starting row only; ApplyCompactLayout recomputes btnY and moves every button.
            Color onAccent = Color.FromArgb(4, 47, 46);

            // Install, Update, Download and Open Premiere all share the left slot.
            // UpdateButtonsState and the install completion code keep them from being visible at
            // the same time.
            _btnInstall = CreateStyledButton("Install Valnorio", 26, btnY, 344, 44, Accent, AccentHover, true, onAccent);
            _btnUpdate = CreateStyledButton("Update Valnorio", 26, btnY, 218, 44, Accent, AccentHover, true, onAccent);
            _btnUninstall = CreateStyledButton("Uninstall", 252, btnY, 118, 44, Danger, DangerHover, true, Color.White);
            _btnDownload = CreateStyledButton("Download New Version", 26, btnY, 218, 44, Accent, AccentHover, true, onAccent);
            _btnLaunchPremiere = CreateStyledButton("Open Premiere", 26, btnY, 344, 44, Success,
                Color.FromArgb(134, 239, 172), true, onAccent);
            // Close stays at x 380 in every mode. Uninstall sits at x 252, or takes the left slot
            // when no package exists.
            _btnCancel = CreateStyledButton("Close", 380, btnY, 134, 44, PanelBg, PanelBorder, false, TextColor);

            // All action buttons start hidden; UpdateButtonsState, run from the first scan in
            // OnFormShown, decides which ones appear.
            _btnInstall.Visible = false;
            _btnUpdate.Visible = false;
            _btnUninstall.Visible = false;
            _btnDownload.Visible = false;
            _btnLaunchPremiere.Visible = false;

            _btnInstall.Click += delegate { BeginInstallAction(); };
            // Install and Update start the same action; they differ only in label and in whether
            // copies already exist.
            _btnUpdate.Click += delegate { BeginInstallAction(); };
            _btnUninstall.Click += delegate { BeginUninstallAction(false); };
            _btnDownload.Click += delegate { OpenUrlExternal(_remoteDownloadUrl); };
            _btnLaunchPremiere.Click += delegate { OnLaunchPremiereClick(); };
            _btnCancel.Click += delegate { Close(); };

            Controls.Add(topAccent);
            Controls.Add(logoBox);
            Controls.Add(title);
            Controls.Add(sub);
            Controls.Add(verCard);
            Controls.Add(_premiereBanner);
            Controls.Add(_destCard);
            Controls.Add(_targetPanel);
            Controls.Add(_lblStatus);
            Controls.Add(_progressTrack);
            Controls.Add(_stepsHeader);
            Controls.Add(_steps);
            Controls.Add(_btnInstall);
            Controls.Add(_btnUpdate);
            Controls.Add(_btnUninstall);
            Controls.Add(_btnDownload);
            Controls.Add(_btnLaunchPremiere);
            Controls.Add(_btnCancel);

            // Runs now so the window opens at its final size; it runs again each time the Options
            // toggle changes.
            ApplyCompactLayout();

            Shown += OnFormShown;
            // Stops and frees both timers and nulls the fields, so the self-test tick handler's
            // null check sees that its timer is gone.
            FormClosing += delegate
            {
                if (_premierePollTimer != null) { _premierePollTimer.Stop(); _premierePollTimer.Dispose(); _premierePollTimer = null; }
                if (_selfTestTimer != null) { _selfTestTimer.Stop(); _selfTestTimer.Dispose(); _selfTestTimer = null; }
            };
        }

        /// <summary>
        /// Returns a panel the caller must add to a parent. It paints a one-pixel border and a
        /// 4-pixel accent bar on the left edge, inset 10 pixels top and bottom, so a card 74 high
        /// gets a 54-pixel bar.
        /// </summary>
        private Panel CreateBorderedCard(int x, int y, int w, int h)
        {
            Panel p = new Panel { Location = new Point(x, y), Size = new Size(w, h), BackColor = PanelBg };
            p.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen pen = new Pen(PanelBorder))
                {
                    e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
                }
                using (SolidBrush brush = new SolidBrush(Accent))
                {
                    e.Graphics.FillRectangle(brush, 0, 10, 4, p.Height - 20);
                }
            };
            return p;
        }

        /// <summary>
        /// Hover colour is applied on mouse enter only while the button is enabled. Mouse leave
        /// always restores the base colour, so a button disabled while hovered still returns to its
        /// normal look.
        /// </summary>
        private Button CreateStyledButton(string text, int x, int y, int w, int h, Color back, Color hover, bool bold, Color fore)
        {
            Button btn = new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(w, h),
                FlatStyle = FlatStyle.Flat,
                BackColor = back,
                ForeColor = fore,
                Font = new Font("Segoe UI", 10f, bold ? FontStyle.Bold : FontStyle.Regular),
                Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter
            };
            btn.FlatAppearance.BorderSize = 0;
            btn.MouseEnter += delegate { if (btn.Enabled) btn.BackColor = hover; };
            btn.MouseLeave += delegate { btn.BackColor = back; };
            return btn;
        }

        /// <summary>
        /// The scan runs here rather than in the constructor because the handle exists by now, so
        /// SafeUi calls from the remote-check worker are not dropped by its IsHandleCreated check.
        /// </summary>
        private void OnFormShown(object sender, EventArgs e)
        {
            RefreshLocalScan();
            RefreshPremiereProcessBanner();

            // Poll Premiere process state so the user knows when it is closed
            _premierePollTimer = new Timer { Interval = 1200 };
            _premierePollTimer.Tick += delegate { RefreshPremiereProcessBanner(); };
            _premierePollTimer.Start();

            // Self-test closes by two routes: a 500 ms timer, and a pool thread that posts Close
            // after 1500 ms. If the form is already gone, BeginInvoke throws and the empty catch
            // absorbs it. The return skips the remote check and any auto action.
            if (_selfTestGui)
            {
                _selfTestTimer = new Timer { Interval = 500 };
                _selfTestTimer.Tick += delegate
                {
                    if (_selfTestTimer != null) _selfTestTimer.Stop();
                    Close();
                };
                _selfTestTimer.Start();
                ThreadPool.QueueUserWorkItem(delegate
                {
                    Thread.Sleep(1500);
                    try { BeginInvoke(new Action(delegate { Close(); })); } catch { }
                });
                return;
            }

            // Without a package the worker passes null straight to ApplyRemoteVersionInfo, which
            // then changes nothing.
            ThreadPool.QueueUserWorkItem(delegate
            {
                RemoteVersionInfo remote = _hasPackage
                    ? InstallerCore.FetchRemoteVersion(_packageVersion, 4500)
                    : null;
                SafeUi(delegate { ApplyRemoteVersionInfo(remote); });
            });

            if (!string.IsNullOrEmpty(_autoAction))
            {
                // One-shot: the tick stops and disposes its own timer before acting, so the action
                // runs once. By then the scan above has already filled _existing and _targets.
                Timer autoTimer = new Timer { Interval = 250 };
                autoTimer.Tick += delegate
                {
                    autoTimer.Stop();
                    autoTimer.Dispose();
                    if (_autoAction.Equals("install", StringComparison.OrdinalIgnoreCase))
                    {
                        BeginInstallAction();
                    }
                    else if (_autoAction.Equals("uninstall", StringComparison.OrdinalIgnoreCase))
                    {
                        BeginUninstallAction(false);
                    }
                    else if (_autoAction.Equals("uninstall-confirmed", StringComparison.OrdinalIgnoreCase))
                    {
                        BeginUninstallAction(true);
                    }
                };
                autoTimer.Start();
            }
        }

        /// <summary>
        /// Runs act on the UI thread: through a synchronous Invoke from a worker thread, or
        /// directly otherwise. It does nothing before the handle exists or after disposal, and it
        /// swallows any exception, so updates that race with Close are lost instead of thrown.
        /// </summary>
        private void SafeUi(Action act)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                if (InvokeRequired) Invoke(act);
                else act();
            }
            catch { }
        }

        /// <summary>
        /// Callable from worker threads because it goes through SafeUi. Each line gets a "&gt; "
        /// prefix, and the list scrolls so the newest line stays visible.
        /// </summary>
        private void AddLog(string line)
        {
            SafeUi(delegate
            {
                _steps.Items.Add("> " + line);
                _steps.TopIndex = Math.Max(0, _steps.Items.Count - 1);
            });
        }

        /// <summary>
        /// Stacks the rows below whichever cards are visible, then sizes the window to fit. No
        /// package: top 222, buttons at 222+70+186+16 = 494, height 560. Package with options
        /// hidden: top 268, buttons at 540, height 606. Options shown: top 380, log shrinks to 156,
        /// buttons at 622, height 688.
        /// </summary>
        private void ApplyCompactLayout()
        {
            bool showDest = _hasPackage;
            bool showTargets = _hasPackage && _targetsExpanded;

            _destCard.Visible = showDest;
            _targetPanel.Visible = showTargets;

            int compactTop;
            if (!showDest)
            {
                compactTop = 222;
            }
            else if (showTargets)
            {
                compactTop = 380;
            }
            else
            {
                compactTop = 268;
            }

            _lblStatus.Location = new Point(26, compactTop);
            _progressTrack.Location = new Point(26, compactTop + 28);
            _stepsHeader.Location = new Point(26, compactTop + 48);
            _steps.Location = new Point(26, compactTop + 70);

            int stepsH = showTargets ? 156 : 186;
            _steps.Size = new Size(488, stepsH);

            int btnY = compactTop + 70 + stepsH + 16;
            _btnInstall.Location = new Point(26, btnY);
            _btnUpdate.Location = new Point(26, btnY);
            _btnDownload.Location = new Point(26, btnY);
            _btnLaunchPremiere.Location = new Point(26, btnY);
            // Puts Uninstall back at x 252. In uninstall-only mode UpdateButtonsState moves it to
            // the left slot, so UpdateButtonsState has to run after this method.
            _btnUninstall.Location = new Point(252, btnY);
            _btnCancel.Location = new Point(380, btnY);

            // Fit window around content
            ClientSize = new Size(540, btnY + 66);
        }

        /// <summary>
        /// A blank or whitespace URL falls back to the fixed download page. Only absolute http or
        /// https URLs are opened, through shell execution; any other scheme, or a start failure,
        /// does nothing.
        /// </summary>
        private void OpenUrlExternal(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                url = "https://product-site.example/download";
            }
            try
            {
                Uri parsed;
                if (Uri.TryCreate(url, UriKind.Absolute, out parsed))
                {
                    if (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp)
                    {
                        ProcessStartInfo psi = new ProcessStartInfo
                        {
                            FileName = parsed.AbsoluteUri,
                            UseShellExecute = true
                        };
                        Process.Start(psi);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Clamps the value and repaints the track. A null or empty status leaves the label
        /// unchanged. The label turns the success colour only at 100, so the failure paths'
        /// SetProgress(0, …) shows in muted text.
        /// </summary>
        private void SetProgress(int value, string statusText)
        {
            SafeUi(delegate
            {
                _progressValue = Math.Min(100, Math.Max(0, value));
                _progressTrack.Invalidate();
                if (!string.IsNullOrEmpty(statusText))
                {
                    _lblStatus.Text = statusText;
                    _lblStatus.ForeColor = _progressValue >= 100 ? Success : Muted;
                }
            });
        }

        /// <summary>
        /// Any running Premiere process switches the banner to warning colours and shows the Close
        /// Premiere button. A count of zero restores the panel colours and hides the button.
        /// </summary>
        private void RefreshPremiereProcessBanner()
        {
            var procs = InstallerCore.GetRunningPremiereProcesses();
            bool running = procs.Count > 0;
            if (running)
            {
                _premiereBanner.BackColor = WarnBg;
                _lblPremiereState.BackColor = WarnBg;
                _lblPremiereState.ForeColor = WarnFg;
                _lblPremiereState.Text = "Adobe Premiere Pro is running — close it first";
                _btnClosePremiere.Visible = true;
            }
            else
            {
                _premiereBanner.BackColor = PanelBg;
                _lblPremiereState.BackColor = PanelBg;
                _lblPremiereState.ForeColor = Success;
                _lblPremiereState.Text = "Premiere Pro is closed — ready to proceed";
                _btnClosePremiere.Visible = false;
            }
        }

        private void OnClosePremiereClick()
        {
            DialogResult dr = ShowMsg("Close Premiere Pro?",
                "Save any open project inside Premiere Pro first.\n\nClose Adobe Premiere Pro now so Valnorio can update cleanly?",
                "confirm", "Close Premiere", "Cancel");
            // Only an OK result proceeds to closing Premiere.
            if (dr != DialogResult.OK) return;

            // The button stays disabled while the pool thread closes Premiere, so a second click
            // cannot start another close. Afterwards, on the UI thread, it is re-enabled, the
            // banner is refreshed and the returned bool picks the log line.
            _btnClosePremiere.Enabled = false;
            AddLog("Closing Adobe Premiere Pro…");
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool closed = InstallerCore.ClosePremiereGracefully(7000);
                SafeUi(delegate
                {
                    _btnClosePremiere.Enabled = true;
                    RefreshPremiereProcessBanner();
                    AddLog(closed ? "Adobe Premiere Pro closed." : "Some Premiere Pro processes remained open.");
                });
            });
        }

        /// <summary>
        /// Rescans and rebuilds the checklist in _targets order. The "appdata-shared" item starts
        /// checked; if there is none, the first item is checked, so a non-empty list always has a
        /// selection. Targets with a Year above zero count as detected versions: two year targets
        /// plus the shared one give "Detected 2 …" and reveal Options. The method ends by
        /// refreshing the buttons and banner from the new _existing.
        /// </summary>
        private void RefreshLocalScan()
        {
            _targets = InstallerCore.GetInstallTargets(out _bestPremiereExe);
            _existing = InstallerCore.ScanInstalledCopies();

            _targetList.Items.Clear();
            int realVersions = 0;
            for (int i = 0; i < _targets.Count; i++)
            {
                bool isSharedTier = _targets[i].Id == "appdata-shared";
                _targetList.Items.Add(_targets[i].Label, isSharedTier);
                if (_targets[i].Year > 0)
                    realVersions++;
            }
            if (_targetList.Items.Count > 0 && _targetList.CheckedIndices.Count == 0)
            {
                _targetList.SetItemChecked(0, true);
            }

            _btnToggleTargets.Visible = realVersions > 0;
            if (realVersions > 0)
            {
                _lblDestSummary.Text = "Detected " + realVersions + " Premiere version(s) -> All versions (AppData, No Admin)";
            }
            else
            {
                _lblDestSummary.Text = "Destination: All Premiere versions (AppData — No Admin)";
            }

            UpdateButtonsState();
            UpdateVersionBannerLocal();
        }

        /// <summary>
        /// In uninstall mode only the count of found copies is shown. With a package, the first
        /// copy's version decides between an update offer and a "Reinstall" label.
        /// </summary>
        private void UpdateVersionBannerLocal()
        {
            if (!_hasPackage)
            {
                _lblVersion.Text = "Valnorio Uninstaller";
                _lblUpdate.ForeColor = _existing.Count > 0 ? Muted : Success;
                _lblUpdate.Text = _existing.Count > 0
                    ? "Found " + _existing.Count + " installed Valnorio folder(s)."
                    : "Valnorio is not currently installed.";
                return;
            }

            if (_existing.Count > 0)
            {
                // Only the first copy's version is shown and compared; the others add only a
                // count, so three copies append " (3 locations)".
                string v = _existing[0].Version;
                string multi = _existing.Count > 1 ? " (" + _existing.Count + " locations)" : "";
                // A version of "0.0.0" is never treated as older, so such a copy reads as up to
                // date and the button offers Reinstall.
                if (v != "0.0.0" && InstallerCore.VersionLessThan(v, _packageVersion))
                {
                    _lblUpdate.ForeColor = Accent;
                    _lblUpdate.Text = "Installed: v" + v + multi + "  ->  Update to v" + _packageVersion + " ready";
                    _btnUpdate.Text = "Update to v" + _packageVersion;
                }
                else
                {
                    _lblUpdate.ForeColor = Muted;
                    _lblUpdate.Text = "Installed: v" + v + multi + " (up to date)";
                    _btnUpdate.Text = "Reinstall v" + _packageVersion;
                }
            }
            else
            {
                _lblUpdate.ForeColor = Muted;
                _lblUpdate.Text = "Not installed yet — ready to install v" + _packageVersion;
                _btnInstall.Text = "Install Valnorio v" + _packageVersion;
            }
        }

        /// <summary>
        /// Runs on the UI thread after the remote check. A null result changes only the no-installs
        /// banner and skips the button refresh. A required update takes precedence over an
        /// available one. The up-to-date text appears only when nothing is installed; otherwise the
        /// local banner text from the scan stays.
        /// </summary>
        private void ApplyRemoteVersionInfo(RemoteVersionInfo remote)
        {
            if (remote == null)
            {
                if (_existing.Count == 0 && _hasPackage)
                {
                    _lblUpdate.Text = "Offline package ready — Install Valnorio v" + _packageVersion;
                }
                return;
            }

            if (!string.IsNullOrWhiteSpace(remote.DownloadPage))
            {
                _remoteDownloadUrl = remote.DownloadPage;
            }

            if (remote.UpdateRequired)
            {
                _blockInstall = true;
                _lblUpdate.ForeColor = Danger;
                _lblUpdate.Text = "Required update v" + remote.Version + " available — click Download below";
                _btnDownload.Text = "Download v" + remote.Version;
            }
            else if (remote.UpdateAvailable)
            {
                _lblUpdate.ForeColor = WarnFg;
                _lblUpdate.Text = "Note: v" + remote.Version + " is now on product-site.example/download (this package: v" + _packageVersion + ")";
            }
            else if (_existing.Count == 0)
            {
                _lblUpdate.ForeColor = Success;
                _lblUpdate.Text = "Latest version v" + _packageVersion + " — ready to install.";
            }

            // Refreshes the buttons so a newly set _blockInstall swaps Install and Update for
            // Download.
            UpdateButtonsState();
        }

        /// <summary>
        /// Download and Open Premiere are hidden first, so each branch only turns on what it needs.
        /// While busy, visibility is left as it is and every action, Close included, is disabled.
        /// </summary>
        private void UpdateButtonsState()
        {
            _btnLaunchPremiere.Visible = false;
            _btnDownload.Visible = false;

            if (_busy)
            {
                _btnInstall.Enabled = false;
                _btnUpdate.Enabled = false;
                _btnUninstall.Enabled = false;
                _btnDownload.Enabled = false;
                _btnCancel.Enabled = false;
                return;
            }

            _btnCancel.Enabled = true;

            if (!_hasPackage)
            {
                _btnInstall.Visible = false;
                _btnUpdate.Visible = false;
                _btnUninstall.Visible = true;
                // Uninstall-only mode widens Uninstall to 344 in the left slot, on the row
                // ApplyCompactLayout gave Install. It stays disabled when nothing is installed.
                _btnUninstall.Location = new Point(26, _btnInstall.Location.Y);
                _btnUninstall.Size = new Size(344, 44);
                _btnUninstall.Enabled = _existing.Count > 0;
                return;
            }

            bool hasInstalls = _existing.Count > 0;

            if (_blockInstall)
            {
                _btnInstall.Visible = false;
                _btnUpdate.Visible = false;
                _btnDownload.Visible = true;
                _btnDownload.Enabled = true;
                // With copies installed, Download narrows to 218 so Uninstall fits at x 252;
                // without copies it takes the full 344.
                _btnDownload.Size = hasInstalls ? new Size(218, 44) : new Size(344, 44);
                _btnUninstall.Visible = hasInstalls;
                _btnUninstall.Location = new Point(252, _btnInstall.Location.Y);
                _btnUninstall.Size = new Size(118, 44);
                _btnUninstall.Enabled = true;
            }
            else
            {
                // Install shows when nothing is found and Update when copies exist; the two are
                // never shown together.
                _btnInstall.Visible = !hasInstalls;
                _btnUpdate.Visible = hasInstalls;
                _btnUninstall.Visible = hasInstalls;
                _btnUninstall.Location = new Point(252, _btnInstall.Location.Y);
                _btnUninstall.Size = new Size(118, 44);
                _btnInstall.Enabled = true;
                _btnUpdate.Enabled = true;
                _btnUninstall.Enabled = true;
            }
        }

        /// <summary>
        /// Maps checked items to _targets by index, stopping at the shorter of the two lists.
        /// Nothing checked falls back to the first target. Two or more checked collapse to the
        /// single "appdata-shared" target when it exists, so shared plus two year targets yields
        /// only shared. An empty _targets gives an empty list.
        /// </summary>
        private List<PremiereTarget> ResolveSelectedTargets()
        {
            List<PremiereTarget> chosen = new List<PremiereTarget>();
            for (int i = 0; i < _targetList.Items.Count && i < _targets.Count; i++)
            {
                if (_targetList.GetItemChecked(i))
                {
                    chosen.Add(_targets[i]);
                }
            }
            if (chosen.Count == 0 && _targets.Count > 0)
            {
                chosen.Add(_targets[0]);
            }

            // Collapse any per-year selections into one shared AppData target (no Admin, one panel)
            if (chosen.Count > 1)
            {
                PremiereTarget shared = _targets.Find(delegate(PremiereTarget t) { return t.Id == "appdata-shared"; });
                if (shared != null)
                {
                    return new List<PremiereTarget> { shared };
                }
            }
            return chosen;
        }

        /// <summary>
        /// Relaunches this executable through the "runas" verb with "--auto-action &lt;action&gt;",
        /// then closes this window. The elevated instance picks the action up in OnFormShown. The
        /// mutex is released first so the new instance can acquire it, and taken back if the
        /// relaunch fails.
        /// </summary>
        private void ElevateSelf(string action)
        {
            try
            {
                // ReleaseMutex throws when the calling thread does not own the mutex; the inner
                // catch keeps that from stopping the relaunch.
                try { if (_mutex != null) _mutex.ReleaseMutex(); } catch { }
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    Arguments = "--auto-action " + action,
                    Verb = "runas",
                    UseShellExecute = true
                };
                // With the runas verb, Process.Start throws if the elevation prompt is declined.
                // Control then lands in the catch below with this window still open.
                Process.Start(psi);
                Close();
            }
            catch (Exception ex)
            {
                // WaitOne(0) tries once without waiting, and its result is not checked. An
                // AbandonedMutexException still grants ownership, so catching it leaves the mutex
                // held.
                try { if (_mutex != null) _mutex.WaitOne(0); } catch (AbandonedMutexException) { }
                ShowMsg("Administrator required", "Windows elevation was cancelled or failed:\n\n" + ex.Message, "warning", "OK", null);
            }
        }

        /// <summary>
        /// Modal, owned by this form and disposed after it closes. Callers treat only
        /// DialogResult.OK as consent and pass a null cancelText for single-button notices.
        /// </summary>
        private DialogResult ShowMsg(string title, string message, string kind, string okText, string cancelText)
        {
            using (ValnorioDialog dlg = new ValnorioDialog(title, message, kind, okText, cancelText, _appIcon, this))
            {
                return dlg.ShowDialog(this);
            }
        }

        /// <summary>
        /// Runs on the UI thread and returns at once while busy or without a package. Order
        /// matters: close Premiere if it is running, resolve targets, elevate if needed, then mark
        /// busy and start the worker. Elevation comes before _busy is set, so a relaunch leaves no
        /// half-started state behind.
        /// </summary>
        private void BeginInstallAction()
        {
            if (_busy) return;
            if (!_hasPackage) return;

            // Offer to close Premiere before update/install
            var premProcs = InstallerCore.GetRunningPremiereProcesses();
            if (premProcs.Count > 0)
            {
                DialogResult pdr = ShowMsg("Close Premiere Pro?",
                    "Adobe Premiere Pro is currently open.\n\nClose Premiere Pro automatically and proceed?",
                    "confirm", "Close & Continue", "Cancel");
                if (pdr != DialogResult.OK) return;

                AddLog("Closing Adobe Premiere Pro…");
                // This close runs synchronously on the UI thread. A false result stops the install
                // with a message, and nothing has been changed yet.
                if (!InstallerCore.ClosePremiereGracefully(7000))
                {
                    ShowMsg("Premiere Pro still running", "Please close Adobe Premiere Pro manually and try again.", "warning", "OK", null);
                    return;
                }
                RefreshPremiereProcessBanner();
            }

            List<PremiereTarget> selectedTargets = ResolveSelectedTargets();

            // Admin is needed when any chosen target or any existing copy requires it, because the
            // worker removes every existing copy, not only those for the chosen targets.
            bool needsAdmin = selectedTargets.Exists(delegate(PremiereTarget t) { return t.RequiresAdmin; }) ||
                _existing.Exists(delegate(InstalledCopy c) { return c.RequiresAdmin; });

            if (needsAdmin && !InstallerCore.IsElevated())
            {
                DialogResult dr = ShowMsg(
                    "Administrator approval needed",
                    "An older Valnorio copy is in Program Files (or you selected a Program Files target).\n\n" +
                    "Approve Windows Administrator once to clean it up and complete the update.",
                    "confirm", "Continue as Admin", "Cancel");
                // Declining returns with nothing changed. Accepting relaunches elevated with
                // "install" and closes this window.
                if (dr == DialogResult.OK) ElevateSelf("install");
                return;
            }

            // Busy is set and buttons are disabled on the UI thread before the worker is queued,
            // so a second click returns at the guard above.
            _busy = true;
            _steps.Items.Clear();
            UpdateButtonsState();
            SetProgress(8, "Preparing installation…");

            // Controls are touched only through SetProgress, AddLog or SafeUi. Any exception,
            // including the one for folders that could not be removed, lands in the catch, which
            // restores the buttons.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    InstallerCore.MigrateLegacyCaptinoAuth(AddLog);

                    SetProgress(20, "Cleaning previous extension files…");
                    // Removes every previously found copy. Any path reported back aborts the
                    // install before new files are written.
                    var failed = InstallerCore.RemoveExistingCopies(_existing, AddLog);
                    if (failed.Count > 0)
                    {
                        throw new InvalidOperationException("Could not remove previous folder(s):\n" + string.Join("\n", failed.ToArray()));
                    }

                    int done = 0;
                    List<VerifyResult> verified = new List<VerifyResult>();
                    foreach (PremiereTarget target in selectedTargets)
                    {
                        done++;
                        // Each target gets 25 + 25×done, capped at 75: the first target shows 50
                        // and any later ones 75. With the usual single target after the collapse,
                        // progress goes 20, 50, then 84.
                        int pct = Math.Min(75, 25 + (done * 25));
                        // Each target's folder is BundleId under its CEP root. The marker is
                        // written after extraction, and the folder is then checked against the
                        // package version.
                        string dest = Path.Combine(target.CepRoot, InstallerCore.BundleId);
                        SetProgress(pct, "Installing Valnorio v" + _packageVersion + " -> " + target.ShortLabel);
                        AddLog("Extracting files to: " + dest);
                        InstallerCore.ExtractEmbeddedExtensionTo(dest);
                        InstallerCore.WriteTargetMarker(dest, target);

                        VerifyResult v = InstallerCore.VerifyExtensionInstall(dest, _packageVersion);
                        verified.Add(v);
                        AddLog("Verified " + v.FileCount + " files (v" + v.Version + ", CSXS " + v.Runtime + ").");
                    }

                    SetProgress(84, "Installing fonts…");
                    if (verified.Count > 0)
                    {
                        // Fonts come only from the first verified folder; with no targets this
                        // step is skipped.
                        InstallerCore.InstallBundledFonts(verified[0].Path, AddLog);
                    }

                    SetProgress(94, "Enabling Adobe CEP PlayerDebugMode…");
                    InstallerCore.EnablePlayerDebugMode(AddLog);

                    SetProgress(100, "Valnorio v" + _packageVersion + " ready!");
                    AddLog("Saved account login & user settings preserved.");
                    AddLog("Installation complete. Open Premiere -> Window -> Extensions (Legacy) -> Valnorio.");

                    // RefreshLocalScan has to run before the button changes below, because it
                    // calls UpdateButtonsState, which would show Update and Uninstall again. When
                    // a Premiere executable was found, the left slot becomes Open Premiere.
                    SafeUi(delegate
                    {
                        _busy = false;
                        RefreshLocalScan();
                        _btnCancel.Text = "Done";
                        if (!string.IsNullOrEmpty(_bestPremiereExe))
                        {
                            _btnInstall.Visible = false;
                            _btnUpdate.Visible = false;
                            _btnUninstall.Visible = false;
                            _btnLaunchPremiere.Visible = true;
                        }
                        ShowMsg("Success", "Valnorio v" + _packageVersion + " installed & verified successfully.\n\nYour account stays logged in automatically.\nOpen Premiere Pro -> Window -> Extensions (Legacy) -> Valnorio", "success", "Done", null);
                    });
                }
                catch (Exception ex)
                {
                    // The log line is written from the worker. The state reset, zeroed progress
                    // and error dialog then run together on the UI thread so the buttons come back
                    // enabled.
                    AddLog("Error: " + ex.Message);
                    SafeUi(delegate
                    {
                        _busy = false;
                        SetProgress(0, "Installation failed");
                        UpdateButtonsState();
                        ShowMsg("Installation Error", ex.Message, "error", "OK", null);
                    });
                }
            });
        }

        /// <summary>
        /// Removes every found copy. The default false is the manual path, and the replayed
        /// "uninstall-confirmed" action passes true. Order: guard on busy or nothing installed,
        /// close Premiere, confirm, elevate, then the worker. Confirming before elevating keeps the
        /// elevated instance from asking a second time.
        /// </summary>
        private void BeginUninstallAction(bool skipConfirm = false)
        {
            if (_busy) return;
            if (_existing.Count == 0) return;

            var premProcs = InstallerCore.GetRunningPremiereProcesses();
            if (premProcs.Count > 0)
            {
                DialogResult pdr = ShowMsg("Close Premiere Pro?",
                    "Adobe Premiere Pro is running.\n\nClose Premiere Pro and uninstall Valnorio?",
                    "confirm", "Close & Uninstall", "Cancel");
                if (pdr != DialogResult.OK) return;
                if (!InstallerCore.ClosePremiereGracefully(7000))
                {
                    ShowMsg("Premiere Pro running", "Close Adobe Premiere Pro manually and try again.", "warning", "OK", null);
                    return;
                }
                RefreshPremiereProcessBanner();
            }

            if (!skipConfirm)
            {
                DialogResult dr = ShowMsg("Confirm Uninstall",
                    "Remove Valnorio from " + _existing.Count + " Premiere location(s)?",
                    "confirm", "Uninstall", "Cancel");
                if (dr != DialogResult.OK) return;
            }

            // Only existing copies decide whether admin is needed. No extra prompt is shown,
            // because the confirmation above already covers the relaunch.
            bool needsAdmin = _existing.Exists(delegate(InstalledCopy c) { return c.RequiresAdmin; });
            if (needsAdmin && !InstallerCore.IsElevated())
            {
                ElevateSelf("uninstall-confirmed");
                return;
            }

            _busy = true;
            _steps.Items.Clear();
            UpdateButtonsState();
            // Progress starts at 20 and jumps to 100 on success; a failure resets it to 0.
            SetProgress(20, "Removing Valnorio…");

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    var failed = InstallerCore.RemoveExistingCopies(_existing, AddLog);
                    if (failed.Count > 0)
                    {
                        throw new InvalidOperationException("Could not remove:\n" + string.Join("\n", failed.ToArray()));
                    }
                    SetProgress(100, "Valnorio removed.");
                    AddLog("Uninstall complete.");
                    SafeUi(delegate
                    {
                        _busy = false;
                        // Rescanning after removal refreshes _existing, so the banner and buttons
                        // show what is left on disk.
                        RefreshLocalScan();
                        ShowMsg("Uninstall Complete", "Valnorio was removed from Premiere Pro.\nRestart Premiere Pro to apply.", "success", "OK", null);
                    });
                }
                catch (Exception ex)
                {
                    AddLog("Error: " + ex.Message);
                    SafeUi(delegate
                    {
                        _busy = false;
                        SetProgress(0, "Uninstall failed");
                        UpdateButtonsState();
                        ShowMsg("Uninstall Error", ex.Message, "error", "OK", null);
                    });
                }
            });
        }

        /// <summary>
        /// Needs the executable found during the scan to still exist; otherwise the window just
        /// closes. After a successful start the window closes, while a start failure shows a
        /// warning and keeps it open.
        /// </summary>
        private void OnLaunchPremiereClick()
        {
            if (string.IsNullOrEmpty(_bestPremiereExe) || !File.Exists(_bestPremiereExe))
            {
                Close();
                return;
            }
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = _bestPremiereExe,
                    UseShellExecute = true
                };
                Process.Start(psi);
                Close();
            }
            catch (Exception ex)
            {
                ShowMsg("Could not launch Premiere", ex.Message, "warning", "OK", null);
            }
        }
    }
}
