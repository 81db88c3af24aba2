/*
 * Builds the settings panel as a top-down stack inside a scrolling control: clinic name, shared
 * vet list, reception folder, notification, Office download and deletion options. LoadFrom fills
 * the fields from an AppSettings. TryRead checks them in order and either builds a new AppSettings
 * or returns the first error message. The host can insert extra blocks with Append and
 * InsertAfterClinic, and adjust the panel with LockClinic, HideOfficeOption and SetWordMenu. The
 * Word menu value has no field on screen; it is carried from LoadFrom or SetWordMenu into the
 * result unchanged.
 */
using System;
using System.IO;
using System.Windows.Forms;
using PriviLin.Core;
using static PriviLin.UI.UiKit;

namespace PriviLin.UI
{
    /// <summary>
    /// Contenu des Réglages : des champs et un bouton <i>Choisir...</i>, à placer dans la fenêtre principale.
    /// </summary>
    public class SettingsEditor : UserControl
    {
        /// <summary>
        /// Assigned in the constructor, which HideOfficeOption relies on.
        /// </summary>
        private Label _officeHint = null!;
        /// <summary>
        /// Null until LoadFrom or SetWordMenu sets it, and copied as is into the settings built by
        /// TryRead.
        /// </summary>
        private bool? _wordMenu;

        /// <summary>
        /// Shared base for the static Width property and for sizing the folder field.
        /// </summary>
        private const int ContentWidth = 600;

        private readonly TextBox _clinic = new() { Width = S(600), MaxLength = 255, BorderStyle = BorderStyle.FixedSingle };
        /// <summary>
        /// This initial width is replaced in the constructor once the browse button's size is
        /// known.
        /// </summary>
        private readonly TextBox _folder = new() { Width = S(470), BorderStyle = BorderStyle.FixedSingle };
        private readonly VetRowsEditor _vets = new VetRowsEditor(S(600));

        private readonly CheckBox _notify = new() { Text = "M'avertir par une notification quand un document signé arrive", AutoSize = true, Checked = true };
        private readonly CheckBox _office = new() { Text = "Télécharger automatiquement les documents signés demandés depuis Word ou Outlook", AutoSize = true };
        private readonly CheckBox _delete = new() { Text = "Supprimer mes documents des serveurs Privilin dès leur téléchargement",
            AutoSize = true, Checked = false };

        // Libellé réécrit quand le nom est verrouillé (le nom est alors géré côté Privilin).
        private readonly Label _clinicHint = Hint("Le nom affiché comme demandeur dans chaque demande de signature.");

        // Le contenu défile dans la zone entre l'état et le pied.
        private FlowLayoutPanel _flow = null!;

        public SettingsEditor()
        {
            Font = Base;
            BackColor = System.Drawing.Color.White;
            // The stack is docked at the top and autosized, so AutoScroll adds a scroll bar when
            // it is taller than the control.
            AutoScroll = true;

            var stack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, Dock = DockStyle.Top, Padding = Pd(22, 4, 22, 16) };
            // Kept so that Append and InsertAfterClinic add to the same stack after construction.
            _flow = stack;

            stack.Controls.Add(SectionLabel("Clinique"));

            stack.Controls.Add(_clinicHint);
            stack.Controls.Add(_clinic);

            stack.Controls.Add(SectionLabel("Vétérinaires signataires"));
            stack.Controls.Add(Hint("Liste commune à tous les postes de la clinique : un ajout ou un retrait ici apparaît aussi sur les autres postes. "
                + "Les 4 cases de chaque ligne sont obligatoires ; la poubelle retire la ligne. "
                + "Le vétérinaire coché « Par défaut » ne concerne que ce poste."));
            stack.Controls.Add(_vets);

            stack.Controls.Add(SectionLabel("Documents signés"));
            stack.Controls.Add(Hint("Chaque PDF signé est déposé dans ce dossier, sous le nom "
                + "« document - signé.pdf »."));
            var browse = SecondaryButton("Choisir...");
            browse.Click += (_, _) =>
            {
                using var dlg = new FolderBrowserDialog
                {
                    Description = "Dossier de réception des documents signés",
                    ShowNewFolderButton = true
                };
                // The dialog starts at the typed folder only if it exists.
                if (Directory.Exists(_folder.Text)) dlg.SelectedPath = _folder.Text;
                if (dlg.ShowDialog(this) == DialogResult.OK) _folder.Text = dlg.SelectedPath;
            };
            // Le bouton garde la largeur confortable de l'autre cote : le champ prend ce qu'il lui reste.
            _folder.Width = S(ContentWidth) - Math.Max(browse.PreferredSize.Width, S(84)) - S(8);
            stack.Controls.Add(InlineRow(_folder, browse, 0));

            _notify.Margin = Pd(0, 12, 0, 0);
            stack.Controls.Add(_notify);
            _office.Margin = Pd(0, 6, 0, 0);
            stack.Controls.Add(_office);
            _officeHint = Hint("Complément Privilin pour Office, depuis n'importe quel poste de la clinique. "
                + "Choix propre à ce poste : plusieurs postes peuvent récupérer le même document. "
                + "Les documents demandés depuis ce poste sont toujours téléchargés.");
            _officeHint.Margin = Pd(18, 0, 0, 6);
            stack.Controls.Add(_officeHint);

