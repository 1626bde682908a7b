/*
 * Shared look-and-feel helpers plus the first-run setup dialog. Theme holds the palette and a font
 * cache, and builds pre-styled buttons, labels, text boxes and a modal text prompt. SetupForm uses
 * those helpers to collect the user's name, the server address, the port, the team key and the
 * role. It validates these and exposes them as a Settings object through Result once the user
 * confirms.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TaskFlow
{
    public static class Theme
    {
        /// <summary>
        /// The palette is read by the factories below. Nav paints unselected items with Sidebar and
        /// the selected item with Lime, and Btn uses Lime for primary buttons.
        /// </summary>
        public static Color Ink=Color.FromArgb(31,35,33), Muted=Color.FromArgb(120,128,124),
            Lime=Color.FromArgb(184,255,0), Line=Color.FromArgb(229,231,229),
            Bg=Color.FromArgb(246,247,246), Sidebar=Color.FromArgb(246,247,246), Selected=Color.FromArgb(233,245,238), Pink=Color.FromArgb(251,39,93), Yellow=Color.FromArgb(255,204,0);
        /// <summary>
        /// The cache is shared by every caller and guarded by a lock. Each size and style pair maps
        /// to one Font instance that many controls reuse, so a returned font must not be disposed.
        /// </summary>
        private static readonly Dictionary<string,Font> fonts=new Dictionary<string,Font>();
        public static Font Font(float size=10, FontStyle style=FontStyle.Regular)
        {
            // The invariant culture keeps the key stable across locales, so size 9.5 with Bold
            // gives "9.5Bold" rather than "9,5Bold".
            string key=size.ToString(CultureInfo.InvariantCulture)+style;
            lock(fonts)
            {
                Font f;
                // AppFonts.Create runs only on a cache miss, and later calls with the same key
                // return the same instance.
                if(!fonts.TryGetValue(key,out f)){ f=AppFonts.Create(size,style); fonts[key]=f; }
                return f;
            }
        }
        /// <summary>
        /// The button always runs the passed action on click. Ask passes empty delegates and relies
        /// on DialogResult instead.
        /// </summary>
        public static Button Btn(string text, Action action, bool primary=false)
        {
            var b=new SoftButton{ Text=text, Height=40, AutoSize=false, BackColor=primary?Lime:Color.White, ForeColor=Ink, Font=Theme.Font(9,FontStyle.Bold) };
            b.FlatAppearance.BorderColor=primary?Lime:Line; b.FlatAppearance.BorderSize=primary?0:1;
            b.Click+=delegate{action();}; return b;
        }
        /// <summary>
        /// The cast holds because Btn always constructs a SoftButton.
        /// </summary>
        public static Button IconBtn(string text, string icon, Action action, bool primary=false)
        { var b=(SoftButton)Btn(text,action,primary); b.IconName=icon; return b; }
        /// <summary>
        /// The selected flag is passed on as primary, then the back colour, border and alignment
        /// are overridden so that unselected items blend into the sidebar.
        /// </summary>
        public static Button Nav(string text, string icon, Action action, bool selected=false)
        { var b=(SoftButton)IconBtn(text,icon,action,selected); b.BackColor=selected?Lime:Sidebar;
          b.ForeColor=selected?Ink:Color.FromArgb(92,100,96);b.FlatAppearance.BorderSize=0;b.TextAlign=ContentAlignment.MiddleLeft;
          b.Font=Theme.Font(9,selected?FontStyle.Bold:FontStyle.Regular); return b; }
        public static Label Label(string text,int x,int y,int w=400,int h=24,float size=10,FontStyle style=FontStyle.Regular)
        { var l=new Label{Text=text,Location=new Point(x,y),Size=new Size(w,h),Font=Font(size,style),ForeColor=Ink,BackColor=Color.Transparent};
          // Asking for the preferred size with the width fixed at w and height 0 measures the
          // wrapped text. The label grows taller than h when the text needs more lines, but never
          // shrinks below h.
          l.Height=Math.Max(h,l.GetPreferredSize(new Size(w,0)).Height); return l; }
        public static TextBox Text(int x,int y,int w,string value="")
        { return new ReadableTextBox {Location=new Point(x,y),Width=w,Text=value,Font=Font(10,FontStyle.Regular),ForeColor=Ink,BorderStyle=BorderStyle.FixedSingle}; }
        public static void Error(Exception e)
        { MessageBox.Show(e.Message,"hum bal",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
        /// <summary>
        /// Returns the entered text when OK is pressed or Enter is hit through AcceptButton.
        /// Returns null on Cancel, Escape or closing the window, so callers can tell cancel apart
        /// from an empty entry.
        /// </summary>
        public static string Ask(IWin32Window owner,string caption,string value="")
        {
            using(var f=new Form{Text=caption,ClientSize=new Size(460,185),StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,Font=Font(),BackColor=Bg,Icon=Art.AppIcon})
            {
                f.Controls.Add(Label(caption,24,18,410,26,11,FontStyle.Bold));
                var tb=new InputField(24,54,412,44,value,false); f.Controls.Add(tb);
                var ok=Btn("Yadda saxla",delegate{},true); ok.SetBounds(286,118,150,40); ok.DialogResult=DialogResult.OK;
                var cancel=Btn("Ləğv et",delegate{},false); cancel.SetBounds(174,118,102,40); cancel.DialogResult=DialogResult.Cancel;
                f.Controls.Add(ok); f.Controls.Add(cancel); f.AcceptButton=ok; f.CancelButton=cancel;
                // Focus and selection are applied in Shown because the input cannot take focus
                // before the dialog is visible.
                f.Shown+=delegate{tb.Input.Focus();tb.Input.SelectAll();};
                // The text is read before the using block disposes the form and its controls.
                return f.ShowDialog(owner)==DialogResult.OK?tb.Input.Text:null;
            }
        }
        /// <summary>
        /// Text longer than max is cut to max-1 characters plus an ellipsis, so "abcdef" with max 4
        /// gives "abc…". Null or empty input gives "". When the text is longer, max must be at
        /// least 1 for Substring to accept the length.
        /// </summary>
        public static string Short(string text,int max)
        { return string.IsNullOrEmpty(text)?"":(text.Length<=max?text:text.Substring(0,max-1)+"…"); }
    }

    /// <summary>
    /// A modal dialog whose Result stays null unless the save button passes validation and closes
    /// it with DialogResult.OK.
    /// </summary>
    public class SetupForm : Form
    {
        private TextBox name,host,key,port; private RadioButton create,join; private Settings result; public Settings Result{get{return result;}}
        public SetupForm(Settings prev)
        {
            Text="hum bal 1.50 • Komandaya qoşul"; ClientSize=new Size(660,660); BackColor=Theme.Bg; Font=Theme.Font(10);
            StartPosition=FormStartPosition.CenterScreen; FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false;
            Icon=Art.AppIcon;
            var header=new Panel{Location=Point.Empty,Size=new Size(660,110),BackColor=Theme.Sidebar}; Controls.Add(header);
            header.Controls.Add(new BrandMark{Location=new Point(28,36),Size=new Size(206,38)});
            var intro=Theme.Label("Komandanızın işlərini\nbir araya gətirin.",276,35,350,50,11);intro.ForeColor=Theme.Muted;header.Controls.Add(intro);
            var serverBox=new RoundPanel{Location=new Point(28,129),Size=new Size(294,66),Surface=Color.White,Radius=11}; Controls.Add(serverBox);
            var clientBox=new RoundPanel{Location=new Point(338,129),Size=new Size(294,66),Surface=Color.White,Radius=11}; Controls.Add(clientBox);
            // The two radio buttons sit in different panels, so WinForms does not group them. The
            // CheckedChanged handlers at the end make them exclusive by hand.
            create=new RadioButton{Text="Bu kompüter əsas serverdir",Location=new Point(13,10),Size=new Size(270,25),Checked=prev.IsHost,Font=Theme.Font(9,FontStyle.Bold),BackColor=Color.White,ForeColor=Theme.Ink};
            join=new RadioButton{Text="Mövcud serverə qoşuluram",Location=new Point(13,10),Size=new Size(270,25),Checked=!prev.IsHost,Font=Theme.Font(9,FontStyle.Bold),BackColor=Color.White,ForeColor=Theme.Ink};
            serverBox.Controls.Add(create); clientBox.Controls.Add(join);
            var serverHint=Theme.Label("Lövhələri bu kompüter saxlayır",32,38,245,20,8);serverHint.ForeColor=Theme.Muted;serverBox.Controls.Add(serverHint);
            var joinHint=Theme.Label("Komandanın lövhələrini açın",32,38,245,20,8);joinHint.ForeColor=Theme.Muted;clientBox.Controls.Add(joinHint);
            Controls.Add(Theme.Label("ADINIZ",28,216,590,23,8,FontStyle.Bold));
            var nameField=new InputField(28,242,604,45,prev.Name,false);name=nameField.Input;name.MaxLength=80;Controls.Add(nameField);
            Controls.Add(Theme.Label("SERVERİN IP ÜNVANI",28,305,430,23,8,FontStyle.Bold));
            var hostField=new InputField(28,331,430,45,prev.Host,false);host=hostField.Input;Controls.Add(hostField);Controls.Add(Theme.Label("PORT",476,305,155,23,8,FontStyle.Bold));
            var portField=new InputField(476,331,156,45,prev.Port.ToString(),false);port=portField.Input;Controls.Add(portField);
            Controls.Add(Theme.Label("KOMANDA AÇARI",28,394,590,23,8,FontStyle.Bold));
            // The key starts masked, and the checkbox below toggles the mask.
            var keyField=new InputField(28,420,604,45,prev.Key,false);key=keyField.Input;key.UseSystemPasswordChar=true;Controls.Add(keyField);
            var show=new CheckBox{Text="Açarı göstər",Location=new Point(28,480),Size=new Size(160,26),Font=Theme.Font(9),ForeColor=Theme.Muted}; show.CheckedChanged+=delegate{key.UseSystemPasswordChar=!show.Checked;}; Controls.Add(show);
            // 18 random bytes encode to exactly 24 Base64 characters with no padding, which is
            // well above the 12-character minimum enforced on save.
            var generate=Theme.Btn("Yeni açar yarat",delegate{ var b=new byte[18]; using(var rng=RandomNumberGenerator.Create())rng.GetBytes(b); key.Text=Convert.ToBase64String(b); },false); generate.SetBounds(440,476,192,36); Controls.Add(generate);
            var tip=Theme.Label("Əsas kompüterdə server rejimini seçin. Digər əməkdaşlar onun IP ünvanı\nvə komanda açarı ilə qoşulur. Əsas kompüter işlək qalmalıdır.",28,535,604,50,9);tip.ForeColor=Theme.Muted;Controls.Add(tip);
            var save=Theme.Btn("Davam et  →",delegate{ int p; if(string.IsNullOrWhiteSpace(name.Text)||key.Text.Length<12||!int.TryParse(port.Text,out p)||p<1024||p>65535||(!create.Checked&&string.IsNullOrWhiteSpace(host.Text))){ MessageBox.Show("Ad, server ünvanı, 1024–65535 arası port və ən azı 12 simvolluq açar daxil edin.");return;} result=new Settings{Name=name.Text.Trim(),Host=create.Checked?"127.0.0.1":host.Text.Trim(),Port=p,IsHost=create.Checked,Key=key.Text}; DialogResult=DialogResult.OK;Close();},true);save.SetBounds(28,591,604,45);Controls.Add(save);AcceptButton=save;
            var foot=Theme.Label("HUM BAL 1.50   /   OFİS İŞ MƏKANI",28,640,604,20,8);foot.ForeColor=Theme.Muted;foot.TextAlign=ContentAlignment.MiddleCenter;Controls.Add(foot);
            // The role handler disables the host field and enables key generation only in server
            // mode, and highlights the chosen panel's border. It is called once at the end so the
            // initial state matches prev.IsHost.
            Action role=delegate{host.Enabled=!create.Checked;generate.Enabled=create.Checked;serverBox.Border=create.Checked?Theme.Lime:Theme.Line;clientBox.Border=create.Checked?Theme.Line:Theme.Lime;serverBox.Invalidate();clientBox.Invalidate();}; create.CheckedChanged+=delegate{if(create.Checked)join.Checked=false;role();}; join.CheckedChanged+=delegate{if(join.Checked)create.Checked=false;role();}; role();
        }
    }
}
