/*
 * Builds the dialog that gathers what is needed to send one or more documents for signature: the
 * signing vet and, when opened for a print job, a document name and a reception folder for this
 * send only. The constructor picks the layout from its inputs. The document section is an editable
 * name for a print job, a plain name for a single file, or a list for several files. The vet
 * section is a label for one vet, radio buttons for two to five, and a drop-down for more. Once
 * the dialog closes, callers read DocumentTitle, ChosenFolder, RememberFolder, SelectedVet and
 * DefaultDecision. OK only closes the dialog after a vet is chosen and, in print mode, a name is
 * given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PriviLin.Core;

using static PriviLin.UI.UiKit;

namespace PriviLin.UI
{
    /// <summary>
    /// Formulaire d'envoi d'un ou plusieurs documents à signer.
    /// Mode « impression » (imprimante Privilin) : un seul document, nom informatif saisissable.
    /// </summary>
    public class SendForm : Form
    {
        /// <summary>
        /// Only added to the form in print mode; the 150-character limit bounds the name before it
        /// goes through Paths.SafeFileName.
        /// </summary>
        private readonly TextBox _title = new(){ MaxLength = 150, BorderStyle = BorderStyle.FixedSingle };
        private readonly Label _folderLabel = new(){ AutoSize = true, Font = Small, ForeColor = Navy };
        /// <summary>
        /// Starts hidden; the folder-change handler shows it only when the picked folder differs
        /// from the configured reception folder, so keeping a folder for later sends is offered
        /// only when it would change something.
        /// </summary>
        private readonly CheckBox _remember = new(){ Text = "Utiliser ce dossier pour récupérer tous les prochains documents signés avec Privilin",
            AutoSize = true, Visible = false };
        /// <summary>
        /// Only placed on the form when there are more than five vets; otherwise it stays empty and
        /// its SelectedItem is null.
        /// </summary>
        private readonly ComboBox _vet = new(){ DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// Filled only for two to five vets; SelectedVet relies on it being empty otherwise, so
        /// that it falls through to the drop-down.
        /// </summary>
        private readonly List<RadioButton> _radios = new();
        /// <summary>
        /// Added only when there is more than one vet; SyncDefaultBox keeps its checked state in
        /// step with the current choice.
        /// </summary>
        private readonly CheckBox _makeDefault = new(){ Text = "Par défaut sur ce poste", AutoSize = true,
            Margin = Pd(2, 6, 0, 0) };
        /// <summary>
        /// Starts as the configured reception folder and is only replaced through the folder dialog
        /// in print mode.
        /// </summary>
        private string _folder;
        private readonly PrintJob _print;
        private readonly AppSettings _settings;

        /// <summary>
        /// Null outside print mode, which lets callers tell a print send from a file send; in print
        /// mode the typed name is passed through Paths.SafeFileName.
        /// </summary>
        public string? DocumentTitle => _print == null ? null : Paths.SafeFileName(_title.Text);

        public string ChosenFolder => _folder;
        public bool RememberFolder => _remember.Checked;

        // Réglage « vétérinaire par défaut » qui change avec ce choix (null = ne demande rien de plus)
        private bool _offerDefault;
        /// <summary>
        /// Ordinal of the default vet when the form opened, or null if there is none;
        /// DefaultDecision compares the final choice against it.
        /// </summary>
        private string? _defaultOrdinal;
        /// <summary>
        /// True means make the chosen vet the default, false means stop it being the default, null
        /// means no change. Example: B is the default; picking B and unchecking the box gives
        /// false; picking A with the box checked gives true.
        /// </summary>
        public bool? DefaultDecision
        {
            get
            {
                if (!_offerDefault || SelectedVet == null) return null;
                var was = SelectedVet.Ordinal == _defaultOrdinal;
                if (_makeDefault.Checked && !was) return true;
                if (!_makeDefault.Checked && was) return false;
                return null;
            }
        }
        /// <summary>
        /// Runs on every selection change, so the box first shows whether the newly chosen vet is
        /// already the default; the user can then change it before sending.
        /// </summary>
        private void SyncDefaultBox()
        {
            if (_offerDefault)
                _makeDefault.Checked = SelectedVet != null && SelectedVet.Ordinal == _defaultOrdinal;
        }

        /// <summary>
        /// With exactly one vet the choice is implicit and no control is read; otherwise the
        /// checked radio or the drop-down item is used, and null means nothing is picked yet.
        /// </summary>
        public Vet? SelectedVet
        {
            get
            {
                if (_settings.Vets.Count == 1) return _settings.Vets[0];
                if (_radios.Count > 0) return _radios.Find(x => x.Checked)?.Tag as Vet;
                return _vet.SelectedItem as Vet;
            }
        }

        /// <summary>
        /// files must have at least one entry in print mode or when Count is 1, since files[0] is
        /// read; service is used only for its IsProd flag.
        /// </summary>
        public SendForm(IList<string> files, AppSettings settings, Connection service, PrintJob? print = null)
        {
            _settings = settings;
            _print = print;
            _folder = settings.ReceptionFolder;
            StyleForm(this, "Privilin - Envoyer à signer", 520, 300);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            TopMost = true;
            ShowInTaskbar = true;
            // Autosizing lets the form wrap the outer table, whose height depends on the number of
            // files and vets and on the print-mode rows.
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // inner is w minus the 20-unit padding on each side of the body, the width that
            // wrapped labels and inputs use.
            int w = S(520), inner = w - S(40);
            var outer = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Location = new System.Drawing.Point(0, 0), Margin = Padding.Empty, Padding = Padding.Empty };

            // Outside production the header carries a TEST tag.
            var header = UiKit.Header("Envoyer à signer", settings.ClinicName, service.IsProd ? null : "TEST");
            header.Dock = DockStyle.None;
            header.Size = new System.Drawing.Size(w, S(84));
            header.Margin = Padding.Empty;

            // Equal minimum and maximum widths make the top-down flow grow only in height, so long
            // labels wrap instead of widening the form.
            var body = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = Pd(20, 10, 20, 14), Margin = Padding.Empty,
                MinimumSize = new System.Drawing.Size(w, 0), MaximumSize = new System.Drawing.Size(w, 0) };

            if (print != null)
            {
                body.Controls.Add(SectionLabel("Document"));
                _title.Width = inner;
                // A blank proposed name falls back to the file name without extension, so the box
                // is never empty when the form opens.
                _title.Text = string.IsNullOrWhiteSpace(print.ProposedName)
                    ? Path.GetFileNameWithoutExtension(files[0]) : print.ProposedName;
                body.Controls.Add(_title);
                var note = Hint("Imprimé" + (string.IsNullOrWhiteSpace(print.Application) ? "" : " depuis " + print.Application)
                    + ". Ce nom apparaîtra dans l'application Privilin du vétérinaire et dans le nom du PDF signé.");
                note.MaximumSize = new System.Drawing.Size(inner, 0);
                body.Controls.Add(note);
            }
            else if (files.Count == 1)
            {
                body.Controls.Add(SectionLabel("Document"));
                body.Controls.Add(new Label { Text = Path.GetFileNameWithoutExtension(files[0]), AutoSize = true,
                    MaximumSize = new System.Drawing.Size(inner, 0) });
            }
            else
            {
                body.Controls.Add(SectionLabel(files.Count + " documents (une demande par document)"));
                // The height is 20 per file plus 6, capped at 120: three files give 66, and six or
                // more give 120 and scroll.
                var list = new ListBox { Width = inner, Height = S(Math.Min(120, 20 * files.Count + 6)),
                    IntegralHeight = false };
                foreach (var f in files) list.Items.Add(Path.GetFileName(f));
                body.Controls.Add(list);
            }

            body.Controls.Add(SectionLabel("Vétérinaire signataire"));
            if (settings.Vets.Count == 1)
            {
                body.Controls.Add(new Label { Text = settings.Vets[0].Display, AutoSize = true,
                    MaximumSize = new System.Drawing.Size(inner, 0) });
            }
            else if (settings.Vets.Count <= 5)
            {
                // FindIndex returns -1 when no vet has the default ordinal; then no radio is
                // checked and OK refuses until one is picked.
                var default_ = settings.Vets.FindIndex(v => v.Ordinal == settings.DefaultVetOrdinal);
                for (int i = 0; i < settings.Vets.Count; i++)
                {
                    var v = settings.Vets[i];
                    var rb = new RadioButton { Text = v.Display + (i == default_ ? "   (par défaut)" : ""),
                        Tag = v, AutoSize = true, Checked = i == default_,
                        Margin = Pd(2, 3, 0, 3) };
                    _radios.Add(rb);
                    body.Controls.Add(rb);
                }
            }
            else
            {
                _vet.Width = inner;
                foreach (var v in settings.Vets) _vet.Items.Add(v);
                // An index of -1 leaves the drop-down with no selection, so the same OK check
                // applies.
                _vet.SelectedIndex = settings.Vets.FindIndex(v => v.Ordinal == settings.DefaultVetOrdinal);
                body.Controls.Add(_vet);
            }

            // A default choice only makes sense when there is more than one vet; with a single vet
            // DefaultDecision stays null.
            if (settings.Vets.Count > 1)
            {
                _offerDefault = true;
                _defaultOrdinal = settings.DefaultVetOrNull?.Ordinal;
                // The handler acts only for the radio that becomes checked, so the radio being
                // unchecked does not sync a second time.
                foreach (var rb in _radios) rb.CheckedChanged += (o, _) => { if (((RadioButton)o).Checked) SyncDefaultBox(); };
                _vet.SelectedIndexChanged += (_, _) => SyncDefaultBox();
                // Initial sync so that the box matches the preselected default before the user
                // touches anything.
                SyncDefaultBox();
                body.Controls.Add(_makeDefault);
            }

            var savingHint = Hint("Le document part sur l'application mobile Privilin du vétérinaire. "
                + "Une fois signé, le PDF sera déposé dans :");
            savingHint.MaximumSize = new System.Drawing.Size(inner, 0);
            savingHint.Margin = Pd(0, 12, 0, 2);
            body.Controls.Add(savingHint);
            // On montre ce qu'on dit : le dossier de reception configure dans les reglages,
            // avec possibilite de le changer le temps de cet envoi.
            _folderLabel.Text = _folder;
            // Only print mode allows the folder to be changed for this send; otherwise the
            // configured folder is just shown.
            if (print == null)
            {
                _folderLabel.MaximumSize = new System.Drawing.Size(inner, 0);
                body.Controls.Add(_folderLabel);
            }
            else
            {
                // En envoi a l'imprimante Privilin on peut diriger ce document
                // vers un dossier de reception different (projet en cours, etc.).
                var folderRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
                var changeFolder = SecondaryButton("Modifier...");
                changeFolder.Margin = Pd(10, 0, 0, 0);
                // Leaves 110 of the inner width for the button on the same row.
                _folderLabel.MaximumSize = new System.Drawing.Size(inner - S(110), 0);
                _folderLabel.Margin = Pd(0, 6, 0, 0);
                changeFolder.Click += (_, _) =>
                {
                    using var dlg = new FolderBrowserDialog
                    {
                        Description = "Dossier où déposer le PDF signé de ce document",
                        ShowNewFolderButton = true
                    };
                    // The dialog starts at the current folder only if that folder still exists.
                    if (Directory.Exists(_folder)) dlg.SelectedPath = _folder;
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    _folder = dlg.SelectedPath;
                    _folderLabel.Text = _folder;
                    // The comparison ignores case and trailing backslashes, so "D:\Signed\" and
                    // "d:\signed" count as the configured folder and the remember box stays
                    // hidden.
                    var changed = !string.Equals(_folder.TrimEnd('\\'),
                        (settings.ReceptionFolder ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
                    _remember.Visible = changed;
                    // Clearing the box when the user returns to the configured folder stops
                    // RememberFolder from being true for a folder that changes nothing.
                    if (!changed) _remember.Checked = false;
                };
                folderRow.Controls.Add(_folderLabel);
                folderRow.Controls.Add(changeFolder);
                body.Controls.Add(folderRow);
                _remember.Margin = Pd(0, 6, 0, 0);
                body.Controls.Add(_remember);
            }

            var footer = new Panel { Size = new System.Drawing.Size(w, S(62)), BackColor = Paper, Margin = Padding.Empty };
            footer.Paint += (_, e) => { using var pen = new System.Drawing.Pen(Line); e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0); };
            var ok = PrimaryButton("Envoyer à signer");
            var cancel = SecondaryButton("Annuler");
            // The checks run before DialogResult is set; returning early keeps the dialog open so
            // the user can correct the input.
            ok.Click += (_, _) =>
            {
                if (SelectedVet == null) { UiKit.Message(this, "Choisissez le vétérinaire qui doit signer.", MessageBoxIcon.Information, MessageBoxButtons.OK); return; }
                if (_print != null && string.IsNullOrWhiteSpace(_title.Text))
                {
                    UiKit.Message(this, "Donnez un nom au document.", MessageBoxIcon.Information, MessageBoxButtons.OK);
                    _title.Focus();
                    return;
                }
                DialogResult = DialogResult.OK;
            };
            // Cancel closes the dialog through its DialogResult without any check.
            cancel.DialogResult = DialogResult.Cancel;
            footer.Controls.Add(ok);
            footer.Controls.Add(cancel);
            // The buttons are placed on every layout pass, aligned to the right with a 20 margin
            // and an 8 gap, and centred vertically in the footer.
            footer.Layout += (_, _) =>
            {
                ok.Location = new System.Drawing.Point(footer.ClientSize.Width - ok.Width - S(20), (footer.ClientSize.Height - ok.Height) / 2);
                cancel.Location = new System.Drawing.Point(ok.Left - cancel.Width - S(8), (footer.ClientSize.Height - cancel.Height) / 2);
            };
            // Pressing Enter runs the same checks as clicking OK.
            AcceptButton = ok;
            CancelButton = cancel;

            outer.Controls.Add(header, 0, 0);
            outer.Controls.Add(body, 0, 1);
            outer.Controls.Add(footer, 0, 2);
            Controls.Add(outer);
            // Un formulaire qui s'ouvre depuis l'icône d'état de la barre des tâches reste souvent
            // derrière sa fenêtre d'origine ; on l'active au premier affichage pour qu'il passe au premier plan.
            Shown += (_, _) => { Activate(); ok.Focus(); };
        }
    }
}
