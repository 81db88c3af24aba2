/*
 * Shows a dashboard of signature requests. Its parts are a header, an update band, a connection
 * status row, a list that merges local history with documents from other devices, and a row of
 * action buttons. The host's Changed event goes through OnChanged, which moves the call onto the
 * UI thread and rebuilds the list, footer and update band. Showing the form runs the same
 * refreshes plus the connection test. Two generation counters, _othersGen and _statusGen, let late
 * async results notice that a newer request replaced them and drop themselves. RefreshList
 * rebuilds every row from scratch and restores the selection by key. Menu and double-click actions
 * then branch on the row's Tag type, HistoryEntry or OtherDemande.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PriviLin.Core;

namespace PriviLin.UI
{
    public class DashboardForm : Form
    {
        /// <summary>
        /// Source of the engine, the settings, update state, last check time and the Changed event
        /// the form subscribes to.
        /// </summary>
        private readonly IHost _host;
        /// <summary>
        /// Detail label and dot of the connection row. RefreshStatus replaces both on every
        /// rebuild, which is why TestConnection copies them into locals before awaiting.
        /// </summary>
        private Label _connLabel;
        private Label _connDot;
        private Button _updateButton;
        private int _othersGen;                      // annule un chargement périmé
        /// <summary>
        /// Re-entry guard for FitColumns, which runs from both ClientSizeChanged and RefreshList
        /// while it is itself changing a column width.
        /// </summary>
        private bool _fitting;

        /// <summary>
        /// Four-column grid: dot, name, detail, action button. RefreshStatus empties and refills
        /// it.
        /// </summary>
        private readonly TableLayoutPanel _status = new TableLayoutPanel
        {
            ColumnCount = 4,
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = UiKit.Pd(6, 4, 6, 4)
        };

        private readonly ListView _list = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            Dock = DockStyle.Fill,
            HideSelection = false,
            BorderStyle = BorderStyle.None
        };

        private readonly Label _footer = new Label
        {
            Dock = DockStyle.Bottom,
            Height = UiKit.S(28),
            ForeColor = UiKit.Muted,
            Font = UiKit.Small,
            Padding = UiKit.Pd(22, 6, 0, 0),
            BackColor = UiKit.Paper
        };

        /// <summary>
        /// Stays hidden until RefreshUpdateBand sees UpdateAvailable. Its children are placed by
        /// hand in its Layout handler.
        /// </summary>
        private readonly Panel _updateBand = new Panel
        {
            Dock = DockStyle.Top,
            Height = UiKit.S(52),
            BackColor = UiKit.Yellow,
            Visible = false,
            Padding = UiKit.Pd(22, 0, 22, 0)
        };
        private readonly Label _updateLead = new Label
        {
            AutoSize = true,
            ForeColor = UiKit.Navy,
            BackColor = Color.Transparent
        };
        private readonly Label _updateText = new Label
        {
            AutoSize = true,
            ForeColor = UiKit.Navy,
            BackColor = Color.Transparent
        };

        /// <summary>
        /// Its state is persisted in Settings.ShowOtherDevices. It controls whether _others rows
        /// appear in the list.
        /// </summary>
        private readonly CheckBox _showOthers = new CheckBox
        {
            Text = "Afficher aussi les documents envoyés depuis les autres postes",
            AutoSize = true,
            BackColor = Color.White,
            Cursor = Cursors.Hand
        };
        /// <summary>
        /// Shows the loading or empty state of the other-device load. The title row's Layout
        /// handler hides it when it is empty or would overlap the section label.
        /// </summary>
        private readonly Label _othersInfo = new Label
        {
            AutoSize = true,
            ForeColor = UiKit.Muted,
            BackColor = Color.White
        };
        /// <summary>
        /// Latest result of LoadOthers, replaced wholesale rather than edited. RefreshList works on
        /// a copy of it.
        /// </summary>
        private List<OtherDemande> _others = new List<OtherDemande>();

        /// <summary>
        /// Placeholder that is parented to the list and shown only when RefreshList ends up with
        /// zero rows.
        /// </summary>
        private readonly Label _empty = new Label
        {
            Text =
                "Aucune demande pour l'instant.\n" +
                "Clic droit sur un PDF > « Envoyer à signer (Privilin) », ou dans Word : Accueil > Privilin > Envoyer pour signature.",
            AutoSize = true,
            ForeColor = UiKit.Muted,
            BackColor = Color.White,
            Visible = false
        };
        private int _statusGen;                      // annule un Tester périmé

        /// <summary>
        /// Builds the whole control tree. The order of the final Controls.Add calls decides how the
        /// docked panels stack.
        /// </summary>
        public DashboardForm(IHost host)
        {
            _host = host;
            var s = host.Engine.Settings;
            UiKit.StyleForm(this, "Privilin - Tableau de bord", 940, 640);
            MinimumSize = UiKit.Sz(760, 520);

            // The subtitle pluralises on the vet count: 1 gives "1 vétérinaire signataire", 3
            // gives "3 vétérinaires signataires". The TEST tag is passed only when the service is
            // not production.
            var header = UiKit.Header("Privilin",
                s.ClinicName + ", " + s.Vets.Count + " vétérinaire" + (s.Vets.Count > 1 ? "s" : "") + " signataire" + (s.Vets.Count > 1 ? "s" : ""),
                host.Engine.Service.IsProd ? null : "TEST");

            var statusPanel = new Panel { Dock = DockStyle.Top, AutoSize = true, Padding = UiKit.Pd(22, 8, 22, 6), BackColor = Color.White };
            _status.Font = UiKit.Base;
            _status.ForeColor = Color.Black;
            _status.Dock = DockStyle.Top;
            _status.Padding = Padding.Empty;
            // Column widths: 22 scaled px for the dot, 160 for the name, all remaining width for
            // the detail, and auto size for the Tester button.
            _status.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, UiKit.S(22)));
            _status.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, UiKit.S(160)));
            _status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _status.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            statusPanel.Controls.Add(_status);

            _updateLead.Font = UiKit.Bold;
            _updateText.Font = UiKit.Base;
            _updateBand.Controls.Add(_updateLead);
            _updateButton = new Button
            {
                Text = "Installer la mise à jour",
                FlatStyle = FlatStyle.Flat,
                BackColor = UiKit.Navy,
                ForeColor = Color.White,
                Font = UiKit.Bold,
                AutoSize = true,
                Padding = UiKit.Pd(14, 4, 14, 4),
                Cursor = Cursors.Hand
            };
            _updateButton.FlatAppearance.BorderSize = 0;
            // The button's enabled state and caption during an install are set by
            // RefreshUpdateBand from UpdateInstalling, not here.
            _updateButton.Click += async (o, e) =>
            {
                await _host.InstallUpdate();
            };
            _updateBand.Controls.Add(_updateText);
            _updateBand.Controls.Add(_updateButton);
            // The button is right-aligned inside the padding and centred vertically. The lead sits
            // at the left padding and the text follows it. The text is hidden when its right edge
            // would come within 12 scaled px of the button. Example at 100% with width 900,
            // padding 22 and button width 200: Left = 678, so the text shows only if it ends
            // before 666.
            _updateBand.Layout += (o, e) =>
            {
                _updateButton.Location = new Point(
                    _updateBand.ClientSize.Width - _updateBand.Padding.Right - _updateButton.Width,
                    (_updateBand.ClientSize.Height - _updateButton.Height) / 2);

                int x = _updateBand.Padding.Left;
                int y = (_updateBand.ClientSize.Height - _updateLead.Height) / 2;
                _updateLead.Location = new Point(x, y);
                _updateText.Location = new Point(_updateLead.Right + UiKit.S(4), y);
                _updateText.Visible = _updateText.Right < _updateButton.Left - UiKit.S(12);
            };

            var actions = new Panel { Dock = DockStyle.Fill, Padding = UiKit.Pd(22, 0, 22, 10), BackColor = Color.White };
            var actTitle = new Panel { Dock = DockStyle.Top, Height = UiKit.S(34), BackColor = Color.White };
            var actLabel = UiKit.SectionLabel("Demandes et documents reçus");
            actTitle.Controls.Add(actLabel);
            _showOthers.Font = UiKit.Base;
            _othersInfo.Font = UiKit.Small;
            actTitle.Controls.Add(_showOthers);
            actTitle.Controls.Add(_othersInfo);
            // The section label sits on the left and the checkbox is right-aligned. _othersInfo
            // sits 10 px left of the checkbox and is visible only with text and a 10 px gap from
            // the label.
            actTitle.Layout += (o, e) =>
            {
                actLabel.Location = new Point(0, (actTitle.Height - actLabel.Height) / 2);
                _showOthers.Location = new Point(
                    actTitle.ClientSize.Width - _showOthers.Width,
                    (actTitle.Height - _showOthers.Height) / 2);
                _othersInfo.Location = new Point(_showOthers.Left - _othersInfo.Width - UiKit.S(10),
                    (actTitle.Height - _othersInfo.Height) / 2);
                _othersInfo.Visible = _othersInfo.Text.Length > 0 && _othersInfo.Left > actLabel.Right + UiKit.S(10);
            };

            _showOthers.Checked = _host.Engine.Settings.ShowOtherDevices;
            // Each toggle saves the setting. Checking starts a load. Unchecking bumps _othersGen
            // so any load still in flight discards its result, then clears the rows at once.
            _showOthers.CheckedChanged += (o, e) =>
            {
                _host.Engine.Settings.ShowOtherDevices = _showOthers.Checked;
                _host.SaveSettings();
                if (_showOthers.Checked) LoadOthers();
                else
                {
                    _othersGen++;
                    _others = new List<OtherDemande>();
                    SetOthersInfo("");
                    RefreshList();
                }
            };

            // Owner drawing lets column 3 show a coloured pill. DrawItem is left empty because
            // DrawSubItem handles every cell, either itself or through DrawDefault.
            _list.OwnerDraw = true;
            _list.DrawColumnHeader += (o, e) => { e.DrawDefault = true; };   // en-têtes natifs (mode visuel / contraste élevé)
            _list.DrawItem += (o, e) => { /* rendu par sous-élément */ };

            _list.DrawSubItem += DrawSubItem;

            _list.Font = UiKit.Base;
            _list.Columns.Add("Envoyé le", UiKit.S(118));
            _list.Columns.Add("Document", UiKit.S(230));
            _list.Columns.Add("Vétérinaire", UiKit.S(170));
            _list.Columns.Add("Statut", UiKit.S(96));
            _list.Columns.Add("Mis à jour", UiKit.S(92));
            _list.Columns.Add("Fichier signé / détail", UiKit.S(220));
            _list.ClientSizeChanged += (o, e) => FitColumns();
            _list.DoubleClick += (o, e) => OpenSelected();

            var menu = new ContextMenuStrip();
            var openItem = new ToolStripMenuItem("Ouvrir le PDF signé", null, (o, e) => OpenSelected());
            // Applies only to other-device rows. It downloads the PDF and then opens it.
            var download = new ToolStripMenuItem("Télécharger le PDF signé dans le dossier de réception", null, async (o, e) =>
            {
                var od = SelectedOther();
                if (od != null) await DownloadOther(od, true);
            });
            var showItem = new ToolStripMenuItem("Afficher dans le dossier", null, (o, e) =>
            {
                // Prefers the signed file of a history row, else the local copy of an other-device
                // row. It does nothing when neither exists.
                var csel = Selected()?.SignedPath ?? SelectedOther()?.LocalPath;
                if (csel != null) UiKit.OpenFolder(csel);
            });
            menu.Items.Add(openItem);
            menu.Items.Add(download);
            menu.Items.Add(showItem);
            // Acts only on SENT history rows. Remind returns null on success, else a message that
            // is shown as a warning.
            var remind = new ToolStripMenuItem("Relancer le vétérinaire", null, async (o, e) =>
            {
                var it = Selected();
                if (it == null || it.Status != "SENT") return;
                var done = await _host.Engine.Remind(it);
                UiKit.Message(this,
                    done is null
                        ? "Dr " + it.VetName + " a reçu une nouvelle notification pour « " + it.Title + " »."
                        : done,
                    done is null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            });
            // Asks for confirmation first. RefreshAll runs whether or not Cancel returned an
            // error, so the list and the connection row both update.
            var cancelReq = new ToolStripMenuItem("Annuler la demande", null, async (o, e) =>
            {
                var it = Selected();
                if (it == null || it.Status != "SENT") return;
                if (UiKit.Message(this,
                        "Annuler la demande de signature « " + it.Title + " » ?\n\nLe vétérinaire ne pourra plus la signer.",
                        MessageBoxIcon.Question, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                var err = await _host.Engine.Cancel(it);
                if (err != null) UiKit.Message(this, err, MessageBoxIcon.Warning);
                RefreshAll();
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(remind);
            menu.Items.Add(cancelReq);
            // Cancelled when nothing or several rows are selected, since both selectors need
            // exactly one. The download item shows only for other-device rows with no local copy
            // and is enabled only when they are SIGNED with a PDF available. The open item takes
            // its place otherwise.
            menu.Opening += (o, e) =>
            {
                var it = Selected();
                var od = SelectedOther();
                if (it == null && od == null) { e.Cancel = true; return; }
                remind.Enabled = cancelReq.Enabled = it != null && it.Status == "SENT";
                download.Visible = od != null && od.LocalPath == null;
                download.Enabled = od != null && od.Status == "SIGNED" && od.PdfAvailable;
                openItem.Visible = !download.Visible;
                showItem.Enabled = it?.SignedPath != null || od?.LocalPath != null;
            };
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Copier le détail", null, (o, e) =>
            {
                var it = Selected();
                // Works only for history rows. The detail falls back from Detail to LastError to
                // SignedPath to empty, and clipboard exceptions are swallowed.
                if (it != null) { try { Clipboard.SetText(it.Title + "\n" + Status.Label(it.Status) + "\n" + (it.Detail ?? it.LastError ?? it.SignedPath ?? "")); } catch { } }
            });
            _list.ContextMenuStrip = menu;
            actions.Controls.Add(_list);
            actions.Controls.Add(actTitle);

            // Les empty-states sont des CHILDREN de la liste (pas des sibling-controls) :
            // ainsi ils n'empiètent jamais sur la rangée de droite (titre, cases à cocher).
            _empty.Parent = _list;
            // Keeps the empty-state label at a fixed offset below the column headers on every
            // resize.
            _list.Resize += (o, e) => _empty.Location = new Point(UiKit.S(12), UiKit.S(40));

            // bottom group
            var buttons = new Panel { Dock = DockStyle.Bottom, Height = UiKit.S(58), BackColor = UiKit.Paper, Padding = UiKit.Pd(14, 0, 14, 0) };
            var left = new FlowLayoutPanel
            {
                Dock = DockStyle.Left,
                AutoSize = true,
                WrapContents = false,
                BackColor = UiKit.Paper,
                Padding = UiKit.Pd(0, 12, 0, 0)
            };
            var right = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                AutoSize = true,
                WrapContents = false,
                FlowDirection = FlowDirection.RightToLeft,
                BackColor = UiKit.Paper,
                Padding = UiKit.Pd(0, 12, 0, 0)
            };
            buttons.Controls.Add(left);
            buttons.Controls.Add(right);
            // Draws a one-pixel separator along the top edge of the button bar.
            buttons.Paint += (o, e) =>
            {
                using (var p = new Pen(UiKit.Line)) e.Graphics.DrawLine(p, 0, 0, buttons.Width, 0);
            };

            var check = UiKit.PrimaryButton("Vérifier maintenant");
            // Disabled while CheckNow runs. The finally block re-enables it even if the check
            // throws, and other-device rows are reloaded after a successful check when shown.
            check.Click += async (o, e) =>
            {
                check.Enabled = false;
                try
                {
                    await _host.CheckNow(true);
                    if (_showOthers.Checked) LoadOthers();
                }
                finally { check.Enabled = true; }
            };
            var folder = UiKit.SecondaryButton("Ouvrir le dossier de réception");
            folder.Click += (o, e) => UiKit.OpenFolder(_host.Engine.Settings.ReceptionFolder);
            var settingsButton = UiKit.SecondaryButton("Paramètres");
            settingsButton.Click += (o, e) => _host.ShowSettings();
            var logButton = UiKit.SecondaryButton("Journal");
            logButton.Click += (o, e) =>
            {
                // Opens the log file when it exists, otherwise just its folder.
                var dir = Paths.DataDirForExplorer;
                var file = System.IO.Path.Combine(dir, "privilin.log");
                UiKit.OpenFolder(System.IO.File.Exists(file) ? file : dir);
            };

            var supportButton = UiKit.SecondaryButton("Contacter l'assistance");
            supportButton.Click += (o, e) =>
            {
                // A null result from CreateAndShow leads to a message that only gives the support
                // contact. Otherwise it points to the report file on the Desktop.
                var d = SupportReport.CreateAndShow("Demande d'assistance (tableau de bord)", null);
                UiKit.Message(this, d == null
                    ? "Écrivez à " + Paths.SupportContact + " en décrivant le problème."
                    : "Le fichier « Privilin - demande d'assistance.txt » est prêt sur votre Bureau.\n\nJoignez-le à un e-mail pour " + Paths.SupportContact
                      + ", avec quelques mots sur ce qui se passe : nous saurons tout de suite quoi vous répondre.",
                    MessageBoxIcon.Information);
            };
            left.Controls.AddRange(new Control[] { settingsButton, logButton, supportButton });
            right.Controls.AddRange(new Control[] { check, folder });

            // WinForms docks controls from the last added to the first. The header therefore takes
            // the top edge, then the update band, then the status panel, while the footer and then
            // the buttons take the bottom, and actions fills what is left.
            Controls.Add(actions);
            Controls.Add(statusPanel);
            Controls.Add(buttons);
            Controls.Add(_footer);
            Controls.Add(_updateBand);
            Controls.Add(header);

            // The handler is removed on close so the host no longer calls into a disposed form.
            _host.Changed += OnChanged;
            FormClosed += (o, e) => _host.Changed -= OnChanged;
            // The first full refresh runs once the form is displayed, so the window appears before
            // any network work.
            Shown += (o, e) =>
            {
                RefreshAll();
                if (_showOthers.Checked) LoadOthers();
            };
        }

        /// <summary>
        /// May be called from any thread. After the disposed check it re-posts itself to the UI
        /// thread with BeginInvoke. It does not rerun the connection test; only RefreshAll does.
        /// </summary>
        void OnChanged()
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new Action(OnChanged)); return; }
            RefreshList();
            RefreshFooter();
            RefreshUpdateBand();
        }

        /// <summary>
        /// Gives column 1 (Document) all width left after the other columns and a scrollbar.
        /// Example at 100% with client width 1000: the others sum to 696, so wide = 1000 − 696 − 17
        /// − 2 = 285, with a floor of 140.
        /// </summary>
        void FitColumns()
        {
            // Also skips the call while the six columns are not yet added.
            if (_fitting || _list.Columns.Count < 6) return;
            _fitting = true;
            try
            {
                int other = 0;
                for (int i = 0; i < _list.Columns.Count; i++) if (i != 1) other += _list.Columns[i].Width;
                int wide = _list.ClientSize.Width - other - SystemInformation.VerticalScrollBarWidth - 2;
                _list.Columns[1].Width = Math.Max(UiKit.S(140), wide);
            }
            finally { _fitting = false; }
        }

        /// <summary>
        /// Returns a value only for a single selected history row. SelectedOther is its counterpart
        /// for other-device rows, so at most one of the two is non-null.
        /// </summary>
        private HistoryEntry Selected()
        {
            if (_list.SelectedItems.Count != 1) return null;
            return _list.SelectedItems[0].Tag as HistoryEntry;
        }
        private OtherDemande SelectedOther()
        {
            if (_list.SelectedItems.Count != 1) return null;
            return _list.SelectedItems[0].Tag as OtherDemande;
        }

        /// <summary>
        /// Texts change only while an update is available. Visibility is written only when it
        /// differs, and PerformLayout reruns the band's Layout handler so the new text widths are
        /// placed again.
        /// </summary>
        void RefreshUpdateBand()
        {
            var available = _host.UpdateAvailable;
            if (available)
            {
                var version = _host.UpdateVersion;
                _updateLead.Text = _host.UpdateInstalling
                    ? "Installation en cours."
                    : "Privilin " + (string.IsNullOrEmpty(version) ? "a une nouvelle version." : version + " est disponible.");
                _updateText.Text = _host.UpdateInstalling
                    ? "Privilin va se fermer puis redémarrer seul."
                    : "Moins d'une minute : Privilin se ferme et redémarre seul.";
                _updateButton.Enabled = !_host.UpdateInstalling;
                _updateButton.Text = _host.UpdateInstalling ? "Installation..." : "Installer la mise à jour";
            }
            if (_updateBand.Visible != available) _updateBand.Visible = available;
            _updateBand.PerformLayout();
        }

        /// <summary>
        /// Null is treated as empty. Laying out the parent reruns the title-row handler, which
        /// decides whether the text is visible.
        /// </summary>
        void SetOthersInfo(string text)
        {
            _othersInfo.Text = text ?? "";
            _othersInfo.Parent?.PerformLayout();
        }
        /// <summary>
        /// The captured generation lets a load that was unchecked or replaced drop its result.
        /// Failures are logged and leave an empty list with a notice. RefreshList runs after both
        /// outcomes but never for a stale load.
        /// </summary>
        async void LoadOthers()
        {
            int gen = ++_othersGen;
            SetOthersInfo("chargement...");
            try
            {
                var list = await _host.Engine.OtherDevicesDemandes();
                if (IsDisposed || gen != _othersGen) return;   // (dé)cochée ou fermée entre-temps
                _others = list;
                SetOthersInfo(list.Count == 0 ? "aucun document d'un autre poste" : "");
            }
            catch (Exception ex)
            {
                if (IsDisposed || gen != _othersGen) return;
                _others = new List<OtherDemande>();
                SetOthersInfo("autres postes indisponibles");
                Log.Write("Vue clinique : " + ex.Message.Replace("\n", " "));
            }
            RefreshList();
        }
        /// <summary>
        /// Refuses unsigned documents, and signed ones that have neither a PDF on the server nor a
        /// local copy. Errors create a support report whose hint is appended to the warning. The
        /// cursor is always restored by the finally block.
        /// </summary>
        async Task DownloadOther(OtherDemande d, bool open)
        {
            if (d.Status != "SIGNED")
            {
                UiKit.Message(this, "Ce document n'est pas encore signé.", MessageBoxIcon.Information);
                return;
            }
            if (!d.PdfAvailable && d.LocalPath == null)
            {
                UiKit.Message(this,
                    "Ce document n'est plus disponible chez Privilin : le poste « " + d.Device + " »" +
                    " l'a déjà récupéré.\nLe PDF signé se trouve dans le dossier de réception de ce poste.",
                    MessageBoxIcon.Information);
                return;
            }
            Cursor = Cursors.WaitCursor;
            try
            {
                var dest = await _host.Engine.DownloadOther(d);
                // The list is rebuilt right after the download so the row reflects the engine's
                // state before the file opens.
                RefreshList();
                if (open) UiKit.OpenFile(dest);
            }
            catch (Exception ex)
            {
                var ticket = SupportReport.Create("Téléchargement d'un document d'un autre poste", ex.Message);
                UiKit.Message(this, ex.Message + SupportReport.Hint(ticket), MessageBoxIcon.Warning);
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Other-device rows open their local copy if it still exists, else they are downloaded and
        /// opened. History rows open the signed file if present, else show Detail or LastError.
        /// Otherwise nothing happens.
        /// </summary>
        async void OpenSelected()
        {
            var od = SelectedOther();
            if (od != null)
            {
                if (od.LocalPath != null && System.IO.File.Exists(od.LocalPath)) UiKit.OpenFile(od.LocalPath);
                else await DownloadOther(od, true);
                return;
            }
            var it = Selected();
            if (it == null) return;
            if (!string.IsNullOrEmpty(it.SignedPath) && System.IO.File.Exists(it.SignedPath)) UiKit.OpenFile(it.SignedPath);
            else if (!string.IsNullOrEmpty(it.Detail ?? it.LastError)) UiKit.Message(this, it.Title + "\n\n" + (it.Detail ?? it.LastError), MessageBoxIcon.Information);
        }

        /// <summary>
        /// Unlike OnChanged, this also rebuilds the status row and reruns the connection test.
        /// </summary>
        public void RefreshAll()
        {
            RefreshStatus();
            RefreshList();
            RefreshFooter();
            RefreshUpdateBand();
        }

        /// <summary>
        /// Example: pending 3 and last check at 14:05 give "3 demandes en attente de signature.
        /// Dernière vérification à 14:05. Privilin 1.2.1." With no last check, the time sentence is
        /// left out.
        /// </summary>
        void RefreshFooter()
        {
            var last = _host.LastCheck;
            int pending = _host.Engine.PendingCount;
            _footer.Text = (pending == 1 ? "1 demande en attente de signature." :
                pending == 0 ? "Aucune demande en attente de signature." : pending + " demandes en attente de signature.") +
                (last != null ? " Dernière vérification à " + last.Value.ToString("HH:mm") + "." : "") +
                " Privilin 1.2.1.";
        }

        /// <summary>
        /// Each call takes a new generation, so after the yield only the latest call rebuilds the
        /// grid. It then gets the dot and detail labels of row 0 by grid position (columns 0 and 2)
        /// before starting the test.
        /// </summary>
        async void RefreshStatus()
        {
            int gen = ++_statusGen;
            // Laisse passer la première peinture pour que la forme s'affiche sans attendre le test réseau.
            await Task.Yield();
            if (IsDisposed || gen != _statusGen) return;             // une nouvelle vérification a pris la place
            _status.SuspendLayout();
            // Each child is removed and then disposed. Clearing the collection alone would leave
            // the old labels and button undisposed.
            while (_status.Controls.Count > 0)
            {
                var c = _status.Controls[0];
                _status.Controls.Remove(c);
                c.Dispose();
            }
            _status.RowStyles.Clear();
            int row = 0;
            var test = UiKit.SecondaryButton("Tester");
            test.Click += async (o, e) => await TestConnection();
            AddRow(row, null, "Connexion Privilin", "test en cours...", test);
            _connDot = (Label)_status.GetControlFromPosition(0, row);
            _connLabel = (Label)_status.GetControlFromPosition(2, row);
            _status.ResumeLayout();
            await TestConnection();
        }

        /// <summary>
        /// A null ok draws a neutral dot, true an OK dot and false a failure dot. The detail is
        /// capped at 640 scaled px with an ellipsis so long errors don't widen the grid.
        /// </summary>
        private void AddRow(int row, bool? ok, string name, string detail, Control action)
        {
            _status.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _status.Controls.Add(new Label
            {
                Text = "●",
                ForeColor = !ok.HasValue ? UiKit.Slate : (ok.Value ? UiKit.Ok : UiKit.Bad),
                AutoSize = true,
                Margin = UiKit.Pd(0, 6, 0, 0)
            }, 0, row);
            _status.Controls.Add(new Label { Text = name, AutoSize = true, Font = UiKit.Bold, Margin = UiKit.Pd(0, 6, 0, 0) }, 1, row);
            _status.Controls.Add(new Label { Text = detail ?? "", AutoSize = true, ForeColor = UiKit.Muted, Margin = UiKit.Pd(0, 6, 0, 0), MaximumSize = UiKit.Sz(640, 0), AutoEllipsis = true }, 2, row);
            if (action != null)
            {
                action.Margin = UiKit.Pd(4, 1, 0, 1);
                _status.Controls.Add(action, 3, row);
            }
        }

        /// <summary>
        /// Works on local copies of the label and dot, so a rebuild during the await cannot
        /// redirect results to the new row. The method stops if the old label was disposed
        /// meanwhile. A null Item1 means success, and Item2 then follows "OK : ".
        /// </summary>
        async Task TestConnection()
        {
            if (_connLabel == null || _connLabel.IsDisposed) return;
            var label = _connLabel;
            var dot = _connDot;
            label.Text = "test en cours...";
            dot.ForeColor = UiKit.Slate;
            var r = await _host.Engine.TestConnection();
            if (IsDisposed || label.IsDisposed) return;
            dot.ForeColor = r.Item1 == null ? UiKit.Ok : UiKit.Bad;
            label.Text = r.Item1 == null
                ? "OK : " + r.Item2 + (_host.Engine.Service.IsProd ? "" : " (relais de test)")
                : r.Item1.Replace("\n", " ");
        }

        /// <summary>
        /// Custom drawing is limited to column 3 of rows tagged with a HistoryEntry or
        /// OtherDemande. SIGNED, SENT, EXPIRED/CANCELLED and any other status each map to their own
        /// colour.
        /// </summary>
        void DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            // colonne statut : pastille colorée ; le reste en rendu standard
            var it = e.Item.Tag as HistoryEntry;
            var od = e.Item.Tag as OtherDemande;
            if (e.ColumnIndex != 3 || (it == null && od == null))
            {
                e.DrawDefault = true;
                return;
            }
            var g = e.Graphics;
            using (var bg = new SolidBrush(e.Item.Selected ? SystemColors.Highlight : Color.White))
                g.FillRectangle(bg, e.Bounds);
            var st = it != null ? it.Status : od.Status;
            var color = st == "SIGNED" ? UiKit.Ok :
                st == "SENT" ? UiKit.Wait :
                st == "EXPIRED" || st == "CANCELLED" ? UiKit.Muted : UiKit.Bad;   // annulé = état neutre
            var label = it != null ? Status.Label(it.Status) : od.StatusLabel;
            var size = TextRenderer.MeasureText(g, label, UiKit.Small);
            // The pill is the measured text plus 12 px width and 2 px height, centred vertically.
            // Example at 100%: text 50×15 gives a 62×17 badge.
            var badge = new Rectangle(e.Bounds.X + UiKit.S(4), e.Bounds.Y + (e.Bounds.Height - size.Height - UiKit.S(2)) / 2, size.Width + UiKit.S(12), size.Height + UiKit.S(2));
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var path = new System.Drawing.Drawing2D.GraphicsPath())
            {
                int d = badge.Height;
                // Two half-circle arcs with a diameter equal to the badge height form the rounded
                // ends. The fill uses the status colour at alpha 28, under text in the full
                // colour.
                path.AddArc(badge.X, badge.Y, d, d, 90, 180);
                path.AddArc(badge.Right - d, badge.Y, d, d, 270, 180);
                path.CloseFigure();
                using (var b = new SolidBrush(Color.FromArgb(28, color))) g.FillPath(b, path);
            }
            TextRenderer.DrawText(g, label, UiKit.Small, badge, color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Remembers the selected row's Tx or Ref and rebuilds every row. Other-device rows are a
        /// copy of _others, plus Word/Outlook downloads whose Ref is not already listed; a null Ref
        /// counts as "". A failure there is logged and the rest of the list still shows.
        /// </summary>
        void RefreshList()
        {
            var keep = Selected()?.Tx ?? SelectedOther()?.Ref;
            var rows = new List<Tuple<DateTime, ListViewItem>>();
            foreach (var it in _host.Engine.HistorySnapshot())
            {
                // Signed rows show their file path. Others show Detail, else "Dernière erreur : "
                // with LastError, else nothing.
                var detail = it.Status == "SIGNED" ? it.SignedPath : (it.Detail ?? (it.LastError != null ? "Dernière erreur : " + it.LastError : ""));
                var item = new ListViewItem(new[]
                {
                    it.SentAtDate == DateTime.MinValue ? "" : it.SentAtDate.ToString("dd/MM/yyyy HH:mm"),
                    it.Title,
                    it.VetName + (string.IsNullOrEmpty(it.Ordinal) ? "" : " (" + it.Ordinal + ")"),
                    Status.Label(it.Status),
                    it.StatusAtDate == DateTime.MinValue ? "" : it.StatusAtDate.ToString("dd/MM HH:mm"),
                    (detail ?? "").Replace("\n", " ")
                }) { Tag = it };
                if (it.Status == "EXPIRED") item.ForeColor = UiKit.Muted;
                if (it.Tx == keep) item.Selected = true;
                rows.Add(Tuple.Create(it.SentAtDate, item));
            }
            var others = _showOthers.Checked ? new List<OtherDemande>(_others) : new List<OtherDemande>();
            var shownRefs = new HashSet<string>(others.Select(o => o.Ref ?? ""));
            try { others.AddRange(_host.Engine.AutoOfficeDownloads().Where(a => !shownRefs.Contains(a.Ref ?? ""))); }
            catch (Exception ex) { Log.Write("Documents Word/Outlook : " + ex.Message); }
            foreach (var d in others)
            {
                var item = new ListViewItem(new[]
                {
                    d.Created == DateTime.MinValue ? "" : d.Created.ToString("dd/MM/yyyy HH:mm"),
                    (d.Title ?? "Document") + "  -  Depuis « " + d.Device + " »" + (d.OriginLabel != null && d.Auto ? " (" + d.OriginLabel + ")" : ""),
                    VetLabel(d.Ordinal),
                    d.StatusLabel,
                    d.Received == DateTime.MinValue ? "" : d.Received.ToString("dd/MM HH:mm"),
                    d.LocalPath ?? (d.Status == "SIGNED" ? (d.PdfAvailable ? "Double-clic pour télécharger le PDF signé" : "PDF déjà récupéré par ce poste") : "")
                }) { Tag = d, UseItemStyleForSubItems = false };
                // With item styling turned off per sub-item, every cell of an other-device row is
                // drawn muted to set it apart from local history.
                foreach (ListViewItem.ListViewSubItem c0 in item.SubItems) c0.ForeColor = UiKit.Muted;
                if (keep != null && d.Ref == keep) item.Selected = true;
                rows.Add(Tuple.Create(d.Created, item));
            }
            _list.BeginUpdate();
            _list.Items.Clear();
            // OrderByDescending is stable, so on equal dates history rows stay ahead of
            // other-device rows. MinValue dates sort last.
            foreach (var r in rows.OrderByDescending(r => r.Item1)) _list.Items.Add(r.Item2);
            _empty.Location = new Point(UiKit.S(12), UiKit.S(40));
            _empty.Visible = _list.Items.Count == 0;
            _list.EndUpdate();
            FitColumns();
        }

        /// <summary>
        /// Looks up the vet by ordinal. An unknown ordinal or a null vet list gives "n° " plus the
        /// ordinal, and an empty ordinal gives "".
        /// </summary>
        private string VetLabel(string ordinal)
        {
            var vet = _host.Engine.Settings.Vets?.FirstOrDefault(x => x.Ordinal == ordinal);
            if (vet == null) return string.IsNullOrEmpty(ordinal) ? "" : "n° " + ordinal;
            return vet.FullName + " (" + ordinal + ")";
        }
    }
}
