/*
 * Drives real WinForms controls on a shown form to check that rounded buttons and toggles clip
 * their square corners and show the parent's background there. Run places a button on a
 * BoardCanvas and takes it through every canvas palette, a click, a resize, focus with hover in a
 * maximized window, and a move onto a RoundPanel, and then adds a toggle. Check stops the run at
 * the first failed condition. CornersMatch compares captures of the host with the control hidden
 * and shown, and a capture of the maximized canvas is saved into dir.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace TaskFlow {
    public static class ButtonPaintTests {
        /// <summary>
        /// Throws with the description on failure, so results only ever holds passes, in the order
        /// they were checked.
        /// </summary>
        static void Check(bool ok, string text, List<string> results) {
            if (!ok) throw new System.Exception(text);
            results.Add("PASS: " + text);
        }
        static System.Drawing.Bitmap Capture(Control control) {
            var bitmap = new System.Drawing.Bitmap(control.Width, control.Height);
            control.DrawToBitmap(bitmap, new System.Drawing.Rectangle(System.Drawing.Point.Empty, control.Size));
            return bitmap;
        }
        /// <summary>
        /// The corner points use button.Left and Top, which are relative to the button's parent, so
        /// host must be that parent. DoEvents after each Hide and Show lets the repaint happen
        /// before the capture, and the button is left visible afterwards.
        /// </summary>
        static bool CornersMatch(Control host, Control button) {
            button.Hide();
            System.Windows.Forms.Application.DoEvents();
            using (var background = Capture(host)) {
                button.Show();
                System.Windows.Forms.Application.DoEvents();
                using (var foreground = Capture(host)) {
                    var corners = new[] {
                        new System.Drawing.Point(button.Left, button.Top),
                        new System.Drawing.Point(button.Right - 1, button.Top),
                        new System.Drawing.Point(button.Left, button.Bottom - 1),
                        new System.Drawing.Point(button.Right - 1, button.Bottom - 1)
                    };
                    // Only the four outermost corner pixels are compared; a rounded region leaves
                    // them showing whatever the host painted there.
                    return corners.All(p => background.GetPixel(p.X, p.Y).ToArgb() == foreground.GetPixel(p.X, p.Y).ToArgb());
                }
            }
        }
        /// <summary>
        /// Exposes the protected mouse enter and leave handlers so hover can be set without a real
        /// pointer.
        /// </summary>
        class ProbeButton : SoftButton {
            public void Hover(bool value) {
                if (value) OnMouseEnter(EventArgs.Empty);
                else OnMouseLeave(EventArgs.Empty);
            }
        }
        public static void Run(string dir, List<string> results) {
            using (var form = new Form { ClientSize = new System.Drawing.Size(540, 310), StartPosition = FormStartPosition.CenterScreen }) {
                using (var canvas = new BoardCanvas { Dock = DockStyle.Fill }) {
                    form.Controls.Add(canvas);
                    int clicks = 0;
                    var button = new ProbeButton {
                        Text = "Yoxlama", BackColor = Theme.Lime, ForeColor = System.Drawing.Color.White,
                        Location = new System.Drawing.Point(30, 48), Size = new System.Drawing.Size(160, 44),
                        Font = Theme.Font(9f)
                    };
                    canvas.Controls.Add(button);
                    button.Click += (s, e) => clicks++;
                    form.Show();
                    System.Windows.Forms.Application.DoEvents();
                    // The pixel at (0,0) must fall outside the window region and the centre inside
                    // it.
                    Check(button.Region != null
                        && !button.Region.IsVisible(0, 0)
                        && button.Region.IsVisible(button.Width / 2, button.Height / 2),
                        "button window clips native square corners", results);
                    for (int palette = 0; palette < BoardCanvas.Palettes.Length; palette++) {
                        canvas.Palette = palette;
                        canvas.Invalidate(true);
                        // Even-numbered palettes are checked while hovered and odd ones while not,
                        // so both paint states meet a changed background.
                        button.Hover(palette % 2 == 0);
                        System.Windows.Forms.Application.DoEvents();
                        Check(CornersMatch(canvas, button), "rounded button preserves gradient background palette " + palette, results);
                    }
                    button.PerformClick();
                    Check(clicks == 1, "rounded button still responds to click", results);
                    // Resizing to 210x52 must rebuild the region; a stale 160x44 region would
                    // leave out the new right part, whose middle is checked as well.
                    button.Size = new System.Drawing.Size(210, 52);
                    Check(button.Region != null
                        && button.Region.IsVisible(button.Width - 12, button.Height / 2)
                        && !button.Region.IsVisible(0, 0)
                        && !button.Region.IsVisible(button.Width - 1, button.Height - 1),
                        "button clipping updates after resizing", results);
                    // Focus, hover and maximizing together combine the focused and hovered look
                    // with a window resize before the corners are compared.
                    button.Focus();
                    button.Hover(true);
                    form.WindowState = FormWindowState.Maximized;
                    System.Windows.Forms.Application.DoEvents();
                    Check(CornersMatch(canvas, button), "maximized focused and hovered button has no rectangular artifacts", results);
                    using (var bitmap = Capture(canvas)) bitmap.Save(System.IO.Path.Combine(dir, "button-maximized.png"));
                    var panel = new RoundPanel {
                        Location = new System.Drawing.Point(30, 130), Size = new System.Drawing.Size(340, 120),
                        Surface = System.Drawing.Color.FromArgb(246, 246, 252)
                    };
                    canvas.Controls.Add(panel);
                    // Reparenting moves the button into the panel's coordinates, so the check
                    // below passes the panel as host.
                    button.Parent = panel;
                    button.Location = new System.Drawing.Point(20, 30);
                    Check(CornersMatch(panel, button), "button preserves rounded list surface background", results);
                    panel.Surface = Theme.Sidebar;
                    panel.Invalidate(true);
                    // The panel surface and the button colour both change before the next
                    // comparison.
                    button.BackColor = Theme.Sidebar;
                    Check(CornersMatch(panel, button), "sidebar button preserves dark background", results);
                    var toggle = new SoftToggle {
                        Text = "Mənim tapşırıqlarım", Location = new System.Drawing.Point(300, 48),
                        Size = new System.Drawing.Size(180, 42), ForeColor = Theme.Muted, Font = Theme.Font(9f)
                    };
                    canvas.Controls.Add(toggle);
                    System.Windows.Forms.Application.DoEvents();
                    Check(toggle.Region != null && !toggle.Region.IsVisible(0, 0) && CornersMatch(canvas, toggle),
                        "filter toggle uses rounded transparent corners", results);
                    // Selecting the toggle repeats the corner test in its checked state.
                    toggle.Checked = true;
                    Check(CornersMatch(canvas, toggle), "selected filter toggle preserves background", results);
                    form.Close();
                }
            }
        }
    }
}
