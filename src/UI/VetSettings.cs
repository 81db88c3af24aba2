using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using PriviLin.Core;

namespace PriviLin.UI
{
    /// Settings window: the clinic's devices and the Windows integration, then
    /// local settings and account actions.
    public class SettingsForm : Form
    {
        /// <summary>
        /// Set only when Enregistrer succeeds; it stays null after Annuler, after closing the
        /// window, and after a disconnect request.
        /// </summary>
        public AppSettings? Result { get; private set; }
        /// <summary>
        /// Lets the caller tell a disconnect request apart from a plain cancel, since both close
        /// the form with DialogResult.Cancel.
        /// </summary>
        public bool DisconnectRequested { get; private set; }
        readonly SettingsEditor _editor = new SettingsEditor();

        /// <summary>
        /// wordMenuChanged is optional. It is forwarded after the editor's own Word-menu flag is
        /// updated, so the caller can react right away without waiting for Enregistrer.
        /// </summary>
        public SettingsForm(AppSettings current, Connection service, Action<bool>? wordMenuChanged = null)
        {
            UiKit.StyleForm(this, "Privilin - Paramètres", 690, 860);
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            // The minimum width equals the width passed to StyleForm, so only the height can
            // shrink below its starting size.
            MinimumSize = UiKit.Sz(690, 420);
            TopMost = true;

            _editor.LoadFrom(current);
            // The clinic name comes from the live connection when it has one and otherwise falls
            // back to the saved settings.
            _editor.LockClinic(service.Clinic ?? current.ClinicName);
            _editor.Dock = DockStyle.Fill;

            var clinic = new ClinicPanel(service, SettingsEditor.Width);
            clinic.SelfDisconnectRequested += () => AskDisconnect();
            _editor.InsertAfterClinic(clinic);
            // Reloading on Shown rather than in the constructor lets the window appear first while
            // the async reload runs.
            Shown += async (_, _) => await clinic.Reload();

            // The status rows use the folder currently typed in the editor, not yet saved, and
            // fall back to the saved folder while the field is empty.
            var integration = new IntegrationPanel(() => string.IsNullOrEmpty(_editor.CurrentFolder) ? current.ReceptionFolder : _editor.CurrentFolder);
            integration.WordMenuChanged += on =>
            {
                _editor.SetWordMenu(on);
                wordMenuChanged?.Invoke(on);
            };
            _editor.Append(integration);

            // The sentence is built from parts: " (relais de test)" is appended when the
            // connection is not production, and the activation date in dd/MM/yyyy form is appended
            // only when ActivatedAt is non-empty.
            var info = UiKit.Hint($"Poste « {service.Device} » relié à Privilin" + (service.IsProd ? "" : " (relais de test)") +
                (string.IsNullOrEmpty(service.ActivatedAt) ? "" : $" depuis le {HistoryEntry.ParseDate(service.ActivatedAt):dd/MM/yyyy}") + ".");
            info.Dock = DockStyle.Bottom;
            info.Padding = UiKit.Pd(22, 6, 0, 6);
            info.BackColor = UiKit.Paper;
            // Draws a one-pixel line along the top edge to separate the hint strip from the editor
            // above it.
            info.Paint += (_, e) => { using var pen = new Pen(UiKit.Line); e.Graphics.DrawLine(pen, 0, 0, info.Width, 0); };

            var ok = UiKit.PrimaryButton("Enregistrer");
            var cancel = UiKit.SecondaryButton("Annuler");
            cancel.DialogResult = DialogResult.Cancel;
            var footer = UiKit.ActionBar(62, ok, cancel);
            var disconnect = UiKit.SecondaryButton("Déconnecter ce poste");
            footer.Controls.Add(disconnect);
            // Recomputed on each footer layout so the disconnect button stays 20 scaled units from
            // the left and vertically centred when the window is resized.
            footer.Layout += (_, _) => disconnect.Location = new Point(UiKit.S(20), (footer.ClientSize.Height - disconnect.Height) / 2);
            disconnect.Click += (_, _) => AskDisconnect();
            ok.Click += (_, _) =>
            {
                // TryRead returns null on success and fills candidate. Any other value is a
                // message to show while the dialog stays open.
                string? error = _editor.TryRead(out AppSettings candidate);
                if (error != null)
                {
                    UiKit.Message(this, error, MessageBoxIcon.Warning, MessageBoxButtons.OK);
                    return;
                }
                // Result is assigned before DialogResult so the caller sees the new settings as
                // soon as ShowDialog returns OK.
                Result = candidate;
                DialogResult = DialogResult.OK;
                Close();
            };
            CancelButton = cancel;
            // The Fill-docked editor is added first because WinForms docks controls in reverse
            // order of addition: the header, footer and info strip claim their edges before the
            // editor fills what is left.
            Controls.Add(_editor);
            Controls.Add(info);
            Controls.Add(footer);
            Controls.Add(UiKit.Header("Paramètres", service.Clinic ?? current.ClinicName, service.IsProd ? null : "TEST"));
        }

