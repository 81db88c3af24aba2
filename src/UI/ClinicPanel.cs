/*
 * Shows the clinic's connected devices in a two-column table: per device, its name, type and dates
 * on the left and a disconnect button on the right. Reload fetches the list from the relay with
 * the stored Connection and rebuilds the whole table. A generation counter discards results of
 * older reloads that finish late. Disconnecting another device calls the relay and then reloads.
 * The button on this device's own row only raises SelfDisconnectRequested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using PriviLin.Core;

namespace PriviLin.UI
{
    /// Postes connectés de la clinique, lus sur le relais, avec la déconnexion de chacun.
    public class ClinicPanel : FlowLayoutPanel
    {
        readonly Connection _service;
        /// <summary>
        /// Incremented by each Reload. For example, if reload 1 is slow and reload 2 finishes
        /// first, reload 1 finds 1 ≠ 2 after its await and leaves the table alone.
        /// </summary>
        int _gen;
        /// <summary>
        /// Raised by this device's own button; the settings window asks, then the tray disconnects
        /// it on the relay and locally.
        /// </summary>
        public event Action? SelfDisconnectRequested;
        readonly TableLayoutPanel _table = new TableLayoutPanel
        {
            ColumnCount = 2, AutoSize = true, Padding = UiKit.Pd(0, 2, 0, 4), Margin = Padding.Empty,
        };

        public ClinicPanel(Connection service, int width)
        {
            _service = service;
            AutoSize = true;
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            BackColor = Color.White;
            Font = UiKit.Base;
            Padding = Padding.Empty;
            Margin = UiKit.Pd(0, 4, 0, 0);
            // The minimum width keeps the table as wide as the panel, so the percent column
            // stretches and buttons line up on the right.
            _table.MinimumSize = new Size(width, 0);
            // Column 0 takes all remaining width, and column 1 sizes to its button.
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Controls.Add(UiKit.SectionLabel("Postes connectés"));
            Controls.Add(_table);
        }

        public async Task Reload()
        {
            // As in IntegrationPanel, a newer reload makes an older one drop its result.
            int gen = ++_gen;
            List<AppareilDto>? devices = null;
            string? error = null;
            // On any failure devices stays null, which selects the error row below.
            try { using (var api = new RelayClient(_service)) devices = await api.Devices(); }
            catch (Exception ex)
            {
                // Only the first line is shown, which drops the bullet lines that Send appends.
                // The log keeps every line, joined by spaces.
                error = ex.Message.Split('\n')[0];
                Log.Write("Postes connectés illisibles : " + ex.Message.Replace("\n", " "));
            }
            // Checked after the await, because the panel may have closed or a newer reload may
            // have started meanwhile.
            if (IsDisposed || gen != _gen) return;
            _table.SuspendLayout();
            // Each old control is removed and disposed one at a time; Controls.Clear alone would
            // leave them undisposed.
            while (_table.Controls.Count > 0) { var c = _table.Controls[0]; _table.Controls.Remove(c); c.Dispose(); }
            _table.RowStyles.Clear();
            // On failure, a single error row with no button takes row 0, and the loop below then
            // runs over an empty list.
            if (devices == null)
                AddRow(0, new Label { Text = "Liste des postes indisponible : " + error, AutoSize = true, ForeColor = UiKit.Bad, MaximumSize = UiKit.Sz(440, 0) }, null);
            int row = 0;
            foreach (var d in devices ?? new List<AppareilDto>())
            {
                var text = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = UiKit.Pd(0, 6, 0, 0) };
                text.Controls.Add(new Label { Text = (d.Nom ?? "poste sans nom") + (d.Moi ? " (ce poste)" : ""), AutoSize = true, Font = UiKit.Bold, Margin = Padding.Empty });
                text.Controls.Add(new Label
                {
                    Text = d.TypeLabel + " · activé le " + Day(d.ActiveLe) + " · vu le " + Day(d.VuLe),
                    AutoSize = true, ForeColor = UiKit.Muted, Font = UiKit.Small, Margin = Padding.Empty
                });
                var action = UiKit.SecondaryButton(d.Moi ? "Déconnecter ce poste" : "Déconnecter");
                // The lambda captures d, so each button acts on its own device.
                action.Click += async (_, _) =>
                {
                    // For this device's own row, no question is asked and no relay call is made
                    // here.
                    if (d.Moi) { SelfDisconnectRequested?.Invoke(); return; }
                    if (UiKit.Message(FindForm(), "Déconnecter le poste « " + d.Nom + " » de la clinique ?\n\nPour s'en servir à nouveau, il faudra y saisir le code établissement.",
                        MessageBoxIcon.Question, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                    try
                    {
                        using (var api = new RelayClient(_service)) await api.DisconnectDevice(d.Id);
                        Log.Write("Poste « " + d.Nom + " » déconnecté depuis ce poste");
                    }
                    catch (Exception ex)
                    {
                        // A failed disconnection is reported, and the reload below still runs.
                        UiKit.Message(FindForm(), "Le poste « " + d.Nom + " » n'a pas pu être déconnecté :\n" + ex.Message, MessageBoxIcon.Warning, MessageBoxButtons.OK);
                    }
                    // Runs after success or failure alike, so the table always shows what the
                    // relay now lists.
                    await Reload();
                };
                AddRow(row++, text, action);
            }
            _table.ResumeLayout();
        }

        void AddRow(int row, Control text, Control? action)
        {
            _table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _table.Controls.Add(text, 0, row);
            // A row without an action, such as the error row, fills only column 0.
            if (action != null) { action.Margin = UiKit.Pd(4, 6, 0, 1); _table.Controls.Add(action, 1, row); }
        }

        /// <summary>Une date du relais au jour près ; "-" quand il n'en donne pas.</summary>
        static string Day(string iso)
        {
            // RoundtripKind keeps a trailing Z as UTC, so the time is converted to local before
            // the day is taken; a UTC time late in the evening can therefore show the next local
            // day. A null or unparsable value gives "-".
            return DateTime.TryParse(iso ?? "", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d)
                ? (d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d).ToString("dd/MM/yyyy") : "-";
        }
    }
}
