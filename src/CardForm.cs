/*
 * Edits one task card in a modal window. The window has a header with the title and lane chips,
 * and a scrolling body with due date, assignees, priority, employee notes and the team comment;
 * saved cards also get a progress list, a file area and a chat panel beside them. Field edits stay
 * in the controls until Save sends a single "save" request with a copy of the card and the queued
 * notes, while lane picks, edits to saved notes, deletes and file shares each call main.Execute at
 * once. Whenever main raises StateUpdated, the form reads the card again through Current() and
 * rebuilds each list only when a signature string of its data has changed. A Version of 0 marks an
 * unsaved card.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TaskFlow;

public class CardForm : Form
{
    /// <summary>
    /// original keeps the card as passed in and supplies its Id and Version to every request;
    /// pendingNotes collects notes added in this window, which are sent only as part of the save
    /// request.
    /// </summary>
    private readonly MainForm main; private readonly Board board; private Card original; private readonly List<Note> pendingNotes = new();
    /// <summary>
    /// Each *Sig string holds the signature of what its list last rendered; knownList is the lane
    /// id the form believes the card is in, and a save with no explicit target keeps it.
    /// </summary>
    private string notesSig = "", filesSig = "", workSig = "", knownList = "";
    private FlowLayoutPanel working = null!; private readonly Dictionary<string, StatusChip> chips = new();
    private TextBox title = null!, comment = null!;
    private MemberPicker assignee = null!;
    private ComboBox priority = null!; private ModernDatePicker due = null!;
    private FlowLayoutPanel body = null!, notes = null!, files = null!;
    private TaskChatPanel chat = null!;
    private Button upload = null!;
    private Label transfer = null!;
    /// <summary>
    /// One token source serves both cache fetches and user downloads, so closing the form cancels
    /// every transfer it started.
    /// </summary>
    private readonly CancellationTokenSource downloads = new();

    public CardForm(MainForm owner, Board b, Card c)
    {
        main = owner; board = b; original = Json.Copy(c); bool isNew = c.Version == 0;
        knownList = isNew ? Workflow.LaneFor(b, "todo").Id : c.ListId;
        KeyPreview = true;
        Text = isNew ? "Yeni tapşırıq • hum bal" : "Tapşırıq • " + c.Title;
        Font = Theme.Font(10); Icon = Art.AppIcon; BackColor = Color.White;
        StartPosition = FormStartPosition.CenterParent;
        // New cards get a narrow single-column window because they have no chat; the height is
        // capped at 800 or the screen's working height minus 65, whichever is smaller.
        ClientSize = new Size(isNew ? 700 : 1180, Math.Min(800, Screen.PrimaryScreen!.WorkingArea.Height - 65));
        MinimumSize = new Size(isNew ? 640 : 980, 620);

        // The footer is docked on the form and its buttons are repositioned
        // whenever its size changes.
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 68, BackColor = Color.White };
        Controls.Add(footer);
        var save = Theme.Btn("Yadda saxla", async () => await Save(), true); save.Size = new Size(150, 40);
        footer.Controls.Add(save);
        var close = Theme.Btn("Bağla", () => Close()); close.Size = new Size(100, 40);
        // Making Close the CancelButton lets Escape dismiss the form without saving.
        footer.Controls.Add(close); CancelButton = close;
        Button? del = null;
        if (!isNew)
        {
            del = Theme.Btn("Sil", async () => {
                if (MessageBox.Show(this, "Bu tapşırıq silinsin?", "hum bal", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    try { await main.Execute(new Request { Op = "delete", BoardId = board.Id, Target = original.Id, Revision = Current().Version }); Close(); } catch (Exception ex) { Theme.Error(ex); }
            }); del.Size = new Size(90, 40);
            del.ForeColor = Theme.Pink; del.BackColor = Color.White;
            del.FlatAppearance.BorderSize = 0;
            footer.Controls.Add(del);
        }
        // Save sits 24 px from the right edge, Close 10 px to its left, Delete at the left; for a
        // 700 px footer, save.Left = 700-150-24 = 526 and close.Left = 526-100-10 = 416.
        void placeFooter()
        {
            save.Location = new Point(footer.ClientSize.Width - save.Width - 24, 14);
            close.Location = new Point(save.Left - close.Width - 10, 14);
            if (del != null) del.Location = new Point(20, 14);
        }
        // Called once now as well, because the buttons need a position before the first resize
        // happens.
        footer.Resize += (_, _) => placeFooter(); placeFooter();

        Control columns;
        if (!isNew)
        {
            var split = new SplitContainer { Dock = DockStyle.Fill, SplitterWidth = 6, Size = new Size(ClientSize.Width, ClientSize.Height), BackColor = Color.White, Panel1MinSize = 460, Panel2MinSize = 330 };
            // WinForms docks controls from the back of the z-order forward, so bringing the fill
            // control to the front docks it after the footer and it takes only the space above it.
            // The splitter starts at max(460, width-420), e.g. 760 for a 1180 px window.
            Controls.Add(split); split.BringToFront(); split.SplitterDistance = Math.Max(460, ClientSize.Width - 420);
            split.Panel1.BackColor = Color.White; split.Panel2.BackColor = Color.White;
            split.Panel2.Padding = new Padding(0, 14, 16, 6);
            columns = split.Panel1;
            // The chat receives CacheFile and Download, so its attachments share this form's cache
            // folder, download dialog and cancellation token.
            chat = new TaskChatPanel(main, b.Id, c.Id, CacheFile, Download);
            split.Panel2.Controls.Add(chat);
        }
        else
        {
            columns = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            Controls.Add(columns); columns.BringToFront();
        }

        var head = new Panel { Dock = DockStyle.Top, Height = 124, BackColor = Color.White }; columns.Controls.Add(head);

        var titleLayout = new TitleField(24, 20, Math.Max(400, columns.Width - 48), 50, c.Title);
        titleLayout.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        title = titleLayout.Input; title.AccessibleName = "Tapşırığın başlığı";
        // The cue banner is added only after the text box has a handle, and only for new cards.
        title.Font = Theme.Font(16, FontStyle.Bold); if (isNew) title.HandleCreated += (_, _) => Art.Cue(title, "Tapşırığın başlığı");
        // The divider under the header is inset 24 px on both sides to match the content margins.
        head.Controls.Add(titleLayout); head.Paint += (_, e) => { using var pen = new Pen(UiAppearance.Border(Theme.Line)); e.Graphics.DrawLine(pen, 24, head.Height - 1, head.Width - 24, head.Height - 1); };
        int chipX = 24;
        void addChip(string text, string role, Color dot)
        {
            // Show only lanes that exist on this board.
            if (!b.Lists.Any(x => x.Kind == role)) return;
            // Clicking the chip that is already active sends nothing.
            var chip = new StatusChip(text, dot, async () => { if (!chips[role].Active) await Pick(role); }) { Location = new Point(chipX, 80), AccessibleName = text };
            // chipX moves right by each chip's width plus an 8 px gap, so chips for lanes the
            // board lacks leave no hole.
            chipX += chip.Width + 8; chips[role] = chip; head.Controls.Add(chip);
        }
        addChip("Görüləcək", "todo", RoleInfo.DotColor("todo"));
        if (!isNew) { addChip("İcradadır", "doing", RoleInfo.DotColor("doing")); addChip("Yoxlamada", "review", RoleInfo.DotColor("review")); addChip("Gözləmədə", "waiting", RoleInfo.DotColor("waiting")); addChip("Tamamlandı", "done", RoleInfo.DotColor("done")); }
        RefreshChips();

        body = new SmoothFlow { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(24, 6, 20, 20), AutoScrollMargin = new Size(0, 36), BackColor = Color.White };
        columns.Controls.Add(body); body.BringToFront();
        Label header(string text)
        {
            var l = Theme.Label(text, 0, 0, 600, 24, 8.5f, FontStyle.Bold);
            l.ForeColor = Theme.Muted; l.Margin = new Padding(3, 0, 3, 4);
            return l;
        }

        // Compact metadata uses three equal columns; long labels truncate
        // with an ellipsis.
        var meta = new TableLayoutPanel { Height = 74, ColumnCount = 3, RowCount = 2, Margin = new Padding(0, 0, 0, 6) };
        for (int i = 0; i < 3; i++) meta.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
        meta.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        meta.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        meta.Controls.Add(Theme.Label("Son tarix", 0, 0, 180, 24, 8.5f, FontStyle.Bold), 0, 0);
        meta.Controls.Add(Theme.Label("Məsul şəxslər", 0, 0, 200, 24, 8.5f, FontStyle.Bold), 1, 0);
        meta.Controls.Add(Theme.Label("Prioritet", 0, 0, 180, 24, 8.5f, FontStyle.Bold), 2, 0);
        due = new ModernDatePicker { Dock = DockStyle.Top, Height = 38, Margin = new Padding(0, 0, 10, 0) };
        // An empty or unparseable due string leaves the date picker cleared rather than failing.
        if (DateTime.TryParse(c.Due, out var d)) due.Value = d; else due.Clear();
        meta.Controls.Add(due, 0, 1);
        // At this point the only labels in the table are the three column captions, so the styling
        // touches nothing else.
        foreach (Label l in meta.Controls.OfType<Label>()) { l.Dock = DockStyle.Fill; l.AutoEllipsis = true; l.ForeColor = Theme.Muted; }
        assignee = new MemberPicker(main.State.Members, Assignments.Names(c)) { Dock = DockStyle.Top, Height = 36, Margin = new Padding(0, 0, 10, 0) };
        meta.Controls.Add(assignee, 1, 1);
        // Employee notes already on this task show as summaries in the picker.
        foreach (var older in c.Comments.Where(NoteDisplay.IsEmployee))
            assignee.SetSummary(older.Recipient, NoteDisplay.Summary(older));
        // The picker's request to comment on a person opens AddNote, which queues the note
        // locally.
        assignee.CommentRequested += AddNote;
        priority = new ModernCombo { Dock = DockStyle.Top, Margin = Padding.Empty };
        priority.Items.AddRange(["Aşağı", "Normal", "Yüksək", "Təcili"]);
        priority.SelectedItem = c.Priority; meta.Controls.Add(priority, 2, 1);
        body.Controls.Add(meta);

        if (!isNew)
        {
            body.Controls.Add(new Divider());
            body.Controls.Add(header("İcra vəziyyəti"));
            working = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 0, 6) };
            body.Controls.Add(working);
        }

        body.Controls.Add(new Divider());
        body.Controls.Add(header("Əməkdaş şərhləri"));
        notes = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 0, 6) };
        body.Controls.Add(notes);

        body.Controls.Add(new Divider());
        body.Controls.Add(header("Komanda qeydi"));
        var commentLayout = new InputField(0, 0, 600, 90, c.TeamComment ?? "", multi: true);
        comment = commentLayout.Input;
        // The team comment is read-only when someone else wrote it; the author match ignores case,
        // and an empty author leaves it editable for anyone.
        comment.AccessibleName = "Komanda şərhi yazın"; comment.ReadOnly = !string.IsNullOrEmpty(c.TeamCommentAuthor) && !string.Equals(c.TeamCommentAuthor, main.Identity, StringComparison.OrdinalIgnoreCase);
        body.Controls.Add(commentLayout);
        new ExpandAction(commentLayout, this, "Komanda qeydi");
        // The hint stays empty when no one has written the comment yet, and it adds the
        // author-only notice only when the box is read-only.
        var commentHint = Theme.Label(string.IsNullOrEmpty(c.TeamCommentAuthor) ? "" : People.Name(c.TeamCommentAuthor) + " · " + c.TeamCommentAt + (comment.ReadOnly ? " · Yalnız müəllifi dəyişə bilər." : ""), 0, 0, 600, 24, 8, FontStyle.Regular);
        commentHint.ForeColor = Theme.Muted; body.Controls.Add(commentHint);

        if (!isNew)
        {
            body.Controls.Add(new Divider());
            body.Controls.Add(header("Fayllar"));
            var uploadPanel = new UploadZone { Text = isNew ? "Əvvəl tapşırığı yadda saxlayın" : "Fayl yüklə və ya bura sürüşdür", Height = 118, Enabled = !isNew, AllowDrop = true, Font = Theme.Font(9) };
            uploadPanel.Click += async (_, _) => await ShareFile();
            upload = uploadPanel;
            upload.DragEnter += (_, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
            // Only the first file of a multi-file drop is shared.
            upload.DragDrop += async (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] f && f.Length > 0) await ShareFile(f[0]); };
            body.Controls.Add(upload);
            // This label doubles as the status line for uploads and downloads.
            transfer = Theme.Label("Fayl sizin kompüterdə qalır, digər əməkdaş endirəndə onun kompüterinə köçürülür.", 0, 0, 600, 40, 8f, FontStyle.Regular);
            transfer.ForeColor = Theme.Muted; body.Controls.Add(transfer);
            files = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            body.Controls.Add(files);
        }

        // Full layout pass for the modal. Nested panels inherit the widest
        // child desired size, so every visible element must receive the
        // stable column width directly.
        Action fit = () =>
        {
            // For example, a body 760 px wide with 24+20 padding gives 760-44-24 = 692; the 350
            // floor keeps controls usable in a very narrow pane.
            int width = Math.Max(350, body.ClientSize.Width - body.Padding.Horizontal - 24);
            foreach (Control child in body.Controls) {
                // Pinning both minimum and maximum width stops auto-sizing flow panels from
                // growing to their widest child; a height of 0 leaves the height unconstrained.
                if (child is FlowLayoutPanel) { child.MinimumSize = new Size(width, 0); child.MaximumSize = new Size(width, 0); }
                child.Width = width;
            }
            titleLayout.Width = head.ClientSize.Width - 48;
            LayoutNoteWidths();
        };
        // Live resizes only invalidate; the full width pass also runs when the body itself
        // resizes, when the form is shown, and once dragging ends.
        body.Resize += (_, _) => { fit(); body.Invalidate(true); };
        Shown += (_, _) => fit();
        Resize += (_, _) =>
        {
            if (body != null) body.Invalidate(true);
            if (chat != null) chat.Invalidate(true);
        };
        ResizeEnd += (_, _) => { fit(); body.PerformLayout(); Refresh(); body.Refresh(); if (chat != null) chat.Refresh(); };
        main.StateUpdated += Updated;
        // Unsubscribing keeps state updates from reaching a closed form, and cancelling stops
        // downloads that would otherwise write status into disposed controls.
        FormClosed += (_, _) => { main.StateUpdated -= Updated; downloads.Cancel(); downloads.Dispose(); };
        RenderNotes(); RenderFiles(); RenderWorking();
    }

    /// <summary>
    /// Searches every board for the card's id and falls back to the original copy when it isn't
    /// found, for example for a card that was never saved.
    /// </summary>
    Card Current() => main.State.Boards.SelectMany(x => x.Cards).FirstOrDefault(x => x.Id == original.Id) ?? original;
    async Task Pick(string role)
    {
        // Unsaved cards have no lane to change, so picking a chip does nothing.
        if (original.Version == 0) return;
        // An assigned member's click records their personal progress, anyone else moves the card's
        // lane, and the chosen role travels in Extra. The chips themselves change only through
        // RefreshChips.
        try { await main.Execute(new() { Op = Assignments.Has(Current(), main.Identity) ? "progress" : "setlane", BoardId = board.Id, Target = original.Id, Extra = role }); }
        catch (Exception ex) { Theme.Error(ex); }
    }
    void RefreshChips()
    {
        // An assigned member sees their own progress; anyone else sees
        // the ordinary board status.
        var current = Current(); string role;
        if (original.Version > 0 && Assignments.Has(current, main.Identity))
        { role = Collaboration.RoleFor(current, main.Identity); if (role == "") role = "todo"; }
        else role = Workflow.RoleOf(board, knownList);
        foreach (var item in chips) item.Value.Active = item.Key == role;
    }
    void Updated()
    {
        if (IsDisposed) return;
        // Another employee can move this task.
        var current = Current();
        // Following the card's current lane means a later save leaves it where another person
        // moved it, instead of moving it back.
        if (original.Version > 0 && current != null && current.ListId != knownList) knownList = current.ListId;
        // Unsaved cards skip re-rendering since nothing on the server belongs to them yet.
        if (original.Version > 0) { RefreshChips(); RenderNotes(); RenderFiles(); RenderWorking(); }
    }
    void AddNote(string person)
    {
        using var form = new PersonCommentForm(person);
        if (form.ShowDialog(this) == DialogResult.OK)
        { pendingNotes.Add(new Note { Author = main.Identity, Recipient = person, Due = form.Due, Text = form.Comment }); assignee.SetSummary(person, form.Comment); RenderNotes(); }
        // The picker is reopened after the dialog's own message handling finishes, so it comes
        // back over the form.
        if (!IsDisposed) BeginInvoke(assignee.Reopen);
    }
    void RenderNotes()
    {
        // The signature covers id, version, text, due and author of every saved and pending note,
        // plus all profile display names, so renaming a profile also rebuilds the cards.
        string sig = string.Join("|", Current().Comments.Concat(pendingNotes).Select(x => x.Id + ":" + x.Version + ":" + x.Text + ":" + x.Due + ":" + x.Author)) + "#" + string.Join(";", main.State.Profiles.Select(x => x.DisplayName));
        if (sig == notesSig) return; notesSig = sig;
        notes.SuspendLayout();
        // The controls are copied to an array first because disposing a child removes it from the
        // collection being iterated.
        foreach (var old in notes.Controls.Cast<Control>().ToArray()) old.Dispose();
        var current = Current().Comments.Concat(pendingNotes).ToList();
        if (current.Count == 0) { var empty = Theme.Label("Məsul şəxslər → + ilə əməkdaşa şərh əlavə edin.", 0, 0, Math.Max(300, body.ClientSize.Width - 80), 28); empty.ForeColor = Theme.Muted; notes.Controls.Add(empty); }
        foreach (var entry in current)
        {
            var card = new NoteCard(entry, main.Identity, async () =>
            {
                if (!string.Equals(entry.Author, main.Identity, StringComparison.OrdinalIgnoreCase))
                { main.ShowMemberProfile(entry.Author); return; }
                using var form = new PersonCommentForm(entry.Recipient ?? "Komanda", entry);
                if (form.ShowDialog(this) != DialogResult.OK) return;
                if (pendingNotes.Contains(entry)) { entry.Text = form.Comment; entry.Due = form.Due; RenderNotes(); return; }
                try { await main.Execute(new() { Op = "editNote", BoardId = board.Id, Target = original.Id, Extra = entry.Id, Revision = entry.Version, Text = form.Comment, Due = form.Due }); }
                catch (Exception ex) { Theme.Error(ex); }
            });
            notes.Controls.Add(card);
        }
        LayoutNoteWidths(); notes.ResumeLayout(); body.PerformLayout();
    }
    void RenderWorking()
    {
        // The working panel exists only for saved cards, so it stays null for new ones.
        if (working == null) return; var card = Current(); var people = Assignments.Names(card);
        // Each assignee contributes name:role, so the list is rebuilt only when someone's progress
        // or a display name changes.
        string sig = string.Join("|", people.Select(x => x + ":" + Collaboration.RoleFor(card, x))) + "#" + string.Join(";", main.State.Profiles.Select(x => x.DisplayName));
        if (sig == workSig) return; workSig = sig; working.SuspendLayout();
        foreach (var old in working.Controls.Cast<Control>().ToArray()) old.Dispose();
        if (people.Count == 0) { var empty = Theme.Label("Məsul şəxs təyin edilməyib.", 0, 0, Math.Max(300, body.ClientSize.Width - 80), 24); empty.ForeColor = Theme.Muted; working.Controls.Add(empty); }
        foreach (var person in people) working.Controls.Add(new WorkLine(People.Name(person), Collaboration.RoleFor(card, person)));
        working.ResumeLayout(); LayoutNoteWidths(); body.PerformLayout();
    }
    void LayoutNoteWidths()
    {
        // Rows take the panel width minus 8, but never less than 300 px.
        if (working != null) foreach (Control child in working.Controls) child.Width = Math.Max(300, working.Width - 8);
        // When notes is null the method returns before sizing the file rows.
        if (notes == null) return;
        foreach (Control child in notes.Controls) child.Width = Math.Max(300, notes.Width - 8);
        if (files != null) foreach (Control child in files.Controls) child.Width = Math.Max(300, files.Width - 8);
    }
    void RenderFiles()
    {
        if (files == null) return;
        // File rows are keyed only by attachment id plus profile names, so a changed name or size
        // on the same id does not rebuild the list.
        string sig = string.Join("|", (Current().Files ?? new()).Select(x => x.Id)) + "#" + string.Join(";", main.State.Profiles.Select(x => x.DisplayName));
        if (sig == filesSig) return; filesSig = sig;
        foreach (var old in files.Controls.Cast<Control>().ToArray()) old.Dispose();
        foreach (var attachment in Current().Files ?? new())
        {
            bool own = string.Equals(attachment.Owner, main.Identity, StringComparison.OrdinalIgnoreCase);
            // Your own files reserve 170 px for both Download and Remove; others reserve 100 px
            // for Download alone.
            int buttonWidth = own ? 170 : 100;
            var row = new Panel { Height = 56, Width = Math.Max(350, files.Width - 8), Margin = new Padding(0, 2, 0, 2) };
            var name = Theme.Label(attachment.Name + "\n" + People.Name(attachment.Owner) + " · " + FormatSize(attachment.Size), 0, 4, row.Width - buttonWidth, 48, 9f, FontStyle.Regular);
            name.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; name.AutoEllipsis = true; row.Controls.Add(name);
            // For a 500 px row, Download starts at 500-(170-10) = 340 for your own file, leaving
            // room for Remove at 500-76 = 424; for someone else's file it starts at 500-90 = 410.
            var download = Theme.Btn("Endir", async () => await Download(attachment)); download.SetBounds(row.Width - (buttonWidth - 10), 8, 80, 34); download.Anchor = AnchorStyles.Top | AnchorStyles.Right; row.Controls.Add(download);
            if (own)
            {
                Action retract = async () =>
                {
                    if (MessageBox.Show(this, "Fayl yalnız bu siyahıdan silinəcək. Kompüterinizdəki fayl silinməyəcək.",
                        "Faylı siyahıdan sil", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                    // Removing sends only the attachment id; the confirmation says the file on
                    // this computer stays untouched.
                    try { await main.Execute(new() { Op = "removeFile", BoardId = board.Id, Target = original.Id, Extra = attachment.Id }); }
                    catch (Exception ex) { Theme.Error(ex); }
                };
                var remove = Theme.Btn("Sil", retract);
                remove.SetBounds(row.Width - 76, 8, 66, 34); remove.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                remove.ForeColor = Theme.Pink; remove.FlatAppearance.BorderSize = 0;
                remove.BackColor = Color.White;
                remove.AccessibleName = attachment.Name + " faylını siyahıdan sil";
                row.Controls.Add(remove);
            }
            files.Controls.Add(row);
        }
        body.PerformLayout();
    }
    /// <summary>
    /// Below 1024 bytes the size is shown in B, below 1048576 in KB, otherwise in MB, with up to
    /// two decimals; 1536 gives "1.5 KB" and 1048576 gives "1 MB", using the current culture's
    /// decimal separator.
    /// </summary>
    public static string FormatSize(long size) => size < 1048576 ? (size < 1024 ? size + " B" : (size / 1024.0).ToString("0.##") + " KB") : (size / 1048576.0).ToString("0.##") + " MB";
    async Task ShareFile(string? selected = null)
    {
        // Sharing needs the file service, which preview mode or a null Files does not provide.
        if (main.IsPreview || main.Files == null)
        {
            MessageBox.Show(this, "Fayl paylaşımı üçün tətbiqi normal rejimdə açın."); return;
        }
        // A click has no path and asks for one; a drop passes the dropped path and skips the
        // dialog.
        if (selected == null)
            using (var dialog = new OpenFileDialog { Title = "Paylaşılacaq faylı seçin" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                selected = dialog.FileName;
            }
        // The upload zone stays disabled until the share ends either way, so a second share can't
        // start meanwhile.
        upload.Enabled = false;
        try
        {
            transfer.Text = "Fayl hazırlanır...";
            // Preparing the file runs on the thread pool so the window stays responsive; the
            // metadata it returns is then attached through a shareFile request.
            var metadata = await Task.Run(() => main.Files.Share(selected));
            await main.Execute(new() { Op = "shareFile", BoardId = board.Id, Target = original.Id, File = metadata });
            transfer.Text = "Paylaşıldı · " + metadata.Name;
        }
        catch (Exception ex) { transfer.Text = "Paylaşılmadı"; Theme.Error(ex); }
        finally { if (!IsDisposed) upload.Enabled = true; }
    }
    async Task<string> CacheFile(SharedFile file)
    {
        // Cached copies live in a shared cache folder under the app data directory.
        string directory = Path.Combine(Program.DataDir, "cache");
        Directory.CreateDirectory(directory);
        // Files untouched for more than 14 days are pruned first; any error while pruning is
        // ignored so it never blocks the fetch.
        try { foreach (var old in Directory.GetFiles(directory)) if (DateTime.UtcNow - File.GetLastWriteTimeUtc(old) > TimeSpan.FromDays(14)) File.Delete(old); } catch { }
        string extension = Path.GetExtension(file.Name) ?? "";
        // The cache name is the file id plus its extension, and the extension is dropped when it
        // is longer than 10 characters or has characters invalid in a file name.
        if (extension.Length > 10 || extension.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) extension = "";
        string path = Path.Combine(directory, file.Id + extension);
        // A cached file is reused only when its length matches the advertised size; a partial or
        // different file is fetched again.
        if (File.Exists(path) && new FileInfo(path).Length == file.Size) return path;
        await FileFetch.Run(main, file, path, null, downloads.Token);
        return path;
    }
    /// <summary>
    /// extra lets a caller such as the chat panel receive the same percentage updates.
    /// </summary>
    async Task Download(SharedFile file, IProgress<int>? extra = null)
    {
        if (main.Files == null)
        {
            MessageBox.Show(this, "Fayl endirmə xidməti açıq deyil."); return;
        }
        using var dialog = new SaveFileDialog { FileName = file.Name, Title = "Faylı bu kompüterə endir", OverwritePrompt = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Progress<int> captures the UI synchronization context when created, so these callbacks
        // run on the UI thread and can set the label.
        var reporter = new Progress<int>(n => {
            if (!IsDisposed && transfer != null) transfer.Text = "Endirilir · " + n + "%";
            if (extra != null) extra.Report(n);
        });
        try
        {
            await FileFetch.Run(main, file, dialog.FileName, reporter, downloads.Token);
            if (!IsDisposed && transfer != null) transfer.Text = "Endirildi · " + dialog.FileName;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!IsDisposed) Theme.Error(ex); }
    }
    async Task Save(string? target = null)
    {
        // Disabling the whole form blocks edits and a second click until the request finishes.
        Enabled = false;
        try
        {
            if (original.Version == 0) target = "todo";
            var next = Json.Copy(original);
            next.Title = title.Text; next.ListId = target == null ? knownList : Workflow.LaneFor(board, target).Id;
            // The due date is stored as yyyy-MM-dd, or as an empty string when the picker is
            // cleared.
            Assignments.Set(next, assignee.SelectedNames); next.Priority = priority.Text; next.Due = due.HasValue ? due.Value.ToString("yyyy-MM-dd") : "";
            // Any "done" lane completes the task, whatever its custom name.
            next.Complete = Workflow.RoleOf(board, next.ListId) == "done";
            next.TeamComment = comment.Text;
            // The queued notes go with the card in one request, as a snapshot list.
            await main.Execute(new() { Op = "save", BoardId = board.Id, Card = next, PendingNotes = pendingNotes.ToList() });
            // The form closes only after Execute succeeds; on failure the error is shown and the
            // edits and pending notes remain for another try.
            Enabled = true; Close();
        }
        catch (Exception ex) { Theme.Error(ex); } finally { if (!IsDisposed) Enabled = true; }
    }
}
