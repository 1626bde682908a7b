/*
 * Backend self-checks for dated employee notes and for deleting lanes. A file-backed Store is
 * driven with one actor. Two members are added, and a card is saved with two notes that each carry
 * a recipient and a due date. The checks then cover rejected dates and recipients, deleting three
 * lanes while the card sits in one of them, reloading from disk, restoring a lane, and refusing
 * stale or older-protocol requests.
 */
using System; using System.Linq; using System.IO; using System.Collections.Generic;
namespace TaskFlow {
 public static class Release15Tests { public static void Backend(string dir){ Action<bool,string> check=Program.Check; string path=Path.Combine(dir,"release15.json"); Store store=new Store(path); Func<Request,Reply> act=delegate(Request r){ r.Actor="Rəhbər"; return store.Apply(r);};
    Workspace w=act(new Request{Op="join"}).State; act(new Request{Op="member",Text="Tural"}); act(new Request{Op="member",Text="Nərmin"}); Board b=w.Boards[0]; Card c=new Card{Title="Tarixli iş bölgüsü",ListId=Workflow.LaneFor(b,"doing").Id};
    // The first note supplies its own Author, and the check below expects the stored author to be
    // the acting user instead.
    Reply save=act(new Request{Op="save",BoardId=b.Id,Card=c,PendingNotes=new List<Note>{new Note{Recipient="Tural",Due="2026-10-21",Text="Dizaynı hazırla",Author="Saxta"},new Note{Recipient="Nərmin",Due="2026-10-23",Text="Animasiyanı hazırla"}}}); c=save.State.Boards[0].Cards[0];
    check(save.Ok&&c.Comments.Count==2&&c.Comments[0].Recipient=="Tural"&&c.Comments[0].Due=="2026-10-21"&&c.Comments[1].Due=="2026-10-23"&&c.Comments.All(x=>x.Author=="Rəhbər"),"each employee note stores its own date, text and server author");
    // 30 February is not a real date, so the save must fail and leave the revision unchanged.
    var badDate=act(new Request{Op="save",BoardId=b.Id,Card=c,PendingNotes=new List<Note>{new Note{Recipient="Tural",Due="2026-02-30",Text="Invalid"}}}); check(!badDate.Ok&&act(new Request{Op="get"}).State.Revision==save.State.Revision,"invalid employee date rolls back complete save");
    var badName=act(new Request{Op="save",BoardId=b.Id,Card=c,PendingNotes=new List<Note>{new Note{Recipient="Yoxdur",Due="2026-10-21",Text="Invalid"}}}); check(!badName.Ok,"unknown employee cannot receive dated note");
    // The layout version is captured before any deletion, so it can later serve as a stale
    // revision.
    int layout=save.State.Boards[0].LayoutVersion;
    // The board is fetched again on each pass, because each deletion changes LayoutVersion and the
    // next request must carry the current one.
    foreach(string role in new[]{"doing","review","waiting"}){ Board live=act(new Request{Op="get"}).State.Boards[0]; Lane lane=Workflow.LaneFor(live,role); var delete=act(new Request{Op="deleteLane",BoardId=b.Id,Target=lane.Id,Revision=live.LayoutVersion}); check(delete.Ok&&!delete.State.Boards[0].Lists.Any(x=>x.Kind==role),"delete "+role+" status column"); }
    Workspace after=act(new Request{Op="get"}).State; c=after.Boards[0].Cards[0]; check(c.ListId==Workflow.LaneFor(after.Boards[0],"todo").Id&&c.Comments.Count==2&&!c.Complete,"deleting occupied column preserves notes and moves task to todo");
    // After the three deletions, a store reloaded from disk must show two lanes, and the second
    // note's date must be unchanged.
    Workspace restart=new Store(path).Apply(new Request{Op="get",Actor="Rəhbər"}).State; check(restart.Boards[0].Lists.Count==2&&restart.Boards[0].Cards[0].Comments[1].Due=="2026-10-23","deleted columns stay deleted and employee dates survive restart");
    check(!act(new Request{Op="deleteLane",BoardId=b.Id,Target=Workflow.LaneFor(after.Boards[0],"todo").Id,Revision=after.Boards[0].LayoutVersion}).Ok,"essential todo column is protected");
    // Moving the card to the deleted review lane fails, but restoreLane brings that lane back.
    // Deleting it with the layout version captured earlier must then fail, as must a save sent
    // with protocol 3.
    check(!act(new Request{Op="status",BoardId=b.Id,Target=c.Id,Extra="review",Revision=c.Version}).Ok,"status action does not recreate a deleted column"); Reply restore=act(new Request{Op="restoreLane",BoardId=b.Id,Extra="review"}); check(restore.Ok&&restore.State.Boards[0].Lists.Any(x=>x.Kind=="review"),"deleted status column can be restored explicitly"); check(!act(new Request{Op="deleteLane",BoardId=b.Id,Target=Workflow.LaneFor(restore.State.Boards[0],"review").Id,Revision=layout}).Ok,"stale column deletion is rejected"); check(!act(new Request{Protocol=3,Op="save",BoardId=b.Id,Card=c}).Ok,"previous clients cannot discard structured employee dates");} }
}
