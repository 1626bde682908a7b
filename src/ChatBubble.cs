/*
 * Renders one chat message as a panel: the author's name above a rounded box that holds the
 * message text with clickable web addresses and a timestamp. Depending on the message, the box
 * also holds an edit button, download and open buttons for an attached file, and an inline
 * thumbnail for image attachments. The constructor builds the controls and then calls Fit, which
 * stacks them top to bottom and sizes the bubble to its content; Fit runs again on every resize
 * and after a thumbnail finishes loading. File work goes through two callbacks passed in: one
 * returns a local path for an attachment, and the other saves it while reporting percent progress.
 * Failed thumbnail loads are recorded by attachment id in a static map shared by every bubble.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TaskFlow
{
    public class ChatBubble : RoundPanel
    {
        private readonly Label author, time, previewNote;
        private readonly LinkLabel text;
        private readonly Button edit, download, open;
        private readonly RoundPanel box;
        /// <summary>
        /// True when the message author equals the current identity; it picks the highlight colour,
        /// right-aligned author name and the edit button.
        /// </summary>
        private readonly bool own;
        private readonly PictureBox preview;
        private readonly SharedFile attachment;
        /// <summary>
        /// Returns a local file path for an attachment; the open button and the thumbnail use it,
        /// and both are skipped when it is null.
        /// </summary>
        private readonly Func<SharedFile, Task<string>> cache;
        private readonly Func<SharedFile, IProgress<int>, Task> save;
        private Image previewImage;
        /// <summary>
        /// Thumbnail height divided by width, used by Fit to size the preview; it is replaced with
        /// the real ratio once the image loads.
        /// </summary>
        private double previewRatio = 0.6;
        private static readonly Regex Urls = new Regex(@"(?:https?://|www\.)[^\s<>""]+", RegexOptions.IgnoreCase);
        /// <summary>
        /// Attachment id mapped to the UTC time its thumbnail last failed to load; static, so one
        /// failure suppresses retries in every bubble for 30 seconds.
        /// </summary>
        private static readonly Dictionary<string, DateTime> failed = new Dictionary<string, DateTime>();

        public static bool IsImage(string name)
        {
            // A null extension becomes an empty string, so names without an extension simply
            // return false.
            string e = (Path.GetExtension(name) ?? "").ToLowerInvariant();
            return e == ".png" || e == ".jpg" || e == ".jpeg" || e == ".gif" || e == ".bmp";
        }

        public static bool IsOpenable(string name)
        {
            return IsImage(name) || string.Equals(Path.GetExtension(name), ".pdf", StringComparison.OrdinalIgnoreCase);
        }

        public static string LinkTarget(string raw)
        {
            // Trim ordinary punctuation that commonly follows a sentence-ending URL.
            return (raw ?? "").TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}', '\'', '"');
        }

        /// <summary>
        /// Opens a link in the default browser, silently ignoring anything that is not an absolute
        /// http or https address.
        /// </summary>
        public static void OpenLink(string url)
        {
            try
            {
                string target = LinkTarget(url);
                if (target.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) target = "http://" + target;
                Uri u;
                if (!Uri.TryCreate(target, UriKind.Absolute, out u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
                    return;
                Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex) { Theme.Error(ex); }
        }

        /// <summary>
        /// The constructor only creates and adds controls; positions and heights are left to Fit at
        /// the end.
        /// </summary>
        public ChatBubble(ChatMessage m, SharedFile file, string identity, Action profile, Action change, Func<SharedFile, Task<string>> cacheFile = null, Func<SharedFile, IProgress<int>, Task> saveFile = null)
        {
            own = m.Author == identity;
            attachment = file;
            cache = cacheFile;
            save = saveFile;
            Surface = Color.Transparent;
            Radius = 0;
            Margin = new Padding(0, 0, 0, 10);
            Width = 330;

            author = Theme.Label(People.Name(m.Author), 4, 0, 300, 24, 9.5f, FontStyle.Bold);
            author.Cursor = Cursors.Hand;
            author.Click += delegate { profile(); };
            Controls.Add(author);

            box = new RoundPanel { Surface = own ? Theme.Selected : Color.White, Radius = 12, Location = new Point(0, 26), Width = 330 };
            Controls.Add(box);
            // The displayed text is the message, then the attachment name and size on a new line,
            // then a blank line and the mentioned people; a null mention list is treated as empty.
            string body = m.Text + (file == null ? "" : "\n" + file.Name + " · " + CardForm.FormatSize(file.Size))
                + ((m.Mentions ?? new List<string>()).Count == 0 ? "" : "\n\nİşarələndi: " + string.Join(" ", m.Mentions.Select(x => "@" + People.Name(x))));
            text = new LinkLabel
            {
                Text = body, Location = new Point(14, 10), Size = new Size(300, 24), Font = Theme.Font(10),
                ForeColor = Theme.Ink, BackColor = Color.Transparent, AutoSize = false,
                UseCompatibleTextRendering = false, LinkBehavior = LinkBehavior.HoverUnderline,
                LinkColor = UiAppearance.Dark ? Color.FromArgb(130, 165, 255) : Color.FromArgb(40, 100, 230),
                AccessibleName = "Mesaj mətni"
            };
            text.ActiveLinkColor = Theme.Lime;
            text.VisitedLinkColor = UiAppearance.Dark ? Color.FromArgb(130, 165, 255) : Color.FromArgb(40, 100, 230);
            text.DisabledLinkColor = Theme.Muted;
            // Clears the label's default link so that only the URL ranges added below are
            // clickable.
            text.Links.Clear();
            foreach (Match match in Urls.Matches(body))
            {
                string u = LinkTarget(match.Value);
                // The link starts at the match index but uses the trimmed length, so trailing
                // punctuation stays plain text; results of four characters or fewer are dropped.
                if (u.Length > 4) text.Links.Add(match.Index, u.Length, u);
            }
            text.LinkClicked += delegate (object s, LinkLabelLinkClickedEventArgs e) { OpenLink(e.Link.LinkData as string); };
            box.Controls.Add(text);
            time = Theme.Label(m.At + (string.IsNullOrEmpty(m.EditedAt) ? "" : " · redaktə"), 14, 40, 200, 20, 7.5f, FontStyle.Regular);
            time.ForeColor = Theme.Muted;
            box.Controls.Add(time);
            // Edit is offered only for the user's own messages without an attachment.
            if (own && file == null)
            {
                edit = Theme.Btn("Dəyiş", change, false);
                edit.Font = Theme.Font(8);
                edit.BackColor = box.Surface;
                edit.ForeColor = Theme.Muted;
                edit.FlatAppearance.BorderSize = 0;
                edit.Size = new Size(64, 26);
                box.Controls.Add(edit);
            }
            if (file != null)
            {
                download = Theme.Btn("Endir", async delegate { await Fetch(); }, false);
                download.Font = Theme.Font(8);
                download.Size = new Size(70, 26);
                download.AccessibleName = file.Name + " faylını endir";
                box.Controls.Add(download);
                if (IsOpenable(file.Name))
                {
                    open = Theme.Btn("Aç", async delegate { await OpenFile(); }, false);
                    open.Font = Theme.Font(8);
                    open.Size = new Size(56, 26);
                    open.AccessibleName = file.Name + " faylını aç";
                    box.Controls.Add(open);
                }
                // A thumbnail is offered only for image files up to 15 MiB (15728640 bytes), and
                // only when a cache callback exists to fetch the file.
                if (IsImage(file.Name) && cacheFile != null && file.Size <= 15L * 1024 * 1024)
                {
                    preview = new PictureBox
                    {
                        SizeMode = PictureBoxSizeMode.Zoom, Cursor = Cursors.Hand,
                        BackColor = Color.Transparent, Visible = false,
                        AccessibleName = "Şəkil önizləməsi"
                    };
                    preview.Click += async delegate { await OpenFile(); };
                    box.Controls.Add(preview);
                    previewNote = Theme.Label("Şəkil yüklənir…", 14, 0, 200, 22, 8.5f, FontStyle.Regular);
                    previewNote.ForeColor = Theme.Muted;
                    box.Controls.Add(previewNote);
                    // Loading is deferred until the control's window handle exists rather than
                    // started in the constructor.
                    HandleCreated += delegate { LoadPreview(); };
                }
            }
            Resize += delegate { Fit(); };
            Fit();
        }

        private async Task Fetch()
        {
            if (save == null || attachment == null) return;
            download.Enabled = false;
            // Progress<int> is created here on the UI thread, so reports come back on it and can
            // update the button text; each check guards against the bubble being disposed during
            // the await.
            Progress<int> progress = new Progress<int>(n => { if (!IsDisposed) download.Text = n + "%"; });
            try
            {
                await save(attachment, progress);
            }
            catch (Exception ex) { if (!IsDisposed) Theme.Error(ex); }
            finally { if (!IsDisposed) { download.Text = "Endir"; download.Enabled = true; } }
        }

        private async Task OpenFile()
        {
            if (cache == null || attachment == null || !IsOpenable(attachment.Name)) return;
            try
            {
                string path = await cache(attachment);
                if (IsImage(attachment.Name))
                {
                    // The viewer gets a save action only when a save callback exists; it passes
                    // null progress, so no percentage is shown.
                    Func<Task> saver = save == null ? (Func<Task>)null : () => save(attachment, null);
                    using (ImageViewerForm viewer = new ImageViewerForm(path, attachment.Name, saver))
                        viewer.ShowDialog(FindForm());
                }
                else
                {
                    // Non-image openable files (PDFs) go to the shell's default program.
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                }
            }
            catch (Exception ex) { if (!IsDisposed) Theme.Error(ex); }
        }

        private async void LoadPreview()
        {
            // Returns when there is no preview control or an image is already loaded, so repeated
            // handle creation does not reload.
            if (preview == null || previewImage != null) return;
            lock (failed)
                if (failed.TryGetValue(attachment.Id, out var when) && (DateTime.UtcNow - when).TotalSeconds < 30)
                { if (previewNote != null) previewNote.Text = "Şəkil görünmədi — paylaşan kompüter bağlıdır"; return; }
            try
            {
                string path = await cache(attachment);
                if (IsDisposed) return;
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (Image original = Image.FromStream(stream))
                {
                    // Scales to at most 560 pixels wide while keeping the aspect ratio; for
                    // example 1120x840 gives 560x420, and the height never drops below 1.
                    int width = Math.Min(original.Width, 560), height = Math.Max(1, (int)Math.Round(original.Height * (width / (double)original.Width)));
                    Bitmap small = new Bitmap(width, height);
                    using (Graphics g = Graphics.FromImage(small))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(original, 0, 0, width, height);
                    }
                    // Only the scaled copy is kept; the original and its stream are closed by the
                    // using blocks, and the copy is disposed in Dispose.
                    previewImage = small;
                }
                preview.Image = previewImage;
                previewRatio = previewImage.Height / (double)previewImage.Width;
                preview.Visible = true; previewNote.Visible = false;
                Fit();
            }
            catch (Exception)
            {
                // Any failure, including a missing or unreadable file, records the time so other
                // bubbles showing this attachment wait 30 seconds before trying again.
                lock (failed) failed[attachment.Id] = DateTime.UtcNow;
                if (!IsDisposed && previewNote != null) previewNote.Text = "Şəkil görünmədi — paylaşan kompüter bağlıdır";
            }
        }

        private void Fit()
        {
            // Returns early if called before the message label has been created.
            if (text == null) return;
            author.Width = Math.Max(100, Width - 8);
            author.TextAlign = own ? ContentAlignment.MiddleRight : ContentAlignment.MiddleLeft;
            box.Width = Width;
            int inner = Math.Max(100, Width - 28);
            text.Width = inner;
            // Text height comes from the label's preferred size at the inner width, so long
            // messages wrap and grow the box; it is at least 22 pixels.
            text.Height = Math.Max(22, text.GetPreferredSize(new Size(inner, 0)).Height);
            int y = text.Bottom + 6;
            if (preview != null)
            {
                if (preview.Visible)
                {
                    // Preview height is the inner width times the ratio, clamped to 60 through
                    // 240; at width 330 the inner width is 302, so ratio 0.6 gives 181.
                    int previewHeight = (int)Math.Min(240, Math.Max(60, inner * previewRatio));
                    preview.SetBounds(14, y, inner, previewHeight);
                    y = preview.Bottom + 6;
                }
                else if (previewNote != null && previewNote.Visible)
                {
                    previewNote.SetBounds(14, y, inner, 22);
                    y = previewNote.Bottom + 4;
                }
            }
            time.Top = y;
            int right = Width - 14, reserved = 0;
            // Buttons are laid right to left from 14 pixels inside the edge; at width 330 download
            // spans 246 to 316 and open 184 to 240, leaving the timestamp 164 pixels.
            if (download != null) { download.SetBounds(right - 70, y - 3, 70, 26); right -= 76; reserved += 76; }
            if (open != null) { open.SetBounds(right - 56, y - 3, 56, 26); right -= 62; reserved += 62; }
            if (edit != null) { edit.SetBounds(right - 64, y - 3, 64, 26); reserved += 70; }
            time.Width = Math.Max(60, Width - 28 - reserved);
            // The box ends 10 pixels below whichever is lower, the timestamp or the 26-pixel
            // button row.
            box.Height = Math.Max(time.Bottom, y + 26) + 10;
            Height = box.Bottom;
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the scaled thumbnail this bubble created; the picture box only refers to
            // it.
            if (disposing && previewImage != null) { previewImage.Dispose(); previewImage = null; }
            base.Dispose(disposing);
        }
    }
}