        /// <summary>
        /// Reached both from the footer button and from the clinic panel's self-disconnect event.
        /// Any answer other than Yes leaves the form open and untouched.
        /// </summary>
        void AskDisconnect()
        {
            if (UiKit.Message(this, "Déconnecter ce poste de Privilin ?\n\nIl disparaîtra de la liste des postes de la clinique et il faudra saisir à nouveau le code établissement. Les vétérinaires et le dossier de réception sont conservés.",
                MessageBoxIcon.Question, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            DisconnectRequested = true;
            // Cancel keeps Result null, so no settings are saved alongside the disconnect. The
            // caller must check DisconnectRequested.
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    /// Statut des composants de l'intégration à Windows (menu Word, démarrage
    /// automatique, imprimante, dossier de réception), avec une action par composant.
    public class IntegrationPanel : FlowLayoutPanel
    {
        readonly Func<string> _folder;
        /// <summary>
        /// Generation counter: each RefreshRows takes a new number so that only the most recent
        /// refresh may rebuild the table.
        /// </summary>
        int _gen;
        public event Action<bool>? WordMenuChanged;
        readonly TableLayoutPanel _table = new TableLayoutPanel
        {
            ColumnCount = 4, AutoSize = true, Padding = UiKit.Pd(0, 2, 0, 4), Margin = Padding.Empty,
        };

        public IntegrationPanel(Func<string> receptionFolder)
        {
            _folder = receptionFolder;
            AutoSize = true;
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            BackColor = Color.White;
            Font = UiKit.Base;
            Padding = Padding.Empty;
            Margin = UiKit.Pd(0, 4, 0, 0);
            // The four columns hold the status dot, the fixed-width name, the detail text that
            // takes the remaining width, and the action button sized to its content.
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, UiKit.S(22)));
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, UiKit.S(170)));
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Controls.Add(UiKit.SectionLabel("Intégration à Windows"));
            Controls.Add(_table);
            // The first fill waits for the handle so that the async continuation can touch the
            // controls on the UI thread.
            HandleCreated += (_, _) => RefreshRows();
        }

