/*
 * Runs a self-check of the sidebar calendar, the archived-board restore window and the main form's
 * archived-board button, and defines text box, grid and list view subclasses that size themselves
 * to their font. Run drives each control through its public members plus reflected protected ones,
 * checks layout and results, writes screenshots and a results file, and returns 0 or 1.
 * ReadableTextBox takes over mouse-wheel scrolling when multiline with no scroll bars, and passes
 * the wheel to an enclosing SmoothFlow once the text cannot move. ReadableListView sets its row
 * height through a spacer image list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace TaskFlow
{
    public static class CalendarRestoreTests
    {
        /// <summary>
        /// Lazy depth-first walk that yields each descendant right before its own children, so
        /// nested controls inside panels are found too.
        /// </summary>
        static IEnumerable<Control> All(Control c)
        {
            foreach (Control child in c.Controls)
            {
                yield return child;
                foreach (var x in All(child)) yield return x;
            }
        }
        /// <summary>
        /// Calls the protected OnMouseUp by reflection to simulate a left click at p, so the test
        /// needs no real mouse input or focus.
        /// </summary>
        static void Click(Control c, Point p)
        {
            c.GetType().GetMethod("OnMouseUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0) });
        }
        /// <summary>
        /// Integer division rounds odd sizes down, e.g. Rectangle(10, 0, 5, 4) gives (12, 2).
        /// </summary>
        static Point Center(Rectangle r)
        {
            return new Point(r.Left + r.Width / 2, r.Top + r.Height / 2);
        }
        static void Save(Form form, string path)
        {
            using (Bitmap b = new Bitmap(form.Width, form.Height)) { form.DrawToBitmap(b, new Rectangle(Point.Empty, form.Size)); b.Save(path); }
        }
        public static int Run(string dir)
        {
            var results = new List<string>();
            // The first failed check throws, so results holds only the passes before it and the
            // catch block records which check stopped the run.
            Action<bool, string> check = (ok, name) =>
            {
                if (!ok) throw new Exception(name);
                results.Add("PASS: " + name);
            };
            try
            {
                Directory.CreateDirectory(dir);
                using (var host = new Form { ClientSize = new Size(400, 300), BackColor = Theme.Sidebar })
                using (var calendar = new SidebarCalendar { Location = new Point(20, 20) })
                {
                    host.Controls.Add(calendar);
                    host.Show();
                    // Each width is set before selecting and marking dates, so the cell and arrow
                    // rectangles checked below are those of that width.
                    foreach (int w in new[] { 152, 194, 250, 342 })
                    {
                        calendar.Width = w;
                        calendar.SelectDate(new DateTime(2028, 2, 21));
                        calendar.SetDates(new HashSet<string> { "2028-02-21", "2028-02-23" });
                        Application.DoEvents();
                        // All 42 cells are checked, not just the ones holding days of the shown
                        // month.
                        for (int i = 0; i < 42; i++)
                        {
                            Rectangle cell = calendar.Cell(i);
                            check(cell.Left >= 0 && cell.Right <= w, "day cell stays in calendar at width " + w + " cell " + i);
                        }
                        DateTime picked = DateTime.MinValue;
                        Action<DateTime> handler = date => picked = date;
                        calendar.Picked += handler;
                        // With February 2028 shown, the test expects cell 30 to hold 1 March 2028,
                        // and the click must hit that cell's own rectangle.
                        Click(calendar, Center(calendar.Cell(30)));
                        check(picked == new DateTime(2028, 3, 1), "click uses actual drawn day rectangle at width " + w);

                        calendar.SelectDate(new DateTime(2028, 2, 21));
                        Click(calendar, Center(calendar.NextBounds));
                        check(calendar.DisplayedMonth == new DateTime(2028, 3, 1), "next-month arrow matches visual bounds at width " + w);
                        Click(calendar, Center(calendar.PreviousBounds));
                        check(calendar.DisplayedMonth == new DateTime(2028, 2, 1), "previous-month arrow matches visual bounds at width " + w);
                        // The handler is removed so the next width's click does not also write to
                        // this iteration's local.
                        calendar.Picked -= handler;
                        calendar.SelectDate(new DateTime(2028, 2, 21));
                        Save(host, Path.Combine(dir, "calendar-" + w + ".png"));
                    }
                    host.Close();
                }

                var first = new Board { Title = "Mərdəkan bağı", Archived = true };
                first.Cards.Add(new Card { Title = "Saxlanan tapşırıq" });
                var second = new Board { Title = "Gəncə binası", Archived = true };
                var active = new Board { Title = "Aktiv lövhə" };
                // Two of the three boards are archived, so the list must hold two rows and leave
                // out the active board.
                using (var restore = new ArchivedBoardsForm(new[] { first, second, active }))
                {
                    restore.Show(); Application.DoEvents();
                    check(restore.BoardList.Items.Count == 2, "restore window lists only archived boards");
                    check(!restore.RestoreButton.Enabled, "restore requires explicit board selection");
                    // Row 0 is expected to be the first board, whose single card must show as a
                    // count of 1.
                    check(restore.BoardList.Items[0].SubItems[1].Text == "1", "restore window shows preserved task count");
                    // Setting Selected and Focused and pumping messages lets the form's selection
                    // handling enable the button.
                    restore.BoardList.Items[1].Selected = true; restore.BoardList.Items[1].Focused = true; Application.DoEvents();
                    check(restore.RestoreButton.Enabled, "selecting a board enables restore");
                    Save(restore, Path.Combine(dir, "restore-window.png"));
                    restore.RestoreButton.PerformClick();
                    check(restore.DialogResult == DialogResult.OK && restore.SelectedBoardId == second.Id, "restore returns selected board identity");
                    check(first.Archived && first.Cards.Count == 1, "unselected board and tasks remain intact");
                }

                var settings = new Settings { Name = "Test User", IsHost = true };
                settings.Key = "calendar-preview-key";
                using (var main = new MainForm(settings, null, true, null))
                {
                    main.Demo();
                    main.State.Boards.Add(first);
                    // Render is non-public and is invoked so that the board added after Demo is
                    // shown before the button lookup.
                    typeof(MainForm).GetMethod("Render", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(main, null);
                    main.Show(); Application.DoEvents();
                    // Single throws unless exactly one button carries this tag, which also fails
                    // the run.
                    Button button = All(main).OfType<Button>().Single(x => string.Equals(x.Tag as string, "archivedBoards"));
                    foreach (int w in new[] { 190, 380, 232 })
                    {
                        All(main).OfType<SidebarGrip>().Single().SetPanelWidth(w); Application.DoEvents();
                        check(button.Height <= 46 && button.Right <= button.Parent.ClientSize.Width, "archived board button fits inside its card at sidebar width " + w);
                        check(button.Parent is RoundPanel, "archived board button sits inside the boards card");
                    }
                    Save(main, Path.Combine(dir, "compact-sidebar.png"));
                    main.Close();
                }
                // Reached only when every check passed.
                File.WriteAllText(Path.Combine(dir, "calendar-restore-results.txt"), "ALL CALENDAR AND RESTORE TESTS PASSED\r\n" + string.Join("\r\n", results));
                return 0;
            }
            catch (Exception error)
            {
                File.WriteAllText(Path.Combine(dir, "calendar-restore-results.txt"), string.Join("\r\n", results) + "\r\n" + error);
                return 1;
            }
        }
    }
    public class ReadableTextBox : TextBox
    {
        event EventHandler viewChanged; public event EventHandler ViewChanged { add { viewChanged += value; } remove { viewChanged -= value; } }
        /// <summary>
        /// AutoSize is off so that FitLine can set the height itself.
        /// </summary>
        public ReadableTextBox() { AutoSize = false; }
        protected override void WndProc(ref Message m)
        {
            // Only the wheel message in a multiline box without scroll bars is handled here;
            // everything else goes to the base procedure.
            if (m.Msg == 0x20A && Multiline && ScrollBars == ScrollBars.None)
            {
                // The wheel delta sits in the high word of WParam as a signed 16-bit value, so the
                // cast keeps its sign.
                int delta = unchecked((short)((long)m.WParam >> 16));
                // The total and the first visible line tell whether the wheel can still move the text.
                int lines = GetLineFromCharIndex(TextLength) + 1;
                // The character at client point (1, 1) lies on the first visible line.
                int first = GetLineFromCharIndex(GetCharIndexFromPosition(new Point(1, 1)));
                // The floor of 8 keeps the division below from going by zero, and rows is at least
                // 1.
                int lineHeight = Math.Max(8, TextRenderer.MeasureText("Əg", Font, Size.Empty, TextFormatFlags.NoPadding).Height);
                int rows = Math.Max(1, ClientSize.Height / lineHeight);
                bool up = delta > 0 && first > 0;
                bool down = delta < 0 && first + rows < lines;
                // The view moves by -delta / 40 lines, so one notch of 120 scrolls three lines up
                // and one of -120 scrolls three lines down: the caret goes to the new top line, or
                // to the new bottom line when scrolling down, and the box scrolls it into view.
                // ViewChanged is raised because the visible lines have moved.
                if (up || down) { int top = Math.Max(0, first - delta / 40); SelectionStart = GetFirstCharIndexFromLine(Math.Min(lines - 1, up ? top : top + rows - 1)); ScrollToCaret(); if (viewChanged != null) viewChanged(this, EventArgs.Empty); return; }
                // The text cannot move that way, so the wheel goes to the nearest SmoothFlow
                // ancestor, if any.
                Control p = Parent; while (p != null && !(p is SmoothFlow)) p = p.Parent;
                // One notch of -120 adds 72 to the offset; integer division makes any delta
                // smaller than 120 in size move nothing.
                if (p != null) { var flow = (SmoothFlow)p; flow.ScrollTo(false, flow.ScrollOffset(false) - delta / 120 * 72); }
                // The message is consumed even with no SmoothFlow ancestor, so the base box never
                // scrolls itself on the wheel.
                return;
            }
            base.WndProc(ref m);
            // ViewChanged is raised after the base has handled any of the listed messages, since
            // each may have changed the text or the view.
            if (m.Msg == 0x100 || m.Msg == 0x101 || m.Msg == 0x102 || m.Msg == 0x202 || m.Msg == 0x0C || m.Msg == 0x114 || m.Msg == 0x115) { if (viewChanged != null) viewChanged(this, EventArgs.Empty); }
        }
        /// <summary>
        /// Each of these points can change the font, size or line mode, so the single-line height
        /// is checked again.
        /// </summary>
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); FitLine(); }
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); FitLine(); }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); FitLine(); }
        protected override void OnMultilineChanged(EventArgs e) { base.OnMultilineChanged(e); FitLine(); }
        void FitLine()
        {
            // Multiline boxes keep whatever height they are given.
            if (Multiline) return;
            // The sample holds accented capitals and descenders, so the measured height covers the
            // tallest and lowest glyphs.
            int lineHeight = TextRenderer.MeasureText("Əə Şş Çç Ğğ İı gypq", Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
            int frame = BorderStyle == BorderStyle.None ? 2 : 8;
            // The height only grows: with a border and a measured line of 20, anything below 28 is
            // raised to 28, and larger heights stay.
            if (Height < lineHeight + frame) Height = lineHeight + frame;
        }
    }
    public class ReadableGrid : DataGridView
    {
        /// <summary>
        /// Sets a 10-point theme font, auto-sized header rows that wrap with 10 by 8 padding, rows
        /// at least 44 high, left-aligned cells and horizontal separators only.
        /// </summary>
        public ReadableGrid()
        {
            Font = Theme.Font(10f, FontStyle.Regular);
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            ColumnHeadersDefaultCellStyle.Font = Theme.Font(10f, FontStyle.Bold);
            ColumnHeadersDefaultCellStyle.Padding = new Padding(10, 8, 10, 8);
            ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
            RowTemplate.MinimumHeight = 44;
            DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            ShowCellToolTips = true;
            BorderStyle = BorderStyle.None;
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        }
    }
    public class ReadableListView : ListView
    {
        /// <summary>
        /// Blank image list whose image height sets the row height of the list.
        /// </summary>
        ImageList spacing;
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); FitRows(); }
        /// <summary>
        /// Font changes before the handle exists are covered when OnHandleCreated runs FitRows.
        /// </summary>
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); if (IsHandleCreated) FitRows(); }
        void FitRows()
        {
            using (Graphics graphics = CreateGraphics())
            {
                int textHeight = TextRenderer.MeasureText(graphics, "Əə Şş Çç Ğğ İı gypq", Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
                ImageList old = spacing;
                // Images are 1 pixel wide, and the height is the text height plus 10, held to 28
                // to 256: text of 16 gives 28, text of 24 gives 34.
                spacing = new ImageList { ImageSize = new Size(1, Math.Min(256, Math.Max(28, textHeight + 10))), ColorDepth = ColorDepth.Depth32Bit };
                SmallImageList = spacing;
                // The old list is disposed only after the new one is assigned, so the control
                // never holds a disposed list.
                if (old != null) old.Dispose();
            }
        }
        /// <summary>
        /// The list is detached from the control before it is disposed.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing && spacing != null) { SmallImageList = null; spacing.Dispose(); spacing = null; } base.Dispose(disposing); }
    }
}
