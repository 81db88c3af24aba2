/*
 * Provides the shared WinForms look of the application: brand colors, fonts picked according to
 * which families are installed, and DPI helpers that turn sizes designed at 100 % into screen
 * pixels. The control factories (header, buttons, inline rows, action rows and bars, labels) run
 * every size through S, so all layouts scale by the same cached factor. The logo and the window
 * icon are loaded once on first use and then shared. StyleForm sets up a window and hooks
 * FitToScreen to its Load event, so a window larger than its screen shrinks into the work area.
 * Message, OpenFolder and OpenFile wrap message boxes and shell launches, and the last two swallow
 * any failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace PriviLin.UI
{
    /// <summary>Identité visuelle de l'application : bleu de l'encre, rond jaune, courbe de signature.</summary>
    public static class UiKit
    {
        // Couleurs de la charte.
        public static readonly Color Ink = Color.FromArgb(16, 87, 138);       // bleu de l'encre (traits du visuel)
        public static readonly Color Navy = Color.FromArgb(38, 58, 92);       // titres
        public static readonly Color Yellow = Color.FromArgb(250, 200, 0);    // rond jaune
        public static readonly Color Slate = Color.FromArgb(113, 133, 165);   // second dégradé (goutte visuel)
        public static readonly Color Paper = Color.FromArgb(247, 248, 250);
        public static readonly Color Line = Color.FromArgb(221, 226, 234);
        public static readonly Color Muted = Color.FromArgb(91, 101, 120);
        public static readonly Color Ok = Color.FromArgb(30, 127, 69);
        public static readonly Color Bad = Color.FromArgb(192, 57, 43);
        public static readonly Color Wait = Color.FromArgb(168, 107, 0);

        /// <summary>
        /// Blue is another name for Ink, so both always give the same color.
        /// </summary>
        public static Color Blue { get { return Ink; } }

        // Typographie : Bahnschrift pour les titres et mentions, Segoe UI pour le texte.
        // Police manquante ⇒ repli sur Segoe UI.
        private static readonly string DisplayFamily = Installed("Bahnschrift") ? "Bahnschrift" : "Segoe UI";
        /// <summary>
        /// Static field initializers run in textual order, so the family names are resolved before
        /// the Title, Section and Subtitle fonts below read them. Moving those fonts above these
        /// fields would make them read the names before they are set.
        /// </summary>
        private static readonly string DisplayBold = Installed("Bahnschrift SemiBold") ? "Bahnschrift SemiBold" : "Segoe UI Semibold";

        // Police d'icônes Windows (Segoe Fluent Icons, Win11 ; repli Segoe MDL2 Assets Win10).
        // Absente, les icônes sont remplacées par un caractère de repli en Segoe UI.
        private static readonly string IconFamily = Installed("Segoe Fluent Icons") ? "Segoe Fluent Icons" : Installed("Segoe MDL2 Assets") ? "Segoe MDL2 Assets" : null;
        /// <summary>
        /// Font sizes are in points, which GDI+ converts to pixels with the display DPI, so they
        /// are not passed through S.
        /// </summary>
        public static readonly Font Base = new Font("Segoe UI", 9.5f);
        public static readonly Font Bold = new Font("Segoe UI Semibold", 9.5f);
        public static readonly Font Small = new Font("Segoe UI", 8.5f);
        public static readonly Font Title = new Font(DisplayBold, 16f);
        public static readonly Font Section = new Font(DisplayBold, 11f);
        public static readonly Font Subtitle = new Font(DisplayFamily, 10f);

        private static bool Installed(string family)
        {
            // Lists the installed families on each call and compares names without regard to case.
            // Any exception counts as "not installed", so the caller falls back.
            try { return FontFamily.Families.Any(f => string.Equals(f.Name, family, StringComparison.OrdinalIgnoreCase)); }
            catch { return false; }
        }

        /// <summary>
        /// Pair this with IconFont: when no icon family exists, the fallback text is drawn in Segoe
        /// UI instead of a glyph that font cannot show.
        /// </summary>
        public static string IconText(string glyph, string fallback)
        {
            return IconFamily != null ? glyph : fallback;
        }

        /// <summary>
        /// Returns a new Font on each call, and the caller owns it.
        /// </summary>
        public static Font IconFont(float size)
        {
            return new Font(IconFamily ?? "Segoe UI", size);
        }

        // Facteur d'échelle de l'écran (150 % = 1,5), jamais inférieur à 1.
        public static float DpiFactor
        {
            get
            {
                try
                {
                    // A Graphics for the null window handle reports the system DPI, where 96 means
                    // 100 %. For example, 144 DPI gives 1.5, and 72 DPI gives 0.75, which is
                    // raised to 1.
                    using (var g = Graphics.FromHwnd(IntPtr.Zero))
                        return Math.Max(1f, g.DpiX / 96f);
                }
                catch { return 1f; }
            }
        }
        /// <summary>
        /// Every scaled size in the process uses this single value, so controls built at different
        /// times stay consistent with one another, even if the display DPI changes while the
        /// program runs.
        /// </summary>
        private static float K
        {
            get
            {
                // Calculé à la première utilisation, puis gardé en cache.
                if (_k == null)
                    _k = DpiFactor;
                return _k.Value;
            }
        }
        private static float? _k;

        /// <summary>Pixels à l'écran d'une valeur conçue pour un affichage à 100 %.</summary>
        public static int S(int v) { return (int)Math.Round(v * K); }
        /// <summary>
        /// S rounds v × K with Math.Round's default round-half-to-even rule. At 125 %, S(18) = 22.5
        /// becomes 22, and S(14) = 17.5 becomes 18. Each component here is scaled and rounded on
        /// its own.
        /// </summary>
        public static Size Sz(int w, int h) { return new Size(S(w), S(h)); }
        public static Point Pt(int x, int y) { return new Point(S(x), S(y)); }
        public static Padding Pd(int all) { return new Padding(S(all)); }
        public static Padding Pd(int l, int t, int r, int b) { return new Padding(S(l), S(t), S(r), S(b)); }
        public static Rectangle Rc(int x, int y, int w, int h) { return new Rectangle(S(x), S(y), S(w), S(h)); }

        private static Image _logo;
        public static Image Logo
        {
            get
            {
                if (_logo == null)
                {
                    // The resource bytes are copied into a MemoryStream that stays open, because
                    // GDI+ needs an image's source stream for the image's lifetime, while the
                    // resource stream is disposed right away. A missing resource gives a 1×1
                    // bitmap, so callers never get null.
                    using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PriviLin.Assets.logo.png"))
                        _logo = s != null ? Image.FromStream(new MemoryStream(ReadAll(s))) : new Bitmap(1, 1);
                }
                return _logo;
            }
        }

        private static Icon _icon;
        public static Icon AppIcon
        {
            get
            {
                if (_icon == null)
                {
                    // Takes the icon associated with the running executable. On any failure it
                    // uses the generic system application icon, and the result is kept for later
                    // calls.
                    try { _icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
                    catch { _icon = SystemIcons.Application; }
                }
                return _icon;
            }
        }

        /// <summary>
        /// Copies the whole stream from its current position into a new byte array.
        /// </summary>
        private static byte[] ReadAll(Stream s) { using (var ms = new MemoryStream()) { s.CopyTo(ms); return ms.ToArray(); } }

        /// <summary>Applique la charte à une fenêtre : titre, icône, fond, police, et la fixe
        /// à <c>width</c>×<c>height</c> (mis à l'échelle de l'écran).</summary>
        public static void StyleForm(Form f, string title, int w, int h)
        {
            f.Text = title;
            f.Font = Base;
            f.Icon = AppIcon;
            f.BackColor = Color.White;
            f.ForeColor = Navy;
            f.StartPosition = FormStartPosition.CenterScreen;
            // Automatic scaling is off because sizes here already went through S, and WinForms
            // would otherwise scale them a second time.
            f.AutoScaleMode = AutoScaleMode.None;
            // Sets the inner client area, so the border and title bar add to the outer size.
            f.ClientSize = Sz(w, h);
            // Au chargement, la ramener dans la zone utile de son écran.
            f.Load += (s, e) => FitToScreen(f);
        }

        /// <summary>Réduit la fenêtre à la zone utile de son écran et la recentre si elle déborde.</summary>
        public static void FitToScreen(Form f)
        {
            // La zone UTILE (barre des tâches déduite) de l'écran qui porte la fenêtre.
            Rectangle wa = Screen.FromControl(f).WorkingArea;
            // Keeps 20 px of slack so that a shrunk window sits 10 px inside each edge. For
            // example, in a 1366×728 work area a 1400×900 window becomes 1346×708 at left + 10,
            // top + 10. A window that already fits keeps its size and its CenterScreen position.
            int w = Math.Min(f.Width, wa.Width - 20);
            int h = Math.Min(f.Height, wa.Height - 20);
            if (w != f.Width || h != f.Height)
            {
                f.Size = new Size(w, h);
                f.Location = new Point(wa.Left + (wa.Width - w) / 2, wa.Top + (wa.Height - h) / 2);
            }
        }

        /// <summary>Bandeau d'en-tête : logo, titre, sous-titre et pastille d'environnement.</summary>
        public static Panel Header(string title, string subtitle, string envBadge)
        {
            // HeaderPanel paints the curve and the yellow rule itself. The children sit at fixed,
            // scaled positions, and a null subtitle shows as empty text.
            var p = new HeaderPanel { Dock = DockStyle.Top, Height = S(84), BackColor = Color.White };
            var logo = new PictureBox { Image = Logo, SizeMode = PictureBoxSizeMode.Zoom, Bounds = Rc(18, 14, 52, 52), BackColor = Color.Transparent };
            var t = new Label { Text = title, Font = Title, ForeColor = Navy, AutoSize = true, Location = Pt(82, 14), BackColor = Color.Transparent };
            var sub = new Label { Text = subtitle ?? "", Font = Subtitle, ForeColor = Muted, AutoSize = true, Location = Pt(84, 48), BackColor = Color.Transparent };
            p.Controls.Add(logo); p.Controls.Add(t); p.Controls.Add(sub);
            // The badge's position is recomputed on every layout, so it stays 18 scaled pixels
            // from the right edge as the docked panel changes width.
            if (!string.IsNullOrEmpty(envBadge))
            {
                var b = new Label { Text = envBadge, Font = Bold, ForeColor = Navy, BackColor = Yellow, AutoSize = true, Padding = Pd(8, 3, 8, 3) };
                p.Controls.Add(b);
                p.Layout += (s, e) => { b.Location = new Point(p.ClientSize.Width - b.Width - S(18), S(18)); };
            }
            return p;
        }

        /// <summary>Bouton primaire (bleu d'action).</summary>
        public static Button PrimaryButton(string text)
        {
            // A flat button with no border whose background turns Navy under the mouse. Its
            // padding scales with the display.
            return new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                BackColor = Ink,
                ForeColor = Color.White,
                Font = Bold,
                AutoSize = true,
                Padding = Pd(14, 4, 14, 4),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0, MouseOverBackColor = Navy }
            };
        }

        /// <summary>Bouton secondaire.</summary>
        public static Button SecondaryButton(string text)
        {
            // A flat white button with a Line-colored border that turns Paper under the mouse.
            return new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Navy,
                AutoSize = true,
                Padding = Pd(10, 3, 10, 3),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderColor = Line, MouseOverBackColor = Paper }
            };
        }

        /// <summary>Bouton à droite d'un champ, sur une seule ligne. Le bouton prend la
        /// hauteur de la ligne (au moins celle du champ ou <c>minHeight</c>).</summary>
        public static Control InlineRow(Control main, Button button, int minHeight = 0)
        {
            // The row height is the largest of the control's current height, its preferred height
            // and minHeight. minHeight is taken in pixels as given, not passed through S. For
            // example, with a 23 px box and minHeight 30, the row is 30 px tall.
            int rh = Math.Max(Math.Max(main.Height, main.PreferredSize.Height), minHeight);
            button.AutoSize = false;
            button.Padding = Pd(10, 0, 10, 0);
            // The button takes the full row height and is at least 84 scaled pixels wide.
            button.Size = new Size(Math.Max(button.PreferredSize.Width, S(84)), rh);
            var row = new TableLayoutPanel
            {
                ColumnCount = 2,
                RowCount = 1,
                AutoSize = true,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.White,
                ColumnStyles = { new ColumnStyle(SizeType.AutoSize), new ColumnStyle(SizeType.AutoSize) },
                RowStyles = { new RowStyle(SizeType.Absolute, rh) }
            };
            // Anchoring only to the left lets each control keep its own height, centered
            // vertically in its table cell.
            main.Anchor = AnchorStyles.Left; main.Margin = Padding.Empty;
            button.Anchor = AnchorStyles.Left; button.Margin = Pd(8, 0, 0, 0);
            row.Controls.Add(main, 0, 0); row.Controls.Add(button, 1, 0);
            return row;
        }

        /// <summary>Ligne d'actions : boutons alignés à droite ; une info à gauche est
        /// recentrée verticalement sur la hauteur de la ligne.</summary>
        public static Control RightButtons(int width, Control leftInfo, params Button[] buttons)
        {
            // The width is used in pixels as the caller gives it, not scaled here.
            var row = new Panel { Width = width, Margin = Pd(0, 6, 0, 0), BackColor = Color.White };
            var right = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                AutoSize = true,
                WrapContents = false,
                FlowDirection = FlowDirection.RightToLeft,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.White
            };
            // Buttons are added last to first into a right-to-left flow, so on screen they read
            // left to right in argument order.
            for (int i = buttons.Length - 1; i >= 0; i--)
            {
                buttons[i].Margin = Pd(8, 0, 0, 0);
                right.Controls.Add(buttons[i]);
            }
            row.Controls.Add(right);
            // The row is at least 30 scaled pixels tall, or the first button's preferred height
            // plus 2 if that is larger. With no buttons it stays at the scaled 30.
            row.Height = Math.Max(S(30), buttons.Length > 0 ? buttons[0].PreferredSize.Height + 2 : 0);
            if (leftInfo != null)
            {
                row.Controls.Add(leftInfo);
                // Recenters the info control vertically on each layout.
                row.Layout += (s, e) => { leftInfo.Location = new Point(0, (row.Height - leftInfo.Height) / 2); };
            }
            return row;
        }

        /// <summary>Titre de section dans un corps de page.</summary>
        public static Label SectionLabel(string text)
        {
            return new Label { Text = text, Font = Section, ForeColor = Navy, AutoSize = true, Margin = Pd(0, 14, 0, 4) };
        }

        /// <summary>Phrase d'aide en gris.</summary>
        public static Label Hint(string text)
        {
            // A MaximumSize height of 0 means no height limit, so the text wraps at 600 scaled
            // pixels and grows downward.
            return new Label { Text = text, Font = Small, ForeColor = Muted, AutoSize = true, MaximumSize = Sz(600, 0), Margin = Pd(0, 0, 0, 6) };
        }

        /// <summary>Barre d'actions en bas de fenêtre.</summary>
        public static Panel ActionBar(int height, params Button[] rightToLeft)
        {
            // The buttons are placed by hand on every layout, starting 20 px from the right with 8
            // px gaps, so the first argument ends up rightmost. For example, in a 600 px bar at
            // 100 % with buttons 90 and 80 px wide, they land at x = 490 and x = 402.
            var bar = new ActionBarPanel { Dock = DockStyle.Bottom, Height = S(height), BackColor = Paper };
            foreach (var b in rightToLeft) bar.Controls.Add(b);
            bar.Layout += (s, e) =>
            {
                int x = bar.ClientSize.Width - S(20);
                foreach (var b in rightToLeft)
                {
                    x -= b.Width;
                    b.Location = new Point(x, (bar.ClientSize.Height - b.Height) / 2);
                    x -= S(8);
                }
            };
            return bar;
        }

        /// <summary>Boîte de message aux couleurs de la charte. Sans propriétaire, le message
        /// est ancré sur une fenêtre invisible placée au premier plan.</summary>
        public static DialogResult Message(IWin32Window owner, string text, MessageBoxIcon icon = MessageBoxIcon.Information, MessageBoxButtons buttons = MessageBoxButtons.OK)
        {
            // The caption is always "Privilin".
            if (owner != null)
                return MessageBox.Show(owner, text, "Privilin", buttons, icon);
            // With no owner, a transparent 1×1 topmost form is shown and activated so that the
            // message box appears in front and centered. The host form is disposed once the box
            // closes.
            using (var host = new Form { TopMost = true, ShowInTaskbar = false, Opacity = 0, StartPosition = FormStartPosition.CenterScreen, Size = new Size(1, 1) })
            {
                host.Show();
                host.Activate();
                return MessageBox.Show(host, text, "Privilin", buttons, icon);
            }
        }

        /// <summary>Ouvre l'Explorateur sur un fichier ou un dossier.</summary>
        public static void OpenFolder(string path)
        {
            try
            {
                // An existing file opens Explorer with that file selected, and an existing folder
                // opens that folder. Any other path does nothing. Quotes keep paths with spaces
                // intact, and any exception is swallowed.
                if (File.Exists(path)) Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else if (Directory.Exists(path)) Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch { }
        }

        /// <summary>Ouvre un fichier avec son application par défaut.</summary>
        public static void OpenFile(string path)
        {
            // Shell execution opens the file with the application associated with it. Missing
            // files and launch errors are silently ignored.
            try { if (File.Exists(path)) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>
        /// Double buffering reduces flicker, and ResizeRedraw repaints the whole panel on resize,
        /// since the drawing depends on the panel's width and height.
        /// </summary>
        private sealed class HeaderPanel : Panel
        {
            public HeaderPanel() { DoubleBuffered = true; ResizeRedraw = true; }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                int w = ClientSize.Width, h = ClientSize.Height;
                // The curve is anchored 250 scaled pixels from the right edge and 34 above the
                // bottom, so it follows the panel's width. Its four cubic Béziers each start where
                // the previous one ends, which makes one continuous stroke ending at right + 220.
                float right = w - UiKit.S(250), baseY = h - UiKit.S(34);
                // Courbe de signature, tracée segment par segment d'une encre semi-transparente.
                using (var pen = new Pen(Color.FromArgb(46, UiKit.Ink), UiKit.S(4)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                {
                    g.DrawBezier(pen, right, baseY, right + UiKit.S(40), baseY - UiKit.S(46), right + UiKit.S(64), baseY - UiKit.S(40), right + UiKit.S(70), baseY - UiKit.S(8));
                    g.DrawBezier(pen, right + UiKit.S(70), baseY - UiKit.S(8), right + UiKit.S(74), baseY + UiKit.S(16), right + UiKit.S(46), baseY + UiKit.S(10), right + UiKit.S(64), baseY - UiKit.S(14));
                    g.DrawBezier(pen, right + UiKit.S(64), baseY - UiKit.S(14), right + UiKit.S(84), baseY - UiKit.S(30), right + UiKit.S(96), baseY + UiKit.S(10), right + UiKit.S(108), baseY - UiKit.S(4));
                    g.DrawBezier(pen, right + UiKit.S(108), baseY - UiKit.S(4), right + UiKit.S(126), baseY - UiKit.S(20), right + UiKit.S(150), baseY + UiKit.S(4), right + UiKit.S(220), baseY - UiKit.S(6));
                }
                // Filet jaune au pied du bandeau.
                using (var slate = new SolidBrush(UiKit.Yellow))
                    g.FillRectangle(slate, 0, h - UiKit.S(4), w, UiKit.S(4));
            }
        }

        /// <summary>
        /// Draws a one-pixel Line-colored rule along the top edge, which separates the bar from the
        /// content above it.
        /// </summary>
        private sealed class ActionBarPanel : Panel
        {
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                using (var pen = new Pen(UiKit.Line)) e.Graphics.DrawLine(pen, 0, 0, ClientSize.Width, 0);
            }
        }
    }
}
