/*
 * Edits a list of vets as rows in a six-column table: a default radio button, four text boxes and
 * a remove button per row, under one header row. _rows holds each row's controls in order, and
 * Rebuild lays them all out again into _table after every add or removal. CheckRows colors faulty
 * boxes, sets their tooltips and shows up to five messages; it runs when a box loses focus, when
 * an already-marked box changes, and after loads and removals. LoadVets fills the editor, and Read
 * returns the non-empty rows plus the default's index among them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PriviLin.Core;

namespace PriviLin.UI
{
    /// <summary>
    /// Éditeur de vétérinaires autorisés du secrétariat : un tableau saisissable
    /// (prénom, nom, n° ordinal, e-mail) avec lignes ajoutées/retirées et une ligne cochée
    /// par défaut.
    /// </summary>
    public class VetRowsEditor : UserControl
    {
        // Syntaxe volontairement STRICTE.
        private static readonly Regex EmailRx = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$");
        private static readonly Regex OrdinalRx = new Regex(@"^[1-9]\d{2,7}$");
        /// <summary>
        /// Also serves as a marker: Box's TextChanged handler compares BackColor against this color
        /// to tell whether a box is currently in error.
        /// </summary>
        private static readonly Color ErrorBack = Color.FromArgb(253, 236, 234);

        private class Row
        {
            public RadioButton Default;
            public TextBox First, Last, Ordinal, Email;
            public Button Trash;
            /// <summary>
            /// Lists all six controls of a row, so they can be disposed together.
            /// </summary>
            public IEnumerable<Control> All { get { return new Control[] { Default, First, Last, Ordinal, Email, Trash }; } }
            /// <summary>
            /// A row is empty when its four texts, joined and trimmed, are blank, so rows that hold
            /// only spaces count as empty.
            /// </summary>
            public bool Empty { get { return (First.Text + Last.Text + Ordinal.Text + Email.Text).Trim().Length == 0; } }
        }

        private readonly TableLayoutPanel _table = new TableLayoutPanel
        {
            ColumnCount = 6,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty
        };
        private readonly List<Row> _rows = new List<Row>();
        private readonly Button _add;
        private readonly ToolTip _tip = new ToolTip { InitialDelay = 200 };
        private readonly Label _errors = new Label { AutoSize = true, ForeColor = UiKit.Bad, Font = UiKit.Small, Visible = false };
        private readonly int _width;

        public VetRowsEditor(int width)
        {
            _width = width;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.White;
            Font = UiKit.Base;
            // Two columns have fixed scaled widths, and the other four share the remaining width
            // at 21/21/17/41 %.
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, UiKit.S(58)));      // défaut
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Col(0.21)));        // prénom
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Col(0.21)));        // nom
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Col(0.17)));        // ordinal
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Col(0.41)));        // e-mail
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, UiKit.S(40)));      // 🗑

            _add = UiKit.SecondaryButton("+  Ajouter un vétérinaire");
            // Adds a blank row and puts the cursor in its first-name box.
            _add.Click += delegate { AddRow(new Vet()).First.Focus(); };

            var stack = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            stack.Controls.Add(_table);
            _errors.MaximumSize = new Size(_width, 0);
            _errors.Margin = UiKit.Pd(0, 4, 0, 4);
            stack.Controls.Add(_errors);
            stack.Controls.Add(UiKit.RightButtons(_width, null, _add));
            Controls.Add(stack);
            // No rows exist yet, so this lays out only the header. Rows come from LoadVets or the
            // add button.
            Rebuild();
        }

        /// <summary>
        /// The result is truncated. For example, with width 700 at 100 %: (700 − 58 − 40) × 0.21 =
        /// 126.42, which gives 126.
        /// </summary>
        private int Col(double share) { return (int)((_width - UiKit.S(58) - UiKit.S(40)) * share); }

        private Label HeaderLabel(string t)
        {
            return new Label { Text = t, AutoSize = true, Font = UiKit.Small, ForeColor = UiKit.Muted, Margin = UiKit.Pd(2, 0, 2, 2) };
        }

        private TextBox Box(int maxLen)
        {
            var t = new TextBox { Dock = DockStyle.Fill, MaxLength = maxLen, Margin = UiKit.Pd(2) };
            t.BorderStyle = BorderStyle.FixedSingle;
            // Validates when a box loses focus. While typing, the form is revalidated only if this
            // box is currently marked, so an error clears as soon as it is fixed and untouched
            // boxes are not flagged mid-entry.
            t.Leave += delegate { CheckRows(false); };
            t.TextChanged += delegate { if (t.BackColor == ErrorBack) CheckRows(false); };
            return t;
        }

        /// <summary>
        /// All radio buttons share _table as their container, so WinForms makes them mutually
        /// exclusive: checking one unchecks the others.
        /// </summary>
        private Row AddRow(Vet v)
        {
            var r = new Row
            {
                Default = new RadioButton { AutoSize = true, Anchor = AnchorStyles.None, Margin = UiKit.Pd(0, 4, 0, 0), TabStop = true },
                First = Box(255),
                Last = Box(255),
                Ordinal = Box(8),
                Email = Box(255),
                Trash = new Button
                {
                    Text = UiKit.IconText("\uE74D", "✕"), Font = UiKit.IconFont(10.0f), FlatStyle = FlatStyle.Flat, ForeColor = UiKit.Muted,
                    BackColor = Color.White, Size = UiKit.Sz(32, 28), Margin = UiKit.Pd(4, 2, 0, 2), Cursor = Cursors.Hand, TabStop = false
                }
            };
            r.Trash.FlatAppearance.BorderSize = 0;
            r.Trash.FlatAppearance.MouseOverBackColor = ErrorBack;
            r.Trash.MouseEnter += delegate { r.Trash.ForeColor = UiKit.Bad; };
            r.Trash.MouseLeave += delegate { r.Trash.ForeColor = UiKit.Muted; };
            _tip.SetToolTip(r.Trash, "Retirer ce vétérinaire");
            _tip.SetToolTip(r.Default, "Vétérinaire proposé par défaut à chaque envoi");
            r.First.Text = v.FirstName ?? "";
            r.Last.Text = v.LastName ?? "";
            r.Ordinal.Text = v.Ordinal ?? "";
            r.Email.Text = v.Email ?? "";
            // The handler captures this particular row, so the click removes it even after rows
            // are reordered by removals.
            r.Trash.Click += delegate { RemoveRow(r); };
            _rows.Add(r);
            // Each add rebuilds the whole table, so loading n vets rebuilds it n times.
            Rebuild();
            return r;
        }

        private void RemoveRow(Row r)
        {
            _rows.Remove(r);
            // Disposing the controls also removes them from the table. The editor then always
            // keeps at least one row.
            foreach (var c in r.All) c.Dispose();
            if (_rows.Count == 0) AddRow(new Vet());
            Rebuild();
            CheckRows(false);
        }

        private void Rebuild()
        {
            _table.SuspendLayout();
            // The header labels are made anew below, so the old ones are disposed; the row
            // controls are kept.
            foreach (var h in _table.Controls.OfType<Label>().ToList()) h.Dispose();
            // Clear detaches the row controls without disposing them, and they are added back
            // below.
            _table.Controls.Clear();
            _table.RowStyles.Clear();
            int n = _rows.Count;
            // The extra row holds the header, so vet i goes in table row i + 1.
            _table.RowCount = n + 1;
            _table.Controls.Add(HeaderLabel("Par défaut"), 0, 0);
            _table.Controls.Add(HeaderLabel("Prénom"), 1, 0);
            _table.Controls.Add(HeaderLabel("Nom"), 2, 0);
            _table.Controls.Add(HeaderLabel("N° ordinal"), 3, 0);
            _table.Controls.Add(HeaderLabel("E-mail"), 4, 0);
            for (int i = 0; i < n; i++)
            {
                var r = _rows[i];
                _table.Controls.Add(r.Default, 0, i + 1);
                _table.Controls.Add(r.First, 1, i + 1);
                _table.Controls.Add(r.Last, 2, i + 1);
                _table.Controls.Add(r.Ordinal, 3, i + 1);
                _table.Controls.Add(r.Email, 4, i + 1);
                _table.Controls.Add(r.Trash, 5, i + 1);
            }
            // A single row is always the default. With several rows, the existing radio state is
            // left unchanged.
            if (n == 1) _rows[0].Default.Checked = true;
            _table.ResumeLayout();
        }

        /// <summary>Remplace les vétérinaires (configuration chargée ou publiée).</summary>
        public void LoadVets(List<Vet> vets, int defaultIndex)
        {
            // Disposes every control of the old rows before the list is cleared.
            foreach (var r2 in _rows.ToList()) foreach (var c in r2.All) c.Dispose();
            _rows.Clear();
            foreach (var v in vets ?? new List<Vet>()) AddRow(v);
            if (_rows.Count == 0) AddRow(new Vet());
            // The first AddRow's Rebuild checks row 0 while it is alone, so an out-of-range index
            // with several vets leaves the first row checked. A valid index checks its own row,
            // which unchecks row 0 through the radio grouping.
            if (defaultIndex >= 0 && defaultIndex < _rows.Count) _rows[defaultIndex].Default.Checked = true;
            else if (_rows.Count == 1) _rows[0].Default.Checked = true;
            CheckRows(false);
        }

        /// <summary>
        /// Clears or sets the red background and the tooltip. Line numbers count from 1 and include
        /// empty rows.
        /// </summary>
        private void Mark(TextBox t, string error, List<string> errors, int line)
        {
            t.BackColor = error == null ? Color.White : ErrorBack;
            _tip.SetToolTip(t, error ?? "");
            if (error != null) errors.Add("Ligne " + line + " : " + error);
        }

        /// <summary>
        /// Valide toutes les lignes : les lignes entièrement
        /// vides sont ignorées. <paramref name="complete"/> exige aussi qu'il reste au
        /// moins un vétérinaire — à la validation de la feuille, pas en simple saisie.
        /// </summary>
        public List<string> CheckRows(bool complete)
        {
            var errors = new List<string>();
            var seen = new Dictionary<string, int>();
            int line = 0;
            foreach (var r in _rows)
            {
                line++;
                if (r.Empty)
                {
                    foreach (var t in new TextBox[] { r.First, r.Last, r.Ordinal, r.Email }) Mark(t, null, errors, line);
                    continue;
                }
                Mark(r.First, r.First.Text.Trim().Length == 0 ? "prénom manquant" : null, errors, line);
                Mark(r.Last, r.Last.Text.Trim().Length == 0 ? "nom manquant" : null, errors, line);
                // Spaces are removed before any check, so "12 345" is checked as "12345".
                string ord = r.Ordinal.Text.Replace(" ", "").Trim();
                string oe = ord.Length == 0 ? "n° ordinal manquant" : (!OrdinalRx.IsMatch(ord) ? "n° ordinal : 3 à 8 chiffres, sans zéro au début" : null);
                int dup;
                if (oe == null && seen.TryGetValue(ord, out dup)) oe = "n° ordinal déjà saisi ligne " + dup;
                if (oe == null) seen[ord] = line;
                Mark(r.Ordinal, oe, errors, line);
                string em = r.Email.Text.Trim();
                Mark(r.Email, em.Length == 0 ? "e-mail manquant" : (!EmailRx.IsMatch(em) ? "e-mail au format nom@domaine.fr attendu" : null), errors, line);
            }
            // Only with complete set, a form whose rows are all empty is an error.
            if (complete && _rows.All(r => r.Empty)) errors.Add("Ajoutez au moins un vétérinaire (prénom, nom, n° ordinal, e-mail).");
            // At most five messages are shown, plus an ellipsis when there are more. The full list
            // is still returned.
            _errors.Text = string.Join("\n", errors.Take(5)) + (errors.Count > 5 ? "\n…" : "");
            _errors.Visible = errors.Count > 0;
            return errors;
        }

        /// <summary>Vétérinaires saisis (lignes vides ignorées) et index du vétérinaire par défaut (-1 si aucun).</summary>
        public List<Vet> Read(out int defaultIndex)
        {
            var list = new List<Vet>();
            defaultIndex = -1;
            foreach (var r in _rows)
            {
                if (r.Empty) continue;
                // The index counts only non-empty rows. For example, if row 0 is empty and row 1
                // is checked, defaultIndex is 0. A checked empty row leaves it at -1.
                if (r.Default.Checked) defaultIndex = list.Count;
                // The ordinal is normalized the same way CheckRows normalizes it before
                // validating.
                list.Add(new Vet
                {
                    FirstName = r.First.Text.Trim(),
                    LastName = r.Last.Text.Trim(),
                    Ordinal = r.Ordinal.Text.Replace(" ", "").Trim(),
                    Email = r.Email.Text.Trim()
                });
            }
            return list;
        }
    }
}
