/*
 * Self-checks for workflow storage and UI widgets. Backend drives a file-backed Store through
 * join, save, status and migration requests and verifies rollback, persistence and protocol
 * gating. UI checks the embedded fonts, SoftButton content layout and MoCalendar navigation. It
 * records a PASS line for each check and throws on the first failure.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Drawing; using System.Windows.Forms; using System.IO;
namespace TaskFlow {
 public static class Release14Tests {
  static IEnumerable<Control> All(Control c){ foreach(Control child in c.Controls){ yield return child; foreach(Control gc in All(child)) yield return gc; } }
  /// <summary>
  /// A failing check throws immediately, so later checks do not run and results holds only the
  /// passes before it.
  /// </summary>
  static void Check(bool ok,string text,List<string> results){ if(!ok) throw new Exception(text); results.Add("PASS: "+text); }
  public static void Backend(string dir){
   // Every request goes through this delegate, which stamps the same actor onto it. Comment
   // authorship is then checked against that actor.
   Store store = new Store(Path.Combine(dir,"release14.json")); Func<Request,Reply> op=delegate(Request r){ r.Actor="Tural"; return store.Apply(r); };
   // The new card is placed in the first board's review lane, so it can later be moved to waiting.
   Workspace w = op(new Request{Op="join"}).State; Board b=w.Boards[0]; Card card=new Card{Title="Müştəri işi",ListId=Workflow.LaneFor(b,"review").Id};
   Reply a=op(new Request{Op="save",BoardId=b.Id,Card=card,PendingComments=new List<string>{"İlk şərh","İkinci şərh"}});
   card=a.State.Boards[0].Cards[0]; Program.Check(a.Ok&&card.Comments.Count==2&&card.Comments.All(x=>x.Author=="Tural"),"new task and multiple comments commit together with authenticated author");
   // The blank second comment should cause the whole save to be refused, including the valid first
   // comment.
   Reply bad=op(new Request{Op="save",BoardId=b.Id,Card=card,PendingComments=new List<string>{"Qalmamalıdır"," "}});
   // An unchanged revision and a comment count still at 2 show that nothing from the refused save
   // was written.
   Workspace ws=op(new Request{Op="get"}).State; Program.Check(!bad.Ok&&ws.Boards[0].Cards[0].Comments.Count==2&&ws.Revision==a.State.Revision,"invalid comment rolls back entire save without partial writes");
   // The card's current Version is passed as the expected revision for the status change.
   Reply waiting=op(new Request{Op="status",BoardId=b.Id,Target=card.Id,Extra="waiting",Revision=card.Version}); card=waiting.State.Boards[0].Cards[0];
   Program.Check(waiting.Ok&&!card.Complete&&Workflow.RoleOf(waiting.State.Boards[0],card.ListId)=="waiting","reviewed task can wait for customer without completing");
   // A second Store on the same file reads the saved state back from disk, which checks
   // persistence rather than the in-memory state.
   Workspace reload=new Store(Path.Combine(dir,"release14.json")).Apply(new Request{Op="get",Actor="Tural"}).State;
   Program.Check(!reload.Boards[0].Cards[0].Complete&&Workflow.RoleOf(reload.Boards[0],reload.Boards[0].Cards[0].ListId)=="waiting","waiting status remains pending after restart");
   Reply done=op(new Request{Op="status",BoardId=b.Id,Target=card.Id,Extra="done",Revision=card.Version}); Program.Check(done.Ok&&done.State.Boards[0].Cards[0].Complete,"waiting task completes only after explicit completion");
   // A request sent with protocol 2 must be refused, even for join.
   Program.Check(!op(new Request{Protocol=2,Op="join"}).Ok,"previous release is asked to upgrade before editing new workflow");
   // This builds a workspace that looks like schema 3 by removing the waiting lanes and recording
   // the remaining lane ids in order before migrating.
   Workspace old=Workspace.Fresh(); old.SchemaVersion=3; Board ob=old.Boards[0]; ob.Lists.RemoveAll(x=>x.Kind=="waiting"); string[] before=ob.Lists.Select(x=>x.Id).ToArray(); Workflow.Migrate(old);
   // Migration must reach schema 8 with five lanes, keep the other lanes in their recorded order,
   // and place waiting before done.
   Program.Check(old.SchemaVersion==8&&ob.Lists.Count==5&&ob.Lists.Where(x=>x.Kind!="waiting").Select(x=>x.Id).SequenceEqual(before)&&ob.Lists.FindIndex(x=>x.Kind=="waiting")<ob.Lists.FindIndex(x=>x.Kind=="done"),"1.3 boards gain waiting before completed while existing column order is preserved");
  }
  public static void UI(string dir,List<string> results){
   // Both the regular and the bold style must resolve to the embedded font family.
   Check(Theme.Font(10.0f,FontStyle.Regular).FontFamily.Name.StartsWith("Space Grotesk")&&Theme.Font(10.0f,FontStyle.Bold).FontFamily.Name.StartsWith("Space Grotesk"),"Space Grotesk regular and bold load from embedded fonts",results);
   using(Bitmap probe=new Bitmap(240,70)) using(Graphics g=Graphics.FromImage(probe)) using(SoftButton button=new SoftButton{Text="Yadda saxla",IconName="check",Font=Theme.Font(9,FontStyle.Bold),Size=new Size(184,42)}){
    // Centred layout means the icon's left margin equals the gap after the text's right edge,
    // within 1 pixel for rounding.
    Rectangle icon,text; button.ContentLayout(g,out icon,out text); Check(Math.Abs(icon.Left-(button.Width-text.Right))<=1,"button icon and text are centered together with equal margins",results);
    // With left alignment, the icon starts at a fixed 14 pixels.
    button.TextAlign=ContentAlignment.MiddleLeft; button.ContentLayout(g,out icon,out text); Check(icon.Left==14,"sidebar button retains intentional left alignment",results);
   }
    using(Form host=new Form{ClientSize=new Size(380,430),BackColor=Theme.Bg}) using(MoCalendar cal=new MoCalendar(new DateTime(2028,2,29)){Location=new Point(24,22)}){
    // The host is shown and events are pumped so the calendar has handles before it is driven. One
    // step forward from 29 February 2028 must land on 1 March.
    host.Controls.Add(cal); host.Show(); Application.DoEvents(); cal.ChangeMonth(1); Check(cal.DisplayMonth==new DateTime(2028,3,1),"custom calendar navigates from leap February to March",results);
    DateTime picked=DateTime.MinValue; cal.Picked+=delegate(DateTime d){picked=d;}; cal.SelectDate(new DateTime(2028,2,29)); Check(picked==new DateTime(2028,2,29),"custom calendar selects leap day correctly",results);
    // A snapshot of the calendar is saved as calendar.png in the test directory.
    using(Bitmap proof=new Bitmap(host.Width,host.Height)){ host.DrawToBitmap(proof,new Rectangle(Point.Empty,host.Size)); proof.Save(Path.Combine(dir,"calendar.png")); }
    host.Close();
   }
  }
 }
}
