/*
 * A zoomable, pannable image viewer window. ImageViewerForm reads a local image file into an
 * in-memory bitmap copy and shows it in a ZoomSurface that fills the window, above a bottom bar
 * with a size hint, a close button and an optional download button. ZoomSurface keeps a zoom
 * factor and a pixel offset of the image centre from the control centre. The mouse wheel, keys and
 * double-click rescale the image around a point, left-dragging moves the offset, and Clamp stops
 * the image from being dragged past its edges. While fitMode is set, each resize recomputes the
 * fitting scale; the form disposes the bitmap when it closes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;
using System.Threading.Tasks;

namespace TaskFlow
{
    // Şəkili böyüdüb-kiçiltmə və sərhədlə məhdud sürüşmə. Ölçü
    // pəncərəyə sığdırılır (böyükdürsə); iki dəfə klik ya "sığdır", ya 100%.
    public class ZoomSurface : Control
    {
        private readonly Image image;
        /// <summary>
        /// Displacement of the image centre from the control centre, in screen pixels; zero means
        /// the image is centred.
        /// </summary>
        private PointF offset = PointF.Empty;
        private bool dragging;
        /// <summary>
        /// The press position and the offset at that moment, so each move recomputes the offset
        /// from the total drag distance instead of adding up per-move deltas.
        /// </summary>
        private Point down;
        private PointF startOffset;

        public float Zoom { get { return zoom; } }
        private float zoom = 1f;
        /// <summary>
        /// True means zoom follows the window size; only Fit sets it and only ZoomAt clears it.
        /// </summary>
        private bool fitMode = true;

        public ZoomSurface(Image source)
        {
            image = source;
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            BackColor = Color.FromArgb(24, 28, 26);
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleName = "Şəkil";
        }

        private float FitScale()
        {
            // Guard for a collapsed control, where the ratios would be zero or negative.
            if (Width < 2 || Height < 2) return 1f;
            // Capped at 1, so small images show at 100% and are never enlarged; a 2000×1000 image
            // in an 800×600 control gives min(0.4, 0.6) = 0.4.
            return Math.Min(1f, Math.Min(
                (float)Width / image.Width, (float)Height / image.Height));
        }

        public void Fit()
        {
            zoom = FitScale();
            offset = PointF.Empty;
            fitMode = true;
            Invalidate();
        }

        private void Clamp()
        {
            // Half of the scaled image's overflow past the control; zero when the image fits,
            // which keeps a smaller image centred. A 1000 px wide image at zoom 2 in an 800 px
            // control gives maxX = 600.
            float maxX = Math.Max(0, (image.Width * zoom - Width) / 2f);
            float maxY = Math.Max(0, (image.Height * zoom - Height) / 2f);
            offset = new PointF(
                Math.Max(-maxX, Math.Min(maxX, offset.X)),
                Math.Max(-maxY, Math.Min(maxY, offset.Y)));
        }

        // Mərkəzdən
        public void ZoomBy(float factor)
        {
            ZoomAt(factor, new Point(Width / 2, Height / 2));
        }

        // Müəyyən nöqtədən: o nöqtənin altındakı şəkil nöqtəsi yerində qalır.
        private void ZoomAt(float factor, Point at)
        {
            // Limited to 5%–1600%; at a limit the result equals the current zoom, and the early
            // return leaves fitMode and the display untouched.
            float z = Math.Max(0.05f, Math.Min(16f, zoom * factor));
            if (Math.Abs(z - zoom) < 0.0001f) return;
            float cx = Width / 2f, cy = Height / 2f;
            float ix = (at.X - cx - offset.X) / zoom;
            float iy = (at.Y - cy - offset.Y) / zoom;
            zoom = z;
            offset = new PointF(at.X - cx - ix * zoom, at.Y - cy - iy * zoom);
            fitMode = false;
            Clamp();
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // In fit mode the scale is recomputed; otherwise the zoom is kept and only the offset
            // is re-limited to the new size.
            if (fitMode) Fit(); else { Clamp(); Invalidate(); }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Only the sign of Delta counts: each event scales by 1.15 or by its reciprocal.
            ZoomAt(e.Delta > 0 ? 1.15f : 1f / 1.15f, e.Location);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (e.Button == MouseButtons.Left)
            {
                dragging = true;
                down = e.Location;
                startOffset = offset;
                // Capturing keeps move and up events coming to this control even when the pointer
                // leaves it mid-drag.
                Capture = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!dragging) return;
            offset = new PointF(startOffset.X + e.X - down.X, startOffset.Y + e.Y - down.Y);
            Clamp();
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragging = false;
            Capture = false;
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            // From a fitted view whose scale is not 100%, multiplying by 1/zoom lands on exactly
            // 100% around the pointer; after any manual zoom, or when the fit scale is already 1,
            // the view returns to fit.
            if (fitMode && Math.Abs(zoom - 1f) > 0.01f)
                ZoomAt(1f / zoom, PointToClient(Cursor.Position));
            else Fit();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            float w = image.Width * zoom, h = image.Height * zoom;
            // Bicubic when shrinking, bilinear when enlarging.
            g.InterpolationMode = zoom < 1f
                ? InterpolationMode.HighQualityBicubic
                : InterpolationMode.HighQualityBilinear;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // The image is drawn centred, then shifted by offset.
            g.DrawImage(image, (Width - w) / 2f + offset.X, (Height - h) / 2f + offset.Y, w, h);
            // Ölçü yazısı küncdə, tünd fon üstündə
            string txt = ((int)Math.Round(zoom * 100f)) + "%";
            Rectangle box = new Rectangle(12, Height - 38, 60, 26);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(150, 0, 0, 0)))
                g.FillRectangle(b, box);
            TextRenderer.DrawText(g, txt, Theme.Font(9f, FontStyle.Bold), box, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    public class ImageViewerForm : Form
    {
        public readonly ZoomSurface Surface;
        private readonly Image picture;

        // path – yerli fayl; save verilərsə "Endir" düyməsi göstərilir və
        // basıldıqda save çağırılır.
        public ImageViewerForm(string path, string title, Func<Task> save)
        {
            Text = title + " • hum bal";
            Icon = Art.AppIcon;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(24, 28, 26);
            Font = Theme.Font(10f);
            KeyPreview = true;

            // Pəncərə ekranın iş sahəsinə sığsın.
            var wa = Screen.PrimaryScreen.WorkingArea;
            // At most 1100×760, shrunk to leave margins on smaller primary screens.
            ClientSize = new Size(Math.Min(1100, wa.Width - 120), Math.Min(760, wa.Height - 140));
            MinimumSize = new Size(520, 380);

            // The new Bitmap copy does not depend on the stream, so the file and the decoded
            // source can be closed right away.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (Image src = Image.FromStream(fs))
                picture = new Bitmap(src);
            Surface = new ZoomSurface(picture) { Dock = DockStyle.Fill };

            Panel bar = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Color.FromArgb(34, 39, 37) };
            Label hint = new Label
            {
                Text = picture.Width + " × " + picture.Height + "   ·   təkərlə yaxınlaşdır, sürüşdürüb apar, iki dəfə klik: ölçünü dəyiş, Esc: bağla",
                ForeColor = Color.FromArgb(170, 180, 175),
                BackColor = Color.Transparent,
                Location = new Point(18, 0),
                Size = new Size(520, 58),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = Theme.Font(9f),
                Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Bottom,
            };
            bar.Controls.Add(hint);
            Button close = Theme.Btn("Bağla", delegate { Close(); }, false);
            close.SetBounds(0, 9, 100, 40);
            close.BackColor = Color.FromArgb(52, 58, 55);
            close.ForeColor = Color.White;
            close.FlatAppearance.BorderSize = 0;
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            bar.Controls.Add(close);

            Button download = null;
            if (save != null) {
                // Errors from save are reported through Theme.Error instead of escaping the async
                // handler.
                download = Theme.Btn("Endir", async delegate {
                    try { await save(); } catch (Exception ex) { Theme.Error(ex); }
                }, false);
                download.SetBounds(0, 9, 100, 40);
                download.BackColor = Color.FromArgb(52, 58, 55);
                download.ForeColor = Color.White;
                download.FlatAppearance.BorderSize = 0;
                download.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                bar.Controls.Add(download);
            }
            // Lays out from the right: close sits 18 px from the bar's edge and download 10 px
            // left of it. The hint takes the remaining width, but no less than 100 px.
            Action place = delegate
            {
                close.Left = bar.ClientSize.Width - close.Width - 18;
                if (download != null) download.Left = close.Left - download.Width - 10;
                hint.Width = Math.Max(100, (download != null ? download.Left : close.Left) - hint.Left - 12);
            };
            bar.Resize += delegate { place(); };
            // Run once so the layout is right before any resize happens.
            place();

            // Surface is brought to the front so that it is docked last, and its Fill takes only
            // the space the bottom bar leaves.
            Controls.Add(Surface);
            Controls.Add(bar);
            Surface.BringToFront();
            // Esc triggers the close button.
            CancelButton = close;
            // The surface still references this bitmap, so it must not be painted after the form
            // closes.
            FormClosed += delegate { picture.Dispose(); };
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // + and − zoom around the centre by 1.2 or its reciprocal, and 0 returns to fit;
            // returning true consumes the key.
            if (keyData == Keys.Add || keyData == Keys.Oemplus) { Surface.ZoomBy(1.2f); return true; }
            if (keyData == Keys.Subtract || keyData == Keys.OemMinus) { Surface.ZoomBy(1f / 1.2f); return true; }
            if (keyData == Keys.D0 || keyData == Keys.NumPad0) { Surface.Fit(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
