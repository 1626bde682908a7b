/*
 * Opens the application's forms as real windows, scales and resizes them, asserts that text is not
 * clipped, and saves a screenshot of each state. Run drives the whole sequence: the agenda form at
 * four scales and two widths, then the main, card, settings and setup forms in host and member
 * mode, then a few dialogs. Check records each passing assertion in the shared results list and
 * throws on the first failure. Run catches that, writes a results file either way, and returns 0
 * on success or 1 on failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TaskFlow {
    /// <summary>Real-Form rendering checks for Azerbaijani text metrics and grid size.</summary>
    public static class TextLayoutTests {
        /// <summary>
        /// Check and Run share this list, and Run clears it first so each results file lists only
        /// that run's passes.
        /// </summary>
        static readonly List<string> results = new List<string>();

        /// <summary>
        /// This depth-first walk yields the root and then every descendant, so the checks reach
        /// controls nested inside panels and tabs.
        /// </summary>
        static IEnumerable<Control> All(Control root) {
            yield return root;
            foreach (Control child in root.Controls)
                foreach (Control nested in All(child)) yield return nested;
        }
        static void Check(bool ok, string text) { if (!ok) throw new Exception(text); results.Add("PASS: " + text); }
        static void Save(Form f, string file) {
            using (Bitmap bmp = new Bitmap(f.Width, f.Height)) {
                f.DrawToBitmap(bmp, new Rectangle(Point.Empty, f.Size));
                bmp.Save(file);
            }
        }
        static void Labels(Form f) {
            foreach (TextBox box in All(f).OfType<TextBox>().Where(x => !x.Multiline)) {
                // The sample string mixes tall accented capitals with descender letters. Its
                // measured single-line height is therefore the least height a single-line box
                // needs to show them uncut.
                int needed = TextRenderer.MeasureText("ƏəŞşççgypq", box.Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
                Check(box.ClientSize.Height >= needed, "input glyphs fit: " + f.Text + " / " + box.AccessibleName);
                Check(box.Bottom <= box.Parent.ClientSize.Height, "input stays within parent: " + f.Text + " / " + box.AccessibleName);
            }
            // Labels with AutoEllipsis are skipped because they shorten their text instead of
            // growing. Every other label must be at least as tall as its preferred height when
            // wrapped to its current width.
            foreach (Label label in All(f).OfType<Label>().Where(x => !string.IsNullOrEmpty(x.Text) && x.Visible && !x.AutoEllipsis)) {
                int needed = label.GetPreferredSize(new Size(label.Width, 0)).Height;
                Check(label.Height >= needed, "label fits: " + f.Text + " / " + label.Text.Replace("\n", " ") + " (" + label.Height + " >= " + needed + ")");
            }
        }
        public static int Run(string dir) {
            results.Clear();
            try {
                Directory.CreateDirectory(dir);
                foreach (float scale in new[] { 1f, 1.25f, 1.5f, 2f }) {
                    List<AgendaItem> items = new List<AgendaItem> { new AgendaItem { Person = "Nərmin Qasımova", Task = "Tapşırıq: aşağı mərtəbə", Work = "Görəcəyi iş: aşağı mərtəbədə çəkiş və dəyişiklik.\r\nİkinci sətir: şüşə, gypq və əməkdaş qeydi.", Status = "Gözləmədə", Board = "Mərdəkan bağı" } };
                    using (DayAgendaForm day = new DayAgendaForm(DateTime.Today, items)) {
                        day.Show();
                        // Font sizes are captured before Scale because Scale resizes bounds but
                        // not fonts. Each font is then rebuilt at its original size multiplied by
                        // the scale.
                        var originals = All(day).Select(c => new { c, size = c.Font.Size, style = c.Font.Style }).ToArray();
                        day.Scale(new SizeF(scale, scale));
                        foreach (var item in originals) item.c.Font = Theme.Font(item.size * scale, item.style);
                        Application.DoEvents();
                        DataGridView grid = All(day).OfType<DataGridView>().Single();
                        // The grid's cell styles carry their own fonts, so they are scaled
                        // separately to 10 pt multiplied by the scale.
                        grid.DefaultCellStyle.Font = Theme.Font(10f * scale, FontStyle.Regular);
                        grid.ColumnHeadersDefaultCellStyle.Font = Theme.Font(10f * scale, FontStyle.Bold);
                        foreach (int width in new[] { 1000, 720 }) {
                            // Both widths scale with the form. At scale 1.25 the narrow pass is
                            // 900 × 712 client pixels and is saved as agenda-125-720.png.
                            day.ClientSize = new Size((int)(width * scale), (int)(570 * scale));
                            Application.DoEvents();
                            int measuredHeader = grid.ColumnHeadersHeight;
                            // Header content heights are read while the header auto-sizes, and
                            // then the header is forced 100 pixels taller. If any content height
                            // changes once there is extra room, the text was cut before and the
                            // check fails. Auto-sizing is restored afterwards.
                            int[] needed = grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderCell.GetContentBounds(-1).Height).ToArray();
                            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                            grid.ColumnHeadersHeight = measuredHeader + 100;
                            for (int i = 0; i < grid.Columns.Count; i++) Check(needed[i] == grid.Columns[i].HeaderCell.GetContentBounds(-1).Height, "complete header glyphs " + grid.Columns[i].HeaderText + " at " + scale + " / " + width);
                            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
                            // The row gets the same test. The third cell's content height at the
                            // auto-sized row height must not grow once the row is made 100 pixels
                            // taller.
                            int row = grid.Rows[0].Height;
                            Rectangle text = grid.Rows[0].Cells[2].ContentBounds;
                            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
                            grid.Rows[0].Height = row + 100;
                            Check(text.Height == grid.Rows[0].Cells[2].ContentBounds.Height, "multiline work text fits at " + scale + " / " + width);
                            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
                            Labels(day);
                            Save(day, Path.Combine(dir, "agenda-" + (int)(scale * 100) + "-" + width + ".png"));
                        }
                        day.Close();
                    }
                }
                // Each layout below runs once in host mode and once in member mode, and file names
                // take the flag's text. For example, settings-True-0.png is the first settings tab
                // in host mode.
                foreach (bool host in new[] { true, false }) {
                    Settings settings = new Settings { Name = "Nərmin Qasımova", IsHost = host };
                    settings.Key = "text-layout-preview-only";
                    using (MainForm main = new MainForm(settings, null, true)) {
                        main.Demo(); main.Show(); main.Size = new Size(1100, 740); Application.DoEvents();
                        Labels(main); Save(main, Path.Combine(dir, host ? "server.png" : "member.png"));
                        // The detail editor opens on the first card of the first board, so after
                        // Demo the main form's state must hold at least one board that has a card.
                        using (CardForm detail = new CardForm(main, main.State.Boards[0], main.State.Boards[0].Cards[0])) {
                            detail.Show(); Application.DoEvents();
                            Labels(detail); Save(detail, Path.Combine(dir, host ? "editor-server.png" : "editor-member.png")); detail.Close();
                        }
                        using (PeopleSettingsForm people = new PeopleSettingsForm(main.State, settings.Name, null, r => main.Execute(r), true)) {
                            people.Show();
                            TabControl tabs = All(people).OfType<TabControl>().Single();
                            for (int tab = 0; tab < tabs.TabPages.Count; tab++) {
                                tabs.SelectedIndex = tab; Application.DoEvents(); Labels(people);
                                Save(people, Path.Combine(dir, "settings-" + host + "-" + tab + ".png"));
                            }
                            people.Close();
                        }
                        main.Close();
                    }
                    using (SetupForm setup = new SetupForm(settings)) { setup.Show(); Application.DoEvents(); Labels(setup); setup.Close(); }
                }
                using (PersonCommentForm comment = new PersonCommentForm("Nərmin Qasımova")) { comment.Show(); Application.DoEvents(); Labels(comment); Save(comment, Path.Combine(dir, "comment.png")); comment.Close(); }
                using (ArchivedBoardsForm restore = new ArchivedBoardsForm(new[] { new Board { Archived = true, Title = "Əməkdaşın uzun lövhə adı — Mərdəkan bağı" } })) {
                    restore.Show(); Application.DoEvents(); Labels(restore);
                    Check(restore.BoardList.Items[0].Bounds.Height >= 28, "restored-board list reserves room below descenders");
                    Save(restore, Path.Combine(dir, "restore.png")); restore.Close();
                }
                using (LargeTextForm large = new LargeTextForm("Əməkdaş üçün uzun şərh və tapşırıq məlumatları", "Şüşə, çəkiş və aşağı mərtəbə\r\nİkinci sətir gypq", false)) {
                    large.Show(); large.ClientSize = new Size(560, 400); Application.DoEvents(); Labels(large);
                    Check(All(large).OfType<Label>().All(x => x.Right <= x.Parent.ClientSize.Width), "large-text heading stays within narrow window");
                    Save(large, Path.Combine(dir, "large-text.png")); large.Close();
                }
                // On success the file starts with a fixed pass banner, followed by every recorded
                // pass.
                File.WriteAllText(Path.Combine(dir, "text-layout-results.txt"), "ALL TEXT LAYOUT TESTS PASSED\r\n" + string.Join("\r\n", results));
                return 0;
            } catch (Exception ex) {
                // On failure the exception text comes first, then the passes recorded before it,
                // which shows how far the run got.
                File.WriteAllText(Path.Combine(dir, "text-layout-results.txt"), ex + "\r\n" + string.Join("\r\n", results));
                return 1;
            }
        }
    }
}
