/*
 * Modal dialog that shows one text in a large, word-wrapped box under a captioned header, with a
 * close button in the footer. Expand builds the dialog from an existing TextBox and copies its
 * text and read-only flag. For an editable source, every keystroke is written straight back to the
 * source. Closing the dialog therefore keeps those edits, even though it reports Cancel.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Globalization; using System.Linq; using System.Net; using System.Text; using System.Windows.Forms;
namespace TaskFlow {
 public class LargeTextForm : Form { public TextBox Input{get;private set;} public LargeTextForm(string caption,string text,bool readOnly){
   // The window is capped at 960×680, or at the primary working area minus 60 and 100 pixels if
   // that is smaller.
   Text=caption+" • valvaria"; Font=Theme.Font(10); BackColor=Theme.Bg; Icon=Art.AppIcon; StartPosition=FormStartPosition.CenterParent; ClientSize=new Size(Math.Min(960,Screen.PrimaryScreen.WorkingArea.Width-60),Math.Min(680,Screen.PrimaryScreen.WorkingArea.Height-100)); MinimumSize=new Size(560,380);
   // The title's width leaves a 24-pixel margin on each side, and its anchors keep that margin
   // when the header widens.
   Panel header=new Panel{Dock=DockStyle.Top,Height=64,BackColor=Theme.Sidebar}; Controls.Add(header); Label title=Theme.Label(caption,24,19,800,34,16,FontStyle.Bold); title.ForeColor=Theme.Ink; title.AutoEllipsis=true; title.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; title.Width=header.ClientSize.Width-48; header.Controls.Add(title);
   Panel footer=new Panel{Dock=DockStyle.Bottom,Height=72,BackColor=Color.White}; Controls.Add(footer); Button close=Theme.Btn("Bağla",delegate{DialogResult=DialogResult.Cancel;Close();},false); close.SetBounds(24,16,120,40); footer.Controls.Add(close);
   // BringToFront makes the fill panel dock last, so it takes only the space between the header
   // and the footer.
   Panel body=new Panel{Dock=DockStyle.Fill,Padding=new Padding(24),BackColor=Theme.Bg}; Controls.Add(body); body.BringToFront();
   Input=new ReadableTextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=readOnly,AcceptsReturn=true,ScrollBars=ScrollBars.Vertical,WordWrap=true,BorderStyle=BorderStyle.None,BackColor=Color.White,ForeColor=Theme.Ink,Font=Theme.Font(13),Text=text}; Input.AccessibleName=caption; body.Controls.Add(Input);
   // On first show, the caret goes to the start with nothing selected, so a long text opens at its
   // top.
   Shown+=delegate{Input.SelectionStart=0;Input.SelectionLength=0;Input.Focus();};
  }
  /// <summary>
  /// The IsDisposed guard stops writes to a source box that has already been torn down. The using
  /// block disposes the dialog once ShowDialog returns.
  /// </summary>
  public static void Expand(Form owner,string caption,TextBox source){ using(LargeTextForm dialog=new LargeTextForm(caption,source.Text,source.ReadOnly)){ if(!source.ReadOnly) dialog.Input.TextChanged+=delegate{ if(!source.IsDisposed) source.Text=dialog.Input.Text; }; dialog.ShowDialog(owner); } }
 }
}
