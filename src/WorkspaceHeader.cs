/*
 * Custom WinForms controls for a workspace window. WorkspaceHeader paints an inbox button and a
 * profile button and raises an event for each, whether it is triggered by mouse, keyboard or an
 * accessibility client. SmoothFlow is a flow panel that hides its native scrollbars. It places two
 * SlimScroll overlays beside itself in its parent and repositions them only when a cached state
 * key changes. Each SlimScroll turns drags, track clicks, keys and wheel turns into calls to
 * SmoothFlow.ScrollTo, and reads ScrollLimit and ScrollOffset back to size its thumb. SidebarGrip
 * resizes a docked sidebar within clamped widths and forces the whole form to repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace TaskFlow;

public class WorkspaceHeader : Control {
    public event Action InboxClicked;
    public event Action ProfileClicked;
    /// <summary>
    /// Index of the keyboard-selected button: 0 is the inbox and 1 is the profile. Mouse clicks
    /// update it too, so Enter repeats the last clicked action.
    /// </summary>
    private int selected;
    public string Person = "";
    public string Subtitle = "";
    public int AvatarSize = 52;

    public WorkspaceHeader() {
        Height = 76; BackColor = Theme.Bg; TabStop = true; AccessibleName = "İş məkanı";
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    /// <summary>
    /// Both buttons are anchored to the right edge. For Width 1000 the profile spans x 768 to 976,
    /// and the inbox starts at 768 - 58 = 710 and ends at 756, leaving a 12 px gap.
    /// </summary>
    public Rectangle ProfileBounds => new Rectangle(Width - 232, 14, 208, 46);
    public Rectangle InboxBounds => new Rectangle(ProfileBounds.Left - 58, 14, 46, 46);
    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        g.Clear(UiAppearance.Background(Theme.Bg));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var inbox = InboxBounds;
        // The outline rectangle is inset by half a pixel so the 1 px stroke lands on pixel centres
        // inside the fill. A radius of 23 on a 46 px height gives fully rounded ends.
        Art.Fill(g, inbox, 23f, Color.White); Art.Stroke(g, new RectangleF(inbox.X + .5f, inbox.Y + .5f, inbox.Width - 1, inbox.Height - 1), 23f, Theme.Line);
        Art.Icon(g, "bell", new Rectangle(inbox.X + 12, inbox.Y + 12, 22, 22), UiAppearance.Text(Theme.Ink));
        var profile = ProfileBounds;
        Art.Fill(g, profile, 23f, Color.White); Art.Stroke(g, new RectangleF(profile.X + .5f, profile.Y + .5f, profile.Width - 1, profile.Height - 1), 23f, Theme.Line);
        Art.Avatar(g, new Rectangle(profile.X + 6, profile.Y + 6, 34, 34), Person);
        UiText.Draw(g, People.Name(Person), Theme.Font(9f, FontStyle.Bold), new Rectangle(profile.X + 48, profile.Y + 7, profile.Width - 56, 19), Theme.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        UiText.Draw(g, Subtitle, Theme.Font(8f) , new Rectangle(profile.X + 48, profile.Y + 25, profile.Width - 56, 16), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        // The focus rectangle is drawn only when the control has focus and focus cues are on. The
        // selected index picks which button it surrounds.
        if (Focused && ShowFocusCues) { Rectangle focus = selected == 0 ? InboxBounds : ProfileBounds; focus.Inflate(-2,-2); ControlPaint.DrawFocusRectangle(g, focus); }
    }
    /// <summary>
    /// Index 0 raises InboxClicked and any other value raises ProfileClicked. Nothing happens if no
    /// handler is attached.
    /// </summary>
    public void OpenAction(int action) {
        if (action == 0) { if (InboxClicked != null) InboxClicked(); }
        else if (ProfileClicked != null) ProfileClicked();
    }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Cursor = InboxBounds.Contains(e.Location) || ProfileBounds.Contains(e.Location) ? Cursors.Hand : Cursors.Default; }
    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        // Only a left-button release triggers an action; other buttons and presses are ignored.
        if (e.Button != MouseButtons.Left) return;
        if (InboxBounds.Contains(e.Location)) { selected = 0; OpenAction(0); }
        else if (ProfileBounds.Contains(e.Location)) { selected = 1; OpenAction(1); }
    }
    /// <summary>
    /// Left and Right are reported as input keys so they reach OnKeyDown instead of moving focus to
    /// another control.
    /// </summary>
    protected override bool IsInputKey(Keys key) { switch (key) { case Keys.Left: case Keys.Right: return true; default: return base.IsInputKey(key); } }
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        // Either arrow flips the index between 0 and 1, so direction does not matter. Invalidate
        // moves the focus rectangle.
        if (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right) { selected = 1 - selected; Invalidate(); e.Handled = true; }
        if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { OpenAction(selected); e.Handled = true; }
    }
    protected override AccessibleObject CreateAccessibilityInstance() { return new HeaderAccessible(this); }

    /// <summary>
    /// Exposes the two painted buttons to accessibility clients as separate children, because they
    /// are not real controls.
    /// </summary>
    private class HeaderAccessible : ControlAccessibleObject {
        private readonly WorkspaceHeader owner;
        public HeaderAccessible(WorkspaceHeader value) : base(value) { owner = value; }
        public override int GetChildCount() { return 2; }
        public override AccessibleObject GetChild(int index) { return index < 0 || index >= 2 ? null : new HeaderAction(owner, index); }
    }
    private class HeaderAction : AccessibleObject {
        private readonly WorkspaceHeader owner;
        private readonly int action;
        public HeaderAction(WorkspaceHeader value, int index) { owner = value; action = index; }
        public override string Name { get { return action == 0 ? "Bildirişlər" : "Profil və ayarlar"; } set { } }
        public override AccessibleRole Role { get { return AccessibleRole.PushButton; } }
        /// <summary>
        /// Accessibility clients expect screen coordinates, so the client-relative button rectangle
        /// is converted.
        /// </summary>
        public override Rectangle Bounds { get { return owner.RectangleToScreen(action == 0 ? owner.InboxBounds : owner.ProfileBounds); } }
        public override string DefaultAction { get { return "Press"; } }
        public override AccessibleObject Parent { get { return owner.AccessibilityObject; } }
        public override AccessibleStates State { get { return owner.Enabled ? AccessibleStates.Focusable : AccessibleStates.Unavailable; } }
        /// <summary>
        /// BeginInvoke posts the action to the UI thread and returns at once. Without a window
        /// handle the request is dropped.
        /// </summary>
        public override void DoDefaultAction() { if (owner.IsHandleCreated) owner.BeginInvoke(new Action(() => owner.OpenAction(action))); }
    }
}

public class SmoothFlow : FlowLayoutPanel
{
    private SlimScroll horizontal;
    private SlimScroll vertical;
    /// <summary>
    /// updating, hiding and fixing guard their methods against re-entry from the layout and window
    /// messages those methods trigger. fixQueued lets only one deferred FixExtent be pending at a
    /// time.
    /// </summary>
    private bool updating;
    private bool hiding;
    public bool Composited;
    private bool fixing;
    private bool fixQueued;
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowScrollBar(IntPtr handle, int bar, bool show);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr handle, int index);

    protected override CreateParams CreateParams
    {
        get
        {
            // When Composited is true an extra extended style bit is added. CreateParams is read
            // when the handle is created, so changing the flag later affects only a recreated
            // handle.
            CreateParams parameters = base.CreateParams; if (Composited) parameters.ExStyle |= 0x02000000; return parameters;
        }
    }
    private string skinKey = "";

    public SmoothFlow()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The overlays are also painted onto the panel itself. Both sets of bounds are in parent
        // coordinates, so the translation is the overlay's offset from the panel; the vertical bar
        // shifts by Width - 12.
        foreach (SlimScroll scroll in new[] { horizontal, vertical })
            if (scroll != null && scroll.Visible)
            {
                var state = e.Graphics.Save();
                e.Graphics.TranslateTransform(scroll.Left - Left, scroll.Top - Top);
                scroll.PaintSkin(e.Graphics);
                e.Graphics.Restore(state);
            }
    }

    public int ScrollLimit(bool across)
    {
        // The scroll range is content size minus viewport, floored at 0. A 1500 px content height
        // in a 400 px client gives 1100.
        return Math.Max(0, across ? DisplayRectangle.Width - ClientSize.Width : DisplayRectangle.Height - ClientSize.Height);
    }
    public int ScrollOffset(bool across)
    {
        // AutoScrollPosition is negative when scrolled, so it is negated to give a positive
        // offset.
        return Math.Max(0, across ? -AutoScrollPosition.X : -AutoScrollPosition.Y);
    }
    public void ScrollTo(bool across, int value)
    {
        value = Math.Max(0, Math.Min(ScrollLimit(across), value));
        // Setting AutoScrollPosition takes positive values. The other axis keeps its current
        // offset, and the value is clamped to 0 through the limit first.
        AutoScrollPosition = across ? new Point(value, ScrollOffset(false)) : new Point(ScrollOffset(true), value);
        UpdateSkin();
    }
    protected override void OnParentChanged(EventArgs e)
    {
        // Old overlays are disposed so none are left behind in the previous parent.
        if (horizontal != null) { horizontal.Dispose(); vertical.Dispose(); horizontal = vertical = null; }
        base.OnParentChanged(e);
        if (Parent != null)
        {
            horizontal = new SlimScroll(this, true); vertical = new SlimScroll(this, false);
            Parent.Controls.Add(horizontal); Parent.Controls.Add(vertical);
            // Clearing skinKey forces UpdateSkin to place the new overlays even if the panel's own
            // state is unchanged.
            horizontal.BringToFront(); vertical.BringToFront(); skinKey = ""; UpdateSkin();
        }
    }
    private void QueueFix()
    {
        // Only top-down panels with AutoScroll get the extent fix. The queued flag merges many
        // layout passes into one deferred call.
        if (fixQueued || !IsHandleCreated || FlowDirection != FlowDirection.TopDown || !AutoScroll) return;
        fixQueued = true;
        BeginInvoke(new Action(() => { fixQueued = false; FixExtent(); }));
    }
    /// <summary>
    /// Computes the content height from the lowest visible child, using unscrolled coordinates. A
    /// child with Bottom 300 at AutoScrollPosition.Y -200 and bottom margin 3 needs 503, plus
    /// padding and AutoScrollMargin.
    /// </summary>
    private void FixExtent()
    {
        if (fixing || IsDisposed) return;
        fixing = true;
        try
        {
            int wanted = 0;
            foreach (Control child in Controls)
                if (child.Visible)
                    wanted = Math.Max(wanted, child.Bottom - AutoScrollPosition.Y + child.Margin.Bottom);
            wanted += Padding.Bottom + AutoScrollMargin.Height;
            // A difference of 1 px or less is ignored, so rounding cannot start an endless layout
            // cycle.
            if (Math.Abs(AutoScrollMinSize.Height - wanted) <= 1) return;
            // A minimum size is not introduced when the content already fits and none has been set
            // before.
            if (wanted <= DisplayRectangle.Height + 1 && AutoScrollMinSize.Height <= 0) return;
            AutoScrollMinSize = new Size(0, wanted);
            UpdateSkin();
        }
        finally
        {
            fixing = false;
        }
    }
    protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); UpdateSkin(); QueueFix(); }
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); UpdateSkin(); }
    protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); UpdateSkin(); }
    protected override void OnScroll(ScrollEventArgs e) { base.OnScroll(e); UpdateSkin(); }
    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); UpdateSkin(); }
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Shift, or a panel with no vertical range, sends the wheel horizontally.
        bool across = (ModifierKeys & Keys.Shift) != 0 || ScrollLimit(false) == 0;
        // Each 120-unit notch moves 72 px, so a Delta of 240 subtracts 144. Integer division turns
        // smaller deltas into 0. Marking the event handled keeps it from bubbling to the parent.
        if (ScrollLimit(across) > 0) { ScrollTo(across, ScrollOffset(across) - e.Delta / 120 * 72); if (e is HandledMouseEventArgs handled) handled.Handled = true; }
        else base.OnMouseWheel(e);
    }
    private void HideNative()
    {
        if (hiding || !IsHandleCreated) return;
        // Returns early when the window style has none of the masked bits set, so nothing is
        // hidden needlessly.
        if ((GetWindowLong(Handle, -16) & 0x00300000) == 0) return;
        hiding = true;
        try { ShowScrollBar(Handle, 3, false); }
        finally { hiding = false; }
    }
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        // After the base handling of the listed messages the native bars are hidden again. Only a
        // subset of those messages also repositions the overlays.
        if (m.Msg == 0x83 || m.Msg == 0x7D || m.Msg == 0x85 || m.Msg == 0x05 || m.Msg == 0x47 || m.Msg == 0x0F || m.Msg == 0x114 || m.Msg == 0x115)
        {
            HideNative();
            if (m.Msg == 0x05 || m.Msg == 0x114 || m.Msg == 0x115 || m.Msg == 0x47) UpdateSkin();
        }
    }
    private void UpdateSkin()
    {
        if (updating || horizontal == null || Parent == null || IsDisposed) return;
        // The key combines every input to the overlay geometry and visibility. An unchanged key
        // skips the bounds and visibility updates.
        string key = Bounds + "|" + Visible + "|" + AutoScroll + "|" + ScrollLimit(true) + "|" + ScrollLimit(false) + "|" + ScrollOffset(true) + "|" + ScrollOffset(false) + "|" + ClientSize;
        if (key == skinKey) return;
        updating = true;
        try
        {
            skinKey = key;
            HideNative();
            // The overlays sit just inside the panel's bottom and right edges in parent
            // coordinates. Math.Max keeps their length at least 1 when the panel is tiny.
            horizontal.SetBounds(Left + 8, Bottom - 12, Math.Max(1, Width - 22), 10);
            vertical.SetBounds(Right - 12, Top + 5, 10, Math.Max(1, Height - 20));
            // A bar is shown only when its range exceeds 1 px and the panel is visible with
            // AutoScroll on.
            horizontal.Visible = Visible && AutoScroll && ScrollLimit(true) > 1; vertical.Visible = Visible && AutoScroll && ScrollLimit(false) > 1;
            if (horizontal.Visible) horizontal.Invalidate(); if (vertical.Visible) vertical.Invalidate();
        }
        finally { updating = false; }
    }
    protected override void Dispose(bool disposing) { if (disposing && horizontal != null) { horizontal.Dispose(); vertical.Dispose(); horizontal = vertical = null; } base.Dispose(disposing); }
}

public class SlimScroll : Control
{
    private readonly SmoothFlow target;
    private readonly bool across;
    private bool hover, dragging;
    private int down, original;
    public SlimScroll(SmoothFlow owner, bool horizontal)
    {
        target = owner; across = horizontal;
        SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.Transparent; TabStop = true; Cursor = Cursors.Hand;
        AccessibleName = horizontal ? "Lövhəni sağa-sola sürüşdür" : "Siyahını yuxarı-aşağı sürüşdür";
        AccessibleRole = AccessibleRole.ScrollBar;
    }
    public Rectangle Thumb
    {
        get
        {
            int track = across ? Width : Height, view = across ? target.ClientSize.Width : target.ClientSize.Height;
            // Thumb length is proportional to the visible share of the content, at least 30 px and
            // at most the whole track. With track 380, view 400 and limit 1100: 380 * 400 / 1500 =
            // 101.
            int limit = target.ScrollLimit(across), size = Math.Min(track, Math.Max(30, (int)((long)track * view / Math.Max(1, view + limit))));
            // Thumb position maps the offset onto the free track. Continuing the example, offset
            // 550 gives (380 - 101) * 550 / 1100 = 139. The long cast keeps the product from
            // overflowing.
            int position = limit == 0 ? 0 : (int)((long)(track - size) * target.ScrollOffset(across) / limit);
            // The thumb is 6 px thick, inset 2 px inside the 10 px bar.
            return across ? new Rectangle(position, 2, size, 6) : new Rectangle(2, position, 6, size);
        }
    }
    protected override void OnPaint(PaintEventArgs e) { PaintSkin(e.Graphics); }
    public void PaintSkin(Graphics graphics)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Rectangle raw = Thumb;
        bool dark = UiAppearance.Dark;
        Color color = dragging ? Theme.Lime : hover ? dark ? Color.FromArgb(150, 164, 157) : Color.FromArgb(150, 158, 154) :
            dark ? Color.FromArgb(94, 108, 100) : Color.FromArgb(200, 205, 202);
        // The thumb is narrowed by 1 px on each side across its thickness. The radius of half the
        // smaller side then draws a capsule.
        RectangleF area = across ? new RectangleF(raw.X, raw.Y + 1, raw.Width, raw.Height - 2) : new RectangleF(raw.X + 1, raw.Y, raw.Width - 2, raw.Height);
        using (SolidBrush brush = new SolidBrush(color))
        using (GraphicsPath path = Art.Round(area, Math.Min(area.Width, area.Height) / 2)) graphics.FillPath(brush, path);
    }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Taking focus lets the arrow and page keys work right after a click.
        base.OnMouseDown(e); if (e.Button != MouseButtons.Left) return; Focus();
        if (Thumb.Contains(e.Location))
        {
            // Records the pointer position and scroll offset at press time; OnMouseMove scrolls
            // relative to them.
            dragging = true; Capture = true; down = across ? e.X : e.Y; original = target.ScrollOffset(across);
        }
        else
        {
            int view = across ? target.ClientSize.Width : target.ClientSize.Height;
            // A click on the track outside the thumb pages by one viewport toward the click.
            // ScrollTo clamps the result.
            target.ScrollTo(across, target.ScrollOffset(across) + ((across ? e.X < Thumb.Left : e.Y < Thumb.Top) ? -view : view));
        }
        Invalidate();
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e); if (!dragging) return;
        int track = across ? Width - Thumb.Width : Height - Thumb.Height;
        // Pointer movement is scaled from free track length to scroll range. A 28 px drag with
        // limit 1100 and free track 279 scrolls 110 px.
        if (track > 0) target.ScrollTo(across, original + (int)((long)((across ? e.X : e.Y) - down) * target.ScrollLimit(across) / track));
    }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; Capture = false; Invalidate(); }
    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        // If capture is lost without a mouse-up, the drag is ended here so the thumb stops
        // following the pointer.
        base.OnMouseCaptureChanged(e); if (!Capture) { dragging = false; Invalidate(); }
    }
    protected override bool IsInputKey(Keys key)
    {
        // Modifier bits are masked off, so Shift+Down is still treated as an input key.
        return new[] { Keys.Left, Keys.Right, Keys.Up, Keys.Down, Keys.Home, Keys.End, Keys.PageUp, Keys.PageDown }.Contains(key & Keys.KeyCode) || base.IsInputKey(key);
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e); int value = target.ScrollOffset(across), step = across ? target.ClientSize.Width : target.ClientSize.Height;
        switch (e.KeyCode)
        {
            // Home and End jump to the ends, arrows move 60 px and page keys move one viewport.
            // Unlisted keys return without marking the event handled.
            case Keys.Home: value = 0; break; case Keys.End: value = target.ScrollLimit(across); break;
            case Keys.Left: case Keys.Up: value -= 60; break; case Keys.Right: case Keys.Down: value += 60; break;
            case Keys.PageUp: value -= step; break; case Keys.PageDown: value += step; break; default: return;
        }
        target.ScrollTo(across, value); e.Handled = true;
    }
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // The wheel always scrolls this bar's own axis, whatever Shift is doing.
        target.ScrollTo(across, target.ScrollOffset(across) - e.Delta / 120 * 72);
    }
}

public class SidebarGrip : Control
{
    private readonly Control sidebar;
    private bool dragging, hover;
    private int down, start;
    public event Action WidthSaved;
    public event Action PanelResized;
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool RedrawWindow(IntPtr window, IntPtr area, IntPtr region, uint flags);
    public SidebarGrip(Control panel) { sidebar = panel; Dock = DockStyle.Left; Width = 6; Cursor = Cursors.VSplit; BackColor = Theme.Sidebar; AccessibleName = "Sol panelin enini dəyiş"; SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true); }
    public void SetPanelWidth(int width)
    {
        // The upper bound is Parent.ClientSize.Width - 790, capped at 380 and floored at 190. A
        // 1100 px parent allows 310, a 900 px parent allows only 190, and with no parent the bound
        // is 380.
        int max = Parent == null ? 380 : Math.Min(380, Math.Max(190, Parent.ClientSize.Width - 790));
        // Because max is never below 190, the clamp always yields a width from 190 up to max.
        int applied = Math.Max(190, Math.Min(max, width));
        if (sidebar.Width == applied) return;
        Form form = FindForm();
        // Layout is suspended on both the form and the sidebar so the width change is applied in a
        // single layout pass.
        if (form != null) form.SuspendLayout();
        sidebar.SuspendLayout();
        try { sidebar.Width = applied; }
        finally { sidebar.ResumeLayout(true); if (form != null) form.ResumeLayout(true); }
        if (PanelResized != null) PanelResized();
        // After the resize the whole form window is redrawn with the given flags. RefreshTree then
        // repaints every control synchronously.
        if (form != null && form.IsHandleCreated && !form.IsDisposed) { RedrawWindow(form.Handle, IntPtr.Zero, IntPtr.Zero, 0x0001 | 0x0004 | 0x0080 | 0x0100); RefreshTree(form); }
    }
    private static void RefreshTree(Control node)
    {
        node.Invalidate(); node.Update();
        // Children are copied to an array before recursing, so changes to the collection during
        // painting cannot break the loop.
        foreach (Control child in node.Controls.Cast<Control>().Reverse().ToArray()) RefreshTree(child);
    }
    protected override void OnPaint(PaintEventArgs e) { e.Graphics.Clear(UiAppearance.Background(Theme.Sidebar)); using (Pen p = new Pen(UiAppearance.Border(hover || dragging ? Theme.Lime : Theme.Line), hover || dragging ? 2 : 1)) e.Graphics.DrawLine(p, Width - 1, 0, Width - 1, Height); }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
    /// <summary>
    /// Screen coordinates are used because the grip moves as the sidebar grows. Local coordinates
    /// would shift under the pointer and distort the delta.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button != MouseButtons.Left) return; dragging = true; down = PointToScreen(e.Location).X; start = sidebar.Width; Capture = true; }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (dragging) SetPanelWidth(start + PointToScreen(e.Location).X - down); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (!dragging) return; dragging = false; Capture = false; Invalidate(); if (WidthSaved != null) WidthSaved(); }
    /// <summary>
    /// If capture is lost mid-drag the drag still ends and the width is reported as saved.
    /// </summary>
    protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture && dragging) { dragging = false; if (WidthSaved != null) WidthSaved(); } }
    /// <summary>
    /// A double-click resets the width to 232, still subject to the clamp, and reports it as saved.
    /// </summary>
    protected override void OnDoubleClick(EventArgs e) { base.OnDoubleClick(e); SetPanelWidth(232); if (WidthSaved != null) WidthSaved(); }
}

public class SidebarPreference { public int Width { get; set; } }
