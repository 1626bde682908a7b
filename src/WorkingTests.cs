/*
 * Drives a Store backed by working.json through Apply, stamping each request with its actor, to
 * check per-person progress on a card. Three people join, and Aysel saves a card assigned to Əli
 * and Leman. The two assignees then move their own statuses while the card's lane follows the
 * combined state. Later steps check that an editor save keeps statuses, that "status" and
 * "setlane" set every assignee, and that "working" fails. The steps depend on order, since each
 * reply's state is the starting point for the next check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TaskFlow
{
    /// <summary>
    /// Per-person progress on a card, driven through the store's request protocol.
    /// </summary>
    public static class WorkingTests
    {
        public static void Backend(string dir)
        {
            Action<bool, string> A = Program.Check;
            Store S = new Store(Path.Combine(dir, "working.json"));
            // Every request runs as the named person because Actor is overwritten just before
            // Apply.
            Func<string, Request, Reply> Call = (who, r) => { r.Actor = who; return S.Apply(r); };

            // Join replies are ignored; the board is read afterwards from Aysel's "get".
            foreach (string who in new[] { "Əli", "Leman", "Aysel" }) Call(who, new Request { Op = "join" });
            Board b = Call("Aysel", new Request { Op = "get" }).State.Boards[0];
            Card card = new Card { Title = "İcra testi", ListId = Workflow.LaneFor(b, "todo").Id };
            Assignments.Set(card, new[] { "Əli", "Leman" });

            Reply saved = Call("Aysel", new Request { Op = "save", BoardId = b.Id, Card = card });
            A(saved.Ok, "progress: card saved " + saved.Error);
            // The id is read from the sent card object after the save and is used to find the card
            // in every later reply.
            string id = card.Id;
            // This version is the baseline that progress changes must leave unchanged.
            int version = saved.State.Boards[0].Cards.First(x => x.Id == id).Version;

            // Move sends the new role in Extra; Lane maps the card's list id back to its role
            // name.
            Func<string, string, Reply> Move = (who, role) => Call(who, new Request { Op = "progress", BoardId = b.Id, Target = id, Extra = role });
            Func<Reply, Card> Now = r => r.State.Boards[0].Cards.First(x => x.Id == id);
            Func<Reply, string> Lane = r => Workflow.RoleOf(r.State.Boards[0], Now(r).ListId);

            // Aysel is not an assignee, so her progress request must fail.
            A(!Move("Aysel", "doing").Ok, "progress: non-assignee cannot set status");

            // Status lives in Progress only; version stays put.
            Reply r1 = Move("Əli", "doing");
            // RoleFor returns an empty string for an assignee who has not started.
            A(r1.Ok && Lane(r1) == "doing"
              && Collaboration.RoleFor(Now(r1), "Əli") == "doing" && Collaboration.RoleFor(Now(r1), "Leman") == "",
              "progress: Əli starts, card moves to In progress, Leman not started");
            A(Now(r1).Version == version, "progress: status change does not change card version (open editors stay valid)");
            Reply r2 = Move("Leman", "review");
            A(Lane(r2) == "doing" && Collaboration.RoleFor(Now(r2), "Leman") == "review"
              && Collaboration.RoleFor(Now(r2), "Əli") == "doing",
              "progress: Leman sends to review but card stays In progress while Əli works");
            Reply r3 = Move("Əli", "review");
            // Trace: both assignees are now in review, so the lane moves from doing to review.
            A(Lane(r3) == "review", "progress: card moves to Review when everyone started is in review");
            Reply r4 = Move("Əli", "done");
            A(Lane(r4) == "review" && Collaboration.RoleFor(Now(r4), "Əli") == "done",
              "progress: finished person does not complete card while others work");
            Reply r5 = Move("Leman", "done");
            A(Lane(r5) == "done" && Now(r5).Complete, "progress: all assignees done completes the card");
            Reply r6 = Move("Leman", "todo");
            A(Lane(r6) == "todo", "progress: reset after done returns to To do when no one is active (Əli done only)");

            // The card editor saves title and content but must not overwrite statuses.
            Card reopened = Now(r6);
            reopened.Title = "İcra testi 2";
            // The editor sends an emptied Progress map, yet Əli's "done" must survive.
            reopened.Progress = new Dictionary<string, string>();
            Reply saveAgain = Call("Aysel", new Request { Op = "save", BoardId = b.Id, Card = reopened });
            A(saveAgain.Ok && Collaboration.RoleFor(Now(saveAgain), "Əli") == "done", "progress: editor save cannot overwrite statuses");
            // "status" carries the card's current version in Revision, while the later "setlane"
            // sends none.
            Reply byDrag = Call("Aysel", new Request { Op = "status", BoardId = b.Id, Target = id, Extra = "waiting", Revision = Now(saveAgain).Version });
            A(byDrag.Ok && Collaboration.RoleFor(Now(byDrag), "Leman") == "waiting"
              && Collaboration.RoleFor(Now(byDrag), "Əli") == "waiting",
              "progress: manual move to a lane sets every assignee to that status");

            // Dragging never depends on the card editor's version — a card open in an editor must still move.
            Reply moved = Call("Aysel", new Request { Op = "setlane", BoardId = b.Id, Target = id, Extra = "review" });
            A(moved.Ok && Lane(moved) == "review"
              && Collaboration.RoleFor(Now(moved), "Əli") == "review",
              "progress: non-assignee can change status without card version check");

            // The legacy working op is rejected.
            Reply legacyWorking = Call("Aysel", new Request { Op = "working", BoardId = b.Id, Target = id, Extra = "0" });
            // Even with a value in Extra, the "working" op must return Ok false.
            A(!legacyWorking.Ok, "progress: legacy working op from non-assignee is rejected");
        }
    }
}