        /// <summary>
        /// async void because it is fired from events and button clicks. Overlapping calls are
        /// resolved by _gen rather than by awaiting each other.
        /// </summary>
        public async void RefreshRows()
        {
            int gen = ++_gen;
            // Status is queried with a temporary settings object that carries only the reception
            // folder, as seen through _folder at the time of the call.
            var rows = await Integration.GetStatus(new AppSettings { ReceptionFolder = _folder() });
            // If the panel was disposed, or a newer refresh started during the await, this result
            // is stale and is dropped. For example, two quick clicks give gen 1 and gen 2, and
            // only gen 2 rebuilds the rows.
            if (IsDisposed || gen != _gen) return;
            _table.SuspendLayout();
            // Old rows are removed and disposed one by one so their labels and buttons, with the
            // click handlers they hold, do not leak on every refresh.
            while (_table.Controls.Count > 0) { var c = _table.Controls[0]; _table.Controls.Remove(c); c.Dispose(); }
            _table.RowStyles.Clear();
            int row = 0;
            foreach (var s in rows)
            {
                // The "Programme" status is never shown as a row here.
                if (s.Name == "Programme") continue;
                Button? action = null;
                // An action is offered only when Word is installed and the menu can be provided.
                // Otherwise the row shows its status without a button.
                if (s.Name == "Menu Word" && Integration.WordInstalled && Integration.WordMenuAvailable)
                {
                    bool installedNow = Integration.WordMenuInstalled;
                    bool upToDate = Integration.WordMenuUpToDate;
                    // Installed and current gives Retirer, installed but outdated gives Mettre à
                    // jour, and not installed gives Installer. Update and install both go through
                    // InstallWordMenu.
                    action = UiKit.SecondaryButton(installedNow && upToDate ? "Retirer" : (installedNow ? "Mettre à jour" : "Installer"));
                    action.Click += (_, _) =>
                    {
                        // Passed to the install and remove calls as a callback. It returns true
                        // only when the user picks Réessayer after closing Word.
                        Func<bool> retryAfterClosing = () => UiKit.Message(FindForm(), "Word est ouvert. Enregistrez votre travail, fermez Word, puis cliquez sur Réessayer.",
                            MessageBoxIcon.Warning, MessageBoxButtons.RetryCancel) == DialogResult.Retry;
                        // Uses the state captured when the row was built, not the live state, so
                        // the action matches the label the user clicked.
                        bool remove = installedNow && upToDate;
                        // A non-null result is an error message. Null means the operation
                        // succeeded.
                        string? res = remove ? Integration.RemoveWordMenu(retryAfterClosing) : Integration.InstallWordMenu(retryAfterClosing);
                        if (res != null) UiKit.Message(FindForm(), res, MessageBoxIcon.Warning, MessageBoxButtons.OK);
                        else
                        {
                            // Exceptions from subscribers are swallowed so the confirmation
                            // message and the refresh still happen.
                            try { WordMenuChanged?.Invoke(!remove); } catch { }
                            UiKit.Message(FindForm(),
                                (remove ? "Menu Word retiré" + (Integration.WordWindowOpen ? " (il disparaîtra au prochain démarrage de Word)." : ".")
                                        : "Menu Word installé : il apparaîtra tout à droite de l'onglet Accueil" + (Integration.WordWindowOpen ? " au prochain démarrage de Word." : ".")),
                                MessageBoxIcon.Information, MessageBoxButtons.OK);
                        }
                        // Refreshing after every outcome, failure included, brings the label and
                        // dot back in line with the actual state.
                        RefreshRows();
                    };
                }
                else if (s.Name == "Démarrage avec Windows" && Paths.IsPackaged)
                {
                    bool ok = s.Ok;
                    // A detail starting with "désactivé dans" marks startup turned off by the user
                    // in Windows. The app then only opens the Windows settings page instead of
                    // toggling it.
                    bool byUser = s.Detail.StartsWith("désactivé dans");
                    action = UiKit.SecondaryButton(ok ? "Désactiver" : (byUser ? "Paramètres Windows" : "Activer"));
                    // The state is copied into a local so the async click handler toggles relative
                    // to the state shown when the row was built.
                    bool on = ok;
                    action.Click += async (_, _) =>
                    {
                        if (byUser) { Integration.OpenStartupSettings(); return; }
                        await Integration.SetStartup(!on);
                        RefreshRows();
                    };
                }
                else if (s.Name == "Imprimante Privilin" && Paths.IsPackaged && Integration.PrinterSupported)
                {
                    bool present = s.Ok;
                    action = UiKit.SecondaryButton(present ? "Retirer" : "Rétablir");
                    action.Click += (_, _) =>
                    {
                        if (present)
                        {
                            // Removal needs a Yes. The dialog falls back to a fixed printer name
                            // when the installed printer's actual name is unknown.
                            if (UiKit.Message(FindForm(), "Retirer l'imprimante « " + (Integration.PrinterActualName ?? "Envoyer à Privilin") +
                                " » de ce poste ?\n\nLe clic droit sur les PDF et le menu Word restent disponibles.",
                                MessageBoxIcon.Question, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                            string? rerr = Integration.RemovePrinter();
                            // On failure the message is shown and Windows printer settings are
                            // opened so the user can remove the printer by hand.
                            if (rerr != null) { UiKit.Message(FindForm(), rerr, MessageBoxIcon.Information, MessageBoxButtons.OK); Integration.OpenPrinterSettings(); }
                        }
                        else
                        {
                            UiKit.Message(FindForm(),
                                "Pour remettre l'imprimante « Envoyer à Privilin » : Paramètres Windows > Applications > Applications installées > Privilin > Options avancées > « Réparer ». " +
                                "Vos réglages Privilin sont conservés.\n\n(N'utilisez pas « Réinitialiser », qui efface les réglages.)",
                                MessageBoxIcon.Information, MessageBoxButtons.OK);
                            // Tries the app-specific settings page first and falls back to the
                            // general installed-apps list. If both fail, nothing more is shown.
                            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:appsfeatures-app") { UseShellExecute = true }); }
                            catch { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true }); } catch { } }
                        }
                        RefreshRows();
                    };
                }
                else if (s.Name == "Dossier de réception")
                {
                    action = UiKit.SecondaryButton("Ouvrir");
                    action.Click += (_, _) =>
                    {
                        // The folder is created first so that opening it works even when it does
                        // not exist yet. Creation errors are ignored and opening is still
                        // attempted.
                        try { Directory.CreateDirectory(_folder()); } catch { }
                        UiKit.OpenFolder(_folder());
                        RefreshRows();
                    };
                }
                AddRow(row++, s.Ok, s.Name, s.Detail, action);
            }
            _table.ResumeLayout();
        }

