/*
 * Draws one Card as a custom-painted rounded tile and turns mouse input into either an open-card
 * click or a drag. OnPaint builds the tile from top to bottom: the title and an optional priority
 * chip, up to three participant rows, then a footer with the due date, assignee avatars and the
 * comment count. The height is fixed at construction from the number of started participants, so
 * the participant rows fit. Pulse runs a timer that fades a white outline, and Dispose stops that
 * timer.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace TaskFlow
{
    public class CardTile : Control
    {
        public Card Card;
        /// <summary>
        /// Mouse-down position, the origin for the 5-pixel drag threshold in OnMouseMove.
        /// </summary>
        Point down;
        /// <summary>
        /// Set once a drag starts and cleared on the next mouse-down; it suppresses the click in
        /// OnMouseUp.
        /// </summary>
        bool dragging;
        bool hover;
        Timer arrivalTimer;
        /// <summary>
        /// Outline strength, from 1 down to 0 during Pulse; OnPaint uses it as alpha times 210.
        /// </summary>
        float arrival;
        public event Action<Card> OpenCard;
        public Color Fill = Color.White;
        public CardTile(Card c)
        {
            Card=c;
            // The height is set only here, so later participant changes don't resize the tile. For
            // example, two started participants give 100 + 2*18 + 6 = 142.
            Height=100 + TileExtra(c);
            Width=266;
            Margin=new Padding(0, 0, 0, 10);
            Cursor=Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor=Color.FromArgb(246, 247, 246);
            AccessibleName=c.Title;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g=e.Graphics;
            g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Clearing with the parent's colour makes the corners outside the rounded fill blend
            // into the container.
            g.Clear(Parent==null ? BackColor : Parent.BackColor);
            RectangleF r=new RectangleF(0, 0, Width - 1, Height - 1);
            // The text colour is picked for contrast against Fill; glow is a muted mix used only
            // for the no-date placeholder.
            Color text=RoleInfo.OnColor(Fill), glow=Art.Mix(text, Fill, 0.32f);
            Art.Fill(g, r, 22, Fill);
            if (hover)
            {
                using (var p=Art.Round(new RectangleF(1, 1, Width - 3, Height - 3), 22))
                using (var pen=new Pen(Color.FromArgb(170, 255, 255, 255), 2f)) g.DrawPath(pen, p);
            }
            if (Card.Complete) Art.Icon(g, "check", new Rectangle(Width - 38, 16, 20, 20), text);
            int titleRight=Width - 16;
            // The chip shows only for incomplete cards with one of these two priority values;
            // titleRight then moves left so the title avoids it.
            if (!Card.Complete && (Card.Priority=="Təcili" || Card.Priority=="Yüksək"))
            {
                string label=Card.Priority;
                Size size=TextRenderer.MeasureText(label, Theme.Font(8, FontStyle.Bold), Size.Empty, TextFormatFlags.NoPadding);
                int w=size.Width + 20;
                RectangleF chip=new RectangleF(Width - 16 - w, 16, w, 22);
                using (var p=Art.Round(chip, 11))
                using (var b=new SolidBrush(Color.FromArgb(70, text.R < 128 ? 0 : 255, text.R < 128 ? 0 : 255, text.R < 128 ? 0 : 255))) g.FillPath(b, p);
                UiText.Accent(g, label, Theme.Font(8, FontStyle.Bold), Rectangle.Round(chip), text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                titleRight=Width - 16 - (w + 8);
            }
            // With no chip, Width - titleRight - 16 is 0. With a 60px chip on a 266px tile,
            // titleRight is 182 and the title width is 266 - 36 - 68 = 162.
            UiText.Accent(g, Card.Title, Theme.Font(11, FontStyle.Bold), new Rectangle(18, 14, Width - 36 - (Card.Complete ? 26 : 0) - (Card.Complete ? 0 : Width - titleRight - 16), 44), text, TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            var participants=Collaboration.Started(Card);
            // Each row is 18px from y 56, the same three-row limit TileExtra allows for.
            for (int i=0; i < Math.Min(3, participants.Count); i++)
            {
                using (var b=new SolidBrush(text)) g.FillEllipse(b, 18, 58 + i * 18 + 5, 7, 7);
                // Shows the first word of the person's name, or the raw key if the name has no
                // words.
                UiText.Accent(g, (People.Name(participants[i].Key).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? participants[i].Key) + " — " + RoleInfo.Label(participants[i].Value), Theme.Font(8, FontStyle.Bold), new Rectangle(32, 56 + i * 18, Width - 52, 18), text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            DateTime date;
            // Due is parsed with the current culture; an empty or unparsable value shows the
            // placeholder instead of a badge.
            bool has=DateTime.TryParse(Card.Due, out date);
            // Only incomplete cards dated before today count as overdue; they get a light badge
            // with red text.
            bool overdue=has && date.Date < DateTime.Today && !Card.Complete;
            // The footer is the bottom 44px; x moves right past the date so later items can test
            // for overlap.
            var toolRect=new Rectangle(16, Height - 44, Width - 32, 44);
            int x=toolRect.X, y=toolRect.Y;
            if (has)
            {
                string dateText=date.ToString("dd.MM.yyyy");
                int w=TextRenderer.MeasureText(dateText, Theme.Font(8.5f, FontStyle.Bold), Size.Empty, TextFormatFlags.NoPadding).Width + 24;
                var badge=new RectangleF(x, y + 5, w, 26);
                using (var p=Art.Round(badge, 13))
                using (var b=new SolidBrush(overdue ? Color.FromArgb(235, 255, 255, 255) : Color.FromArgb(225, 20, 22, 26))) g.FillPath(b, p);
                UiText.Accent(g, dateText, Theme.Font(8.5f, FontStyle.Bold), Rectangle.Round(badge), overdue ? Color.FromArgb(192, 57, 43) : Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                x += w + 8;
            }
            else { UiText.Accent(g, "Tarix yoxdur", Theme.Font(8.5f, FontStyle.Regular), new Rectangle(x, y, 100, 36), glow, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding); x += 102; }
            var names=Assignments.Names(Card);
            // Avatars are 28px wide and spaced 20px apart, right-aligned. Three names give stack
            // 68 and start 266 - 16 - 68 = 182.
            int shown=Math.Min(3, names.Count), stack=shown == 0 ? 0 : 28 + (shown - 1) * 20, start=Width - 16 - stack;
            for (int i=0; i < shown; i++)
            {
                var c=new Rectangle(start + i * 20, y + 4, 28, 28);
                // A Fill-coloured ring 3px wide separates overlapping avatars.
                using (var b=new SolidBrush(Fill)) g.FillEllipse(b, c.X - 3, c.Y - 3, c.Width + 6, c.Height + 6);
                Art.Avatar(g, c, names[i]);
                string role=Collaboration.RoleFor(Card, names[i]);
                if (role != "" && role != "todo")
                {
                    var dot=new Rectangle(c.Right - 9, c.Bottom - 9, 11, 11);
                    using (var ring=new SolidBrush(Fill)) g.FillEllipse(ring, dot);
                    using (var b=new SolidBrush(RoleInfo.DotColor(role))) g.FillEllipse(b, dot.X + 2, dot.Y + 2, 7, 7);
                }
            }
            int trailingX=start - 8;
            // The overflow count sits left of the avatars, and trailingX shifts 34px further left
            // for the comment count.
            if (names.Count > 3) { UiText.Accent(g, "+" + (names.Count - 3), Theme.Font(8, FontStyle.Bold), new Rectangle(trailingX - 28, y, 28, 36), text, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding); trailingX-=34; }
            // The comment count is skipped when it would run into the date or placeholder at x.
            if (Card.Comments.Count > 0 && trailingX - 44 > x)
            {
                UiText.Accent(g, Card.Comments.Count.ToString(), Theme.Font(8.5f, FontStyle.Bold), new Rectangle(trailingX - 18, y, 18, 36), text, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                Art.Icon(g, "comment", new Rectangle(trailingX - 40, y + 10, 16, 16), text);
            }
            // The dark overlay is drawn only while DragVisual is Active and not Capturing.
            if (dragging && DragVisual.Active && !DragVisual.Capturing) Art.Fill(g, r, 22, Color.FromArgb(120, 16, 22, 19));
            if (arrival > 0) Art.Stroke(g, new RectangleF(1, 1, Width - 3, Height - 3), 22, Color.FromArgb((int)(arrival * 210), Color.White), 2f);
        }
        static int TileExtra(Card c)
        {
            int n=Collaboration.Started(c).Count;
            // This matches OnPaint's participant rows: 18px per row for at most three, plus 6px
            // padding, or 0 with none.
            return n == 0 ? 0 : Math.Min(3, n) * 18 + 6;
        }
        public void Pulse()
        {
            arrival=1;
            // Disposing the old timer lets a repeated Pulse restart the fade without two timers
            // running.
            if (arrivalTimer != null) arrivalTimer.Dispose();
            arrivalTimer=new Timer { Interval=15 };
            DateTime began=DateTime.UtcNow;
            arrivalTimer.Tick+=delegate
            {
                // The fade uses elapsed time, not tick count: after 210ms arrival is 0.5 (alpha
                // 105), and it clamps at 0 after 420ms.
                arrival=Math.Max(0, 1 - (float)(DateTime.UtcNow - began).TotalMilliseconds / 420f);
                Invalidate();
                if (arrival <= 0)
                {
                    arrivalTimer.Stop();
                    arrivalTimer.Dispose();
                    arrivalTimer=null;
                }
            };
            arrivalTimer.Start();
        }
        protected override void Dispose(bool disposing)
        {
            // Stopping the timer keeps its Tick from invalidating a disposed control.
            if (disposing && arrivalTimer != null)
            {
                arrivalTimer.Stop();
                arrivalTimer.Dispose();
                arrivalTimer=null;
            }
            base.Dispose(disposing);
        }
        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            hover=true;
            Invalidate();
        }
        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hover=false;
            Invalidate();
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            down=e.Location;
            dragging=false;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Only a left-button move beyond 5px on either axis starts a drag, and only once per
            // press.
            if (e.Button==MouseButtons.Left && !dragging && (Math.Abs(e.X - down.X) > 5 || Math.Abs(e.Y - down.Y) > 5))
            {
                dragging=true;
                Invalidate();
                // The finally block invalidates again so the tile repaints after Begin returns,
                // even if Begin throws.
                try { DragVisual.Begin(this, DragVisual.CardFormat, Card.Id); } finally { Invalidate(); }
            }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A press counts as a click only when no drag started since mouse-down.
            if (e.Button==MouseButtons.Left && !dragging && OpenCard != null) OpenCard(Card);
        }
    }
}
