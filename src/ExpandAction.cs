/*
 * Adds a small expand button to the bottom-right corner of an InputField that opens its text in a
 * large dialog. The button stays hidden until RefreshOverflow finds more text than the box can
 * show. Text, size, font and handle changes on the input, plus the owner form's Shown event, each
 * trigger that check again.
 */
using System; using System.Drawing; using System.Globalization; using System.Runtime.InteropServices; using System.Windows.Forms; using System.Collections.Generic;
namespace TaskFlow {
 public class ExpandAction : SoftButton {
  readonly InputField field;public bool HasOverflow{get;private set;}
  public ExpandAction(InputField target,Form owner,string caption){ field=target; IconName="expand"; Text=""; Size=new Size(22,22); BackColor=Theme.Selected; ForeColor=Theme.Ink; Radius=5; AccessibleName=caption+" — böyüt";
   // The 22-pixel button sits 25 pixels in from the bottom-right corner, leaving a 3-pixel margin.
   // The input is narrowed by 20 pixels so its text does not run under the button.
   Anchor=AnchorStyles.Bottom|AnchorStyles.Right; Location=new Point(target.Width-25,target.Height-25); target.Input.Width-=20; target.Controls.Add(this); BringToFront();
   Click+=delegate{LargeTextForm.Expand(owner,caption,target.Input);};
   target.Input.TextChanged+=delegate{RefreshOverflow();}; target.Input.SizeChanged+=delegate{RefreshOverflow();}; target.Input.FontChanged+=delegate{RefreshOverflow();}; target.Input.HandleCreated+=delegate{RefreshOverflow();}; owner.Shown+=delegate{RefreshOverflow();}; Visible=false;
  }
  /// <summary>
  /// With a handle, wrapped lines are counted from the last character's line; without one, only
  /// hard line breaks are counted. For example, 5 lines at a 17-pixel height need 85 pixels, which
  /// exceeds an 80-pixel client area, so the button shows.
  /// </summary>
  public void RefreshOverflow(){ if(field.Input.IsDisposed)return; int lines=field.Input.IsHandleCreated?field.Input.GetLineFromCharIndex(field.Input.TextLength)+1:field.Input.Lines.Length; int lineHeight=TextRenderer.MeasureText("Ag",field.Input.Font,Size.Empty,TextFormatFlags.NoPadding).Height; HasOverflow=lines*Math.Max(1,lineHeight)>field.Input.ClientSize.Height; Visible=HasOverflow; }
 }
}