        /// <summary>
        /// Each row gets four cells: a dot coloured by ok, the bold name, the muted detail limited
        /// to 270 scaled units wide (null becomes empty), and the optional action in the last
        /// column.
        /// </summary>
        void AddRow(int row, bool ok, string name, string detail, Control? action)
        {
            _table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _table.Controls.Add(new Label { Text = "●", ForeColor = ok ? UiKit.Ok : UiKit.Bad, AutoSize = true, Margin = UiKit.Pd(0, 6, 0, 0) }, 0, row);
            _table.Controls.Add(new Label { Text = name, AutoSize = true, Font = UiKit.Bold, Margin = UiKit.Pd(0, 6, 0, 0) }, 1, row);
            _table.Controls.Add(new Label { Text = detail ?? "", AutoSize = true, ForeColor = UiKit.Muted, Margin = UiKit.Pd(0, 6, 0, 0), MaximumSize = UiKit.Sz(270, 0) }, 2, row);
            if (action != null) { action.Margin = UiKit.Pd(4, 1, 0, 1); _table.Controls.Add(action, 3, row); }
        }
    }

    /// Obliges the user to remove the former (1.0) version installed outside the Store.
    /// The app cannot uninstall itself: it opens Settings > Installed apps and waits.
    public class LegacyForm : Form
    {
        /// <summary>
        /// Counters of timer ticks: _goneTicks counts consecutive ticks with the legacy version
        /// absent, and _orphanTicks counts ticks with an unregistered executable still present.
        /// </summary>
        int _goneTicks, _orphanTicks;
        /// <summary>
        /// Polls every 2000 ms while the dialog is open.
        /// </summary>
        readonly System.Windows.Forms.Timer _poll = new System.Windows.Forms.Timer { Interval = 2000 };
        readonly Label _state = new Label { AutoSize = true, Font = UiKit.Bold, ForeColor = UiKit.Wait, Margin = UiKit.Pd(0, 14, 0, 0) };

        public LegacyForm()
        {
            UiKit.StyleForm(this, "Privilin - Ancienne version détectée", 640, 470);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            var content = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill, Padding = UiKit.Pd(22, 8, 22, 12), BackColor = Color.White };
            content.Controls.Add(UiKit.SectionLabel("Désinstallez d'abord l'ancienne version"));
            content.Controls.Add(UiKit.Hint("La version précédente de Privilin (1.0, installée hors du Microsoft Store) est encore sur ce poste. Les deux ne peuvent pas fonctionner ensemble."));
            var body = new Label
            {
                AutoSize = true,
                MaximumSize = UiKit.Sz(590, 0),
                Margin = UiKit.Pd(0, 8, 0, 0),
                Text = "1. Cliquez sur « Ouvrir les applications installées ».\n" +
                       "2. Cherchez « Privilin pour Windows » (éditeur Talrarel - Privilin), puis Désinstaller.\n" +
                       "3. À la question « Supprimer aussi les réglages... ? », répondez NON :\n    vos vétérinaires et votre dossier de réception seront repris automatiquement.\n" +
                       "4. Revenez ici : la suite s'affiche toute seule.",
            };
            content.Controls.Add(body);
            content.Controls.Add(_state);
            _state.Text = "En attente de la désinstallation de l'ancienne version...";

            var open = UiKit.PrimaryButton("Ouvrir les applications installées");
            var later = UiKit.SecondaryButton("Plus tard");
            var footer = UiKit.ActionBar(62, open, later);
            open.Click += (_, _) =>
            {
                // Opens the installed-apps page in Settings and falls back to the classic Programs
                // and Features applet. Both failures are ignored.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true }); }
                catch { try { System.Diagnostics.Process.Start("appwiz.cpl"); } catch { } }
            };
            // Plus tard only closes the dialog. The poll timer is disposed in FormClosed.
            later.Click += (_, _) => Close();
            Controls.Add(content);
            Controls.Add(footer);
            Controls.Add(UiKit.Header("Passage à la version Store", "Privilin pour Windows 1.2.1", null));
            Log.Write("Ancienne version 1.0 détectée : désinstallation guidée");

            _poll.Tick += (_, _) =>
            {
                // A 1.0 executable left on disk without its registration is deleted after a while.
                if (!Integration.LegacyRegistered && File.Exists(Paths.LegacyExe))
                {
                    // The counter is never reset, so deletion is attempted from the 31st such tick
                    // onward, about 62 seconds of ticks at 2 s each, and retried on later ticks if
                    // it fails.
                    if (++_orphanTicks > 30) { try { File.Delete(Paths.LegacyExe); Log.Write("Programme 1.0 orphelin supprimé"); } catch { } }
                }
                // Any tick that still sees the legacy install resets the countdown, so a briefly
                // missing registration does not close the dialog.
                if (Integration.LegacyInstalled) { _goneTicks = 0; return; }
                _state.ForeColor = UiKit.Ok;
                _state.Text = "Ancienne version désinstallée. Préparation...";
                // Three consecutive ticks without the legacy install, about 6 seconds, are needed
                // before the timer stops and the dialog closes itself.
                if (++_goneTicks >= 3) { _poll.Stop(); Log.Write("Ancienne version désinstallée"); Close(); }
            };
            _poll.Start();
            FormClosed += (_, _) => _poll.Dispose();
        }
    }

    /// Form to request a registration code from Privilin: name, ordinal number, clinic, city and email.
    /// The request goes through the relay; the code is sent later to the given address.
    public class RequestCodeForm : Form
    {
        /// <summary>
        /// Environment name passed to the relay call. "DEV" also adds the TEST badge to the header.
        /// </summary>
        readonly string _env;

        /// <summary>
        /// Every field is capped at 120 characters. The width is given in units scaled through
        /// UiKit.S.
        /// </summary>
        static TextBox Box(int w = 300) => new TextBox { Width = UiKit.S(w), MaxLength = 120, BorderStyle = BorderStyle.FixedSingle, Margin = UiKit.Pd(0, 2, 0, 6) };
        readonly TextBox _nom = Box(), _prenom = Box(), _ordinal = Box(140), _clinique = Box(), _ville = Box(), _email = Box();
        readonly Label _error = new Label { AutoSize = true, ForeColor = UiKit.Bad, MaximumSize = UiKit.Sz(440, 0), Margin = UiKit.Pd(0, 8, 0, 0) };
        readonly Button _send = UiKit.PrimaryButton("Envoyer la demande");
        readonly Button _cancel = UiKit.SecondaryButton("Annuler");

        public RequestCodeForm(string env)
        {
            _env = env;
            UiKit.StyleForm(this, "Privilin - Demander le code établissement", 500, 600);
            MinimizeBox = MaximizeBox = false;

            var content = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill, Padding = UiKit.Pd(22, 8, 22, 8), AutoScroll = true, BackColor = Color.White };
            var lead = UiKit.Hint("Le code établissement est transmis par Privilin aux cliniques clientes. Chaque demande est vérifiée : vous recevrez le code sous 48 h à l'adresse indiquée.");
            lead.MaximumSize = UiKit.Sz(440, 0);
            content.Controls.Add(lead);
            Field(content, "Nom", _nom);
            Field(content, "Prénom", _prenom);
            Field(content, "N° ordinal (facultatif)", _ordinal);
            Field(content, "Clinique", _clinique);
            Field(content, "Ville", _ville);
            Field(content, "E-mail de la clinique", _email);
            content.Controls.Add(_error);

            var footer = UiKit.ActionBar(62, _send, _cancel);
            _cancel.DialogResult = DialogResult.Cancel;
            CancelButton = _cancel;
            AcceptButton = _send;
            // Send is awaited inside the handler. It disables the button during the request, so a
            // second click cannot send twice.
            _send.Click += async (_, _) => await Send();
            Controls.Add(content);
            Controls.Add(footer);
            Controls.Add(UiKit.Header("Je n'ai pas le code", "Demande transmise à Privilin", env == "DEV" ? "TEST" : null));
        }

        static void Field(FlowLayoutPanel f, string label, TextBox box)
        {
            f.Controls.Add(new Label { Text = label, AutoSize = true, Font = UiKit.Bold, ForeColor = UiKit.Navy, Margin = UiKit.Pd(0, 6, 0, 0) });
            f.Controls.Add(box);
        }

        async Task Send()
        {
            // The previous error is cleared first, so a successful retry leaves no stale message.
            _error.Text = "";
            string nom = _nom.Text.Trim(), prenom = _prenom.Text.Trim(), ordinal = _ordinal.Text.Trim();
            string clinique = _clinique.Text.Trim(), ville = _ville.Text.Trim(), email = _email.Text.Trim();
            // All fields except the ordinal must be non-empty after trimming, so whitespace alone
            // counts as empty.
            if (nom.Length == 0 || prenom.Length == 0 || clinique.Length == 0 || ville.Length == 0 || email.Length == 0)
            { _error.Text = "Tous les champs sont obligatoires, sauf le n° ordinal."; return; }
            // The ordinal is checked only when given: 3 to 8 digits with a non-zero first digit.
            // "123" passes, while "0123" and "12" fail.
            if (ordinal.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(ordinal, @"^[1-9]\d{2,7}$"))
            { _error.Text = "Le n° ordinal ne contient que des chiffres (3 à 8), sans espace ni zéro au début."; _ordinal.Focus(); return; }
            if (!System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            { _error.Text = "L'adresse e-mail n'est pas valide."; _email.Focus(); return; }

            _send.Enabled = false;
            // The wait cursor is cleared on both paths before any message box, so dialogs do not
            // show a busy cursor.
            UseWaitCursor = true;
            try
            {
                // On success the relay's returned text is shown to the user as is, and the form
                // closes with OK.
                string message = await RelayClient.RequestCode(_env, nom, prenom, ordinal, clinique, ville, email);
                Log.Install($"Demande de code établissement transmise (clinique \"{clinique}\", {ville})");
                UseWaitCursor = false;
                UiKit.Message(this, message, MessageBoxIcon.Information, MessageBoxButtons.OK);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                UseWaitCursor = false;
                // A 429 (too many requests) shows only the server message. Other failures also
                // create a support report and append its hint to the message.
                _error.Text = ex is ApiException ap && ap.HttpStatus == 429
                    ? ex.Message
                    : ex.Message + SupportReport.Hint(SupportReport.Create("Demande de code établissement impossible", ex.Message));
                // The button is re-enabled only on failure, so the user can correct the fields and
                // send again.
                _send.Enabled = true;
            }
        }
    }

    /// Print job details.
    public class PrintJob
    {
        /// <summary>
        /// Both fields are nullable with no default, so code reading a job must handle a missing
        /// proposed name or application.
        /// </summary>
        public string? ProposedName;
        public string? Application;
    }
}
