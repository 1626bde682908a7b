/*
 * Smoke-tests the desktop UI by building real forms, pumping their message queue and asserting
 * layout and scrolling rules. Mouse input is simulated by calling the controls' protected handlers
 * through reflection, and screenshots are saved into the given directory. The pass helper records
 * each success and throws on the first failed check. That ends the run early and writes the passes
 * so far plus the exception to the results file, and UI returns 0 or 1 accordingly. Backend is a
 * separate check that a sidebar width survives a JSON round trip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TaskFlow {
public static class PolishTests{
    /// <summary>
    /// Index -16 is GWL_STYLE. The checks below mask it with 0x00300000, which is WS_VSCROLL plus
    /// WS_HSCROLL, to prove no native scrollbar style is set.
    /// </summary>
    [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr handle, int index);
    /// <summary>
    /// Depth-first, parent-before-children walk over every nested control, used to find controls by
    /// type anywhere in a form.
    /// </summary>
    static IEnumerable<Control> All(Control c){foreach(Control x in c.Controls){yield return x;foreach(Control y in All(x))yield return y;}}
    /// <summary>
    /// OnMouseDown/Move/Up are protected, so reflection is the only way to call them from here. The
    /// x and y values are in the control's own client coordinates.
    /// </summary>
    static void Touch(Control c,string method,int x,int y){
        c.GetType().GetMethod(method,BindingFlags.Instance|BindingFlags.NonPublic).Invoke(c,new object[]{new MouseEventArgs(MouseButtons.Left,1,x,y,0)});
    }
    /// <summary>
    /// Processes pending window messages so resizes and layout changes finish before the next
    /// assertion reads positions.
    /// </summary>
    static void Pump(){Application.DoEvents();}
    static void Capture(Form f,string file){
        using(var bm=new Bitmap(f.Width,f.Height)){
            f.DrawToBitmap(bm,new Rectangle(Point.Empty,f.Size));
            bm.Save(file);
        }
    }
    public static void Backend(string dir){
        var p=new SidebarPreference{Width=310};
        Program.Check(Json.Read<SidebarPreference>(Json.Write(p)).Width==310,"sidebar width preference round trips");
    }
    public static int UI(string dir){
        var results=new List<string>();
        Action<bool,string>pass=(ok,text)=>{
            if(!ok)throw new Exception(text);results.Add("PASS: "+text);
        };
        try{
            Directory.CreateDirectory(dir);
            // Runs every main-form check twice, once as host and once not. This matters most for
            // the menu check, which expects the server items to exist exactly when host is true.
            foreach(bool host in new[]{true,false}){
                var settings=new Settings{Name="Nərmin Kərimova",IsHost=host,Key="polish-preview-key-only"};
                using(var form=new MainForm(settings,null,true)){
                    form.Demo();form.Show();Pump();form.Size=new Size(1280,740);Pump();
                    pass(!All(form).OfType<Button>().Any(x=>x.Text=="Profil və ayarlar"),"duplicate sidebar settings removed");
                    pass(All(form).OfType<ProfileBadge>().Count()==0,"duplicate sidebar profile removed");
                    foreach(string text in new[]{"Fəaliyyət tarixçəsi","Şəbəkə və paylaşma","Ehtiyat nüsxə"})pass(form.MoreMenu.Items.Cast<ToolStripItem>().Any(x=>x.Text==text)==host,"server menu visibility: "+text+" host="+host);
                    var header=All(form).OfType<WorkspaceHeader>().Single();
                    pass(header.AvatarSize>=50 && header.Height>=header.AvatarSize,"top profile circle is larger and fits");
                    var grip=All(form).OfType<SidebarGrip>().Single();
                    var logo=All(form).OfType<BrandMark>().Single();
                    var logoSize=logo.Size;
                    // The widths include both ends of the supported range, 190 and 380. After each
                    // one the logo size, the grip position and the header's inbox bounds must stay
                    // valid.
                    foreach(int width in new[]{190,310,380,232}){grip.SetPanelWidth(width);Pump();pass(logo.Size==logoSize,"logo size stays fixed when sidebar width changes");
                        pass(grip.Left>=190 && grip.Left<=380,"sidebar grip clamps to supported width");
                        var h=All(form).OfType<WorkspaceHeader>().Single();
                        pass(h.InboxBounds.Left>=0 && h.InboxBounds.Right<=h.Width,"header actions stay in bounds when sidebar resizes");}
                    // These widths are applied back to back with no pumping between them. Only
                    // then is the queue drained, which stresses queued layout passes.
                    foreach(int width in new[]{380,190,350,200,320,220,380,190,232})grip.SetPanelWidth(width);
                    Pump();
                    pass(logo.Size==logoSize,"logo remains unchanged after rapid alternating panel sizes");
                    var finalHeader=All(form).OfType<WorkspaceHeader>().Single();
                    pass(finalHeader.ProfileBounds.Right<=finalHeader.Width,"profile remains inside header after rapid resize");
                    int before=grip.Left;
                    // Presses at x=2, moves to x=42 and releases, a 40-pixel drag to the right.
                    // The panel is then expected to be wider than before.
                    Touch(grip,"OnMouseDown",2,40);Touch(grip,"OnMouseMove",42,40);Touch(grip,"OnMouseUp",2,40);Pump();
                    pass(grip.Left>before,"dragging the sidebar edge changes panel width");
                    // The width is reset to 232 so both screenshots show the same layout.
                    grip.SetPanelWidth(232);Pump();
                    Capture(form,Path.Combine(dir,host?"server.png":"worker.png"));
                    // The board is taken to be the first SmoothFlow that directly holds a
                    // RoundPanel whose Tag is a string.
                    var board=All(form).OfType<SmoothFlow>().First(x=>x.Controls.OfType<RoundPanel>().Any(p=>p.Tag is string));
                    pass(board.ScrollLimit(true)>0,"compact board has horizontal scroll range");
                    board.ScrollTo(true,board.ScrollLimit(true));Pump();
                    pass(board.ScrollOffset(true)>0,"custom horizontal scroll reaches later columns");
                    pass((GetWindowLong(board.Handle,-16)&0x00300000)==0,"native board scrollbar styles are hidden");
                    pass(All(form).OfType<SlimScroll>().Any(x=>x.Visible&&x.Width>x.Height),"themed horizontal scrollbar is visible");
                    var horizontal=All(form).OfType<SlimScroll>().First(x=>x.Visible && x.Width>x.Height);
                    // Returning to offset 0 first puts the thumb at the left, so the following
                    // 100-pixel drag has room to move right.
                    board.ScrollTo(true,0);Pump();
                    Touch(horizontal,"OnMouseDown",horizontal.Thumb.Left+5,4);
                    Touch(horizontal,"OnMouseMove",horizontal.Thumb.Left+105,4);
                    Touch(horizontal,"OnMouseUp",105,4);Pump();
                    pass(board.ScrollOffset(true)>0,"dragging themed scroll thumb moves board");
                    board.ScrollTo(true,0);Pump();
                    pass(board.ScrollOffset(true)==0,"custom scrollbar returns to first column");
                    Capture(form,Path.Combine(dir,host?"server-scrolled.png":"worker-scrolled.png"));
                    form.Close();
                }
            }
            // A separate bare form checks vertical scrolling: 20 labels, 40 pixels tall each,
            // overflow a 300-pixel-high client area.
            using(var panel=new Form{ClientSize=new Size(400,300)}){
                var flow=new SmoothFlow{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false};
                panel.Controls.Add(flow);
                for(int i=0;i<20;i++)flow.Controls.Add(new Label{Text="Əməkdaş "+i,Size=new Size(300,40)});
                panel.Show();Pump();
                flow.ScrollTo(false,flow.ScrollLimit(false));Pump();
                pass(flow.ScrollOffset(false)>0,"themed vertical list scrolls to last rows");
                pass((GetWindowLong(flow.Handle,-16)&0x00300000)==0,"native vertical scrollbar styles are hidden");
                Capture(panel,Path.Combine(dir,"vertical-scroll.png"));
                panel.Close();
            }
            string source=Path.Combine(dir,"crop-source.png");
            // The source is three 300-pixel vertical bands: crimson on the left, lime green in the
            // middle and royal blue on the right. The centre pixel of an export therefore shows
            // which side the crop landed on.
            using(var sourceBitmap=new Bitmap(900,400)){using(var g=Graphics.FromImage(sourceBitmap)){g.Clear(Color.LimeGreen);g.FillRectangle(Brushes.Crimson,0,0,300,400);g.FillRectangle(Brushes.RoyalBlue,600,0,300,400);sourceBitmap.Save(source);}}
            using(var cropper=new AvatarCropForm(source)){
                cropper.Show();Pump();
                // At zoom 2 an oversized drag must be clamped, so the crop rectangle stays within
                // 0..900 by 0..400, with a 0.01 tolerance.
                cropper.Canvas.Zoom=2;cropper.Canvas.MoveImage(10000,-10000);
                var moved=cropper.Canvas.SourceCrop;pass(moved.Left>=-.01f && moved.Top>=-.01f && moved.Right<=900.01f && moved.Bottom<=400.01f,"crop drag is clamped inside source image");
                using(var stream=new MemoryStream(Convert.FromBase64String(cropper.Canvas.Export())))using(var bitmap=new Bitmap(stream)){
                    pass(bitmap.Width==192 && bitmap.Height==192,"crop exports compact square profile photo");
                    // After dragging the image right and up, the centre is expected to be
                    // red-heavy, meaning the crop sits on the crimson left band.
                    pass(bitmap.GetPixel(96,96).R>150 && bitmap.GetPixel(96,96).G<100,"dragging selects requested part of photo");
                    bitmap.Save(Path.Combine(dir,"crop-output.png"));
                }
                // The opposite oversized drag should put the crop over the blue right band.
                cropper.Canvas.MoveImage(-10000,10000);
                using(var stream=new MemoryStream(Convert.FromBase64String(cropper.Canvas.Export())))using(var bitmap=new Bitmap(stream))
                    pass(bitmap.GetPixel(96,96).B>140,"opposite drag selects other side of photo");
                // Setting zoom to 100 is expected to read back as 5, the enforced maximum.
                cropper.Canvas.Zoom=100;pass(cropper.Canvas.Zoom==5,"zoom upper limit enforced");
                cropper.Canvas.Reset();pass(cropper.Canvas.Zoom==1,"crop reset restores original view");
                Capture(cropper,Path.Combine(dir,"crop-editor.png"));
                cropper.Close();
            }
            // The result file is written only after every check has passed; the catch below
            // overwrites it with the partial list and the exception.
            File.WriteAllText(Path.Combine(dir,"polish-ui-results.txt"),"ALL POLISH UI TESTS PASSED\r\n"+string.Join("\r\n",results));
            return 0;
        }catch(Exception x){File.WriteAllText(Path.Combine(dir,"polish-ui-results.txt"),string.Join("\r\n",results)+"\r\n"+x);return 1;}
    }
}}
