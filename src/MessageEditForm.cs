/*
 * Modal editor for a message text capped at 5000 characters. After an OK result, Value holds the
 * trimmed text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TaskFlow
{
    public class MessageEditForm : Form
    {
        private readonly TextBox input;
        public string Value { get { return input.Text.Trim(); } }
        public MessageEditForm(string text)
        {
            Text = "Mesajı dəyiş"; ClientSize = new Size(520, 330); Font = Theme.Font(10);
            BackColor = Theme.Bg; Icon = Art.AppIcon; StartPosition = FormStartPosition.CenterParent;
            var field = new InputField(24, 24, 472, 204, text, true);
            input = field.Input; input.MaxLength = 5000; Controls.Add(field);
            // Saving with blank or whitespace-only text does nothing, so an OK result from this
            // form comes with a non-empty Value.
            var save = Theme.Btn("Yadda saxla", () => { if (Value.Length > 0) { DialogResult = DialogResult.OK; Close(); } }, true);
            save.SetBounds(316, 256, 180, 42); Controls.Add(save);
            var cancel = Theme.Btn("Ləğv et", () => Close(), false); cancel.SetBounds(24, 256, 120, 42); Controls.Add(cancel);
        }
    }
}