            stack.Controls.Add(SectionLabel("Confidentialité"));
            stack.Controls.Add(_delete);
            var hint = Hint("Sinon, Privilin les supprime automatiquement 30 jours après la signature ; "
                + "seul le dossier de preuve est conservé.");
            hint.Margin = Pd(18, 0, 0, 6);
            stack.Controls.Add(hint);

            Controls.Add(stack);
        }

        public void LoadFrom(AppSettings s)
        {
            // Normalize is called on s before any field is read from it.
            s.Normalize();
            _clinic.Text = s.ClinicName ?? "";
            _folder.Text = s.ReceptionFolder;
            // The default index is -1 when no vet has the default ordinal, and it is passed to
            // LoadVets as is.
            _vets.LoadVets(s.Vets, s.Vets.FindIndex(v => v.Ordinal == s.DefaultVetOrdinal));
            _notify.Checked = s.Notify;
            _delete.Checked = s.DeleteAfterDownload;
            // A null AutoDownloadOffice shows as unchecked, and TryRead always writes back a
            // definite value.
            _office.Checked = s.AutoDownloadOffice ?? false;
            _wordMenu = s.WordMenu;
        }

        /// <summary>Ajoute un bloc sous le contenu central.</summary>
        public void Append(Control c) => _flow.Controls.Add(c);

        /// <summary>Place un bloc juste après le champ du nom de la clinique.</summary>
        public void InsertAfterClinic(Control c)
        {
            // Adding puts the control at the end; SetChildIndex then moves it right after the
            // clinic box, which sets its place in the flow.
            _flow.Controls.Add(c);
            _flow.Controls.SetChildIndex(c, _flow.Controls.GetChildIndex(_clinic) + 1);
        }

        /// <summary>Largeur naturelle du contenu central.</summary>
        public static int Width => S(ContentWidth);

        /// <summary>Mémorise la valeur de l'option du menu Word, reprise telle quelle par <see cref="TryRead"/>.</summary>
        public void SetWordMenu(bool on) => _wordMenu = on;

        /// <summary>
        /// Masque l'option du complément Office et son explication.
        /// </summary>
        public void HideOfficeOption() => _office.Visible = _officeHint.Visible = false;

        /// <summary>Dossier courant tel que saisi dans le champ (avant nettoyage par <see cref="TryRead"/>).</summary>
        public string CurrentFolder => _folder.Text.Trim();

        /// <summary>
        /// Affiche le nom de la clinique en lecture seule, tel qu'enregistré chez Privilin.
        /// </summary>
        public void LockClinic(string name)
        {
            // A blank name keeps the current text but still locks the field.
            if (!string.IsNullOrWhiteSpace(name)) _clinic.Text = name;
            _clinic.ReadOnly = true;
            _clinic.BorderStyle = BorderStyle.None;
            _clinic.BackColor = System.Drawing.Color.White;
            // A larger bold font makes the read-only box look like a title instead of an input.
            _clinic.Font = new System.Drawing.Font(Base.FontFamily, Base.Size + 1.5f, System.Drawing.FontStyle.Bold);
            _clinic.ForeColor = Navy;
            _clinic.TabStop = false;
            _clinicHint.Text = "Nom enregistré chez Privilin pour votre clinique : il apparaît comme demandeur dans chaque demande de signature.";
        }

        /// <summary>
        /// Lit le formulaire. Retourne null si tout est correct, sinon un message d'erreur.
        /// </summary>
        public string? TryRead(out AppSettings? result)
        {
            // result stays null on every error path and is set only when all checks pass.
            result = null;
            var clinic = _clinic.Text.Trim();
            if (clinic.Length == 0)
            { _clinic.Focus(); return "Indiquez le nom de la clinique."; }

            // Any incomplete rows are listed in the message as bullet points, and the checks stop
            // there.
            var bad = _vets.CheckRows(true);
            if (bad.Count > 0)
                return "Complétez la liste des vétérinaires (cases en rouge) :\n\n• " + string.Join("\n• ", bad);

            // default_ is the index of the default row in all, or negative when no row is marked.
            var all = _vets.Read(out int default_);
            if (all.Count > 30)
                return "La liste commune de la clinique est limitée à 30 vétérinaires.";

            // Trailing backslashes are removed so the folder is stored in one form; for example,
            // "C:\Docs\" becomes "C:\Docs".
            var folder = _folder.Text.Trim().TrimEnd('\\');
            if (folder.Length == 0)
            { _folder.Focus(); return "Choisissez le dossier où déposer les documents signés."; }
            // A bare drive trimmed to "D:" gets its backslash back, because "D:" alone means the
            // drive's current directory, not its root.
            if (folder.Length == 2 && folder[1] == ':') folder += "\\";
            // GetFullPath is only used to reject malformed paths; its result is discarded and the
            // folder does not have to exist.
            try { Path.GetFullPath(folder); }
            catch { return "Le chemin du dossier de réception n'est pas valide."; }
            result = new AppSettings
            {
                ClinicName = clinic,
                ReceptionFolder = folder,
                Vets = all,
                DefaultVet = Math.Max(default_, 0),
                DefaultVetOrdinal = default_ >= 0 ? all[default_].Ordinal : null,
                DefaultVetMigrated = true,
                Notify = _notify.Checked,
                NotifySet = true,                     // éditeur explicite : la valeur vaut autorité
                DeleteAfterDownload = _delete.Checked,
                WordMenu = _wordMenu,
                AutoDownloadOffice = _office.Checked
            };
            // Null signals success, with result filled in.
            return null;
        }
    }
}
