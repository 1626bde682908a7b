/*
 * Recolors WinForms windows for a dark mode. A thread-level hook and an idle-time sweep find each
 * form, and Apply walks its control tree, storing each control's first-seen colors in a weak
 * table. Paint then maps those stored colors through Background, Text and Border. Set switches the
 * mode, can save it, and repaints the open forms. Start must run once on the UI thread before
 * forms appear so that the hook sees them, and MenuColors gives menus matching colors.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace TaskFlow
{
    public class ThemePreference { public bool Dark { get; set; } }

    public static class UiAppearance
    {
        /// <summary>
        /// Colors a control had before any recoloring. Updating is true while Paint assigns colors,
        /// so the change handlers do not record those colors as new originals.
        /// </summary>
        private class Original { public Color Back, Fore; public bool Updating; }
        /// <summary>
        /// Weak keys let disposed controls be collected without explicit removal.
        /// </summary>
        private static readonly ConditionalWeakTable<Control, Original> originals = new ConditionalWeakTable<Control, Original>();
        private static DateTime lastSweep = DateTime.MinValue;
        private static bool started;
        /// <summary>
        /// Held in a static field so the delegate passed to native code is not garbage collected
        /// while the hook is installed.
        /// </summary>
        private static HookProc hookProc;
        private static IntPtr hookHandle;
        private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx")]
        private static extern IntPtr SetWindowsHookEx(int idHook, HookProc callback, IntPtr module, uint threadId);
        [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint GetCurrentThreadId();
        public static bool Dark { get; private set; }
        /// <summary>
        /// Forms already recolored, used as a set by the hook and the idle sweep.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, Form> known = new ConditionalWeakTable<Form, Form>();
        private static IntPtr OnCbt(int code, IntPtr wParam, IntPtr lParam)
        {
            // Applies only to a form not seen before, and only for code 5 as passed by the hook.
            // Exceptions are swallowed so the next hook in the chain is still called.
            try { if (code == 5 && Control.FromHandle(wParam) is Form form && !form.IsDisposed && !known.TryGetValue(form, out var _)) { known.Add(form, form); Apply(form); } }
            catch { }
            return CallNextHookEx(hookHandle, code, wParam, lParam);
        }

        public static ContextMenuStrip Menu() { var menu = new ContextMenuStrip(); StyleMenu(menu); return menu; }
        public static void StyleMenu(ContextMenuStrip menu)
        {
            menu.ShowImageMargin = false;
            menu.Renderer = new ThemedMenuRenderer();
            // Colors are set on each opening, so a menu built before a mode change still shows the
            // current mode.
            menu.Opening += (s, e) =>
            {
                bool dark = Dark;
                menu.BackColor = dark ? Color.FromArgb(40, 50, 46) : Color.White;
                menu.ForeColor = dark ? Color.FromArgb(235, 244, 239) : Theme.Ink;
                menu.Font = Theme.Font(9); menu.Padding = new Padding(4);
                foreach (ToolStripItem item in menu.Items) { item.ForeColor = menu.ForeColor; item.Padding = new Padding(8, 5, 8, 5); }
            };
        }

        /// <summary>
        /// Repeated calls return at once, so the hook, filter and idle handler are installed once.
        /// Passing load as true turns dark mode on.
        /// </summary>
        public static void Start(bool load = true)
        {
            if (started) return;
            started = true;
            hookProc = OnCbt;
            // A failed hook install is ignored, and the idle sweep below still finds new forms.
            try { hookHandle = SetWindowsHookEx(5, hookProc, IntPtr.Zero, GetCurrentThreadId()); } catch { }
            Application.AddMessageFilter(new ClickAway());
            if (load)
                Dark = true;
            Application.Idle += (s, e) =>
            {
                // Most idle events apply only forms not yet known. Once more than 700 ms have
                // passed since the last full sweep, every open form is reapplied. For example,
                // after a sweep at 0 ms, idle at 400 ms touches only new forms, but idle at 800 ms
                // touches all of them.
                bool full = (DateTime.UtcNow - lastSweep).TotalMilliseconds > 700;
                foreach (Form form in Application.OpenForms)
                {
                    if (!full && known.TryGetValue(form, out var _)) continue;
                    // Remove comes first because Add throws when the key is already present.
                    known.Remove(form); known.Add(form, form);
                    Apply(form);
                }
                if (full) lastSweep = DateTime.UtcNow;
            };
        }

        /// <summary>
        /// In dark mode, transparent colors and colors with brightness under .63 pass through
        /// unchanged, two exact colors have fixed mappings, and the rest are scaled down. White has
        /// saturation 0 and brightness 1, so the allowance is .115, giving (9+29, 10+29, 13+29) =
        /// (38, 39, 42).
        /// </summary>
        public static Color Background(Color c)
        {
            if (!Dark || c.A == 0) return c;
            if (c.GetBrightness() < .63f) return c;
            if (c.R == 233 && c.G == 245 && c.B == 238) return Color.FromArgb(c.A, 48, 58, 28);
            if (c.R == 250 && c.G == 250 && c.B == 251) return Color.FromArgb(c.A, 52, 54, 60);
            float allowance = c.GetSaturation() > .18f ? .15f : c.GetBrightness() > .99f ? .115f : .05f;
            return Color.FromArgb(c.A, (int)(9 + c.R * allowance), (int)(10 + c.G * allowance), (int)(13 + c.B * allowance));
        }

        /// <summary>
        /// In dark mode, any light opaque border becomes one fixed gray; white gives (54, 58, 67).
        /// </summary>
        public static Color Border(Color c) { return Dark && c.A != 0 && c.GetBrightness() >= .63f ? Color.FromArgb(c.A, 54, 58, 67) : c; }

        /// <summary>
        /// Dark text turns near-white, so black gives (242, 244, 248). Muted mid tones such as
        /// (128, 128, 128), with saturation 0 and brightness about .5, become (146, 153, 166).
        /// Bright or saturated colors are kept.
        /// </summary>
        public static Color Text(Color c)
        {
            if (!Dark || c.A == 0) return c;
            if (c.GetBrightness() < .27f) return Color.FromArgb(c.A, 242, 244, 248);
            if (c.GetSaturation() < .4f && c.GetBrightness() < .8f) return Color.FromArgb(c.A, 146, 153, 166);
            return c;
        }

        public static void Set(bool dark, bool save)
        {
            Dark = dark;
            // The data directory is created before writing so the file write has a folder to go
            // into.
            if (save) { Directory.CreateDirectory(Program.DataDir); File.WriteAllText(Path.Combine(Program.DataDir, "theme.json"), Json.Write(new ThemePreference { Dark = dark })); }
            foreach (Form form in Application.OpenForms) { Apply(form); form.Invalidate(true); }
        }


        /// <summary>
        /// Calls Control's non-public ShouldSerialize method for the property, which reports
        /// whether the value was set on the control itself rather than inherited. If no such method
        /// is found, the value counts as explicit.
        /// </summary>
        private static bool Explicit(Control c, string property)
        {
            MethodInfo method = typeof(Control).GetMethod("ShouldSerialize" + property, BindingFlags.Instance | BindingFlags.NonPublic);
            return method == null || (bool)method.Invoke(c, null);
        }

        /// <summary>
        /// Records original colors the first time a control is seen, then paints it and recurses
        /// into its children. A child whose colors were not set explicitly takes its parent's
        /// stored originals, because its live inherited colors may already be recolored. The
        /// parent's back color is inherited only when fully opaque.
        /// </summary>
        public static void Apply(Control c)
        {
            if (!originals.TryGetValue(c, out Original state))
            {
                Color back = c.BackColor, fore = c.ForeColor;
                Original parent;
                if (c.Parent != null && originals.TryGetValue(c.Parent, out parent)) { if (parent.Back.A == 255 && !Explicit(c, "BackColor")) back = parent.Back; if (!Explicit(c, "ForeColor")) fore = parent.Fore; }
                state = new Original { Back = back, Fore = fore };
                originals.Add(c, state);
                // Later explicit color changes by other code become the new originals and are
                // mapped again, while Updating skips the changes Paint itself makes.
                c.BackColorChanged += (s, e) => { if (!state.Updating && Explicit(c, "BackColor")) { state.Back = c.BackColor; Paint(c, state); } };
                c.ForeColorChanged += (s, e) => { if (!state.Updating && Explicit(c, "ForeColor")) { state.Fore = c.ForeColor; Paint(c, state); } };
                // Controls added later are themed as they arrive.
                c.ControlAdded += (s, e) => Apply(e.Control);
            }
            Paint(c, state);
            foreach (Control child in c.Controls) Apply(child);
        }

        private static void Paint(Control c, Original value)
        {
            if (c.IsDisposed) return;
            value.Updating = true;
            try
            {
                // Mapping always starts from the stored originals, so switching modes back and
                // forth does not compound the mapping.
                Color back = Background(value.Back), fore = Text(value.Fore);
                // A control that rejects a color with ArgumentException keeps its current value
                // for that property.
                try { if (c.BackColor != back) c.BackColor = back; } catch (ArgumentException) { }
                try { if (c.ForeColor != fore) c.ForeColor = fore; } catch (ArgumentException) { }
                // BackColor and ForeColor do not reach grid cells, so the grid's own colors are
                // set from fixed Theme colors.
                if (c is DataGridView grid)
                {
                    grid.BackgroundColor = Background(Color.White);
                    grid.DefaultCellStyle.BackColor = Background(Color.White);
                    grid.DefaultCellStyle.ForeColor = Text(Theme.Ink);
                    grid.DefaultCellStyle.SelectionBackColor = Background(Theme.Selected);
                    grid.DefaultCellStyle.SelectionForeColor = Text(Theme.Ink);
                    grid.ColumnHeadersDefaultCellStyle.BackColor = Background(Theme.Selected);
                    grid.ColumnHeadersDefaultCellStyle.ForeColor = Text(Theme.Ink);
                    grid.GridColor = Border(Theme.Line);
                }
            }
            finally { value.Updating = false; }
        }
    }

    /// <summary>
    /// A click on anything other than an editable, button-like or scrolling control takes focus out
    /// of a focused text box.
    /// </summary>
    public class ClickAway : IMessageFilter
    {
        public bool PreFilterMessage(ref Message m)
        {
            // Reacts only to the two message codes checked. Returning false in every case lets
            // each message continue to its control.
            if (m.Msg != 0x0201 && m.Msg != 0x0204) return false;
            Control clicked = Control.FromHandle(m.HWnd);
            if (clicked == null || clicked is TextBoxBase || clicked is ComboBox || clicked is ButtonBase || clicked is ScrollBar || clicked is SlimScroll) return false;
            Form form = clicked.FindForm();
            if (form == null) return false;
            Control active = form;
            while (active is ContainerControl && ((ContainerControl)active).ActiveControl != null) active = ((ContainerControl)active).ActiveControl;
            // Clearing ActiveControl and focusing the form moves focus off the text box without
            // giving it to the clicked control.
            if (active is TextBoxBase && active != clicked) { form.ActiveControl = null; form.Focus(); }
            return false;
        }
    }

    /// <summary>
    /// Colors follow UiAppearance.Dark on every read, so one renderer serves both modes. The dark
    /// drop-down background matches the one StyleMenu sets.
    /// </summary>
    public class MenuColors : ProfessionalColorTable
    {
        static bool IsDark { get { return UiAppearance.Dark; } }
        public override Color ToolStripDropDownBackground { get { return IsDark ? Color.FromArgb(40, 50, 46) : Color.White; } }
        public override Color ImageMarginGradientBegin { get { return ToolStripDropDownBackground; } }
        public override Color ImageMarginGradientMiddle { get { return ToolStripDropDownBackground; } }
        public override Color ImageMarginGradientEnd { get { return ToolStripDropDownBackground; } }
        public override Color MenuItemSelected { get { return IsDark ? Color.FromArgb(66, 86, 76) : Color.FromArgb(233, 245, 238); } }
        public override Color MenuItemSelectedGradientBegin { get { return MenuItemSelected; } }
        public override Color MenuItemSelectedGradientEnd { get { return MenuItemSelected; } }
        public override Color MenuItemBorder { get { return MenuItemSelected; } }
        public override Color MenuBorder { get { return UiAppearance.Border(Theme.Line); } }
        public override Color SeparatorDark { get { return UiAppearance.Border(Theme.Line); } }
        public override Color SeparatorLight { get { return ToolStripDropDownBackground; } }
    }

    public class ThemedMenuRenderer : ToolStripProfessionalRenderer
    {
        public ThemedMenuRenderer() : base(new MenuColors()) { RoundedEdges = false; }
    }

    public static class UiText
    {
        /// <summary>
        /// Draw passes its color through the dark-mode text mapping, while Accent draws its color
        /// unchanged in both modes.
        /// </summary>
        public static void Draw(Graphics g, string text, Font font, Rectangle bounds, Color color, TextFormatFlags flags)
        { TextRenderer.DrawText(g, text, font, bounds, UiAppearance.Text(color), flags); }
        public static void Accent(Graphics g, string text, Font font, Rectangle bounds, Color color, TextFormatFlags flags)
        { TextRenderer.DrawText(g, text, font, bounds, color, flags); }
    }
}
