using System.Windows.Forms;
using static PriviLin.UI.UiKit;

namespace PriviLin.UI
{
    /// <summary>
    /// Une petite fenêtre de progression, visible même avec l'icône masquée dans la barre des tâches.
    /// </summary>
    public class ProgressForm : Form
    {
        /// <summary>
        /// Fixed bounds, not AutoSize, so a long message wraps inside the 400-pixel area rather
        /// than widening the window.
        /// </summary>
        private readonly Label _label = new(){ AutoSize = false };

        public ProgressForm(string text)
        {
            StyleForm(this, "Privilin", 440, 84);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // No control box: the window cannot be closed by the user and must be closed by its
            // owner.
            ControlBox = false;
            TopMost = true;
            _label.Bounds = Rc(20, 22, 400, 44);
            _label.Text = text;
            Controls.Add(_label);
        }

        public void SetText(string text)
        {
            // Checked because progress updates may arrive after the window has been closed.
            if (!IsDisposed) _label.Text = text;
        }
    }
}
