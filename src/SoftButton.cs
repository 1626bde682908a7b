/*
 * Draws a button with rounded corners that looks as if it sits directly on its parent. Because the
 * button is opaque, OnPaintBackground asks the parent to paint the covered area into the button.
 * OnPaint then fills a rounded body, adjusting the color for hover and disabled states. It adds an
 * optional icon laid out by ContentLayout, the text and a focus ring. The rounded clip is
 * reapplied whenever the size or handle changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TaskFlow {
public class SoftButton : Button {
    public int TextReserve;
    public int Radius = 40;
    public string IconName {get;set;}
    private bool hover;
    public SoftButton() {
        // Opaque stops WinForms from erasing the background on its own, so OnPaintBackground
        // controls everything under the rounded corners.
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FlatStyle = FlatStyle.Flat;
        UseVisualStyleBackColor = false;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
    }
    protected override void OnSizeChanged(EventArgs e){ base.OnSizeChanged(e); Art.ClipRounded(this, Radius); }
    protected override void OnHandleCreated(EventArgs e){ base.OnHandleCreated(e); Art.ClipRounded(this, Radius); }
    protected override void OnPaintBackground(PaintEventArgs e) {
        if (Parent == null) { e.Graphics.Clear(UiAppearance.Background(Theme.Bg)); return; }
        var state = e.Graphics.Save();
        try {
            // Shifting by the button's position lets the parent paint in its own coordinates, so
            // only the strip behind this button lands in the button's graphics.
            e.Graphics.TranslateTransform(-Left, -Top);
            var pe = new PaintEventArgs(e.Graphics, new Rectangle(Left, Top, Width, Height));
            InvokePaintBackground(Parent, pe);
            InvokePaint(Parent, pe);
        } finally {
            e.Graphics.Restore(state);
        }
    }
    protected override void OnPaint(PaintEventArgs e) {
        OnPaintBackground(e);
        Graphics g=e.Graphics; g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        Color b=BackColor;
        // On a dark color (brightness below 0.5) hover blends 9% toward white. On a light color it
        // blends 5.5% toward lime.
        if(hover)b=Art.Mix(b,b.GetBrightness()<.5f?Color.White:Theme.Lime,b.GetBrightness()<.5f?.09f:.055f);
        // A disabled button is washed 40% toward a dark green in dark mode or toward white
        // otherwise. Its text switches to the muted color.
        if(!Enabled)b=Art.Mix(b,UiAppearance.Dark?Color.FromArgb(34,43,39):Color.White,.4f);
        Art.Fill(g,new RectangleF(0,0,Width-1,Height-1),Radius,b);
        if(FlatAppearance.BorderSize>0)Art.Stroke(g,new RectangleF(.5f,.5f,Width-2,Height-2),Radius,FlatAppearance.BorderColor,1);
        Color fore=Enabled?ForeColor:Theme.Muted;
        bool hasIcon = !string.IsNullOrEmpty(IconName);
        Rectangle image, textRect = new Rectangle(10,0,Width-20,Height);
        var flags = TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        if(hasIcon){
            ContentLayout(g,out image,out textRect);
            Art.Icon(g, IconName, image, BackColor.ToArgb()==Theme.Lime.ToArgb()?Theme.Ink:fore);
        } else flags |= TextAlign == ContentAlignment.MiddleLeft ? TextFormatFlags.Left : TextAlign == ContentAlignment.MiddleRight ? TextFormatFlags.Right : TextFormatFlags.HorizontalCenter;
        // A lime background always gets ink-colored text through UiText.Accent, whatever ForeColor
        // is set to.
        if (BackColor.ToArgb()==Theme.Lime.ToArgb()) UiText.Accent(g,Text,Font,textRect,Theme.Ink,flags);
        else UiText.Draw(g,Text,Font,textRect,fore,flags);
        // The focus ring is inset 3 px, and its radius is two less than Radius but never below 2.
        if(Focused && ShowFocusCues) Art.Stroke(g,new RectangleF(3,3,Width-7,Height-7),Math.Max(2,Radius-2),Art.Mix(fore,b,.65f),1);
    }
    public void ContentLayout(Graphics g,out Rectangle image,out Rectangle text){
        // The text width is capped at Width - 54 - TextReserve and is 0 for empty text. With Width
        // 200, TextReserve 0 and a measured width of 80, tw is min(146, 80) = 80.
        int tw = string.IsNullOrEmpty(Text)?0:Math.Min(Math.Max(0,Width-54-TextReserve),TextRenderer.MeasureText(g,Text,Font,Size.Empty,TextFormatFlags.NoPadding|TextFormatFlags.SingleLine).Width);
        int content = 20 + (tw>0 ? 9+tw : 0);
        // Continuing that example, content = 20 + 9 + 80 = 109. Centered alignment puts the icon
        // at (200 - 109) / 2 = 45 and the text at 74, which is the 20 px icon plus a 9 px gap.
        int left = TextAlign == ContentAlignment.MiddleLeft ? 14 : TextAlign == ContentAlignment.MiddleRight ? Width-14-content : (Width-content)/2;
        image = new Rectangle(left,(Height-20)/2,20,20);
        text = new Rectangle(left+29,0,tw,Height);
    }
    protected override void OnMouseEnter(EventArgs e){ base.OnMouseEnter(e); hover=true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e){ base.OnMouseLeave(e); hover=false; Invalidate(); }
}
}
