/*
 * Builds a rounded card for one note: a recipient name, a due text with an edited marker, the note
 * text, and an author button that runs the supplied open action. Fit lays the card out again on
 * every resize, and the card's height follows from the wrapped note text. MemberChoice wraps a
 * member id for list controls.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TaskFlow
{
    public class NoteCard : RoundPanel
    {
        private readonly Note note;
        private readonly Label recipient;
        private readonly Label text;
        private readonly Label when;
        private readonly Button author;
        /// <summary>
        /// The button label adds an extra marker only when the note's author equals the given
        /// identity. A recipient that is null or empty shows a team label instead of a name.
        /// </summary>
        public NoteCard(Note entry, string identity, Action open)
        {
            note = entry; Surface = Color.FromArgb(246, 247, 246); Border = Theme.Line; Radius = 10; Margin = new Padding(0, 0, 0, 6); Width = 600;
            string label = People.Name(entry.Author ?? "Əvvəlki qeyd") + (entry.Author == identity ? " · Dəyiş" : "");
            author = Theme.Btn(label, open, false); author.Font = Theme.Font(8f); author.Height = 26; author.BackColor = Color.White; author.AccessibleName = People.Name(entry.Author) + " şərhi"; Controls.Add(author);
            recipient = Theme.Label(string.IsNullOrEmpty(entry.Recipient) ? "Komanda" : People.Name(entry.Recipient), 12, 8, 200, 24, 10f, FontStyle.Bold); Controls.Add(recipient);
            when = Theme.Label(entry.Due + (string.IsNullOrEmpty(entry.EditedAt) ? "" : " · redaktə edilib"), 0, 10, 160, 20, 8f); when.ForeColor = Theme.Muted; Controls.Add(when);
            text = Theme.Label(entry.Text, 12, 38, 540, 22); Controls.Add(text);
            Resize += delegate { Fit(); };
            Fit();
        }
        private void Fit()
        {
            // The author button is 110 to 190 px wide. A 60 px caption plus 28 gives 88, which is
            // raised to 110, so on a 600 px card it starts at 482. The recipient width shrinks to
            // leave 20 px before the button. The due label fills the gap between them. The card's
            // height is the note text's bottom plus 10.
            if (text == null) return; int authorWidth = Math.Min(190, Math.Max(110, TextRenderer.MeasureText(author.Text, author.Font).Width + 28)); author.SetBounds(Width - authorWidth - 8, 6, authorWidth, 26); int nameWidth = TextRenderer.MeasureText(recipient.Text, recipient.Font).Width + 6; recipient.Width = Math.Max(40, Math.Min(nameWidth, author.Left - 20)); when.Left = recipient.Right + 6; when.Width = Math.Max(10, author.Left - when.Left - 6); text.Width = Math.Max(100, Width - 24); text.Height = Math.Max(22, text.GetPreferredSize(new Size(text.Width, 0)).Height); text.Top = 38; Height = text.Bottom + 10;
        }
    }

    /// <summary>
    /// ToString returns the display name, so a ListBox shows the name while the item keeps the id.
    /// </summary>
    public class MemberChoice { public string Id; public override string ToString() { return People.Name(Id); } }
}
