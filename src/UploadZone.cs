/*
 * Provides an upload drop area, a title input with a light grey surface, and a helper that
 * downloads a shared file. The drop area repaints when its hover, drag or enabled state changes
 * and highlights only while enabled. FileFetch finds the file owner's peer entry, adjusts its
 * host, then runs the download on the thread pool.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO.Compression;

namespace TaskFlow
{
    public class UploadZone : SoftButton
    {
        /// <summary>
        /// hot follows the mouse pointer and dragOver follows a drag over the control; OnPaint
        /// combines them to choose the highlight.
        /// </summary>
        bool hot, dragOver;
        public UploadZone() { Radius = 14; TabStop = true; }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hot = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = false; Invalidate(); }
        protected override void OnDragEnter(DragEventArgs e) { base.OnDragEnter(e); dragOver = true; Invalidate(); }
        protected override void OnDragLeave(EventArgs e) { base.OnDragLeave(e); dragOver = false; Invalidate(); }
        /// <summary>
        /// The drop clears dragOver itself, so the highlight ends once the files land.
        /// </summary>
        protected override void OnDragDrop(DragEventArgs e) { base.OnDragDrop(e); dragOver = false; Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            OnPaintBackground(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool highlight = Enabled && (hot || dragOver);
            Art.Fill(g, new RectangleF(0, 0, Width - 1, Height - 1), Radius, highlight ? Theme.Selected : Color.FromArgb(246, 247, 246));
            // The dashed border is inset 1 px inside the filled shape so the 1.5 px pen stays
            // within the control.
            using (GraphicsPath path = Art.Round(new RectangleF(1, 1, Width - 3, Height - 3), Radius))
            using (var pen = new Pen(UiAppearance.Background(highlight ? Theme.Lime : Color.FromArgb(200, 205, 202)), 1.5f) { DashStyle = DashStyle.Dash }) g.DrawPath(pen, path);
            // The 32 px icon is centred horizontally with its top at Height/2 - 36, but never
            // above 8 px: Height 100 gives 14, Height 60 gives 8.
            Art.Icon(g, "upload", new Rectangle((Width - 32) / 2, Math.Max(8, Height / 2 - 36), 32, 32), Enabled ? Theme.Ink : Theme.Muted);
            UiText.Draw(g, Text, Theme.Font(9.0f, FontStyle.Regular), new Rectangle(12, Height / 2 + 6, Width - 24, 26), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
            // The focus ring is inset 4 px, and its radius is 3 less so it follows the outer
            // corner.
            if (Focused && ShowFocusCues) Art.Stroke(g, new RectangleF(4, 4, Width - 9, Height - 9), Radius - 3, Theme.Muted, 1);
        }
    }
    public class TitleField : InputField { public TitleField(int x, int y, int width, int height, string value) : base(x, y, width, height, value, false) { Surface = Color.FromArgb(246, 247, 246); Input.BackColor = Color.FromArgb(246, 247, 246); } }
    public static class FileFetch
    {
        public static Task Run(MainForm main, SharedFile file, string destination, IProgress<int> progress, CancellationToken token)
        {
            if (main.Files == null) throw new IOException("Fayl endirmə xidməti açıq deyil.");
            // A null peer list counts as empty; if no peer matches, a null peer is passed to
            // Download.
            PeerPresence peer = (main.State.Peers ?? new List<PeerPresence>()).FirstOrDefault(x => x.Member == file.Owner);
            if (peer != null)
            {
                // The host is rewritten on the object returned by Json.Copy, not on the entry in
                // main.State.Peers.
                peer = Json.Copy(peer);
                if (peer.Member == main.Identity) peer.Host = "127.0.0.1";
                else if (peer.IsServer) peer.Host = main.ServerHost;
            }
            // Download's exceptions and cancellation come back through the returned task.
            return Task.Run(() => main.Files.Download(file, peer, destination, progress, token));
        }
    }
}
