/*
 * Shares files between peers over TCP and provides small WinForms pieces for profiles and status
 * chips. PeerFiles copies a shared file into its folder, hashes it and records it in an index.json
 * list under a lock. A background accept loop serves each connection on its own task, at most four
 * at once. Download connects to a peer, requests consecutive chunks by offset until the advertised
 * size is reached, then checks the SHA-256 before moving the file into place. Every request and
 * reply line goes through the same Cipher instance, so both sides must be built with the same key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TaskFlow
{
    /// <summary>
    /// Holds the listening socket and the index; Dispose must be called to stop the accept loop.
    /// </summary>
    public sealed class PeerFiles : IDisposable
    {
        private readonly Cipher cipher;
        private readonly string folder;
        private readonly string member;
        private readonly TcpListener listener;
        private readonly object gate = new object();
        private readonly SemaphoreSlim slots = new SemaphoreSlim(4);
        /// <summary>
        /// Guarded by gate, because Share adds to it while serving tasks search it.
        /// </summary>
        private List<LocalSharedFile> files;
        private volatile bool stopped;

        /// <summary>
        /// Reads the bound endpoint, so it reports the real port even when the constructor was
        /// given port 0.
        /// </summary>
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public static string LocalAddress()
        {
            return Dns.GetHostAddresses(Dns.GetHostName()).Where(x => x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x)).Select(x => x.ToString()).FirstOrDefault() ?? "127.0.0.1";
        }

        public PeerFiles(string key, string directory, string owner, int port)
        {
            cipher = new Cipher(key);
            folder = Path.GetFullPath(directory);
            member = owner;
            Directory.CreateDirectory(folder);
            var index = Path.Combine(folder, "index.json");
            // A missing index starts an empty list; an existing one is loaded as the shares served
            // from now on.
            files = File.Exists(index) ? Json.Read<List<LocalSharedFile>>(File.ReadAllText(index)) : new List<LocalSharedFile>();
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            // The listener is started before the loop runs, so AcceptTcpClient has something to
            // wait on.
            Task.Run(new Action(Loop));
        }

        public SharedFile Share(string path)
        {
            var source = new FileInfo(path);
            if (!source.Exists) throw new IOException("Fayl tapılmadı.");
            // The limit is 20 × 1024³ = 21474836480 bytes.
            if (source.Length > 20L * 1024 * 1024 * 1024) throw new IOException("Fayl 20 GB-dan böyükdür.");
            if (source.Name.Length > 200) throw new IOException("Faylın adını 200 simvoldan qısa edin.");
            // The ticket is two 32-character GUIDs, 64 hex characters, and a requester must
            // present it with the id.
            var item = new SharedFile { Id = Guid.NewGuid().ToString("N"), Ticket = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"), Owner = member, Name = source.Name, Size = source.Length };
            var copy = Path.Combine(folder, item.Id + ".shared");
            try
            {
                // The copy, named by id, is what gets served, so later edits to the source don't
                // change the shared bytes; overwrite false means an id clash throws.
                File.Copy(source.FullName, copy, false);
                // The hash is upper-case hex without dashes; Download compares it ignoring case.
                using (var read = File.OpenRead(copy)) using (var sha = SHA256.Create()) item.Sha256 = BitConverter.ToString(sha.ComputeHash(read)).Replace("-", "");
                // Size is re-read from the copy so it matches the bytes that were hashed.
                item.Size = new FileInfo(copy).Length;
                lock (gate) { files.Add(new LocalSharedFile { File = item, Path = copy }); SaveIndex(); }
                return item;
            }
            catch { if (File.Exists(copy)) File.Delete(copy); throw; }
        }

        public async Task Download(SharedFile file, PeerPresence peer, string destination, IProgress<int> progress, CancellationToken cancellation)
        {
            if (peer == null) throw new IOException("Faylı paylaşan əməkdaş hələ qoşulmayıb. Onun tətbiqi açıq olmalıdır.");
            var final = Path.GetFullPath(destination);
            // A fresh GUID per call keeps two downloads to the same destination from sharing a
            // temp file.
            var temp = final + "." + Guid.NewGuid().ToString("N") + ".partial";
            try
            {
                using (var client = new TcpClient())
                {
                    var connect = client.ConnectAsync(peer.Host, peer.Port);
                    // Connect is given 5 seconds; if the delay finishes first, the attempt is
                    // reported as a failed connection.
                    if (await Task.WhenAny(connect, Task.Delay(5000, cancellation)) != connect) throw new IOException("Paylaşan kompüterə qoşulmaq olmadı. Tətbiqin açıq olduğunu və şəbəkə icazəsini yoxlayın.");
                    await connect;
                    client.ReceiveTimeout = client.SendTimeout = 15000;
                    using (var net = client.GetStream()) using (var read = new StreamReader(net, Encoding.UTF8, false, 8192, true)) using (var write = new StreamWriter(net, new UTF8Encoding(false), 8192, true) { AutoFlush = true }) using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        long position = 0;
                        // One request per chunk, each naming the next offset; a zero-byte file
                        // sends no request and leaves an empty temp file, which is then
                        // hash-checked.
                        while (position < file.Size)
                        {
                            cancellation.ThrowIfCancellationRequested();
                            write.WriteLine(cipher.Seal(Json.Write(new FileChunkRequest { Id = file.Id, Ticket = file.Ticket, Offset = position })));
                            var reply = Json.Read<FileChunkReply>(cipher.Open(ReadLine(read)));
                            if (!reply.Ok) throw new IOException(reply.Error);
                            var data = Convert.FromBase64String(reply.Data);
                            // Rejects empty chunks, chunks over 64 KiB and anything that would run
                            // past the advertised size. This keeps the loop moving and the output
                            // bounded.
                            if (data.Length == 0 || data.Length > 65536 || position + data.Length > file.Size) throw new IOException("Fayl ötürülməsi yarımçıq qaldı.");
                            output.Write(data, 0, data.Length);
                            position += data.Length;
                            // Percent uses integer math, e.g. position 65536 of 200000 gives
                            // 6553600 / 200000 = 32.
                            if (progress != null) progress.Report(file.Size == 0 ? 100 : (int)(position * 100 / file.Size));
                        }
                        // Flush(true) pushes the data to disk before the hash pass reopens the
                        // file.
                        output.Flush(true);
                    }
                }
                using (var input = File.OpenRead(temp)) using (var sha = SHA256.Create())
                {
                    var actual = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
                    if (!string.Equals(actual, file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new IOException("Fayl dəyişib və ya zədələnib. Yenidən paylaşılmalıdır.");
                }
                cancellation.ThrowIfCancellationRequested();
                // File.Replace swaps in the new file when the destination exists; File.Move fails
                // if it already exists.
                if (File.Exists(final)) File.Replace(temp, final, null); else File.Move(temp, final);
                if (progress != null) progress.Report(100);
            }
            finally
            {
                // After a successful move the temp path no longer exists, so this only removes
                // leftovers from failures or cancellation.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }

        /// <summary>
        /// Must be called with gate held, as Share does; it writes a .tmp file and then swaps it
        /// in, so the index is replaced in one step.
        /// </summary>
        private void SaveIndex()
        {
            var index = Path.Combine(folder, "index.json");
            var tmp = index + ".tmp";
            File.WriteAllText(tmp, Json.Write(files));
            if (File.Exists(index)) File.Replace(tmp, index, null); else File.Move(tmp, index);
        }

        /// <summary>
        /// Reads one character at a time until '\n', dropping '\r'. It throws when the stream ends
        /// or the line grows past 262144 characters. A full 64 KiB chunk is 87384 base64 characters
        /// before JSON and sealing, well under that limit.
        /// </summary>
        private static string ReadLine(StreamReader r)
        {
            var value = new StringBuilder();
            while (true)
            {
                var character = r.Read();
                if (character < 0) throw new IOException("Bağlantı kəsildi.");
                if (character == '\n') return value.ToString();
                if (character != '\r') value.Append((char)character);
                if (value.Length > 256 * 1024) throw new IOException("Paket həddi aşıldı.");
            }
        }

        private void Loop()
        {
            while (!stopped)
            {
                try
                {
                    var tcp = listener.AcceptTcpClient();
                    // A fifth simultaneous connection finds no free slot and is closed at once;
                    // Serve releases the slot when it ends.
                    if (!slots.Wait(0)) { tcp.Close(); continue; }
                    Task.Run(delegate { Serve(tcp); });
                }
                catch { if (stopped) break; }
            }
        }

        private void Serve(TcpClient tcp)
        {
            try
            {
                using (tcp)
                {
                    tcp.ReceiveTimeout = tcp.SendTimeout = 10000;
                    using (var net = tcp.GetStream()) using (var read = new StreamReader(net, Encoding.UTF8, false, 8192, true)) using (var write = new StreamWriter(net, new UTF8Encoding(false), 8192, true) { AutoFlush = true })
                    {
                        // A connection carries many requests in sequence; the loop ends on the
                        // first error reply or when the instance stops.
                        while (!stopped)
                        {
                            FileChunkReply reply;
                            try
                            {
                                var request = Json.Read<FileChunkRequest>(cipher.Open(ReadLine(read)));
                                LocalSharedFile item;
                                // Both id and ticket must match, so knowing an id alone finds
                                // nothing.
                                lock (gate) item = files.FirstOrDefault(x => x.File.Id == request.Id && x.File.Ticket == request.Ticket);
                                if (item == null || item.File.Owner != member) throw new IOException("Paylaşılmış fayl tapılmadı.");
                                var path = Path.GetFullPath(item.Path);
                                // The served path must lie directly in the share folder, compared
                                // without regard to case.
                                if (!string.Equals(Path.GetDirectoryName(path), folder, StringComparison.OrdinalIgnoreCase)) throw new IOException("Fayl yolu düzgün deyil.");
                                using (var file = File.OpenRead(path))
                                {
                                    // Offset equal to the length is allowed and yields an empty
                                    // chunk, which Download treats as a failure.
                                    if (request.Offset < 0 || request.Offset > file.Length) throw new IOException("Fayl mövqeyi düzgün deyil.");
                                    file.Position = request.Offset;
                                    // Chunk is at most 64 KiB; e.g. length 100000 at offset 65536
                                    // gives min(65536, 34464) = 34464 bytes.
                                    var data = new byte[Math.Min(64L * 1024, file.Length - request.Offset)];
                                    var len = file.Read(data, 0, data.Length);
                                    reply = new FileChunkReply { Ok = true, Data = Convert.ToBase64String(data, 0, len) };
                                }
                            }
                            catch (Exception error) { reply = new FileChunkReply { Error = error.Message }; }
                            write.WriteLine(cipher.Seal(Json.Write(reply)));
                            if (!reply.Ok) break;
                        }
                    }
                }
            }
            catch { }
            finally { slots.Release(); }
        }

        /// <summary>
        /// Only stops accepting; serving tasks notice stopped before their next request.
        /// </summary>
        public void Dispose()
        {
            stopped = true;
            listener.Stop();
        }
    }

    public class MemberProfileForm : Form
    {
        /// <summary>
        /// Builds the layout top-down. The section helper appends a divider, a caption and the
        /// body, advancing y. The buttons and final height then follow whatever y reached.
        /// </summary>
        public MemberProfileForm(Workspace state, string id, Action edit)
        {
            Text = People.Name(id) + " • Profil";
            ClientSize = new System.Drawing.Size(500, 300);
            BackColor = Color.White;
            Font = Theme.Font(10);
            Icon = Art.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            var person = People.Find(state, id);
            var header = new ProfileBadge { Person = id, Subtitle = "Əməkdaş", AvatarSize = 72, Location = new System.Drawing.Point(24, 20), Size = new System.Drawing.Size(452, 84) };
            Controls.Add(header);
            // With no bio and no active status, y stays 124, buttons sit at 132 and the height
            // becomes 190.
            var y = 124;
            Action<string, string> section = delegate(string caption, string body)
            {
                Controls.Add(new Divider { Location = new System.Drawing.Point(24, y), Width = 452 }); y += 22;
                var title = Theme.Label(caption, 24, y, 452, 22, 8.5f, FontStyle.Bold); title.ForeColor = Theme.Muted; Controls.Add(title); y += 26;
                var text = Theme.Label(body, 24, y, 452, 24, 10.5f, FontStyle.Regular); Controls.Add(text); y += text.Height + 14;
            };
            if (person != null && !string.IsNullOrWhiteSpace(person.Bio)) section("Haqqında", person.Bio);
            if (People.Active(person))
            {
                DateTimeOffset changed;
                // When StatusAt doesn't parse, the caption shows no time suffix.
                var freshness = DateTimeOffset.TryParse(person.StatusAt, out changed) ? "  ·  " + changed.ToLocalTime().ToString("dd.MM HH:mm") : "";
                section("Status" + freshness, person.StatusText);
            }
            var close = Theme.Btn("Bağla", delegate { Close(); }, false); close.SetBounds(24, y + 8, 120, 42); Controls.Add(close); CancelButton = close;
            // Passing null for edit hides the change button; otherwise it runs edit and then
            // closes the form.
            if (edit != null) { var change = Theme.Btn("Profili dəyiş", delegate { edit(); Close(); }, true); change.SetBounds(326, y + 8, 150, 42); Controls.Add(change); }
            ClientSize = new System.Drawing.Size(500, y + 66);
        }
    }

    /// <summary>
    /// A pill-shaped toggle button; Active switches between dot-coloured fill and the neutral or
    /// hover look.
    /// </summary>
    public class StatusChip : Control
    {
        /// <summary>
        /// A plain field, so changing it does not repaint until something else invalidates.
        /// </summary>
        public Color Dot;
        public bool Active { get { return active; } set { active = value; Invalidate(); } }
        private bool hover;
        private bool active;
        public StatusChip(string text, Color dot, Action click)
        {
            Text = text; Dot = dot; Cursor = Cursors.Hand; Height = 32; Font = Theme.Font(9); TabStop = true;
            AccessibleName = text; AccessibleRole = AccessibleRole.PushButton;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Width is measured with the bold font used when active, plus 46 pixels for the dot (x
            // 13–23), the text inset of 31 and padding.
            using (var g = CreateGraphics()) Width = TextRenderer.MeasureText(g, text, Theme.Font(9, FontStyle.Bold), Size.Empty, TextFormatFlags.NoPadding).Width + 46;
            Click += delegate { click(); };
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Parent == null ? BackColor : Parent.BackColor);
            var on = RoleInfo.OnColor(Dot);
            // Fill priority: active colour, then hover colour, then light grey.
            Art.Fill(g, new RectangleF(0, 0, Width - 1, Height - 1), 20, active ? Dot : hover ? Theme.Selected : Color.FromArgb(246, 247, 246));
            Art.Stroke(g, new RectangleF(.5f, .5f, Width - 2, Height - 2), 20, active ? Dot : Theme.Line, 1);
            using (var b = new SolidBrush(active ? on : Dot)) g.FillEllipse(b, 13, Height / 2f - 5, 10, 10);
            if (active) UiText.Accent(g, Text, Theme.Font(9, FontStyle.Bold), new Rectangle(31, 0, Width - 35, Height), on, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            else UiText.Draw(g, Text, Font, new Rectangle(31, 0, Width - 35, Height), Theme.Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The inner focus ring is drawn only when Windows asks for focus cues, for example
            // after keyboard navigation.
            if (Focused && ShowFocusCues) Art.Stroke(g, new RectangleF(2.5f, 2.5f, Width - 6, Height - 6), 14, Theme.Muted, 1);
        }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
        /// <summary>
        /// Claiming Space and Return as input keys lets them reach OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys key) { return key == Keys.Space || key == Keys.Return || base.IsInputKey(key); }
        /// <summary>
        /// OnClick raises Click, which runs the action given to the constructor, so keyboard and
        /// mouse behave alike.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { OnClick(EventArgs.Empty); e.Handled = true; } }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    }

    /// <summary>
    /// One row per person: a status dot, the name, and a right-aligned role label.
    /// </summary>
    public class WorkLine : Control
    {
        private readonly string name, role;
        public WorkLine(string person, string state)
        {
            name = person;
            // A null state is stored as "", which draws as inactive.
            role = state ?? "";
            Height = 30;
            Width = 400;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AccessibleName = person + " — " + RoleInfo.Label(role);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Parent == null ? BackColor : Parent.BackColor);
            var active = role != "" && role != "todo";
            if (active)
                using (var b = new SolidBrush(RoleInfo.DotColor(role))) g.FillEllipse(b, 2, Height / 2f - 5, 10, 10);
            else
                using (var p = new Pen(UiAppearance.Border(Color.FromArgb(180, 188, 184)), 1.6f)) g.DrawEllipse(p, 3, Height / 2f - 4, 8, 8);
            // The name gets Width − 190 pixels and ends with an ellipsis. At the default width of
            // 400 that is x 22, width 210, with the role box at x 214, width 182; the Math.Max
            // calls keep both boxes at least 10 wide on narrow rows.
            UiText.Draw(g, name, Theme.Font(10, active ? FontStyle.Bold : FontStyle.Regular), new Rectangle(22, 0, Math.Max(10, Width - 190), Height), Theme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            UiText.Draw(g, RoleInfo.Label(role), Theme.Font(9, active ? FontStyle.Bold : FontStyle.Regular), new Rectangle(Math.Max(10, Width - 186), 0, 182, Height), RoleInfo.TextColor(role), TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
