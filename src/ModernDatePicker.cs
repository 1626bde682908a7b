/*
 * Provides a date field that opens a month calendar in a drop-down, with the calendar drawn and
 * hit-tested entirely by hand. ModernDatePicker is a SoftButton that shows the chosen date as
 * dd.MM.yyyy or a placeholder text. Clicking it creates a MoCalendar inside a popup from
 * Popups.Create. When the calendar raises Picked, the picker stores the date and closes the popup.
 * Closing clears the popup field and hands the popup to Popups.Dispose. MoCalendar lays out 42
 * fixed cells starting on a Monday, and it supports mouse, hover and keyboard input; only a click
 * or Enter/Space commits a date.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TaskFlow {
public class ModernDatePicker : SoftButton {
    private DateTime value = DateTime.Today;
    private bool hasValue = true;
    private ToolStripDropDown popup;
    private ContextMenuStrip clearMenu;
    public bool FitContent;
    /// <summary>
    /// Does nothing unless FitContent is set. Otherwise width = max(140, 43 + text width + 22): for
    /// example, text 80 px wide gives 145, and text 50 px wide stays at the 140 minimum.
    /// </summary>
    private void FitWidth(){if(!FitContent)return;
        int w=TextRenderer.MeasureText(Text??"",Font,Size.Empty,TextFormatFlags.NoPadding|TextFormatFlags.SingleLine).Width;
        Width=Math.Max(140,43+w+22);}
    public bool HasValue{get{return hasValue;}}
    /// <summary>
    /// Clearing keeps value at today, so a later open of the calendar starts from today while
    /// HasValue reports false.
    /// </summary>
    public void Clear(){hasValue=false;value=DateTime.Today;Text="Tarix seçin";FitWidth();Invalidate();}
    public DateTime Value {
        get {return value;}
        // The time of day is stripped before storing, so the value compares equal to the
        // calendar's dates. Setting any date, even the same one, makes HasValue true again.
        set {this.value=value.Date; hasValue=true; Text=this.value.ToString("dd.MM.yyyy"); FitWidth(); Invalidate();}
    }
    public ModernDatePicker() {
        TextAlign=ContentAlignment.MiddleLeft; IconName="clock"; Font=Theme.Font(10);
        ForeColor=Theme.Ink; BackColor=Color.FromArgb(246,247,246); FlatAppearance.BorderSize=1;
        FlatAppearance.BorderColor=Theme.Line; AccessibleName="Son tarix üçün təqvim";
        Value=DateTime.Today;
        clearMenu=UiAppearance.Menu();
        // The right-click menu is the only shown way to return the picker to the no-date state.
        clearMenu.Items.Add("Tarixi sil",null,(s,e)=>Clear());
        ContextMenuStrip=clearMenu;
    }
    protected override void OnClick(EventArgs e) {
        base.OnClick(e);
        // A second click while the popup is open closes it instead of opening another one.
        if (popup!=null) {popup.Close();return;}
        // current keeps this popup instance so the Closed handler can dispose it after the popup
        // field has been reset to null.
        MoCalendar calendar=new MoCalendar(Value);popup=Popups.Create(calendar);var current=popup;
        calendar.Picked += d=>{Value=d;if(popup!=null)popup.Close();};
        popup.Closed += (s,a)=>{popup=null; Popups.Dispose(current,this);};
        // The popup appears 6 px below the button. The calendar takes focus so arrow keys work at
        // once.
        popup.Show(this,new Point(0,Height+6));calendar.Focus();
    }
    protected override void Dispose(bool disposing){if(disposing&&popup!=null)popup.Close();base.Dispose(disposing);}
}

public class MoCalendar : Control {
    public static readonly string[] Months=new[]{"Yanvar","Fevral","Mart","Aprel","May","İyun",
        "İyul","Avqust","Sentyabr","Oktyabr","Noyabr","Dekabr"};
    private DateTime selected,month;
    private Action<DateTime> picked;
    public event Action<DateTime> Picked{add{picked+=value;}remove{picked-=value;}}
    private int hover=-1;
    public DateTime SelectedDate{get {return selected;}}
    public DateTime DisplayMonth{get {return month;}}
    public MoCalendar(DateTime date) {
        selected=date.Date; month=new DateTime(date.Year,date.Month,1);
        Size=new Size(332,368); BackColor=Color.White; ForeColor=Theme.Ink;
        Font=Theme.Font(10); TabStop=true; Cursor=Cursors.Hand;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer,true);
        AccessibleName="hum bal təqvim";
    }
    /// <summary>
    /// Monday of the week that contains the 1st. (DayOfWeek + 6) % 7 turns Sunday = 0 into 6, so a
    /// month starting on a Sunday begins its grid 6 days earlier. A month starting on a Monday
    /// begins on the 1st itself.
    /// </summary>
    private DateTime First{get {return month.AddDays(-(((int)month.DayOfWeek+6)%7));}}
    /// <summary>
    /// At the DateTime limits AddMonths throws, and the exception is swallowed so the month simply
    /// stays put.
    /// </summary>
    public void ChangeMonth(int delta){try{month=month.AddMonths(delta);}catch(ArgumentOutOfRangeException){}Invalidate();}
    /// <summary>
    /// This is the only path that raises Picked. Both mouse clicks and Enter/Space go through it.
    /// </summary>
    public void SelectDate(DateTime date){selected=date.Date;month=new DateTime(date.Year,date.Month,1);Invalidate();if(picked!=null)picked(selected);}
    /// <summary>
    /// Cells form a grid 7 wide by 6 high, each cell 40×34 with a 42 px column pitch and a 36 px
    /// row pitch. Index 8, for example, sits at (61, 126).
    /// </summary>
    public Rectangle Cell(int index){return new Rectangle(19+index%7*42,90+index/7*36,40,34);}
    /// <summary>
    /// Returns -1 for points in the 2 px gaps between cells or outside the grid.
    /// </summary>
    private int Hit(Point p){for(int i=0;i<42;i++) if(Cell(i).Contains(p))return i;return -1;}
    private void DrawNav(Graphics g,Rectangle r,bool left,bool active){
        using(SolidBrush b=new SolidBrush(active?Theme.Lime:UiAppearance.Background(Color.FromArgb(246,247,246)))) g.FillEllipse(b,r);
        // d mirrors the chevron. For the left button the middle point is 2 px left of the ends, so
        // it points left.
        int cx=r.X+r.Width/2,cy=r.Y+r.Height/2,d=left?1:-1;
        using(Pen p=new Pen(active?Theme.Ink:UiAppearance.Text(Theme.Ink),1.8f){StartCap=LineCap.Round,EndCap=LineCap.Round,LineJoin=LineJoin.Round})
            g.DrawLines(p,new[]{new Point(cx+2*d,cy-5),new Point(cx-2*d,cy),new Point(cx+2*d,cy+5)});
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
        UiText.Draw(g,Months[month.Month-1]+" "+month.Year,Theme.Font(12,FontStyle.Bold),new Rectangle(24,17,210,34),Theme.Ink,TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
        DrawNav(g,new Rectangle(244,17,32,32),true,hoverNav==-1);
        DrawNav(g,new Rectangle(284,17,32,32),false,hoverNav==1);
        string[] heads={"B.e","Ç.a","Çər","C.a","Cüm","Şən","Baz"};
        for(int i=0;i<7;i++) UiText.Draw(g,heads[i],Theme.Font(8,FontStyle.Bold),
            new Rectangle(19+i*42,62,40,22),Theme.Muted,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
        for(int i=0;i<42;i++) {
            DateTime date=First.AddDays(i); Rectangle r=Cell(i),circle=new Rectangle(r.X+3,r.Y,34,34);
            // Days that spill over from the neighbouring months are drawn grey but stay clickable.
            bool active=date==selected; Color fore=date.Month==month.Month?Theme.Ink:Color.FromArgb(150,158,162);
            if(active)Art.Fill(g,circle,17,Theme.Lime);
            else if(i==hover)Art.Fill(g,circle,17,Color.FromArgb(246,247,246));
            // Today gets only a lime outline, and only when it is not the selected day, since the
            // selected fill already marks it.
            if(date==DateTime.Today && !active) Art.Stroke(g,new RectangleF(circle.X+.5f,circle.Y+.5f,circle.Width-1,circle.Height-1),17,Theme.Lime,1.4f);
            Action<Graphics,string,Font,Rectangle,Color,TextFormatFlags> drawCell=active?(Action<Graphics,string,Font,Rectangle,Color,TextFormatFlags>)UiText.Accent:UiText.Draw;
            drawCell(g,date.Day.ToString(),Theme.Font(10,active?FontStyle.Bold:FontStyle.Regular),r,active?Theme.Ink:fore,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
        }
        Rectangle today=new Rectangle(19,316,294,34); bool todayHover=hoverToday==1;
        if(todayHover)Art.Fill(g,today,17,Theme.Lime); else Art.Fill(g,today,17,Theme.Selected);
        if(todayHover)UiText.Accent(g,"Bu gün · "+DateTime.Today.ToString("dd.MM.yyyy"),Theme.Font(9,FontStyle.Bold),today,Theme.Ink,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
        else UiText.Draw(g,"Bu gün · "+DateTime.Today.ToString("dd.MM.yyyy"),Theme.Font(9,FontStyle.Bold),today,Theme.Lime,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
        Art.Stroke(g,new RectangleF(.5f,.5f,Width-2,Height-2),22,Theme.Line,1);
    }
    private int hoverNav,hoverToday;
    /// <summary>
    /// The nav strip is everything above y 56 from x 242 on, split at x 280 into previous (-1) and
    /// next (1). The whole row from y 316 down counts as the Today button. The control repaints
    /// only when one of the three hover states changes.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);int h=Hit(e.Location),hn=e.Y<56&&e.X>=242?(e.X<280?-1:1):0,ht=e.Y>=316?1:0;if(h!=hover||hn!=hoverNav||ht!=hoverToday){hover=h;hoverNav=hn;hoverToday=ht;Invalidate();}}
    protected override void OnMouseLeave(EventArgs e){base.OnMouseLeave(e);hover=-1;hoverNav=0;hoverToday=0;Invalidate();}
    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        if(e.Button!=MouseButtons.Left) return;
        if(e.Y<56&&e.X>=242){ChangeMonth(e.X<280?-1:1);return;}
        if(e.Y>=316){SelectDate(DateTime.Today);return;}
        int index=Hit(e.Location);
        if(index>=0) SelectDate(First.AddDays(index));
    }
    protected override bool IsInputKey(Keys keyData){
        // Arrow and page keys are claimed as input keys so they reach OnKeyDown instead of moving
        // focus to another control.
        switch(keyData){case Keys.Left:case Keys.Right:case Keys.Up:case Keys.Down:case Keys.PageUp:case Keys.PageDown:return true;default:return base.IsInputKey(keyData);}
    }
    protected override void OnKeyDown(KeyEventArgs e){
        base.OnKeyDown(e);
        int delta=e.KeyCode==Keys.Left?-1:e.KeyCode==Keys.Right?1:e.KeyCode==Keys.Up?-7:e.KeyCode==Keys.Down?7:0;
        // Arrow keys move the selection by a day or a week and make the grid follow its month, but
        // they do not raise Picked.
        if(delta!=0){selected=selected.AddDays(delta);month=new DateTime(selected.Year,selected.Month,1);Invalidate();e.Handled=true;return;}
        if(e.KeyCode==Keys.PageUp||e.KeyCode==Keys.PageDown){ChangeMonth(e.KeyCode==Keys.PageUp?-1:1);e.Handled=true;return;}
        if(e.KeyCode==Keys.Enter||e.KeyCode==Keys.Space){SelectDate(selected);e.Handled=true;}
    }
}
}
