/*
 * Runs an end-to-end scenario against a Store backed by a JSON file in the given directory,
 * sending every change as a Request through Store.Apply and reading the resulting Workspace from
 * each Reply. A single card follows one path: multi-member assignment, edits, status changes,
 * column renames and reorders, and exact-position drops. Each step reads the card's current
 * Version from the previous reply, so the calls must run in this order. The run ends by reopening
 * the file, and by loading a hand-built legacy file to exercise migration and backups. Each
 * outcome goes to Program.Check with a label.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TaskFlow
{
    public static class WorkflowTests
    {
        public static void Run(string dir)
        {
            // Holds the check routine in a short delegate so every assertion below takes a
            // condition and a label.
            Action<bool, string> check = Program.Check;
            string file = Path.Combine(dir, "workflow-server.json");
            Store store = new Store(file);
            // Stamps the same actor on every request so all changes in the scenario come from one
            // acting member.
            Func<Request,Reply> call = r => { r.Actor = "Yoxlayan"; return store.Apply(r); };
            Reply join = call(new Request { Op = "join" });
            Workspace ws = join.State;
            // Registers the three members before any card names them, since saving a card that
            // names an unregistered member fails.
            foreach (string member in new[] { "Loğman", "Aysel", "Elvin" })
                call(new Request { Op = "member", Text = member });
            // Board and lane ids come from the join snapshot and stay valid after later renames
            // and reorders, which is why the captured ids are reused throughout.
            Board board = ws.Boards[0];
            string todo = Workflow.LaneFor(board, "todo").Id, doing = Workflow.LaneFor(board, "doing").Id, review = Workflow.LaneFor(board, "review").Id, done = Workflow.LaneFor(board, "done").Id;
            Card task = new Card
            {
                Title = "Bir neçə əməkdaşlı tapşırıq",
                ListId = todo,
                Description = "Bütün detallar qalmalıdır",
                Checklist = new List<Todo> { new Todo { Text = "İlkin iş", Done = true } }
            };
            Assignments.Set(task, "Loğman", "Aysel");
            // Cards[0] is safe here because this is the board's only card until the three ordering
            // cards are added further down.
            Reply first = call(new Request { Op = "save", BoardId = board.Id, Card = task });
            check(first.Ok && Assignments.Names(first.State.Boards[0].Cards[0]).Count == 2, "two employees can be assigned to one card");
            check(first.State.Notifications.Count == 2 && first.State.Notifications.Select(x => x.Recipient).Distinct().Count() == 2, "all newly assigned employees receive individual notices");
            Card updated = first.State.Boards[0].Cards.First(x => x.Id == task.Id);
            updated.Description += " ✓";
            Reply edited = call(new Request { Op = "save", BoardId = board.Id, Card = updated });
            // The notification count must stay at 2, so saving a card whose assignees did not
            // change adds no notices.
            check(edited.Ok && edited.State.Notifications.Count == 2, "editing shared card does not repeat assignment alerts");
            updated = edited.State.Boards[0].Cards.First(x => x.Id == task.Id);
            // The list holds four entries, two of which differ only in case; the check expects
            // three names and exactly one new notice (2 to 3).
            Assignments.Set(updated, "Loğman", "Aysel", "Elvin", "elvin");
            Reply expanded = call(new Request { Op = "save", BoardId = board.Id, Card = updated });
            check(expanded.Ok && Assignments.Names(expanded.State.Boards[0].Cards[0]).Count == 3 && expanded.State.Notifications.Count == 3, "adding third employee notifies only that employee and removes duplicates");
            // Each cursor gets its own subdirectory so their delivery state is kept apart; both
            // use the same server name and port.
            NotificationCursor ayselCursor = new NotificationCursor(Path.Combine(dir, "multi-A"), "server", 47831, "Aysel");
            NotificationCursor logmanCursor = new NotificationCursor(Path.Combine(dir, "multi-L"), "server", 47831, "Loğman");
            check(ayselCursor.Accept(expanded.State, "Aysel").Count == 1 && logmanCursor.Accept(expanded.State, "Loğman").Count == 1, "notification delivery recognizes every assigned employee");
            updated = expanded.State.Boards[0].Cards.First(x => x.Id == task.Id);
            // Works on a copy so the rejected assignment leaves updated untouched; its Version is
            // still needed for the status request below.
            Card removed = Json.Copy(updated);
            Assignments.Set(removed, "Mövcud deyil");
            check(!call(new Request { Op = "save", BoardId = board.Id, Card = removed }).Ok, "unknown assigned employee is rejected without saving");
            // The rejected save must not bump the card's version, otherwise this request, built
            // from updated.Version, would fail.
            Reply submitted = call(new Request { Op = "status", BoardId = board.Id, Target = task.Id, Extra = "review", Revision = updated.Version });
            check(submitted.Ok && submitted.State.Boards[0].Cards.First(x => x.Id == task.Id).ListId == review && !submitted.State.Boards[0].Cards.First(x => x.Id == task.Id).Complete, "send for review moves card into review column");
            updated = submitted.State.Boards[0].Cards.First(x => x.Id == task.Id);
            Reply approved = call(new Request { Op = "status", BoardId = board.Id, Target = task.Id, Extra = "done", Revision = updated.Version });
            Card completed = approved.State.Boards[0].Cards.First(x => x.Id == task.Id);
            check(approved.Ok && completed.ListId == done && completed.Complete, "reviewer completion moves card into completed column and sets completion");
            check(Assignments.Names(completed).Count == 3 && completed.Checklist[0].Done && completed.Description.EndsWith("✓"), "status transitions preserve employees, description and checklist");
            // Moves the completed card back to the doing lane; the check expects Complete to be
            // cleared to match the lane.
            Reply moved = call(new Request { Op = "move", BoardId = board.Id, Target = task.Id, Extra = doing, Revision = completed.Version });
            completed = moved.State.Boards[0].Cards.First(x => x.Id == task.Id);
            check(moved.Ok && !completed.Complete && completed.ListId == doing, "dragging completed card back to work clears completion");
            // Sets the flag while the card sits in doing; the save is expected to relocate it to
            // the done lane.
            completed.Complete = true;
            Reply synced = call(new Request { Op = "save", BoardId = board.Id, Card = completed });
            check(synced.Ok && synced.State.Boards[0].Cards.First(x => x.Id == task.Id).ListId == done, "completion flag also routes card to completed column");
            // Renames the review and done lanes; the later status requests still ask for "review"
            // and "done", so lanes must be found by kind, not title.
            call(new Request { Op = "renameLane", BoardId = board.Id, Target = review, Text = "Keyfiyyət yoxlaması" });
            call(new Request { Op = "renameLane", BoardId = board.Id, Target = done, Text = "Bitmiş işlər" });
            Workspace renamed = call(new Request { Op = "get" }).State;
            Card renamedTask = renamed.Boards[0].Cards.First(x => x.Id == task.Id);
            Reply renamedSubmit = call(new Request { Op = "status", BoardId = board.Id, Target = task.Id, Extra = "review", Revision = renamedTask.Version });
            check(renamedSubmit.Ok && renamedSubmit.State.Boards[0].Cards.First(x => x.Id == task.Id).ListId == review, "status action finds review column after it is renamed");
            Reply reordered = call(new Request { Op = "reorderLane", BoardId = board.Id, Target = done, Extra = todo, Revision = renamed.Boards[0].LayoutVersion });
            check(reordered.Ok && reordered.State.Boards[0].Lists[0].Id == done, "status columns can be dragged into a new order");
            // Reuses the LayoutVersion from before the reorder, which is now stale, so the request
            // must be refused.
            check(!call(new Request { Op = "reorderLane", BoardId = board.Id, Target = review, Extra = todo, Revision = renamed.Boards[0].LayoutVersion }).Ok, "concurrent column reorder conflict is detected");
            Card reorderedTask = reordered.State.Boards[0].Cards.First(x => x.Id == task.Id);
            Reply renamedAfterOrder = call(new Request { Op = "status", BoardId = board.Id, Target = task.Id, Extra = "done", Revision = reorderedTask.Version });
            check(renamedAfterOrder.Ok && renamedAfterOrder.State.Boards[0].Cards.First(x => x.Id == task.Id).ListId == done, "completion targets correct column after renaming and reordering");
            Card firstCard = new Card { Title = "Birinci", ListId = todo },
                 secondCard = new Card { Title = "İkinci", ListId = todo },
                 thirdCard = new Card { Title = "Üçüncü", ListId = todo };
            foreach (Card item in new[] { firstCard, secondCard, thirdCard })
            {
                Reply created = call(new Request { Op = "save", BoardId = board.Id, Card = item });
                check(created.Ok, "create ordered card " + item.Title);
            }
            Workspace beforeMove = call(new Request { Op = "get" }).State;
            Card thirdCardBefore = beforeMove.Boards[0].Cards.First(x => x.Id == thirdCard.Id);
            // Before names the card that the moved card is placed ahead of, so thirdCard goes in front of
            // firstCard: the order changes from firstCard, secondCard, thirdCard to thirdCard, firstCard,
            // secondCard.
            Reply orderedMove = call(new Request { Op = "move", BoardId = board.Id, Target = thirdCard.Id, Extra = todo, Before = firstCard.Id, Revision = thirdCardBefore.Version });
            string[] orderedTodo = orderedMove.State.Boards[0].Cards.Where(x => x.ListId == todo).OrderBy(x => x.Order).Select(x => x.Id).ToArray();
            check(orderedMove.Ok && orderedTodo.SequenceEqual(new[] { thirdCard.Id, firstCard.Id, secondCard.Id }), "cards can be reordered inside the same column");
            Card activeTask = orderedMove.State.Boards[0].Cards.First(x => x.Id == task.Id);
            // The main task comes from another column and is dropped before secondCard, giving
            // thirdCard, firstCard, task, secondCard.
            Reply exactMove = call(new Request { Op = "move", BoardId = board.Id, Target = task.Id, Extra = todo, Before = secondCard.Id, Revision = activeTask.Version });
            orderedTodo = exactMove.State.Boards[0].Cards.Where(x => x.ListId == todo).OrderBy(x => x.Order).Select(x => x.Id).ToArray();
            check(exactMove.Ok && orderedTodo.SequenceEqual(new[] { thirdCard.Id, firstCard.Id, task.Id, secondCard.Id }), "card can be dropped at an exact position in another column");
            check(!exactMove.State.Boards[0].Cards.First(x => x.Id == task.Id).Complete, "drop outside completed column synchronizes completion flag");
            // A request with Protocol 0 is treated as an outdated client and its save must fail.
            check(!call(new Request { Protocol = 0, Op = "save", BoardId = board.Id, Card = exactMove.State.Boards[0].Cards[0] }).Ok, "old clients cannot overwrite multi-employee data");
            // A second Store on the same file has only the persisted JSON to go on, so this
            // confirms lane and card order were written to disk.
            Workspace reopened = new Store(file).Apply(new Request { Actor = "Test", Op = "get" }).State;
            check(reopened.Boards[0].Lists[0].Id == done && reopened.Boards[0].Cards.Where(x => x.ListId == todo).OrderBy(x => x.Order).Select(x => x.Id).SequenceEqual(orderedTodo), "column and card order survive server restart");
            // Builds a schema-0 workspace by hand: three lanes, no review lane, and one completed
            // card still in the first lane with a single Assignee.
            Workspace legacy = new Workspace { SchemaVersion = 0 };
            Board oldBoard = new Board { Title = "Köhnə lövhə" };
            foreach (string title in new[] { "Görüləcək", "İcradadır", "Tamamlandı" }) oldBoard.Lists.Add(new Lane { Title = title });
            Card history = new Card { Title = "Əvvəldən tamamlanmış", ListId = oldBoard.Lists[0].Id, Assignee = "Loğman", Complete = true };
            oldBoard.Cards.Add(history);
            legacy.Boards.Add(oldBoard);
            legacy.Members.Add("Loğman");
            string legacyFile = Path.Combine(dir, "legacy-workflow.json");
            File.WriteAllText(legacyFile, Json.Write(legacy));
            // Loading through Store performs the migration; the following checks expect schema 8,
            // an added review lane, the card moved to done and its assignee carried into
            // Assignments.
            Workspace migrated = new Store(legacyFile).Apply(new Request { Actor = "Test", Op = "get" }).State;
            check(migrated.SchemaVersion == 8 && migrated.Boards[0].Lists.Any(x => x.Kind == "review"), "legacy boards gain missing review column without losing existing columns");
            check(migrated.Boards[0].Cards[0].ListId == Workflow.LaneFor(migrated.Boards[0], "done").Id && Assignments.Has(migrated.Boards[0].Cards[0], "Loğman"), "legacy completion and single assignee migrate correctly");
            // Both backup files must sit beside the legacy file after migration.
            check(File.Exists(legacyFile + ".bak") && File.Exists(legacyFile + ".before-ham-bal-1.8.json"), "migration preserves original data in permanent backup");
            int migratedRevision = migrated.Revision;
            // A later open of the migrated file must leave Revision unchanged, showing the
            // migration does not run again.
            check(new Store(legacyFile).Apply(new Request { Actor = "Test", Op = "get" }).State.Revision == migratedRevision, "migration is idempotent on later restarts");
        }
    }
}
