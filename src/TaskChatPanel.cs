/*
 * Shows the chat for one card on one board and sends new messages and edits through
 * MainForm.Execute. The card is looked up again in main.State on each StateUpdated event. The
 * bubble list is rebuilt only when the messages or display names change. Typing "@" opens a
 * suggestion list of members, and choosing one writes "@Name " into the text. Mentions are taken
 * from the text when it is sent. The optional cache and save delegates are passed on to each
 * ChatBubble.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TaskFlow
{
    public class TaskChatPanel : RoundPanel
    {
        public static readonly Color Paper = Color.FromArgb(241, 242, 241);
        private readonly MainForm main;
        private readonly string boardId;
        private readonly string cardId;
        private readonly FlowLayoutPanel messages;
        private readonly TextBox input;
        private readonly Button send;
        private readonly ListBox suggestions;
        /// <summary>
        /// inserting stays true while InsertMention rewrites the input, so the TextChanged that
        /// this causes does not rerun Suggest and reopen the list.
        /// </summary>
        private readonly Panel composer; private bool inserting;
        /// <summary>
        /// Fingerprint of the last rendered state, compared in RefreshMessages.
        /// </summary>
        private string signature = "";

        public TaskChatPanel(MainForm owner, string board, string card, Func<SharedFile, Task<string>> cacheFile = null, Func<SharedFile, IProgress<int>, Task> saveFile = null)
        {
            cache = cacheFile; save = saveFile;
            main = owner; boardId = board; cardId = card;
            Dock = DockStyle.Fill; Surface = Paper; Radius = 18; Padding = new Padding(16, 10, 16, 14); AccessibleName = "Tapşırıq çatı";

            Label title = Theme.Label("Komanda çatı", 2, 8, 300, 28, 12f, FontStyle.Bold);
            Panel header = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Paper };
            header.Controls.Add(title); Controls.Add(header);

            composer = new Panel { Dock = DockStyle.Bottom, Height = 128, BackColor = Paper };
            Controls.Add(composer);
            InputField field = new InputField(0, 6, 330, 68, "", true) { Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right }; field.Surface = Color.White;
            field.Input.BackColor = Color.White;
            input = field.Input; input.AccessibleName = "Çat mesajı"; input.MaxLength = 5000;
            composer.Controls.Add(field);
            send = Theme.Btn("Göndər", async delegate
            {
                // The button is disabled while the request is awaited, which blocks a second send.
                // The input is cleared only after a successful send, so on failure the text stays
                // for another try.
                string text = input.Text.Trim(); if (text.Length == 0) return; send.Enabled = false; try { await main.Execute(new Request { Op = "chat", BoardId = boardId, Target = cardId, Text = text, Mentions = Mentions(text, main.State) }); input.Clear(); suggestions.Hide(); } catch (Exception exception) { Theme.Error(exception); } finally { if (!IsDisposed) send.Enabled = true; }
            }, true);
            send.SetBounds(220, 84, 110, 36); send.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            composer.Controls.Add(send);
            Label hint = Theme.Label("@ əməkdaş · Ctrl+Enter göndər", 2, 88, 210, 30, 8f);
            hint.ForeColor = Theme.Muted; composer.Controls.Add(hint);

            // BringToFront docks this Fill panel last, so it takes only the space left between the
            // header and the composer.
            messages = new SmoothFlow { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(0, 4, 4, 10), BackColor = Paper };
            Controls.Add(messages); messages.BringToFront();

            suggestions = new ListBox { Visible = false, Height = 138, Width = 300, Font = Theme.Font(10f), DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 30, BorderStyle = BorderStyle.FixedSingle, AccessibleName = "İşarələnəcək əməkdaşlar" };
            suggestions.DrawItem += delegate(object sender, DrawItemEventArgs e) { if (e.Index < 0) return; e.DrawBackground(); UiText.Draw(e.Graphics, suggestions.Items[e.Index].ToString(), suggestions.Font, e.Bounds, e.ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding); };
            Controls.Add(suggestions); suggestions.BringToFront();
            suggestions.MouseClick += delegate { InsertMention(); };
            input.TextChanged += delegate { Suggest(); };
            // KeyUp reruns Suggest after caret moves such as Left or Home. Arrow keys used to move
            // through the visible list are skipped, because Suggest would reset the selection to
            // the first item.
            input.KeyUp += delegate(object sender, KeyEventArgs e) { if (!(suggestions.Visible && (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down))) Suggest(); };
            input.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // The index is clamped, so Up on the first item and Down on the last item change
                // nothing. Suppressing the key keeps the caret still.
                if (suggestions.Visible && (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)) { suggestions.SelectedIndex = Math.Max(0, Math.Min(suggestions.Items.Count - 1, suggestions.SelectedIndex + (e.KeyCode == Keys.Down ? 1 : -1))); e.SuppressKeyPress = true; return; }
                // This check comes before the Ctrl+Enter check, so while the list is open,
                // Ctrl+Enter inserts a mention and does not send.
                if (suggestions.Visible && (e.KeyCode == Keys.Return || e.KeyCode == Keys.Tab)) { InsertMention(); e.SuppressKeyPress = true; return; }
                if (e.KeyCode == Keys.Escape) { suggestions.Hide(); return; }
                if (e.Control && e.KeyCode == Keys.Return) { send.PerformClick(); e.SuppressKeyPress = true; }
            };
            // The send button sits 110 px from the right edge but never left of 120. The
            // suggestion list floats just above the composer, at least 64 px from the top, and is
            // at least 200 px wide.
            Resize += delegate { field.Width = composer.ClientSize.Width; send.Left = Math.Max(120, composer.ClientSize.Width - 110); hint.Width = Math.Max(110, send.Left - 8); suggestions.SetBounds(16, Math.Max(64, composer.Top - 130), Math.Max(200, Width - 32), 138); FitMessages(); };
            messages.Resize += delegate { FitMessages(); };
            main.StateUpdated += RefreshMessages;
            // Unsubscribing on dispose stops main from keeping and calling a disposed panel.
            Disposed += delegate { main.StateUpdated -= RefreshMessages; };
            RefreshMessages();
        }

        private Card Current()
        {
            // Returns null when either the board or the card is no longer in the state.
            // RefreshMessages then leaves the display unchanged.
            return main.State.Boards.Where(x => x.Id == boardId).SelectMany(x => x.Cards).FirstOrDefault(x => x.Id == cardId);
        }

        public static List<string> Mentions(string text, Workspace state)
        {
            // A member counts as mentioned when "@" plus their display name appears anywhere in
            // the text, ignoring case. There is no word boundary, so "@Anna" also mentions a
            // member named "Ann".
            return state.Members.Where(id => text.IndexOf("@" + People.Name(id), StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
        }

        private void Suggest()
        {
            if (inserting) return;
            // Only text before the caret is checked. The "@" must start the text or follow
            // whitespace, and the query may contain spaces but not "@" or line breaks. For "hi
            // @jo", the query is "jo". A bare "@" gives an empty query that matches every member.
            // A query over 80 characters hides the list.
            string prefix = input.Text.Substring(0, input.SelectionStart); Match match = Regex.Match(prefix, @"(?:^|\s)@([^@\r\n]*)$"); if (!match.Success || match.Groups[1].Length > 80) { suggestions.Hide(); return; }
            string query = match.Groups[1].Value; string[] people = main.State.Members.Where(id => People.Name(id).IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0).ToArray(); suggestions.Items.Clear(); foreach (string id in people) suggestions.Items.Add(new MemberChoice { Id = id }); suggestions.Visible = people.Length > 0; if (suggestions.Visible) { suggestions.SelectedIndex = 0; suggestions.BringToFront(); }
        }

        private void InsertMention()
        {
            MemberChoice selected = suggestions.SelectedItem as MemberChoice; if (selected == null) return;
            // The match is the last "@" before the caret. With "hi @jo" and the caret at 6,
            // characters 3 to 5 are replaced by "@Name " and the caret ends after the space.
            int cursor = input.SelectionStart; string prefix = input.Text.Substring(0, cursor); Match match = Regex.Match(prefix, @"@[^@\r\n]*$"); if (!match.Success) return;
            inserting = true; try { input.Select(match.Index, cursor - match.Index); input.SelectedText = "@" + People.Name(selected.Id) + " "; suggestions.Hide(); input.Focus(); } finally { inserting = false; }
        }

        private readonly Func<SharedFile, Task<string>> cache;
        private readonly Func<SharedFile, IProgress<int>, Task> save;

        public void RefreshMessages()
        {
            if (IsDisposed || main.State == null) return; Card card = Current(); if (card == null) return;
            List<ChatMessage> messageList = card.Messages ?? new List<ChatMessage>();
            // The fingerprint joins each message's id and version with every profile's display
            // name. An update that changes neither is skipped. A renamed member rebuilds the list
            // so the bubbles show the new name.
            string next = string.Join(";", messageList.Select(x => x.Id + ":" + x.Version)) + "|" + string.Join(";", main.State.Profiles.Select(x => x.DisplayName)); if (next == signature) return; signature = next;
            // The view counts as at the bottom when it is within 45 px of the end, or when it is
            // empty. Otherwise the old offset is restored after the rebuild.
            int previousOffset = -messages.AutoScrollPosition.Y; bool atBottom = messages.Controls.Count == 0 || previousOffset + messages.ClientSize.Height >= messages.DisplayRectangle.Height - 45;
            messages.SuspendLayout();
            // The controls are copied to an array first, because disposing a control removes it
            // from the collection being iterated.
            foreach (Control control in messages.Controls.Cast<Control>().ToArray()) control.Dispose();
            if (messageList.Count == 0)
            {
                Label empty = Theme.Label("Söhbətə başlayın. @ yazaraq əməkdaşı işarələyin.", 2, 10, 320, 48, 10f); empty.ForeColor = Theme.Muted; messages.Controls.Add(empty);
            }
            foreach (ChatMessage m in messageList)
            {
                SharedFile file = (card.Files ?? new List<SharedFile>()).FirstOrDefault(x => x.Id == m.FileId);
                ChatBubble bubble = new ChatBubble(m, file, main.Identity, delegate { main.ShowMemberProfile(m.Author); }, async delegate
                {
                    // Revision sends the version the message had when this bubble was built.
                    // Mentions are worked out again from the edited text.
                    using (MessageEditForm form = new MessageEditForm(m.Text)) if (form.ShowDialog(FindForm()) == DialogResult.OK) { try { await main.Execute(new Request { Op = "editChat", BoardId = boardId, Target = cardId, Extra = m.Id, Revision = m.Version, Text = form.Value, Mentions = Mentions(form.Value, main.State) }); } catch (Exception exception) { Theme.Error(exception); } }
                }, cache, save);
                messages.Controls.Add(bubble);
            }
            FitMessages();
            messages.ResumeLayout(); if (atBottom && messages.Controls.Count > 0) messages.ScrollControlIntoView(messages.Controls[messages.Controls.Count - 1]); else messages.AutoScrollPosition = new Point(0, previousOffset);
        }

        private void FitMessages()
        {
            // Bubbles get the panel width minus its horizontal padding and 18 px, but never less
            // than 240. A 500 px panel with 4 px of padding gives 478.
            int width = Math.Max(240, messages.Width - messages.Padding.Horizontal - 18);
            foreach (Control control in messages.Controls) if (control.Width != width) control.Width = width;
        }
    }
}
