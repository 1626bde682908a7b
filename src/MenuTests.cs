using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TaskFlow
{
    /// <summary>
    /// A right-click menu is part of the app, so it has to look like it belongs in it and
    /// stay readable in the themed colours.
    /// </summary>
    public static class MenuTests
    {
        public static void UI(List<string> results)
        {
            ContextMenuStrip m = UiAppearance.Menu();
            m.Items.Add("Lövhəni sil");
            // Shown far off-screen so the menu is realised and rendered without appearing where
            // the tester is working.
            m.Show(new Point(-3000, -3000));
            Application.DoEvents();

            // Readable means foreground and background brightness differ; the item must inherit
            // the menu's foreground.
            bool themed = m.Renderer is ThemedMenuRenderer
                && m.ShowImageMargin == false
                && m.Items[0].ForeColor == m.ForeColor
                && m.ForeColor.GetBrightness() != m.BackColor.GetBrightness();
            // Closed before the result is judged so a failing check does not leave the menu open.
            m.Close();
            if (!themed) throw new Exception("themed context menu has readable colors");
            results.Add("PASS: themed context menu has readable colors");

            // The dark theme is applied to a window and its controls before it is first painted.
            // That is the WH_CBT hook's work (UiAppearance.Start), and Mono has no window hooks:
            // there the Idle sweep themes a new window just after it shows, so this holds on
            // Windows only.
            if (Type.GetType("Mono.Runtime") != null) return;
            UiAppearance.Set(true, false);
            // Starts white with a near-black label; after Show both must read as dark, proving the
            // theme ran before first paint.
            using (Form w = new Form { BackColor = Color.White, Width = 300, Height = 200 })
            {
                Label lab = new Label { Text = "x", ForeColor = Color.FromArgb(31, 35, 33), BackColor = Color.White };
                w.Controls.Add(lab);
                w.Show();
                bool dark = w.BackColor.GetBrightness() < 0.5f && lab.BackColor.GetBrightness() < 0.5f;
                w.Close();
                // The light theme is restored before the exception so a failure does not leave
                // later tests dark.
                UiAppearance.Set(false, false);
                if (!dark) throw new Exception("dark theme is applied before a window is first painted");
                results.Add("PASS: dark theme is applied before a window is first painted");
            }
        }
    }
}
