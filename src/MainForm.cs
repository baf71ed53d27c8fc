/*
 * Finds a game AddOns folder from a saved, registry-detected or typed path and shows the installed
 * and latest release versions. It can then replace the add-on's folders with the contents of the
 * latest release zip. The constructor builds the UI, fills the path box and calls RefreshState.
 * Once the window is shown, CheckLatest reads the release metadata and sets latestVersion and
 * latestUrl. The update button runs StartUpdate, then RunUpdate, which downloads the zip. Unpack
 * extracts it into a staging folder beside AddOns, and Swap moves the old folders into a backup
 * and the new folders into place. While this runs, the busy flag blocks RefreshState and a second
 * update, so addOnsPath cannot change during the run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MEUpdater
{
    internal class MainForm : Form
    {
        /// <summary>
        /// Fallback path, used only when there is no saved setting and the registry lookup finds
        /// nothing.
        /// </summary>
        private const string DefaultWowPath = @"C:\Program Files (x86)\World of Warcraft";

        /// <summary>
        /// Both imports are used only by DragWindow.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        private const string Repo = "GaldaRa/MidnightEssentials";
        private const string AssetName = "MidnightEssentials.zip";
        // ME_UPDATER_GITHUB, when set (for example http://127.0.0.1:8765), stands in for both
        // https://api.github.com and https://github.com in the release addresses.
        private static readonly string GitHub = Environment.GetEnvironmentVariable("ME_UPDATER_GITHUB");
        /// <summary>
        /// Release metadata returned as JSON; CheckLatest pulls the tag and the asset's URL out of
        /// it with regular expressions rather than a JSON parser.
        /// </summary>
        private static readonly string LatestApi = (GitHub ?? "https://api.github.com") + "/repos/" + Repo + "/releases/latest";
        /// <summary>
        /// Direct asset address, used when the metadata has no matching asset or the version check
        /// failed.
        /// </summary>
        private static readonly string LatestDownload = (GitHub ?? "https://github.com") + "/" + Repo + "/releases/latest/download/" + AssetName;

        /// <summary>
        /// Folder names treated as the add-on's own. RefreshState counts them for the "found /
        /// total" figure. Swap moves every existing folder matching one of them
        /// (case-insensitively) into the backup, even if the new release no longer ships it.
        /// </summary>
        private static readonly string[] AddonFolders = new[] {
            "MidnightEssentials",
            "ME_Options", "ME_AuraBuffReminders", "ME_BigDebuffs", "ME_CharacterNotes",
            "ME_Chat", "ME_CooldownManager", "ME_DamageMeters", "ME_DynamicMacros",
            "ME_Friends", "ME_Locales", "ME_Minimap", "ME_MythicTimer", "ME_Nameplates",
            "ME_ProfileSwitcher", "ME_PvP", "ME_QoL", "ME_Quickdraw", "ME_RaidFrames",
            "ME_WeakAuras"
        };

        /// <summary>
        /// Device pixels per 96-DPI design pixel: at 144 DPI this is 1.5, so S(580) gives 870.
        /// </summary>
        private readonly float scale;
        private Image logo;
        private TextBox pathBox;
        private Panel pathPanel;
        private MEButton browseBtn, updateBtn, closeBtn, minBtn;
        private Label statusLabel, installedValue, latestValue, foldersValue;
        private Panel statusDot;
        private ProgressLine progress;
        private RichTextBox log;

        private string addOnsPath;
        private string latestVersion;
        private string latestUrl;
        /// <summary>
        /// Set by SetBusy for the length of an update. RefreshState and StartUpdate return early
        /// while it is true, so path edits and repeated clicks cannot move addOnsPath mid-run.
        /// </summary>
        private bool busy;

        public MainForm()
        {
            // Must run before BuildUI, because every layout coordinate goes through S and so needs
            // scale.
            using (Graphics g = CreateGraphics()) { scale = g.DpiX / 96f; }

            Text = "MidnightEssentials Updater";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Fonts.Get(10f);
            ClientSize = new Size(S(580), S(540));
            DoubleBuffered = true;

            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            try
            {
                // The logo is optional: a missing or unreadable resource leaves logo null, and
                // OnPaint then skips drawing it.
                using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("MEUpdater.logo.png"))
                    if (st != null) logo = Image.FromStream(st);
            }
            catch { logo = null; }

            BuildUI();
            MouseDown += DragWindow;

            // Priority is the saved path, then the registry install path, then the default folder.
            // Assigning Text also raises TextChanged, which resolves and possibly saves the path.
            pathBox.Text = LoadSavedPath() ?? DetectWowPath() ?? DefaultWowPath;
            RefreshState();
            Log("Choose your World of Warcraft folder, then press Update.", Theme.Muted);

            // The release check waits until the window is visible. Autorun starts only after the
            // check, so the download can use the version and asset URL it found.
            Shown += async delegate {
                await CheckLatest();
                if (Environment.GetEnvironmentVariable("ME_UPDATER_AUTORUN") == "1")
                    StartUpdate(null, EventArgs.Empty);
            };
        }

        /// <summary>
        /// Converts a 96-DPI design coordinate to device pixels, rounding to the nearest pixel.
        /// </summary>
        private int S(float v) { return (int)Math.Round(v * scale); }

        protected override CreateParams CreateParams
        {
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
        }

        private void DragWindow(object sender, MouseEventArgs e)
        {
            // Only left-button presses in the header band above S(76) start a drag; this band
            // holds the logo and title and ends just above the rule at S(78). The handler is on
            // the form only, so presses on child controls never reach it.
            if (e.Button != MouseButtons.Left || e.Y > S(76)) return;
            try
            {
                ReleaseCapture();
                SendMessage(Handle, 0xA1, 0x2, 0);
            }
            catch { }
        }

        /// <summary>
        /// Coordinates are given in design units and scaled here; the label is added directly to
        /// the form, not to a panel.
        /// </summary>
        private Label MakeLabel(string text, float size, Color color, int x, int y, int w, int h,
            FontStyle style = FontStyle.Regular)
        {
            Label l = new Label();
            l.Text = text;
            l.Font = Fonts.Get(size, style);
            l.ForeColor = color;
            l.BackColor = Color.Transparent;
            l.SetBounds(S(x), S(y), S(w), S(h));
            l.AutoEllipsis = true;
            Controls.Add(l);
            return l;
        }

        /// <summary>
        /// The layout is written for a 580-unit-wide design and scaled with S. Controls inside
        /// panels take their size from the panel's already-scaled Width, so only their offsets are
        /// scaled.
        /// </summary>
        private void BuildUI()
        {
            int W = 580;

            minBtn = new MEButton { Text = "–" };
            minBtn.Font = Fonts.Get(11f);
            minBtn.SetBounds(S(W - 88), S(18), S(32), S(28));
            minBtn.Click += delegate { WindowState = FormWindowState.Minimized; };
            Controls.Add(minBtn);

            closeBtn = new MEButton { Text = "✕" };
            closeBtn.Font = Fonts.Get(10f);
            closeBtn.SetBounds(S(W - 50), S(18), S(32), S(28));
            closeBtn.Click += delegate { Close(); };
            Controls.Add(closeBtn);

            MakeLabel("WORLD OF WARCRAFT FOLDER", 8.5f, Theme.Muted, 24, 98, 300, 18);

            pathPanel = new Panel { BackColor = Theme.Panel };
            // Width 580-24-24-112 = 420 ends the panel at 444, leaving an 8-unit gap before the
            // 104-wide Browse button at 452.
            pathPanel.SetBounds(S(24), S(120), S(W - 24 - 24 - 112), S(36));
            pathPanel.Paint += delegate(object s, PaintEventArgs e) {
                // The null check is needed because this handler is created before pathBox is
                // assigned. The border turns to the accent colour while the box has focus, and the
                // GotFocus and LostFocus handlers below repaint it.
                using (Pen p = new Pen(pathBox != null && pathBox.Focused ? Theme.Accent : Theme.Border))
                    e.Graphics.DrawRectangle(p, 0, 0, pathPanel.Width - 1, pathPanel.Height - 1);
            };
            pathBox = new TextBox {
                BorderStyle = BorderStyle.None, BackColor = Theme.Panel,
                ForeColor = Theme.Text, Font = Fonts.Get(10.5f)
            };
            pathBox.SetBounds(S(10), S(9), pathPanel.Width - S(20), S(20));
            // Each edit re-resolves the folder, and a path that resolves is written to the
            // settings file immediately.
            pathBox.TextChanged += delegate { RefreshState(); };
            pathBox.GotFocus += delegate { pathPanel.Invalidate(); };
            pathBox.LostFocus += delegate { pathPanel.Invalidate(); };
            pathPanel.Controls.Add(pathBox);
            Controls.Add(pathPanel);

            browseBtn = new MEButton { Text = "Browse..." };
            browseBtn.Font = Fonts.Get(10f);
            browseBtn.SetBounds(S(W - 24 - 104), S(120), S(104), S(36));
            browseBtn.Click += Browse;
            Controls.Add(browseBtn);

            statusDot = new Panel();
            statusDot.SetBounds(S(26), S(170), S(8), S(8));
            statusDot.Paint += delegate(object s, PaintEventArgs e) {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush b = new SolidBrush((Color)statusDot.Tag))
                    e.Graphics.FillEllipse(b, 0, 0, statusDot.Width - 1, statusDot.Height - 1);
            };
            // Tag must already hold a Color before the first paint, because the Paint handler
            // unboxes it. SetStatus replaces it later.
            statusDot.Tag = Theme.Muted;
            statusDot.BackColor = Theme.Bg;
            Controls.Add(statusDot);

            statusLabel = MakeLabel("", 9.5f, Theme.Muted, 40, 164, W - 64, 20);

            Panel card = new Panel { BackColor = Theme.Panel };
            card.SetBounds(S(24), S(198), S(W - 48), S(70));
            card.Paint += delegate(object s, PaintEventArgs e) {
                using (Pen p = new Pen(Theme.Border)) {
                    e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1);
                    // The two dividers split the card into thirds in device pixels and are inset
                    // S(14) from the top and bottom.
                    int third = card.Width / 3;
                    e.Graphics.DrawLine(p, third, S(14), third, card.Height - S(14));
                    e.Graphics.DrawLine(p, third * 2, S(14), third * 2, card.Height - S(14));
                }
            };
            Controls.Add(card);

            // The column width stays in design units: (580-48)/3 = 177, so CardColumn places
            // columns at 0, 177 and 354 before scaling. The card's drawn dividers use card.Width/3
            // instead and can differ from these by a pixel of rounding.
            int colW = (W - 48) / 3;
            installedValue = CardColumn(card, 0, colW, "INSTALLED");
            latestValue = CardColumn(card, 1, colW, "LATEST");
            foldersValue = CardColumn(card, 2, colW, "ADDON FOLDERS");
            // Shows a dash until CheckLatest finds a release tag.
            latestValue.Text = "—";

            updateBtn = new MEButton { Text = "UPDATE MIDNIGHTESSENTIALS", Primary = true };
            updateBtn.Font = Fonts.Get(12f);
            updateBtn.SetBounds(S(24), S(286), S(W - 48), S(50));
            updateBtn.Click += StartUpdate;
            Controls.Add(updateBtn);

            progress = new ProgressLine();
            progress.SetBounds(S(24), S(348), S(W - 48), S(5));
            Controls.Add(progress);

            Panel logPanel = new Panel { BackColor = Theme.Panel };
            logPanel.SetBounds(S(24), S(366), S(W - 48), S(128));
            logPanel.Paint += delegate(object s, PaintEventArgs e) {
                using (Pen p = new Pen(Theme.Border))
                    e.Graphics.DrawRectangle(p, 0, 0, logPanel.Width - 1, logPanel.Height - 1);
            };
            log = new RichTextBox {
                BorderStyle = BorderStyle.None, BackColor = Theme.Panel, ForeColor = Theme.Text,
                ReadOnly = true, Font = Fonts.Get(9f), ScrollBars = RichTextBoxScrollBars.Vertical,
                DetectUrls = false, TabStop = false
            };
            log.SetBounds(S(10), S(8), logPanel.Width - S(16), logPanel.Height - S(16));
            logPanel.Controls.Add(log);
            Controls.Add(logPanel);

            MakeLabel("Your settings are kept: they live in the WTF folder, not in AddOns.",
                8.5f, Theme.Muted, 24, 506, W - 48, 18);
        }

        /// <summary>
        /// Adds a small caption and a larger value label for one third of the card. It returns the
        /// value label, which the caller fills in.
        /// </summary>
        private Label CardColumn(Panel card, int index, int colW, string caption)
        {
            Label c = new Label {
                Text = caption, Font = Fonts.Get(8f), ForeColor = Theme.Muted,
                BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter
            };
            c.SetBounds(S(index * colW), S(12), S(colW), S(16));
            card.Controls.Add(c);
            Label v = new Label {
                Font = Fonts.Get(14f), ForeColor = Theme.Text, BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter, AutoEllipsis = true
            };
            v.SetBounds(S(index * colW), S(30), S(colW), S(28));
            card.Controls.Add(v);
            return v;
        }

        /// <summary>
        /// The form has no system border, so this draws the whole header itself: logo, two-tone
        /// title, subtitle, fading rule and a 1-pixel frame.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

            if (logo != null)
                g.DrawImage(logo, S(22), S(16), S(46), S(46));

            using (Font title = Fonts.Get(20f, FontStyle.Regular))
            using (Font tag = Fonts.Get(9.5f))
            using (SolidBrush blue = new SolidBrush(Theme.AccentDark))
            using (SolidBrush gold = new SolidBrush(Theme.AccentLight))
            using (SolidBrush dim = new SolidBrush(Theme.Muted))
            using (StringFormat fmt = new StringFormat(StringFormat.GenericTypographic))
            {
                float tx = S(78), ty = S(16);
                // Measures the first 8 characters ("Midnight") to find splitX. The title is then
                // drawn twice, clipped left of splitX in one brush and right of it in the other,
                // so the colour changes at the exact glyph edge. If measurement returns no region,
                // splitX falls back to tx+S(110).
                fmt.SetMeasurableCharacterRanges(new[] { new CharacterRange(0, 8) });
                Region[] regions = g.MeasureCharacterRanges("MidnightEssentials", title,
                    new RectangleF(tx, ty, S(400), S(40)), fmt);
                float splitX = regions.Length > 0 ? regions[0].GetBounds(g).Right : tx + S(110);
                foreach (Region r in regions) r.Dispose();

                // Saving and restoring the state removes the clip, so the subtitle and the rest of
                // the painting are not clipped.
                GraphicsState state = g.Save();
                g.SetClip(new RectangleF(0, 0, splitX, S(76)));
                g.DrawString("MidnightEssentials", title, blue, tx, ty, fmt);
                g.SetClip(new RectangleF(splitX, 0, ClientSize.Width, S(76)));
                g.DrawString("MidnightEssentials", title, gold, tx, ty, fmt);
                g.Restore(state);

                g.DrawString("UPDATER", tag, dim, tx + S(1), S(46), fmt);
            }

            Rectangle rule = new Rectangle(S(24), S(78), ClientSize.Width - S(48), Math.Max(1, S(1)));
            // The rule fades from the dark accent to a fully transparent accent, left to right,
            // and is at least one pixel high at any DPI.
            using (LinearGradientBrush rb = new LinearGradientBrush(rule, Theme.AccentDark,
                Color.FromArgb(0, Theme.Accent), LinearGradientMode.Horizontal))
                g.FillRectangle(rb, rule);

            using (Pen border = new Pen(Theme.Border))
                g.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        /// <summary>
        /// Accepts the game root, a flavour folder, or the AddOns folder itself, with quotes and
        /// trailing separators removed. Candidates are tried in order, and one is accepted only if
        /// it exists and its last segment is AddOns. For example, "D:\Game\_retail_\" fails the
        /// first candidate and matches "D:\Game\_retail_\Interface\AddOns". A candidate that
        /// throws, such as one with invalid path characters, is skipped.
        /// </summary>
        private static string ResolveAddOns(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) return null;
            root = root.Trim().Trim('"').TrimEnd('\\', '/');
            string[] candidates = {
                Path.Combine(root, "_retail_", "Interface", "AddOns"),
                Path.Combine(root, "Interface", "AddOns"),
                root
            };
            foreach (string c in candidates)
                try { if (Directory.Exists(c) && string.Equals(Path.GetFileName(c), "AddOns", StringComparison.OrdinalIgnoreCase)) return c; }
                catch { }
            return null;
        }

        private void RefreshState()
        {
            if (busy) return;
            addOnsPath = ResolveAddOns(pathBox.Text);

            if (addOnsPath == null)
            {
                SetStatus("Couldn't find _retail_\\Interface\\AddOns in this folder.", Theme.Bad);
                installedValue.Text = "—";
                foldersValue.Text = "—";
                updateBtn.Enabled = false;
                updateBtn.Text = "UPDATE MIDNIGHTESSENTIALS";
                return;
            }

            // Saves only a path that resolves, as typed and trimmed rather than the resolved
            // AddOns path, so the settings file keeps the last working choice.
            SavePath(pathBox.Text.Trim());
            SetStatus("Found _retail_\\Interface\\AddOns", Theme.Good);

            int found = 0;
            foreach (string f in AddonFolders)
                if (Directory.Exists(Path.Combine(addOnsPath, f))) found++;

            // ME_-style folders not in the known list raise both the found count and the total.
            // For example, 18 of 20 known folders plus 2 extras shows "20 / 22". If the folder
            // cannot be listed, no extras are counted.
            int extra = 0;
            try
            {
                foreach (string d in Directory.GetDirectories(addOnsPath))
                {
                    string n = Path.GetFileName(d);
                    if (LooksLikeOurs(n) && !IsKnownFolder(n)) extra++;
                }
            }
            catch { extra = 0; }
            found += extra;

            int total = AddonFolders.Length + extra;
            foldersValue.Text = found + " / " + total;
            // All present shows normal text, none shows muted text, and a partial set shows the
            // accent colour.
            foldersValue.ForeColor = found == total ? Theme.Text : (found == 0 ? Theme.Muted : Theme.Accent);

            string installed = ReadInstalledVersion(addOnsPath);
            installedValue.Text = installed ?? "Not installed";
            installedValue.ForeColor = installed != null ? Theme.Text : Theme.Muted;
            updateBtn.Enabled = true;
            UpdateButtonText(installed);
        }

        private void UpdateButtonText(string installed)
        {
            // With no install, cmp is forced to -1 so the latest value shows as newer. An
            // installed version equal to or newer than the latest release offers a reinstall of
            // the installed version.
            if (latestVersion != null)
            {
                int cmp = installed == null ? -1 : CompareVersions(installed, latestVersion);
                latestValue.ForeColor = cmp < 0 ? Theme.Accent : Theme.Good;
                if (installed == null) updateBtn.Text = "INSTALL " + latestVersion;
                else if (cmp < 0) updateBtn.Text = "UPDATE TO " + latestVersion;
                else updateBtn.Text = "REINSTALL " + installed;
            }
            else
            {
                updateBtn.Text = installed == null ? "INSTALL MIDNIGHTESSENTIALS" : "UPDATE MIDNIGHTESSENTIALS";
            }
        }

        /// <summary>
        /// Strips any leading v or V, splits on dots, and compares the first digit run of each
        /// part; missing or non-numeric parts count as 0. For example, "v1.10" vs "1.9.2" compares
        /// 1=1 and then 10&gt;9, returning 1. "1.2" vs "1.2.0" returns 0, and "2-beta" compares as
        /// 2.
        /// </summary>
        private static int CompareVersions(string a, string b)
        {
            string[] x = a.TrimStart('v', 'V').Split('.');
            string[] y = b.TrimStart('v', 'V').Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int nx = 0, ny = 0;
                if (i < x.Length) int.TryParse(Regex.Match(x[i], @"\d+").Value, out nx);
                if (i < y.Length) int.TryParse(Regex.Match(y[i], @"\d+").Value, out ny);
                if (nx != ny) return nx < ny ? -1 : 1;
            }
            return 0;
        }

        private static WebClient NewClient()
        {
            WebClient c = new WebClient();
            // The GitHub API rejects requests that carry no User-Agent header.
            c.Headers[HttpRequestHeader.UserAgent] = "MidnightEssentials-Updater";
            return c;
        }

        private async Task CheckLatest()
        {
            using (WebClient client = NewClient())
            {
                try
                {
                    string json = await client.DownloadStringTaskAsync(LatestApi);
                    // Only the first tag_name in the response is used.
                    Match m = Regex.Match(json, @"""tag_name""\s*:\s*""([^""]+)""");
                    if (m.Success) latestVersion = m.Groups[1].Value;
                    // Matches the asset whose name equals AssetName, then lazily the next
                    // browser_download_url. Because . does not cross line breaks here, the match
                    // works only when both appear on one line, as in compact JSON; otherwise
                    // latestUrl falls back to the fixed latest-download address.
                    Match a = Regex.Match(json,
                        @"""name""\s*:\s*""" + Regex.Escape(AssetName) + @""".*?""browser_download_url""\s*:\s*""([^""]+)""");
                    latestUrl = a.Success ? a.Groups[1].Value : LatestDownload;
                    if (latestVersion != null) latestValue.Text = latestVersion;
                }
                catch { }
            }
            // Runs whether or not the check succeeded, so the button text reflects any version
            // that was found.
            RefreshState();
        }

        private void SetStatus(string text, Color color)
        {
            statusLabel.Text = text;
            statusLabel.ForeColor = color;
            statusDot.Tag = color;
            statusDot.Invalidate();
        }

        /// <summary>
        /// Reads the first "## Version:" line of the main add-on's .toc file; Substring(11) drops
        /// exactly that 11-character prefix, so "## Version: 1.4.2" gives "1.4.2". Returns null if
        /// the file is missing, has no such line, or cannot be read.
        /// </summary>
        private static string ReadInstalledVersion(string addOns)
        {
            try
            {
                string toc = Path.Combine(addOns, "MidnightEssentials", "MidnightEssentials.toc");
                if (!File.Exists(toc)) return null;
                foreach (string line in File.ReadAllLines(toc))
                    if (line.StartsWith("## Version:", StringComparison.OrdinalIgnoreCase))
                        return line.Substring(11).Trim();
            }
            catch { }
            return null;
        }

        private void Browse(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Select your World of Warcraft folder (the one that contains _retail_).";
                dlg.ShowNewFolderButton = false;
                if (Directory.Exists(pathBox.Text)) dlg.SelectedPath = pathBox.Text;
                // Setting Text on OK raises TextChanged, which re-resolves and saves the new
                // folder.
                if (dlg.ShowDialog(this) == DialogResult.OK) pathBox.Text = dlg.SelectedPath;
            }
        }

        private static string DetectWowPath()
        {
            // Tries the 32-bit registry view first, then the native one, under the local machine
            // hive.
            string[] keys = { @"SOFTWARE\WOW6432Node\Blizzard Entertainment\World of Warcraft", @"SOFTWARE\Blizzard Entertainment\World of Warcraft" };
            foreach (string k in keys)
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(k))
                    {
                        string p = key == null ? null : key.GetValue("InstallPath") as string;
                        if (string.IsNullOrEmpty(p)) continue;
                        p = p.TrimEnd('\\', '/');
                        // The install path may name the _retail_ subfolder itself, so one level is
                        // stripped to give the root that ResolveAddOns starts from.
                        if (string.Equals(Path.GetFileName(p), "_retail_", StringComparison.OrdinalIgnoreCase))
                            p = Path.GetDirectoryName(p);
                        if (Directory.Exists(p)) return p;
                    }
                }
                catch { }
            return null;
        }

        private static string SettingsFile
        {
            get
            {
                // Kept in the roaming application-data folder, separate from the local folder that
                // RunUpdate downloads into.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "MidnightEssentials Updater", "settings.txt");
            }
        }

        private static string LoadSavedPath()
        {
            try
            {
                if (File.Exists(SettingsFile))
                {
                    string p = File.ReadAllText(SettingsFile).Trim();
                    // An empty or whitespace-only file counts as no setting, so the next fallback
                    // applies.
                    if (p.Length > 0) return p;
                }
            }
            catch { }
            return null;
        }

        private static void SavePath(string p)
        {
            // Errors are ignored. The file is rewritten on every RefreshState that resolves a
            // folder.
            try { Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)); File.WriteAllText(SettingsFile, p); }
            catch { }
        }

        /// <summary>
        /// This is an async void event handler, so it catches every exception RunUpdate throws and
        /// reports it in the log. The path is resolved again because the text may have changed
        /// since the last refresh.
        /// </summary>
        private async void StartUpdate(object sender, EventArgs e)
        {
            if (busy) return;
            addOnsPath = ResolveAddOns(pathBox.Text);
            if (addOnsPath == null) return;

            SetBusy(true);
            progress.Reset();
            log.Clear();
            Log("Fetching the latest release from GitHub...", Theme.Muted);

            try
            {
                await RunUpdate();
                // The bar is filled only on success; on failure it stays where the download or
                // unpack left it.
                progress.Value = 1f;
            }
            catch (Exception ex)
            {
                Log("The update failed: " + ex.Message, Theme.Bad);
                Log("Your AddOns folder was not changed, or was restored if needed.", Theme.Muted);
            }

            // SetBusy(false) does not restore the button text it replaced with "WORKING...";
            // RefreshState does that.
            SetBusy(false);
            RefreshState();
        }

        private async Task RunUpdate()
        {
            string tempDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MidnightEssentials Updater");
            Directory.CreateDirectory(tempDir);
            // Names the zip and the log lines, and becomes "latest" when no tag was found.
            string version = latestVersion ?? "latest";
            string zipPath = Path.Combine(tempDir, "MidnightEssentials-" + version + ".zip");
            // Captures the folder once, so the rest of the run does not read the shared field.
            string addOns = addOnsPath;
            // Staging and the backup sit beside AddOns, on its volume, because Swap's
            // Directory.Move cannot cross volumes; the user's data folder may be on another drive.
            string staging = addOns + ".staging";
            // The URL is chosen in this order: the asset URL from the metadata, then a tag-based
            // download address, then the latest-download address.
            string url = latestUrl ?? (latestVersion != null
                ? (GitHub ?? "https://github.com") + "/" + Repo + "/releases/download/" + latestVersion + "/" + AssetName
                : LatestDownload);

            using (WebClient client = NewClient())
            {
                // The download fills the first 70% of the bar; for example, half of the bytes
                // gives 0.35. When the server gives no total size, the bar does not move during
                // the download.
                client.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e) {
                    if (e.TotalBytesToReceive > 0)
                        progress.Value = 0.7f * e.BytesReceived / e.TotalBytesToReceive;
                };
                Log("Downloading " + AssetName + (latestVersion != null ? " (" + latestVersion + ")" : "") + "...", Theme.Text);
                await client.DownloadFileTaskAsync(url, zipPath);
            }
            progress.Value = 0.7f;
            Log("Download complete. Unpacking...", Theme.Muted);

            string backup = null;
            try
            {
                // Unpack and Swap touch no controls, so they run on the thread pool to keep the
                // window responsive. Logging resumes on the UI thread after each await.
                List<string> newFolders = await Task.Run(delegate { return Unpack(zipPath, staging); });
                // Ticks make the backup name unique for each run. It is assigned only after Unpack
                // succeeds, so a failed unpack leaves backup null and the catch below deletes
                // nothing but staging.
                backup = addOns + ".backup-" + DateTime.Now.Ticks;
                int kept = await Task.Run(delegate { return Swap(addOns, staging, backup, newFolders); });
                // Cleanup errors are ignored; the update already counts as done once Swap returns.
                await Task.Run(delegate
                {
                    TryDelete(staging);
                    TryDelete(backup);
                    try { File.Delete(zipPath); } catch { }
                });
                Log("Updated to " + version + " - " + newFolders.Count + " folders installed, " + kept + " other ME_ folders kept.", Theme.Good);
                Log("Your settings were left alone (saved variables live in the WTF folder).", Theme.Good);
                Log("Restart the game or use /reload.", Theme.Muted);
            }
            catch
            {
                TryDelete(staging);
                Log("The update failed, restoring the previous install.", Theme.Bad);
                // A backup that still holds folders is one that Swap could not move back: it is
                // kept, and named, so the user's previous folders are not lost.
                if (backup != null && Directory.Exists(backup) && Directory.GetDirectories(backup).Length > 0)
                    Log("Some folders could not be restored; they are kept in " + backup, Theme.Bad);
                else TryDelete(backup);
                // Rethrows so that StartUpdate logs the failure message.
                throw;
            }
        }

        /// <summary>
        /// The first pass finds the wrapper prefix in front of
        /// "MidnightEssentials/MidnightEssentials.toc" at a segment boundary. For example,
        /// "Pkg-1.2/MidnightEssentials/MidnightEssentials.toc" gives "Pkg-1.2/", and a zip with the
        /// folders at its top level gives "". The second pass extracts only entries under that
        /// prefix that sit inside a top-level folder passing LooksLikeOurs, and returns those
        /// folder names once each, in zip order.
        /// </summary>
        private static List<string> Unpack(string zipPath, string staging)
        {
            // Clearing staging first stops leftovers from an earlier failed run from being moved
            // into AddOns.
            TryDelete(staging);
            Directory.CreateDirectory(staging);
            // The trailing separator stops the containment check below from accepting a sibling
            // such as "AddOns.staging2".
            string basePath = Path.GetFullPath(staging).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            List<string> folders = new List<string>();
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                string wrapper = null;
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string name = entry.FullName.Replace('\\', '/');
                    int i = name.IndexOf("MidnightEssentials/MidnightEssentials.toc", StringComparison.OrdinalIgnoreCase);
                    // The check on the previous character rejects a match inside a longer folder
                    // name such as "XMidnightEssentials/".
                    if (i >= 0 && (i == 0 || name[i - 1] == '/')) { wrapper = name.Substring(0, i); break; }
                }
                if (wrapper == null) throw new Exception("the download is not a MidnightEssentials zip (MidnightEssentials.toc not found).");

                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string name = entry.FullName.Replace('\\', '/');
                    if (!name.StartsWith(wrapper, StringComparison.OrdinalIgnoreCase)) continue;
                    string rel = name.Substring(wrapper.Length);
                    if (rel.Length == 0) continue;
                    int slash = rel.IndexOf('/');
                    // Loose files at the wrapper's root, and names starting with a slash, have no
                    // folder part and are skipped.
                    if (slash <= 0) continue;
                    string folder = rel.Substring(0, slash);
                    if (!LooksLikeOurs(folder)) continue;
                    if (!folders.Contains(folder)) folders.Add(folder);

                    string target = Path.GetFullPath(Path.Combine(staging, rel.Replace('/', Path.DirectorySeparatorChar)));
                    // Entries whose resolved path lands outside staging, for example through "..",
                    // are skipped.
                    if (!target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) continue;

                    // Directory entries end with "/" and carry no data, so only the folder is
                    // created.
                    if (name.EndsWith("/")) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Overwriting lets a later duplicate entry replace an earlier one.
                    entry.ExtractToFile(target, true);
                }
            }
            if (!folders.Contains("MidnightEssentials")) throw new Exception("the download is missing the MidnightEssentials folder.");
            return folders;
        }

        /// <summary>
        /// The first phase moves every AddOns subfolder that is a known name or shipped in the new
        /// release into the backup. The second phase moves each staged folder into AddOns. Folders
        /// that are neither, such as other add-ons, are left untouched. The return value is the
        /// number of folders moved aside.
        /// </summary>
        private static int Swap(string addOns, string staging, string backup, List<string> newFolders)
        {
            TryDelete(backup);
            Directory.CreateDirectory(backup);

            List<string> backed = new List<string>();
            List<string> placed = new List<string>();
            try
            {
                foreach (string dir in Directory.GetDirectories(addOns))
                {
                    string name = Path.GetFileName(dir);
                    if (IsKnownFolder(name) || newFolders.Contains(name))
                    {
                        Directory.Move(dir, Path.Combine(backup, name));
                        backed.Add(name);
                    }
                }
                foreach (string name in newFolders)
                {
                    Directory.Move(Path.Combine(staging, name), Path.Combine(addOns, name));
                    placed.Add(name);
                }
                return backed.Count;
            }
            catch
            {
                foreach (string name in placed) TryDelete(Path.Combine(addOns, name));
                foreach (string name in backed)
                    try { Directory.Move(Path.Combine(backup, name), Path.Combine(addOns, name)); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Case-insensitive linear search of the known folder list.
        /// </summary>
        private static bool IsKnownFolder(string name)
        {
            foreach (string f in AddonFolders)
                if (string.Equals(f, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Matches the main folder name exactly or any ME_ prefix, both case-insensitively. It is
        /// used both to filter zip contents and to count extra installed folders.
        /// </summary>
        private static bool LooksLikeOurs(string name)
        {
            return string.Equals(name, "MidnightEssentials", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("ME_", StringComparison.OrdinalIgnoreCase);
        }

        private static void TryDelete(string dir)
        {
            // Recursive delete; a null or missing folder is a no-op, and errors are ignored.
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
        }

        /// <summary>
        /// Making the path box read-only stops TextChanged edits during a run; updateBtn is
        /// re-enabled here but its text is reset by RefreshState.
        /// </summary>
        private void SetBusy(bool on)
        {
            busy = on;
            updateBtn.Enabled = !on;
            browseBtn.Enabled = !on;
            pathBox.ReadOnly = on;
            if (on) updateBtn.Text = "WORKING...";
        }

        private void Log(string text, Color color)
        {
            // Placing a zero-length selection at the end and setting its colour makes the appended
            // text take that colour. Resetting the colour afterwards keeps later typing or appends
            // from inheriting it, and a newline is added only between entries.
            log.SelectionStart = log.TextLength;
            log.SelectionLength = 0;
            log.SelectionColor = color;
            log.AppendText((log.TextLength > 0 ? "\n" : "") + text);
            log.SelectionColor = log.ForeColor;
            log.ScrollToCaret();
        }
    }
}
