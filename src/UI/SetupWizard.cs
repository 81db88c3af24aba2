/*
 * Runs a three-step first-launch dialog. Step 1 turns a normalized clinic code and a device name
 * into a relay connection, saves it, and merges the clinic's shared vet list with this machine's.
 * Step 2 edits vets and Windows integration, and step 3 chooses between the Word menu and the
 * Office add-in. Only one step panel is visible at a time, and the shared Next and Cancel buttons
 * act on whichever one is. Step 2's validated settings wait in _pending until Finish pushes vet
 * changes to the relay, saves settings and applies the Word, printer and startup choices. Only
 * then does Completed become true for the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using PriviLin.Core;

namespace PriviLin.UI
{
    // Première ouverture : connexion au relais Privilin (le code d'établissement ne sert qu'ici) puis installation du menu Word.
    public class SetupWizard : Form
    {
        /// <summary>
        /// Environment name passed in by the caller; the value "DEV" switches the header badge and
        /// status text to their test-relay wording.
        /// </summary>
        private readonly string _env;
        /// <summary>
        /// Null until activation succeeds, unless the caller passes an existing connection, in
        /// which case step 1 is skipped.
        /// </summary>
        private Connection _conn;
        /// <summary>
        /// Stays null when the dialog starts with an existing connection or the vet fetch fails;
        /// Finish diffs against it, so null means every vet is treated as new.
        /// </summary>
        private VetSync _remoteVets;
        /// <summary>
        /// Number of this machine's vets that were missing from the clinic list and appended to it;
        /// used only for the step 2 subtitle.
        /// </summary>
        private int _localOnlyCount;
        /// <summary>
        /// Normalized in the constructor; its vet list is replaced by the merged list after
        /// activation.
        /// </summary>
        private readonly AppSettings _initial;
        /// <summary>
        /// Settings validated by the step 2 editor; set only in GoStep3, so Finish sends the user
        /// back to step 2 while it is null.
        /// </summary>
        private AppSettings _pending;
        /// <summary>
        /// Makes GoStep3 seed the step 3 checkboxes from _initial only once, so choices survive
        /// going back to step 2 and forward again.
        /// </summary>
        private bool _step3Init;

        private Panel _step1 = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        /// <summary>
        /// MaxLength is 20 rather than 12 so the user can type dashes or spaces; ActivateDevice
        /// strips them before checking the length.
        /// </summary>
        private TextBox _code = new TextBox { Width = UiKit.S(260), MaxLength = 20, CharacterCasing = CharacterCasing.Upper, BorderStyle = BorderStyle.FixedSingle };
        private TextBox _device = new TextBox { Width = UiKit.S(260), MaxLength = 100, BorderStyle = BorderStyle.FixedSingle };
        private Label _activationError = new Label { AutoSize = true, ForeColor = UiKit.Bad, MaximumSize = UiKit.Sz(600, 0), Margin = UiKit.Pd(0, 10, 0, 0) };

        private Panel _step2 = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false };
        private SettingsEditor _editor = new SettingsEditor();
        private CheckBox _word = new CheckBox { AutoSize = true };

        private Panel _step3 = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false, AutoScroll = true };
        private CheckBox _office = new CheckBox { AutoSize = true, Text = "Télécharger automatiquement sur ce poste les documents signés demandés depuis Word ou Outlook" };
        private CheckBox _printer = new CheckBox { AutoSize = true };
        private CheckBox _autostart = new CheckBox { Text = "Démarrer Privilin avec Windows, pour recevoir les PDF signés sans y penser", AutoSize = true, Checked = true };

        private Panel _header = new Panel { Dock = DockStyle.Top, Height = UiKit.S(84) };
        private Label _status = new Label { AutoSize = true, ForeColor = UiKit.Muted, Font = UiKit.Small };
        private Button _next;
        private Button _cancel;

        /// <summary>
        /// Set only at the end of a successful Finish, just before Close; cancelling or closing the
        /// window leaves it false.
        /// </summary>
        public bool Completed { get; private set; }
        public Connection ResultConnection => _conn;
        public AppSettings ResultSettings { get; private set; }

        public SetupWizard(string env, Connection existing, AppSettings initial)
        {
            _env = env;
            _conn = existing;
            // A null initial becomes default settings, so every later read of _initial can skip
            // null checks.
            _initial = initial ?? new AppSettings();
            _initial.Normalize();
            UiKit.StyleForm(this, "Privilin - Première ouverture", 690, 780);
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = UiKit.Sz(690, 480);

            // All three panels are built up front; the Show methods only toggle visibility and
            // texts.
            BuildStep1();
            BuildStep2();
            BuildStep3();

            _next = UiKit.PrimaryButton("Activer ce poste");
            _cancel = UiKit.SecondaryButton("Annuler");
            var footer = UiKit.ActionBar(62, _next, _cancel);
            footer.Controls.Add(_status);
            // Centers the status label vertically in the footer and caps its width at the cancel
            // button's left edge minus 40 scaled pixels, never below 100.
            footer.Layout += delegate { _status.Location = new Point(UiKit.S(22), (footer.ClientSize.Height - _status.Height) / 2); _status.MaximumSize = new Size(Math.Max(UiKit.S(100), _cancel.Left - UiKit.S(40)), 0); };

            // One Next button serves every step: it dispatches on the visible panel to activation,
            // the move to step 3, or the final installation.
            _next.Click += async delegate {
                if (_step1.Visible) await ActivateDevice();
                else if (_step2.Visible) GoStep3();
                else await Finish();
            };
            // On step 3 Cancel acts as a Back button (its text becomes "Précédent"); on the other
            // steps it closes the form with Completed still false.
            _cancel.Click += delegate {
                if (_step3.Visible) { ShowStep2(); return; }
                Close();
            };

            // The fill panels are added before the header; WinForms docks in reverse z-order, so
            // the header, added last, takes the top edge first and the panels fill what remains.
            Controls.Add(_step1);
            Controls.Add(_step2);
            Controls.Add(_step3);
            Controls.Add(footer);
            Controls.Add(_header);

            // With an existing connection the wizard opens directly on vet settings and the
            // activation code is never asked for.
            if (_conn != null) ShowStep2();
            else ShowStep1();
            // Brings the window to the foreground when shown and puts the caret in the code box on
            // step 1.
            Shown += delegate { Activate(); if (_step1.Visible) _code.Focus(); };
        }

        private void SetHeader(string title, string subtitle)
        {
            _header.Controls.Clear();
            // The TEST badge appears when the environment is "DEV" or when the connection reports
            // a non-production relay.
            var h = UiKit.Header(title, subtitle, _env == "DEV" || (_conn != null && !_conn.IsProd) ? "TEST" : null);
            h.Dock = DockStyle.Fill;
            _header.Controls.Add(h);
        }

        // --- Étape 1 : connexion ---------------------------------------------

        private void BuildStep1()
        {
            var col = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Top, Padding = UiKit.Pd(22, 8, 22, 16) };
            col.Controls.Add(UiKit.SectionLabel("Code établissement Privilin"));
            col.Controls.Add(UiKit.Hint("Privilin pour Windows est réservé aux cliniques vétérinaires clientes de Privilin. Saisissez le code transmis par Privilin (12 caractères, par exemple ABCD-EFGH-JKMN). Le même code sert pour tous les postes de la clinique."));
            _code.Font = new Font("Consolas", 14);
            _code.Margin = UiKit.Pd(0, 4, 0, 0);
            _code.TextChanged += delegate { _activationError.Text = ""; };
            // Enter in the code box starts activation too; SuppressKeyPress keeps the key from
            // reaching the text box.
            _code.KeyDown += async delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await ActivateDevice(); } };
            col.Controls.Add(_code);

            col.Controls.Add(UiKit.SectionLabel("Nom de ce poste"));
            col.Controls.Add(UiKit.Hint("Pour reconnaître ce poste parmi ceux de la clinique (accueil, consultation 1...)."));
            // Prefilled with the Windows machine name, which is also the fallback when the field
            // is left blank.
            _device.Text = Environment.MachineName;
            col.Controls.Add(_device);

            col.Controls.Add(_activationError);
            var noCode = new LinkLabel { Text = "Je n'ai pas le code", AutoSize = true, LinkColor = UiKit.Ink, ActiveLinkColor = UiKit.Navy, Font = UiKit.Bold, Margin = UiKit.Pd(0, 18, 0, 0) };
            // Opens the code request dialog modally and disposes it afterwards; the wizard state
            // is not changed by it.
            noCode.LinkClicked += delegate {
                using (var form = new RequestCodeForm(_env))
                    form.ShowDialog(this);
            };
            col.Controls.Add(noCode);
            var legal = new LinkLabel { Text = "Conditions générales d'utilisation : privilin/cgu  ·  Données personnelles : privilin/ppdp", AutoSize = true, Font = UiKit.Small, LinkColor = UiKit.Ink, ActiveLinkColor = UiKit.Navy, Margin = UiKit.Pd(0, 6, 0, 0) };
            // Link ranges come from IndexOf on the label text, so both substrings must stay in the
            // Text exactly as written.
            int cguAt = legal.Text.IndexOf("privilin/cgu");
            int ppdpAt = legal.Text.IndexOf("privilin/ppdp");
            legal.Links.Add(cguAt, "privilin/cgu".Length, "https://privilin/cgu/");
            legal.Links.Add(ppdpAt, "privilin/ppdp".Length, "https://privilin/ppdp/");
            // Each link opens its LinkData target through the shell; any failure to launch is
            // swallowed and nothing is shown.
            legal.LinkClicked += delegate (object s, LinkLabelLinkClickedEventArgs e) { try { Process.Start(new ProcessStartInfo((string)e.Link.LinkData) { UseShellExecute = true }); } catch { } };
            col.Controls.Add(legal);
            _step1.Controls.Add(col);
        }

        private void ShowStep1()
        {
            SetHeader("Bienvenue dans Privilin", "Faites signer vos documents depuis Word et l'Explorateur");
            _step1.Visible = true; _step2.Visible = false; _step3.Visible = false;
            // The same status text is restored after a failed activation.
            _status.Text = "Étape 1 sur 3" + (_env == "DEV" ? " - relais de test" : "");
        }

        private async Task ActivateDevice()
        {
            // Trims, uppercases and keeps only A-Z and 0-9, so "ab12-cd34 ef56" becomes
            // "AB12CD34EF56", which passes the 12-character check.
            string raw = System.Text.RegularExpressions.Regex.Replace(_code.Text.Trim().ToUpperInvariant(), "[^A-Z0-9]", "");
            if (raw.Length != 12) { _activationError.Text = "Le code comporte 12 lettres ou chiffres (les tirets sont facultatifs)."; _code.Focus(); return; }
            string device = string.IsNullOrWhiteSpace(_device.Text) ? Environment.MachineName : _device.Text.Trim();
            bool block = true;
            // Inputs and both buttons are disabled while the relay call runs and re-enabled in the
            // finally block, whatever the outcome.
            _code.Enabled = _device.Enabled = _next.Enabled = _cancel.Enabled = !block;
            UseWaitCursor = true;
            _status.Text = "Connexion à Privilin...";
            List<Vet> localOnly;
            try
            {
                // The connection is saved right after activation succeeds, before the vet list is
                // fetched, so a failing fetch does not undo the activation.
                _conn = await RelayClient.Activate(_env, raw, device);
                SecretStore.Save(_conn);
                Log.Install("Poste activé : clinique \"" + _conn.Clinic + "\", poste \"" + device + "\", env " + _conn.Env);
                try
                {
                    using (var api = new RelayClient(_conn))
                    {
                        _remoteVets = await api.GetVets();
                        // Vets are matched by ordinal. Example: remote ordinals A, B, C and local
                        // vets B and D give localOnly = [D] and a merged list A, B, C, D; local
                        // vets with an empty ordinal are not carried over.
                        var remoteOrd = new HashSet<string>(_remoteVets.Vets.Select(v => v.Ordinal));
                        localOnly = _initial.Vets.Where(v => !string.IsNullOrEmpty(v.Ordinal) && !remoteOrd.Contains(v.Ordinal)).ToList();
                        // When the clinic list is empty, the count stays zero even though local
                        // vets are still appended, so the subtitle does not claim they were added
                        // to a shared list.
                        _localOnlyCount = _remoteVets.Vets.Count > 0 ? localOnly.Count : 0;
                        _initial.Vets = _remoteVets.Vets.Concat(localOnly).ToList();
                        _initial.FixDefault();
                        // Reloads the step 2 editor, which was first filled from the unmerged
                        // settings in BuildStep2.
                        _editor.LoadFrom(_initial);
                        Log.Install("Liste commune de la clinique : " + _remoteVets.Vets.Count + " vétérinaire(s), " + localOnly.Count + " de ce poste à ajouter");
                    }
                }
                catch (Exception ex)
                {
                    // A failed fetch is only logged; the wizard still moves to step 2 with the
                    // local vets, and Finish later treats every vet as an addition.
                    _remoteVets = null;
                    Log.Install("Liste des vétérinaires de la clinique indisponible : " + ex.Message);
                }
                ShowStep2();
            }
            catch (Exception ex)
            {
                Log.Install("Activation refusée : " + ex.Message.Replace("\n", " "));
                // An HTTP 400 from the API is shown as its bare message; any other failure also
                // gets the hint from a support report built with the environment and device name.
                bool formatIssue = ex is ApiException ae && ae.HttpStatus == 400;
                _activationError.Text = formatIssue ? ex.Message : ex.Message + SupportReport.Hint(SupportReport.Create("Activation du poste impossible (" + (_env == "DEV" ? "relais de test" : "production") + ", poste « " + device + " »)", ex.Message));
                _status.Text = "Étape 1 sur 3" + (_env == "DEV" ? " - relais de test" : "");
            }
            finally
            {
                UseWaitCursor = false;
                _code.Enabled = _device.Enabled = _next.Enabled = _cancel.Enabled = block;
            }
        }

        // --- Étape 2 : vétérinaires (+ ordres irréversibles) -----------------

        private void BuildStep2()
        {
            // Filled from the unmerged settings here; ActivateDevice reloads it once the clinic
            // list has been merged in.
            _editor.LoadFrom(_initial);
            _editor.Dock = DockStyle.Fill;

            // The Word menu can be offered only if Word is installed and the menu is available;
            // the label text tells the two failure cases apart.
            bool wordOk = Integration.WordInstalled && Integration.WordMenuAvailable;
            _word.Text = wordOk ? "Ajouter le menu « Privilin » dans Word, à droite de l'onglet Accueil"
                       : Integration.WordMenuAvailable ? "Menu Word : Word n'est pas installé sur ce poste"
                       : "Menu Word non disponible dans cette version";
            _word.Enabled = wordOk;
            // WordMenu is a nullable bool, so null (never chosen) counts as yes and only an
            // explicit false leaves the box unchecked.
            _word.Checked = wordOk && _initial.WordMenu != false;
            _editor.HideOfficeOption();

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = UiKit.Pd(22, 0, 22, 12), WrapContents = false, BackColor = Color.White };
            bottom.Controls.Add(UiKit.SectionLabel("Intégration à Windows"));

            var printerState = Integration.PrinterState();
            _printer.Text = printerState == Integration.PrinterStatus.Unsupported ? "Imprimante « Privilin » : Windows 11 version 24H2 ou plus récente nécessaire"
                          : printerState == Integration.PrinterStatus.Installed ? "Garder l'imprimante « Envoyer à Privilin » : imprimer depuis n'importe quel logiciel envoie le document à signer"
                          : printerState == Integration.PrinterStatus.Removed ? "Imprimante « Privilin » : retirée de ce poste (Paramètres > Intégration à Windows pour la rétablir)"
                          : "Imprimante « Privilin » non disponible dans cette version";
            // The printer checkbox can only be used while the printer is installed; unchecking it
            // makes Finish remove it, and in every other state it is disabled and ignored.
            _printer.Enabled = printerState == Integration.PrinterStatus.Installed;
            _printer.Checked = printerState == Integration.PrinterStatus.Installed;
            bottom.Controls.Add(_printer);
            var printerInfo = UiKit.Hint("Le clic droit « Envoyer à signer (Privilin) » sur les PDF est toujours disponible. Word et Outlook : étape suivante.");
            printerInfo.Margin = UiKit.Pd(18, 0, 0, 6);
            bottom.Controls.Add(printerInfo);
            // Autostart is checked by default and applied in Finish through
            // Integration.SetStartup.
            bottom.Controls.Add(_autostart);

            _step2.Controls.Add(_editor);
            _step2.Controls.Add(bottom);
        }

        private void ShowStep2()
        {
            // Called only with a non-null _conn: either the caller passed one or activation just
            // set it.
            _editor.LockClinic(_conn.Clinic);
            // Legacy means an old-version settings file exists and the initial vet list is not
            // empty.
            bool legacy = File.Exists(Paths.LegacySettingsFile) && _initial.Vets.Count > 0;
            // The subtitle suffix is chosen in priority order: local vets added to the shared
            // list, then legacy settings reused, then a non-empty clinic list, otherwise nothing.
            SetHeader("Vos vétérinaires signataires", (_conn.Clinic ?? "Clinique") + (_localOnlyCount > 0 ? " - " + _localOnlyCount + " vétérinaire(s) de ce poste ajouté(s) à la liste commune" : legacy ? " - réglages de l'ancienne version repris" : _remoteVets != null && _remoteVets.Vets.Count > 0 ? " - liste commune de la clinique" : ""));
            _step1.Visible = false; _step2.Visible = true; _step3.Visible = false;
            _next.Text = "Suivant"; _cancel.Text = "Annuler";
            _status.Text = "Étape 2 sur 3" + (_conn.IsProd ? "" : " - relais de test");
        }

        // --- Étape 3 : Word et Outlook ---------------------------------------

        private static Image Capture(string name)
        {
            try
            {
                // Resources are looked up as "PriviLin.Assets." plus the file name. A missing or
                // unreadable one yields null, and the card then shows no picture.
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PriviLin.Assets." + name))
                {
                    if (s == null) return null;
                    // The image is copied into a new Bitmap because an image loaded with
                    // Image.FromStream needs its stream to stay open, and this one is disposed on
                    // return.
                    using (var img = Image.FromStream(s)) return new Bitmap(img);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a titled vertical list with one row per line: a colored glyph label followed by
        /// the text, wrapped at 262 scaled pixels.
        /// </summary>
        private static Control Bullets(string title, Color color, string glyph, params string[] lines)
        {
            var p = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = UiKit.Pd(0, 6, 0, 0), BackColor = Color.White };
            p.Controls.Add(new Label { Text = title, Font = UiKit.Bold, ForeColor = UiKit.Navy, AutoSize = true, Margin = UiKit.Pd(0, 0, 0, 2) });
            foreach (var l in lines)
            {
                var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = UiKit.Pd(0, 0, 0, 3), BackColor = Color.White };
                row.Controls.Add(new Label { Text = glyph, ForeColor = color, Font = UiKit.Bold, AutoSize = true, Margin = UiKit.Pd(0, 0, 4, 0) });
                row.Controls.Add(new Label { Text = l, AutoSize = true, MaximumSize = UiKit.Sz(262, 0), Margin = Padding.Empty });
                p.Controls.Add(row);
            }
            return p;
        }

        private Control Card(string title, string subtitle, Image img, Control pros, Control cons, Control choice, Control choiceHint)
        {
            var card = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = UiKit.Pd(10, 10, 10, 12), Margin = UiKit.Pd(0, 0, 8, 8), BackColor = Color.White };
            // Draws a one-pixel border in the line color on each paint, inset by one so the right
            // and bottom edges stay visible.
            card.Paint += delegate (object o, PaintEventArgs e) { using (var pen = new Pen(UiKit.Line)) e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1); };
            card.Controls.Add(new Label { Text = title, Font = UiKit.Section, ForeColor = UiKit.Navy, AutoSize = true, MaximumSize = UiKit.Sz(280, 0) });
            card.Controls.Add(new Label { Text = subtitle, Font = UiKit.Small, ForeColor = UiKit.Muted, AutoSize = true, MaximumSize = UiKit.Sz(280, 0), Margin = UiKit.Pd(0, 0, 0, 6) });
            // With no image the card has neither the picture box nor its "Illustration" caption.
            if (img != null)
            {
                var box = new PictureBox { Image = img, SizeMode = PictureBoxSizeMode.Zoom, Size = UiKit.Sz(280, 168), BorderStyle = BorderStyle.FixedSingle, Margin = UiKit.Pd(0, 0, 0, 2) };
                card.Controls.Add(box);
                card.Controls.Add(new Label { Text = "Illustration", Font = UiKit.Small, ForeColor = UiKit.Muted, AutoSize = true, Margin = UiKit.Pd(0, 0, 0, 4) });
            }
            card.Controls.Add(pros);
            card.Controls.Add(cons);
            choice.Margin = UiKit.Pd(0, 10, 0, 0);
            if (choice is CheckBox cb2) cb2.MaximumSize = UiKit.Sz(280, 0); // wrap dans la colonne 280
            card.Controls.Add(choice);
            // choiceHint must be a Label, since it is cast without a check.
            if (choiceHint != null) { choiceHint.Margin = UiKit.Pd(18, 2, 0, 0); ((Label)choiceHint).MaximumSize = UiKit.Sz(262, 0); card.Controls.Add(choiceHint); }
            return card;
        }

        private void BuildStep3()
        {
            var col = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Top, Padding = UiKit.Pd(22, 8, 12, 16), BackColor = Color.White };
            col.Controls.Add(UiKit.Hint("Deux façons de faire signer un document depuis Word. Elles peuvent coexister sur un même poste."));
            // Wrapping flow panel: the two cards sit side by side when the window is wide enough
            // and stack otherwise.
            var twoCol = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = Padding.Empty, BackColor = Color.White };

            // BuildStep3 runs after BuildStep2 in the constructor, so this text replaces the one
            // set there; the checkbox is put in a container only here.
            _word.Text = "Ajouter le menu « Privilin » dans Word sur ce poste";
            _word.AutoSize = true;
            // When Word is installed the hint is empty and null is passed, so the card shows no
            // hint.
            var wordAvail = UiKit.Hint(Integration.WordInstalled ? "" : "Word n'est pas installé sur ce poste.");
            twoCol.Controls.Add(Card("Menu Word", "Menu « Privilin » à droite de l'onglet Accueil",
                Capture("capture-menu-word.png"),
                Bullets("Avantages", UiKit.Ok, "+", "Le PDF signé est rangé directement dans le dossier de réception de ce poste", "Fonctionne aussi avec Word 2016"),
                Bullets("Limites", UiKit.Bad, "-", "Word pour Windows seulement", "Pas de volet : le suivi se fait dans le tableau de bord de Privilin"),
                _word, wordAvail.Text.Length > 0 ? wordAvail : null));

            _office.Text = "Télécharger automatiquement sur ce poste les documents signés demandés depuis Word ou Outlook";
            var officeAvail = UiKit.Hint("Choix propre à ce poste. Plusieurs postes peuvent récupérer le même document. Modifiable dans les Paramètres.");
            twoCol.Controls.Add(Card("Complément Office", "Volet « Privilin » dans Word, PowerPoint, Excel et Outlook",
                Capture("capture-complement-office.png"),
                Bullets("Avantages", UiKit.Ok, "+", "Volet fixe : choix du vétérinaire et suivi sans quitter le document", "Aussi PowerPoint, Excel, Word sur le web et sur Mac", "Outlook : faire signer une pièce jointe, puis répondre avec le PDF signé"),
                Bullets("Limites", UiKit.Bad, "-", "Le PDF signé s'ouvre dans le navigateur. Il n'est rangé dans le dossier de réception que sur un poste équipé de Privilin pour Windows, avec l'option ci-dessous", "Word 2019 ou plus récent ; Outlook avec un compte Microsoft 365, Outlook.com ou Exchange"),
                _office, officeAvail));

            col.Controls.Add(twoCol);
            _step3.Controls.Add(col);
        }

        private void GoStep3()
        {
            AppSettings settings;
            // TryRead returns an error message or null; on error the wizard stays on step 2 and
            // _pending keeps its previous value.
            string error = _editor.TryRead(out settings);
            if (error != null) { UiKit.Message(this, error, MessageBoxIcon.Warning); return; }
            _pending = settings;
            bool wordOk = Integration.WordInstalled && Integration.WordMenuAvailable;
            // Enabled is recomputed on every visit, while Checked is seeded only on the first one.
            _word.Enabled = wordOk;
            if (!_step3Init) { _word.Checked = wordOk && _initial.WordMenu != false; _office.Checked = _initial.AutoDownloadOffice == true; _step3Init = true; }
            SetHeader("Word et Outlook", "Menu Word ou complément Office : choisissez ce qui convient à ce poste");
            _step1.Visible = false; _step2.Visible = false; _step3.Visible = true;
            _next.Text = "Terminer"; _cancel.Text = "Précédent";
            _status.Text = "Étape 3 sur 3" + (_conn.IsProd ? "" : " - relais de test");
        }

        // --- Installation ----------------------------------------------------

        private async Task Finish()
        {
            var settings = _pending;
            if (settings == null) { ShowStep2(); return; }
            bool block = true;
            // Editor and buttons are disabled during installation; they are re-enabled only if an
            // exception is caught, since a successful run closes the form.
            _editor.Enabled = _next.Enabled = _cancel.Enabled = !block;
            UseWaitCursor = true;
            string wordResult = null;
            try
            {
                // A disabled Word checkbox stores null, which below neither installs nor removes
                // the menu.
                settings.WordMenu = _word.Enabled ? (bool?)_word.Checked : (bool?)null;
                // The value is cleared before SetAutoDownloadOffice applies the checkbox state.
                settings.AutoDownloadOffice = null;
                settings.SetAutoDownloadOffice(_office.Checked);
                settings.Normalize();

                _status.Text = "Enregistrement de la liste des vétérinaires...";
                // Diff compares the clinic list fetched at activation with the edited list; a
                // relay error is logged and marks the settings as not shared, but saving and
                // installing go on.
                VetList.Diff(_remoteVets?.Vets, settings.Vets, out var adds, out var removals);
                var sync = await VetList.ApplyChanges(_conn, settings, adds, removals);
                if (sync.Error != null) { settings.VetsShared = false; Log.Install("Liste commune non mise à jour (sera proposée plus tard) : " + sync.Error); }
                settings.FixDefault();
                Json.Save(Paths.SettingsFile, settings);
                // A reception folder that cannot be created is only logged, while a failure
                // creating the inbox directory reaches the catch below and aborts.
                try { Directory.CreateDirectory(settings.ReceptionFolder); } catch (Exception ex) { Log.Install("Dossier de réception non créé : " + ex.Message); }
                Directory.CreateDirectory(Paths.InboxDir);

                if (settings.WordMenu == true)
                {
                    _status.Text = "Ajout du menu Privilin dans Word...";
                    // Runs the Word installation on a worker thread so the dialog stays
                    // responsive; a non-null result is an error text that changes the final
                    // summary.
                    wordResult = await Task.Run(() => Integration.InstallWordMenu(null));
                    if (wordResult != null) Log.Install("Menu Word non installé : " + wordResult);
                }
                else if (settings.WordMenu == false)
                {
                    Integration.RemoveWordMenu(null); // décoché : retire le menu s'il était installé
                }

                // Removal happens only if the printer was installed (checkbox enabled) and the
                // user unchecked it; on failure the message is shown and the printer settings are
                // opened.
                if (_printer.Enabled && !_printer.Checked)
                {
                    string printerError = Integration.RemovePrinter();
                    if (printerError != null)
                    {
                        UiKit.Message(this, printerError, MessageBoxIcon.Information);
                        Integration.OpenPrinterSettings();
                    }
                }

                _status.Text = "Démarrage avec Windows...";
                await Integration.SetStartup(_autostart.Checked);
                Log.Install("Configuration terminée : " + settings.Vets.Count + " vétérinaire(s), dossier " + settings.ReceptionFolder);
            }
            catch (Exception ex)
            {
                Log.Install("ÉCHEC configuration : " + ex);
                UseWaitCursor = false;
                UiKit.Message(this, "Enregistrement impossible :\n\n" + ex.Message, MessageBoxIcon.Error);
                _editor.Enabled = _next.Enabled = _cancel.Enabled = block;
                return;
            }
            UseWaitCursor = false;
            // The summary lists the PDF context menu, the Word menu outcome, the reception folder
            // and, when auto-download is on, that Word and Outlook requests land there too.
            var msg = new StringBuilder("Privilin est prêt" + (_conn.IsProd ? "" : " (relais de test)") + ".\n\n");
            msg.Append("• Clic droit sur un PDF > « Envoyer à signer (Privilin) »\n");
            if (settings.WordMenu == true)
                msg.Append(wordResult != null ? "• Menu Word : non installé (Word était ouvert). Installez-le depuis le tableau de bord.\n"
                    : "• Word : menu « Privilin » tout à droite de l'onglet Accueil" + (Integration.WordWindowOpen ? " (redémarrez Word pour le voir)" : "") + "\n");
            msg.Append("• Les PDF signés arrivent dans :\n   " + settings.ReceptionFolder + "\n");
            if (settings.AutoDownloadOffice == true) msg.Append("  (y compris ceux demandés depuis Word ou Outlook, sur n'importe quel poste)\n");
            msg.Append("• L'icône Privilin près de l'horloge ouvre le tableau de bord.");
            UiKit.Message(this, msg.ToString(), MessageBoxIcon.Information);
            // Results are stored before Close so the caller can read ResultSettings,
            // ResultConnection and Completed once the dialog returns.
            ResultSettings = settings;
            Completed = true;
            Close();
        }
    }
}
