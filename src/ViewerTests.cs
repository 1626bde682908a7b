/*
 * Writes a 1600x900 PNG into dir and opens it in ImageViewerForm. It then checks that the fitted
 * zoom is below 1, that zooming doubles it, that Fit restores it, and that a download button is
 * present. Assert throws on the first failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TaskFlow
{
    /// <summary>
    /// The image viewer: a big picture must open inside its own window, zoom in, return to the
    /// fitted size and offer a download.
    /// </summary>
    public static class ViewerTests
    {
        public static void UI(string dir, List<string> results)
        {
            Action<bool, string> Assert = (ok, name) =>
            {
                if (!ok) throw new Exception(name);
                results.Add("PASS: " + name);
            };

            // A picture far larger than the screen.
            string path = Path.Combine(dir, "viewer-test.png");
            // The bitmap and Graphics are disposed before the viewer opens the file.
            using (Bitmap bmp = new Bitmap(1600, 900))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.SteelBlue);
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }

            using (ImageViewerForm v = new ImageViewerForm(path, "test.png", () => Task.FromResult(0)))
            {
                v.Show();
                // DoEvents lets the shown form process pending messages before Zoom is read.
                Application.DoEvents();

                float fit = v.Surface.Zoom;
                Assert(fit > 0f && fit < 1f, "image viewer fits a large picture inside its own window");

                v.Surface.ZoomBy(2f);
                // 1.9 rather than 2 leaves slack; for example, a fit of 0.25 must end above 0.475.
                Assert(v.Surface.Zoom > fit * 1.9f, "image viewer zooms in");

                v.Surface.Fit();
                // Fit has to reproduce the first measured zoom within 0.001.
                Assert(Math.Abs(v.Surface.Zoom - fit) < 0.001f, "image viewer returns to fit size");

                // Only buttons directly inside panels that are direct children of the form are
                // searched.
                Assert(v.Controls.OfType<Panel>().SelectMany(x => x.Controls.OfType<Button>()).Any(x => x.Text == "Endir"),
                    "image viewer offers download");
            }
        }
    }
}
