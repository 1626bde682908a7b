using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace TaskFlow
{
    public static class Schedule
    {
        /// <summary>
        /// Builds one day's agenda from every non-archived board by matching date strings exactly,
        /// so a card or note only appears if its Due text is in the same year-month-day form
        /// produced just below. Entries come from two sources per card: notes addressed to someone
        /// for that day, then the card's own due date for each assignee not already covered by a
        /// note.
        /// </summary>
        public static List<AgendaItem> ForDay(Workspace state, DateTime date)
        {
            var agenda = new List<AgendaItem>();
            if (state == null) return agenda;
            string day = date.ToString("yyyy-MM-dd");
            // Archived boards are skipped here and in Dates, so the calendar dots and the agenda
            // agree on which work counts.
            foreach (var board in state.Boards.Where(x => !x.Archived))
                foreach (var card in board.Cards)
                {
                    // A note counts only when it has a recipient and its Due equals the day; the
                    // note's text becomes the work shown, not the card description.
                    var assigned = card.Comments.Where(x => !string.IsNullOrEmpty(x.Recipient) && x.Due == day).ToList();
                    foreach (var note in assigned) agenda.Add(Item(board, card, note.Recipient, note.Text));
                    if (card.Due == day)
                    {
                        var assignees = Assignments.Names(card);
                        // A card due today with nobody assigned still shows up, under a
                        // placeholder person name, so unassigned work is not lost from the agenda.
                        if (assignees.Count == 0) assignees.Add("Təyin edilməyib");
                        // Assignees who already received a note on this card for the same day are
                        // skipped, compared case-insensitively. For example, with two assignees
                        // and one note to the first, the card adds only one entry for the second,
                        // giving two rows rather than three.
                        foreach (var person in assignees) if (!assigned.Any(x => string.Equals(x.Recipient, person, StringComparison.OrdinalIgnoreCase))) agenda.Add(Item(board, card, person, card.Description));
                    }
                }
            // Sorted by person, then task title, so each person's entries sit together in the
            // grid.
            return agenda.OrderBy(x => x.Person).ThenBy(x => x.Task).ToList();
        }
        static AgendaItem Item(Board b, Card c, string person, string work)
        {
            // Status is the title of the board list whose Id matches the card's ListId, or an
            // empty string when no list matches.
            return new AgendaItem { Person = person, Task = c.Title, Work = work, Board = b.Title, Status = b.Lists.Where(x => x.Id == c.ListId).Select(x => x.Title).FirstOrDefault() ?? "", CardId = c.Id, BoardId = b.Id };
        }
        /// <summary>
        /// Collects every date string that ForDay could return entries for: card due dates plus due
        /// dates of notes that have a recipient. The set feeds SidebarCalendar.SetDates, which
        /// looks up each cell by the same format.
        /// </summary>
        public static HashSet<string> Dates(Workspace state)
        {
            var dates = new HashSet<string>();
            if (state == null) return dates;
            foreach (var card in state.Boards.Where(x => !x.Archived).SelectMany(x => x.Cards))
            {
                if (!string.IsNullOrEmpty(card.Due)) dates.Add(card.Due);
                foreach (var note in card.Comments)
                    if (!string.IsNullOrEmpty(note.Recipient) && !string.IsNullOrEmpty(note.Due)) dates.Add(note.Due);
            }
            return dates;
        }
    }

    public class SidebarCalendar : Control
    {
        /// <summary>
        /// Raised by SelectDate, so it fires both for clicks on a day and for calls from code, even
        /// when the date does not change.
        /// </summary>
        public event Action<DateTime> Picked;
        /// <summary>
        /// -1 while the pointer is over the previous-month button, 1 over the next-month button, 0
        /// otherwise; drives the highlight in Nav.
        /// </summary>
        int hoverNav;
        /// <summary>
        /// Always kept on the first day of a month; First and the out-of-month greying depend on
        /// that.
        /// </summary>
        DateTime month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        DateTime selected = DateTime.Today;
        HashSet<string> marked = new HashSet<string>();
        public SidebarCalendar()
        {
            Size = new Size(198, 252); BackColor = Theme.Sidebar; ForeColor = Theme.Ink; Margin = new Padding(0, 0, 0, 8); Cursor = Cursors.Hand; AccessibleName = "İş təqvimi"; SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        public DateTime SelectedDate { get { return selected; } }
        public DateTime DisplayedMonth { get { return month; } }
        /// <summary>
        /// A null set is replaced by an empty one, so OnPaint never has to check marked for null.
        /// </summary>
        public void SetDates(HashSet<string> dates) { marked = dates ?? new HashSet<string>(); Invalidate(); }
        /// <summary>
        /// Strips the time so the equality checks in OnPaint match, and moves the view to the
        /// date's month before notifying listeners.
        /// </summary>
        public void SelectDate(DateTime date) { selected = date.Date; month = new DateTime(date.Year, date.Month, 1); Invalidate(); if (Picked != null) Picked(selected); }
        /// <summary>
        /// Monday on or before the first of the month: DayOfWeek is shifted so Monday is 0. If the
        /// 1st is a Wednesday (3), (3 + 6) % 7 = 2, so the grid starts two days earlier.
        /// </summary>
        DateTime First { get { return month.AddDays(-(((int)month.DayOfWeek + 6) % 7)); } }
        public Rectangle PreviousBounds { get { return new Rectangle(Width - 76, 14, 28, 28); } }
        public Rectangle NextBounds { get { return new Rectangle(Width - 42, 14, 28, 28); } }
        /// <summary>
        /// Splits the inner width across seven columns with integer math so the widths add up
        /// exactly. With Width 198 the usable 170 pixels give column 3 the range 86 to 111. Rows
        /// are 26 pixels tall from y 78, and indexes 0 to 6 also place the weekday headers.
        /// </summary>
        public Rectangle Cell(int i)
        {
            int col = i % 7;
            int x0 = 14 + (Width - 28) * col / 7;
            int x1 = 14 + (Width - 28) * (col + 1) / 7;
            return new Rectangle(x0, 78 + (i / 7) * 26, x1 - x0, 26);
        }
        void Nav(Graphics g, Rectangle r, bool left, bool active)
        {
            using (var fill = new SolidBrush(active ? Theme.Lime : UiAppearance.Background(Color.FromArgb(246, 247, 246)))) g.FillEllipse(fill, r);
            // direction flips the chevron so the point faces left for the previous button and
            // right for the next.
            int cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2, direction = left ? 1 : -1;
            using (var pen = new Pen(active ? Theme.Ink : UiAppearance.Text(Theme.Ink), 1.7f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                g.DrawLines(pen, new[] { new Point(cx + 2 * direction, cy - 4), new Point(cx - 2 * direction, cy), new Point(cx + 2 * direction, cy + 4) });
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Clears to the sidebar colour first so the corners outside the rounded white panel
            // match the surroundings.
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(UiAppearance.Background(Theme.Sidebar));
            Art.Fill(g, new RectangleF(0, 0, Width - 1, Height - 1), 26, Color.White);
            var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // The title width stops short of the two nav buttons and is kept at least 1 so a
            // narrow control still gets a valid rectangle.
            UiText.Draw(g, MoCalendar.Months[month.Month - 1] + " " + month.Year, Theme.Font(10, FontStyle.Bold), new Rectangle(20, 14, Math.Max(1, Width - 110), 28), Theme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            Nav(g, PreviousBounds, true, hoverNav == -1); Nav(g, NextBounds, false, hoverNav == 1);
            // Weekday labels start on Monday, matching the First property.
            string[] days = { "B.e", "Ç.a", "Çər", "C.a", "Cüm", "Şən", "Baz" };
            for (int i = 0; i < 7; i++) { var r = Cell(i); UiText.Draw(g, days[i], Theme.Font(7), new Rectangle(r.Left, 54, r.Width, 18), Theme.Muted, flags); }
            // Forty-two cells give six full weeks. The first day is offset by at most 6 and a
            // month has at most 31 days, so every month fits.
            for (int i = 0; i < 42; i++)
            {
                // The day circle is at most 24 pixels and shrinks to fit narrow cells.
                var date = First.AddDays(i); var r = Cell(i); int d = Math.Min(24, Math.Min(r.Width, r.Height) - 1);
                var c = new Rectangle(r.Left + (r.Width - d) / 2, r.Top + (r.Height - d) / 2, d, d);
                bool isSelected = date == selected;
                if (isSelected) Art.Fill(g, c, d / 2, Theme.Lime);
                else if (date == DateTime.Today) Art.Stroke(g, new RectangleF(c.X + .5f, c.Y + .5f, c.Width - 1, c.Height - 1), d / 2, Theme.Lime, 1.4f);
                // Days belonging to the neighbouring months are drawn grey.
                Color day = date.Month == month.Month ? Theme.Ink : Color.FromArgb(150, 158, 162);
                (isSelected ? new Action<Graphics, string, Font, Rectangle, Color, TextFormatFlags>(UiText.Accent) : UiText.Draw)(g, date.Day.ToString(), Theme.Font(8, isSelected || date == DateTime.Today ? FontStyle.Bold : FontStyle.Regular), r, isSelected ? Theme.Ink : day, flags);
                // Dates with work get a dot. On the selected day it is dark and sits inside the
                // filled circle; elsewhere it is lime at the cell bottom.
                if (marked.Contains(date.ToString("yyyy-MM-dd")))
                    using (var dot = new SolidBrush(isSelected ? Theme.Ink : Theme.Lime))
                    {
                        if (isSelected) g.FillEllipse(dot, r.Left + r.Width / 2f - 1.5f, c.Bottom - 5.5f, 3, 3);
                        else g.FillEllipse(dot, r.Left + r.Width / 2f - 2, r.Bottom - 3, 4, 3);
                    }
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Repaints only when the hovered button changes, not on every mouse move.
            base.OnMouseMove(e); int next = PreviousBounds.Contains(e.Location) ? -1 : NextBounds.Contains(e.Location) ? 1 : 0; if (next != hoverNav) { hoverNav = next; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hoverNav = 0; Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            // The month buttons change only the view; the selection stays and Picked is not
            // raised.
            if (PreviousBounds.Contains(e.Location)) { month = month.AddMonths(-1); Invalidate(); return; }
            if (NextBounds.Contains(e.Location)) { month = month.AddMonths(1); Invalidate(); return; }
            // Clicking a grey day from a neighbouring month selects it, and SelectDate also
            // switches the view to that month.
            for (int i = 0; i < 42; i++) if (Cell(i).Contains(e.Location)) { SelectDate(First.AddDays(i)); return; }
        }
    }

    public class DayAgendaForm : Form
    {
        /// <summary>
        /// Set only when the dialog closes with OK through the open action; otherwise it stays
        /// null.
        /// </summary>
        public AgendaItem SelectedItem { get; private set; }
        public DayAgendaForm(DateTime date, List<AgendaItem> items)
        {
            Text = date.ToString("dd.MM.yyyy") + " • İş planı"; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1000, 570); MinimumSize = new Size(720, 420); Font = Theme.Font(10); BackColor = Theme.Bg;
            Icon = Art.AppIcon;
            Controls.Add(Theme.Label(date.ToString("dd.MM.yyyy") + " — " + items.Count + " iş qeydi", 24, 20, 940, 36, 18, FontStyle.Bold));
            var grid = new ReadableGrid { Location = new Point(24, 74), Size = new Size(952, 412), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells, EnableHeadersVisualStyles = false };
            grid.DefaultCellStyle.Font = Theme.Font(10); grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True; grid.DefaultCellStyle.Padding = new Padding(10, 8, 10, 8);
            grid.DefaultCellStyle.SelectionBackColor = Theme.Selected; grid.DefaultCellStyle.SelectionForeColor = Theme.Ink; grid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Selected; grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Ink;
            foreach (string column in new[] { "Əməkdaş", "Tapşırıq", "Görəcəyi iş", "Status", "Lövhə" }) grid.Columns.Add(column, column);
            grid.Columns[2].FillWeight = 170;
            // Each row keeps its AgendaItem in Tag so the open action can hand back the exact
            // item. The person column shows People.Name of the stored name.
            foreach (var item in items) { int row = grid.Rows.Add(People.Name(item.Person), item.Task, item.Work, item.Status, item.Board); grid.Rows[row].Tag = item; }
            Controls.Add(grid);
            // With no items, a message label is laid over the empty grid and brought to the front.
            if (items.Count == 0) { var empty = Theme.Label("Bu gün üçün tarixli iş tapılmadı.", 40, 100, 880, 50, 13, FontStyle.Regular); empty.BackColor = Color.White; Controls.Add(empty); empty.BringToFront(); }
            // Does nothing without a selected row; otherwise it records the item and closes with
            // OK.
            Action open = () => { if (grid.SelectedRows.Count == 0) return; SelectedItem = (AgendaItem)grid.SelectedRows[0].Tag; DialogResult = DialogResult.OK; Close(); };
            // RowIndex of -1 is the header row, so double-clicking a column header does not open
            // anything.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) open(); };
            // The open button is disabled when there are no items.
            var select = Theme.Btn("Tapşırığı aç", open, true); select.SetBounds(796, 506, 180, 42); select.Anchor = AnchorStyles.Bottom | AnchorStyles.Right; select.Enabled = items.Count > 0; Controls.Add(select);
            // Setting CancelButton lets Escape close the dialog too.
            var close = Theme.Btn("Bağla", delegate { Close(); }, false); close.SetBounds(24, 506, 120, 42); close.Anchor = AnchorStyles.Bottom | AnchorStyles.Left; Controls.Add(close); CancelButton = close;
        }
    }

    public static class Release17Tests
    {
        public static void Backend(string dir)
        {
            Action<bool, string> ok = Program.Check;
            string file = Path.Combine(dir, "release17.json");
            var store = new Store(file);
            // Every request goes through this wrapper, which stamps the same actor before applying
            // it to the store.
            Func<Request, Reply> send = r => { r.Actor = "Rəhbər"; return store.Apply(r); };
            var workspace = send(new Request { Op = "join" }).State;
            send(new Request { Op = "member", Text = "Loğman" });
            send(new Request { Op = "member", Text = "Mehriban" });
            Board board = workspace.Boards[0];
            var card = new Card { Title = "Plan", ListId = board.Lists[0].Id, TeamComment = "Qutuda qalacaq qeyd", Due = "2026-10-24" };
            Assignments.Set(card, new[] { "Loğman", "Mehriban" });
            // The card is saved with two pending notes: one on the card's due date, one two days
            // later.
            var saved = send(new Request { Op = "save", BoardId = board.Id, Card = card, PendingNotes = new List<Note> { new Note { Recipient = "Loğman", Due = "2026-10-24", Text = "Dizayn" }, new Note { Recipient = "Mehriban", Due = "2026-10-26", Text = "Animasiya" } } });
            card = saved.State.Boards[0].Cards[0];
            ok(card.TeamComment == "Qutuda qalacaq qeyd" && card.Comments.Count == 2, "team comment is stored as editable task field without adding timeline comments");
            var day = Schedule.ForDay(saved.State, new DateTime(2026, 10, 24));
            // On the card's due day the first assignee appears once, from the note, and the second
            // appears from the card due date, giving two entries.
            ok(day.Count == 2 && day.Any(x => x.Person == "Loğman" && x.Work == "Dizayn") && day.Count(x => x.Person == "Loğman") == 1, "day agenda merges employee notes and task due dates without duplicate assignee");
            ok(Schedule.ForDay(saved.State, new DateTime(2026, 10, 26)).Single().Person == "Mehriban" && Schedule.ForDay(saved.State, new DateTime(2026, 10, 25)).Count == 0, "calendar isolates work for the selected day and supports empty days");
            ok(Schedule.Dates(saved.State).SetEquals(new[] { "2026-10-24", "2026-10-26" }), "calendar dots include both employee and task dates");
            card.TeamComment = "Yenilənmiş mətn";
            saved = send(new Request { Op = "save", BoardId = board.Id, Card = card });
            card = saved.State.Boards[0].Cards[0];
            ok(card.Comments.Count == 2 && card.TeamComment == "Yenilənmiş mətn", "editing same comment field does not append duplicate comments");
            card.TeamComment = "";
            saved = send(new Request { Op = "save", BoardId = board.Id, Card = card });
            // A new Store on the same file checks what survives a reload from disk.
            var restarted = new Store(file).Apply(new Request { Op = "get", Actor = "Rəhbər" });
            ok(restarted.State.Boards[0].Cards[0].TeamComment == "" && restarted.State.Boards[0].Cards[0].Comments.Count == 2, "cleared team comment stays cleared while employee notes survive restart");
            // A request declaring protocol 4 must be rejected.
            ok(!send(new Request { Protocol = 4, Op = "join" }).Ok, "previous clients must upgrade before changing persistent comment field");
            // A schema-5 workspace with a legacy card is built by hand to exercise
            // Workflow.Migrate.
            var migrated = Workspace.Fresh(); migrated.SchemaVersion = 5;
            var old = new Card { Title = "Legacy", ListId = migrated.Boards[0].Lists[0].Id };
            old.Comments.Add(new Note { Text = "Köhnə komanda şərhi" });
            old.Comments.Add(new Note { Recipient = "Loğman", Due = "2026-10-24", Text = "Əməkdaş işi" });
            migrated.Boards[0].Cards.Add(old);
            Workflow.Migrate(migrated);
            ok(old.TeamComment == "Köhnə komanda şərhi" && old.Comments.Count == 2, "migration fills editable field from old team comments and preserves worker notes");
            var secondBoard = Workflow.NewBoard("Başqa lövhə");
            secondBoard.Cards.Add(new Card { Title = "Digər iş", ListId = secondBoard.Lists[0].Id, Due = "2026-10-24" });
            migrated.Boards.Add(secondBoard);
            // The second board's card has no assignees, so ForDay must list it under the
            // placeholder person.
            ok(Schedule.ForDay(migrated, new DateTime(2026, 10, 24)).Any(x => x.Task == "Digər iş" && x.Person == "Təyin edilməyib"), "agenda includes other boards and unassigned tasks");
        }
    }

    public class StickyNotice : Form
    {
        /// <summary>
        /// count is the number of Add calls since the window was created.
        /// </summary>
        readonly TextBox history; int count;
        public StickyNotice(Action inbox)
        {
            Text = "hum bal • Bildirişlər"; TopMost = true; ShowInTaskbar = true; StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.FixedToolWindow; ClientSize = new Size(420, 300); BackColor = Theme.Bg; Font = Theme.Font(10); Icon = Art.AppIcon;
            Controls.Add(Theme.Label("YENİ TAPŞIRIQ", 20, 16, 380, 30, 14, FontStyle.Bold));
            var tip = Theme.Label("Bu pəncərə X basana qədər açıq qalır.", 20, 50, 380, 24, 9, FontStyle.Regular); tip.ForeColor = Theme.Muted; Controls.Add(tip);
            history = new ReadableTextBox { Multiline = true, Location = new Point(20, 86), Size = new Size(380, 142), ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, ForeColor = Theme.Ink, Font = Theme.Font(11), BorderStyle = BorderStyle.None }; history.AccessibleName = "Yeni təyinatlar"; Controls.Add(history);
            var open = Theme.IconBtn("Bildiriş panelini aç", "bell", delegate { if (inbox != null) inbox(); }, true); open.SetBounds(20, 246, 380, 38); Controls.Add(open);
            // Placed in the bottom-right corner of the primary screen's working area with an
            // 18-pixel gap; this uses the window size after ClientSize was set.
            var work = Screen.PrimaryScreen.WorkingArea; Location = new Point(work.Right - Width - 18, work.Bottom - Height - 18);
        }
        /// <summary>
        /// The window appears without taking focus away from whatever the user is doing.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        public int NoticeCount { get { return count; } }
        public void Add(string title, string text)
        {
            // New notices go on top. The blank-line separator is added only when there is earlier
            // text, so the first notice has no trailing gap.
            count++; history.Text = DateTime.Now.ToString("HH:mm") + " · " + title + "\r\n" + text + (history.Text.Length == 0 ? "" : "\r\n\r\n" + history.Text);
            // Scrolls back to the newest entry and shows the running count in the title bar.
            history.SelectionStart = 0; history.ScrollToCaret(); Text = "hum bal • " + count + " bildiriş";
        }
    }
}
