/*
 * Loads a picture, turns it upright from its EXIF orientation tag and shrinks it to at most 2048
 * pixels on its longest side, keeping that bitmap as the only source for display and export. The
 * canvas scales the bitmap so it always covers the square control, and dragging, the wheel and the
 * dialog's slider and buttons all change just two values: a pixel offset and a zoom from 1 to 5.
 * Clamp keeps the offset within the image's overflow so no empty edge shows. SourceCrop turns
 * offset and zoom into a source rectangle, which both painting and Export draw, so the saved
 * 192×192 JPEG matches the on-screen square.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TaskFlow {
    public class AvatarCropCanvas : Control {
        private readonly Bitmap source;
        private float zoom = 1f;
        private PointF offset;
        private Point down;
        private PointF startOffset;
        private bool dragging;
        public event Action ZoomChanged;
        public AvatarCropCanvas(string path) {
            using (var loaded = Image.FromFile(path)) {
                // Sizes above 12000 pixels on a side, or above 40 million pixels in total, are
                // rejected before any copy is made.
                if (loaded.Width > 12000 || loaded.Height > 12000 || (long)loaded.Width * loaded.Height > 40000000) throw new Exception("Daha kiçik şəkil seçin.");
                try {
                    // Only orientation values 3, 6 and 8 are applied. Other values are ignored,
                    // and any failure reading the tag is swallowed so the image is used as stored.
                    if (loaded.PropertyIdList.Contains(0x0112)) {
                        var orientation = loaded.GetPropertyItem(0x0112).Value[0];
                        if (orientation == 3) loaded.RotateFlip(RotateFlipType.Rotate180FlipNone);
                        if (orientation == 6) loaded.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        if (orientation == 8) loaded.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    }
                } catch { }
                // For example, 4000×3000 gives 2048/4000 = 0.512 and a 2048×1536 bitmap. Smaller
                // images keep a factor of 1 and are never enlarged.
                var factor = Math.Min(1f, 2048f / Math.Max(loaded.Width, loaded.Height));
                source = new Bitmap(Math.Max(1, (int)(loaded.Width * factor)), Math.Max(1, (int)(loaded.Height * factor)));
                using (var graphics = Graphics.FromImage(source)) {
                    // Filling the background first makes transparent areas of the picture take
                    // this colour.
                    graphics.Clear(UiAppearance.Background(Color.White)); graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(loaded, new Rectangle(Point.Empty, source.Size));
                }
            }
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); Cursor = Cursors.Hand; BackColor = Theme.Sidebar;
            AccessibleName = "Şəkli tutub sürüşdürün, təkərlə yaxınlaşdırın";
        }
        /// <summary>
        /// This is the cover scale times zoom. For a 2048×1536 source in a 320×320 control it is
        /// max(0.156, 0.208) = 0.208, so the height fits exactly and the width spans about 427
        /// pixels.
        /// </summary>
        private float ScaleFactor => Math.Max((float)Width / source.Width, (float)Height / source.Height) * zoom;
        public float Zoom {
            get => zoom;
            // The offset is clamped again because lowering the zoom shrinks the allowed range.
            // ZoomChanged fires even when the clamped value is unchanged.
            set { zoom = Math.Max(1f, Math.Min(5f, value)); Clamp(); Invalidate(); ZoomChanged?.Invoke(); }
        }
        private void Clamp() {
            if (source == null) return;
            // The limit is half the overflow. In the example above it is (427 − 320) / 2 ≈ 53
            // pixels horizontally and 0 vertically at zoom 1.
            var limitX = Math.Max(0, (source.Width * ScaleFactor - Width) / 2);
            var limitY = Math.Max(0, (source.Height * ScaleFactor - Height) / 2);
            offset = new PointF(Math.Max(-limitX, Math.Min(limitX, offset.X)), Math.Max(-limitY, Math.Min(limitY, offset.Y)));
        }
        public void MoveImage(float x, float y) { offset = new PointF(offset.X + x, offset.Y + y); Clamp(); Invalidate(); }
        /// <summary>
        /// The offset is cleared before Zoom is set, so the setter's clamp, repaint and ZoomChanged
        /// cover both changes.
        /// </summary>
        public void Reset() { offset = PointF.Empty; Zoom = 1f; }
        public RectangleF SourceCrop {
            // This is the centred window in source pixels, shifted by offset / scale. Moving the
            // image right (positive offset) moves the window left. In the example, x = 107 / 2 /
            // 0.208 ≈ 256 and width = 1536.
            get { var scale = ScaleFactor; return new RectangleF((source.Width * scale - Width) / 2 / scale - offset.X / scale, (source.Height * scale - Height) / 2 / scale - offset.Y / scale, Width / scale, Height / scale); }
        }
        /// <summary>
        /// A new size changes ScaleFactor and therefore the clamp limits.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Clamp(); }
        protected override void OnPaint(PaintEventArgs e) {
            if (source == null || Width < 1 || Height < 1) return;
            var graphics = e.Graphics; graphics.Clear(Theme.Sidebar);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(source, new RectangleF(0, 0, Width, Height), SourceCrop, GraphicsUnit.Pixel);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = new GraphicsPath(FillMode.Alternate)) {
                // With alternate fill, the ellipse cuts a hole in the rectangle, so only the
                // corners outside the circle are dimmed.
                path.AddRectangle(ClientRectangle); path.AddEllipse(new Rectangle(2, 2, Width - 4, Height - 4));
                using (var dim = new SolidBrush(Color.FromArgb(170, 8, 24, 17))) graphics.FillPath(dim, path);
            }
            using (var ring = new Pen(Color.White, 2)) graphics.DrawEllipse(ring, 2, 2, Width - 4, Height - 4);
            if (dragging) { using (var guide = new Pen(Color.FromArgb(110, 255, 255, 255))) { graphics.DrawLine(guide, Width / 2, 6, Width / 2, Height - 6); graphics.DrawLine(guide, 6, Height / 2, Width - 6, Height / 2); } }
        }
        /// <summary>
        /// Capturing the mouse keeps move events coming when the pointer leaves the control during
        /// a drag.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { dragging = true; down = e.Location; startOffset = offset; Capture = true; } }
        /// <summary>
        /// The offset is rebuilt from the drag's starting offset plus the total mouse movement, so
        /// clamping does not build up error.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (!dragging) return; offset = new PointF(startOffset.X + e.X - down.X, startOffset.Y + e.Y - down.Y); Clamp(); Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; Capture = false; Invalidate(); }
        /// <summary>
        /// Losing capture without a mouse-up, such as to another window, still ends the drag.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture) dragging = false; }
        /// <summary>
        /// One standard wheel notch (Delta 120) changes zoom by 0.1.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Zoom += e.Delta / 120f * 0.1f; }
        public string Export() {
            // Export draws the full square crop, so the output corners outside the circle are not
            // masked.
            using (var output = new Bitmap(192, 192)) using (var graphics = Graphics.FromImage(output)) using (var stream = new MemoryStream()) {
                graphics.Clear(UiAppearance.Background(Color.White)); graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(source, new RectangleF(0, 0, 192, 192), SourceCrop, GraphicsUnit.Pixel);
                output.Save(stream, ImageFormat.Jpeg); return Convert.ToBase64String(stream.ToArray());
            }
        }
        /// <summary>
        /// The working bitmap belongs to the canvas and is released with it.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) source?.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>
    /// A fixed dialog that hosts the canvas and connects the zoom controls to it. Result holds the
    /// base64 JPEG only after the apply button is pressed; otherwise it stays null.
    /// </summary>
    public class AvatarCropForm : Form {
        public readonly AvatarCropCanvas Canvas;
        public string Result { get; private set; }
        public AvatarCropForm(string path) {
            Text = "Profil şəklini düzəlt"; ClientSize = new Size(540, 552); Font = Theme.Font(10f); BackColor = Color.White; Icon = Art.AppIcon;
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            Controls.Add(Theme.Label("Şəkli sürüşdürərək istədiyiniz hissəni seçin.", 24, 16, 492, 28, 11f, FontStyle.Bold));
            Canvas = new AvatarCropCanvas(path) { Location = new Point(110, 58), Size = new Size(320, 320) };
            Controls.Add(Canvas);
            var percent = Theme.Label("100%", 440, 405, 76, 28, 9f);
            Controls.Add(percent);
            // The range 100–500 is the canvas zoom range 1–5 in percent.
            var slider = new TrackBar { Minimum = 100, Maximum = 500, Value = 100, TickStyle = TickStyle.None, Location = new Point(108, 398), Size = new Size(320, 40), AccessibleName = "Şəklin yaxınlıq dərəcəsi" };
            Controls.Add(slider);
            // The slider sets Zoom, and ZoomChanged writes back only when the rounded value
            // differs, which stops the two updates from looping.
            slider.ValueChanged += (s, e) => Canvas.Zoom = slider.Value / 100f;
            Canvas.ZoomChanged += () => { var value = (int)Math.Round(Canvas.Zoom * 100); if (slider.Value != value) slider.Value = value; percent.Text = value + "%"; };
            // Both buttons step by 0.1, and the setter's clamp keeps the result within range.
            var minus = Theme.Btn("−", () => Canvas.Zoom -= 0.1f, false); minus.SetBounds(66, 398, 36, 36); minus.AccessibleName = "Uzaqlaşdır"; Controls.Add(minus);
            var plus = Theme.Btn("+", () => Canvas.Zoom += 0.1f, false); plus.SetBounds(24, 398, 36, 36); plus.AccessibleName = "Yaxınlaşdır"; Controls.Add(plus);
            var reset = Theme.Btn("Sıfırla", Canvas.Reset, false); reset.SetBounds(24, 484, 110, 42); Controls.Add(reset);
            var cancel = Theme.Btn("Ləğv et", () => { DialogResult = DialogResult.Cancel; Close(); }, false); cancel.SetBounds(220, 484, 126, 42); Controls.Add(cancel);
            // Export runs before the dialog closes, while the canvas and its bitmap still exist.
            var save = Theme.Btn("Tətbiq et", () => { Result = Canvas.Export(); DialogResult = DialogResult.OK; Close(); }, true); save.SetBounds(358, 484, 158, 42); Controls.Add(save);
            CancelButton = cancel;
            Controls.Add(Theme.Label("Dairənin içindəki hissə profil şəkliniz olacaq.", 24, 445, 492, 24, 9f));
        }
    }
}
