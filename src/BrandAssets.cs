/*
 * Loads the embedded logo and icon once, caches them in static fields, and paints the logo in a
 * transparent control. ThemedLogo returns the loaded logo when UiAppearance.Dark is set; otherwise
 * it builds and caches a recoloured copy on first use. BrandMark asks for ThemedLogo on every
 * paint, so a theme switch shows on the next repaint, while the light copy itself is built just
 * once.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TaskFlow {
    // Dark mode uses the original logo unchanged; light mode recolours the artwork's
    // near-white pixels dark so the logo stays visible on a light background.
    public static class BrandAssets {
        static Image logo;
        static Icon icon;
        static Image logoLight;
        public static Image Logo {
            get {
                if (logo == null) using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BrateTor.Logo.png")) {
                    if (stream == null) throw new Exception("hum bal loqosu tapılmadı.");
                    // Image.FromStream needs its stream kept open for the image's lifetime, so the
                    // pixels are copied into a new Bitmap before the stream is disposed.
                    using (var image = Image.FromStream(stream)) logo = new Bitmap(image);
                }
                return logo;
            }
        }
        public static Image ThemedLogo {
            get {
                if (UiAppearance.Dark) return Logo;
                if (logoLight == null) {
                    var source = Logo;
                    // Redrawing into a 32bpp ARGB bitmap fixes the byte layout read below at four
                    // bytes per pixel, whatever the source format is.
                    var image = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
                    using (var graphics = Graphics.FromImage(image)) {
                        graphics.Clear(Color.Transparent);
                        graphics.DrawImage(source, 0, 0, source.Width, source.Height);
                    }
                    var bounds = new Rectangle(0, 0, image.Width, image.Height);
                    var data = image.LockBits(bounds, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                    try {
                        int bytes = Math.Abs(data.Stride) * image.Height;
                        byte[] pixels = new byte[bytes];
                        Marshal.Copy(data.Scan0, pixels, 0, bytes);
                        // Bytes come in blue, green, red, alpha order, so a pixel with all three
                        // colour bytes above 200 becomes red 31, green 35, blue 33. Alpha is left
                        // alone, which keeps transparent edges intact.
                        for (int i = 0; i < bytes; i += 4) {
                            if (pixels[i] > 200 && pixels[i + 1] > 200 && pixels[i + 2] > 200) {
                                pixels[i] = 33; pixels[i + 1] = 35; pixels[i + 2] = 31;
                            }
                        }
                        Marshal.Copy(pixels, 0, data.Scan0, bytes);
                    } finally { image.UnlockBits(data); }
                    logoLight = image;
                }
                return logoLight;
            }
        }
        public static Icon Icon {
            get {
                if (icon == null) using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BrateTor.Icon.ico")) {
                    if (stream == null) throw new Exception("hum bal işarəsi tapılmadı.");
                    icon = new Icon(stream);
                }
                return icon;
            }
        }
    }

    public class BrandMark : Control {
        public BrandMark() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent; AccessibleName = "hum bal";
        }
        protected override void OnPaint(PaintEventArgs e) {
            var graphics = e.Graphics;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var image = BrandAssets.ThemedLogo;
            // Fits the logo inside the control while keeping its aspect ratio, left-aligned and
            // centred vertically. For example, a 400x200 logo in a 200x50 control scales by
            // min(0.5, 0.25) = 0.25 to 100x50.
            float scale = Math.Min(Width / (float)image.Width, Height / (float)image.Height);
            float w = image.Width * scale, h = image.Height * scale;
            graphics.DrawImage(image, 0, (Height - h) / 2f, w, h);
        }
    }
}
