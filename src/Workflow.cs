/*
 * Keeps a board's lanes and cards consistent: each lane has a Kind role, cards in a lane carry
 * Order values 0 to n-1, and a card's Complete flag follows whether its lane is a done lane.
 * LaneFor finds or recreates a built-in lane, Place and ApplySave move cards while renumbering,
 * and Migrate repairs stored workspaces to schema 8. DeleteLane and ReorderLane take the
 * LayoutVersion the caller last saw, refuse to act if it has moved on, and bump it after a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TaskFlow {
    public static class Workflow {
        /// <summary>
        /// This is also the default lane order for NewBoard and the order in which Migrate
        /// recreates missing built-in lanes.
        /// </summary>
        public static readonly string[] Roles = { "todo", "doing", "review", "waiting", "done" };
        public static string Label(string role) {
            return role == "todo" ? "Görüləcək" : role == "doing" ? "İcradadır" :
                   role == "review" ? "Yoxlamada" : role == "waiting" ? "Gözləmədə" :
                   role == "done" ? "Tamamlandı" : "Siyahı";
        }
        public static string Recognize(string title) {
            string t = (title ?? "").ToLowerInvariant().Replace("İ", "i").Replace("ı", "i").Replace("ö", "o").Replace("ü", "u").Replace("ə", "e").Replace("ç", "c").Replace("ş", "s").Replace("ğ", "g").Replace(" ", "");
            if (t == "gorulecek") return "todo"; if (t == "icradadir") return "doing";
            if (t == "yoxlamada" || t == "yoxlamda") return "review";
            if (t == "gozlemede") return "waiting"; if (t == "tamamlandi") return "done";
            return "custom";
        }
        public static Lane LaneFor(Board board, string role) {
            var lane = board.Lists.FirstOrDefault(x => x.Kind == role);
            if (lane == null) {
                // A role listed in RemovedRoles, as DeleteLane records it, is refused rather than
                // recreated.
                if (board.RemovedRoles != null && board.RemovedRoles.Contains(role)) {
                    throw new Exception("Bu sütun silinib. Əvvəl lövhədə bərpa edin.");
                }
                lane = new Lane { Title = Label(role), Kind = role };
                // Kanban lifecycle order: To do, In progress, QA and waiting are work stages;
                // Done is terminal. A newly created work-stage lane belongs immediately before Done.
                int index = board.Lists.FindIndex(x => x.Kind == "done");
                // The done lane itself, or any lane on a board without a done lane, is appended at
                // the end.
                if (role != "done" && index >= 0) board.Lists.Insert(index, lane); else board.Lists.Add(lane);
            }
            return lane;
        }
        public static Board NewBoard(string title) {
            var board = new Board { Title = title };
            foreach (var role in Roles) board.Lists.Add(new Lane { Title = Label(role), Kind = role });
            return board;
        }
        public static string RoleOf(Board board, string listId) {
            var lane = board.Lists.FirstOrDefault(x => x.Id == listId);
            return lane != null ? lane.Kind : "custom";
        }
        public static bool Migrate(Workspace state) {
            // Starts true for older schemas so the caller saves the upgraded version even when
            // nothing else changes.
            bool changed = state.SchemaVersion < 8;
            if (state.Peers == null) { state.Peers = new List<PeerPresence>(); changed = true; }
            foreach (var board in state.Boards) {
                if (board.RemovedRoles == null) { board.RemovedRoles = new List<string>(); changed = true; }
                foreach (var lane in board.Lists) if (string.IsNullOrEmpty(lane.Kind)) { lane.Kind = Recognize(lane.Title); changed = true; }
                int before = board.Lists.Count;
                // Recreates each built-in role the board lacks unless it appears in RemovedRoles.
                foreach (var role in Roles) { if (!board.RemovedRoles.Contains(role)) LaneFor(board, role); }
                if (before != board.Lists.Count) changed = true;
                foreach (var card in board.Cards) {
                    if (card.Messages == null) { card.Messages = new List<ChatMessage>(); changed = true; }
                    if (card.Files == null) { card.Files = new List<SharedFile>(); changed = true; }
                    foreach (var note in card.Comments) {
                        if (string.IsNullOrEmpty(note.Id)) { note.Id = Guid.NewGuid().ToString("N"); changed = true; }
                        if (note.Version < 1) { note.Version = 1; changed = true; }
                    }
                    // Employee comments are private scratch pads, not shared team history.
                    if (card.TeamComment == null) { card.TeamComment = string.Join("\r\n\r\n", card.Comments.Where(x => !NoteDisplay.IsEmployee(x)).Select(x => x.Text)); changed = true; }
                    var people = Assignments.Names(card);
                    // Compared before Set, so rewriting an already normalised list does not count
                    // as a change.
                    if (card.Assignees == null || !card.Assignees.SequenceEqual(people) || card.Assignee != (people.FirstOrDefault() ?? "")) changed = true;
                    Assignments.Set(card, people);
                    // Complete and the done lane are reconciled in both directions; the moved
                    // card's Order is fixed by the renumbering loop below.
                    if (card.Complete && RoleOf(board, card.ListId) != "done") { card.ListId = LaneFor(board, "done").Id; changed = true; }
                    if (RoleOf(board, card.ListId) == "done" && !card.Complete) { card.Complete = true; changed = true; }
                }
                foreach (var lane in board.Lists) {
                    int order = 0;
                    // Renumbers each lane from its current Order, so gaps such as 3, 7, 9 become
                    // 0, 1, 2. Cards whose ListId names no lane are left as they are.
                    foreach (var card in board.Cards.Where(x => x.ListId == lane.Id).OrderBy(x => x.Order).ToArray()) {
                        if (card.Order != order) { card.Order = order; changed = true; }
                        order++;
                    }
                }
            }
            state.SchemaVersion = 8;
            return changed;
        }
        // laneId is the destination; beforeCard is the destination card above which this card appears.
        public static void Place(Board board, Card card, string laneId, string beforeCard) {
            if (!board.Lists.Any(x => x.Id == laneId)) throw new Exception("Siyahı tapılmadı.");
            string source = card.ListId;
            // The moving card is left out first, so a move within the same lane does not count it
            // twice.
            var cards = board.Cards.Where(x => x.Id != card.Id && x.ListId == laneId).OrderBy(x => x.Order).ToList();
            // Example: with lane A0, B1, C2 and C moved before B, the list is [A, B], the index is
            // 1, and the result is A0, C1, B2. An empty beforeCard appends; an id not found in the
            // lane, including the card's own, throws.
            int newIndex = string.IsNullOrEmpty(beforeCard) ? cards.Count : cards.FindIndex(x => x.Id == beforeCard);
            if (newIndex < 0) throw new Exception("Kartın yeri yenilənib. Yenidən cəhd edin.");
            cards.Insert(newIndex, card);
            card.ListId = laneId;
            card.Complete = RoleOf(board, laneId) == "done";
            for (int i = 0; i < cards.Count; i++) cards[i].Order = i;
            // The lane the card left is renumbered as well, closing the gap it left behind.
            if (source != laneId) {
                int order = 0;
                foreach (var remaining in board.Cards.Where(x => x.Id != card.Id && x.ListId == source).OrderBy(x => x.Order))
                    remaining.Order = order++;
            }
        }
        // Save button should save the visible form; use drag/drop for explicit positioning.
        public static void ApplySave(Board board, Card card, Card old) {
            // A ticked Complete box overrides the chosen lane and sends the card to the done lane,
            // found or created through LaneFor.
            string target = card.Complete ? LaneFor(board, "done").Id : card.ListId;
            if (old == null || old.ListId != target) {
                // Restoring the old ListId lets Place renumber the lane the card came from. A new
                // card gets the target as its source, so no second lane is touched, and either way
                // the card lands at the end of the target.
                card.ListId = old == null ? target : old.ListId;
                Place(board, card, target, null);
            } else { card.ListId = target; card.Order = old.Order; card.Complete = RoleOf(board, target) == "done"; }
        }

        // Record only people newly added to a card.
        public static void NotifyNewAssignees(Workspace state, Board board, Card card, Card old, string actor) {
            // Both sides are normalised and Except compares them case-insensitively, so only
            // people absent before are notified, each once.
            var before = old == null ? new System.Collections.Generic.List<string>() : Assignments.Names(old);
            if (state.Notifications == null) state.Notifications = new System.Collections.Generic.List<AssignmentNotice>();
            foreach (var person in Assignments.Names(card).Except(before, System.StringComparer.OrdinalIgnoreCase)) {
                state.Notifications.Add(new AssignmentNotice {
                    Revision = state.Revision + 1, Recipient = person, Actor = actor,
                    BoardId = board.Id, CardId = card.Id, Title = card.Title,
                    At = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm")
                });
            }
            // Keeps the newest 2000 notices: with 2005 entries, the first 5 are removed.
            if (state.Notifications.Count > 2000) state.Notifications.RemoveRange(0, state.Notifications.Count - 2000);
        }

        public static void DeleteLane(Board board, string id, int version) {
            // Rejects the call when the lanes have changed since the caller read LayoutVersion.
            if (version != board.LayoutVersion) throw new Exception("Sütunlar dəyişib. Yenidən cəhd edin.");
            var lane = board.Lists.FirstOrDefault(x => x.Id == id);
            if (lane == null) throw new Exception("Sütun tapılmadı.");
            if (lane.Kind == "todo" || lane.Kind == "done") throw new Exception("Görüləcək və Tamamlandı sütunları silinə bilməz.");
            string todo = LaneFor(board, "todo").Id;
            foreach (var card in board.Cards.Where(x => x.ListId == id).OrderBy(x => x.Order).ToArray()) {
                Place(board, card, todo, null);
                card.Version += 1;
            }
            if (board.RemovedRoles == null) board.RemovedRoles = new List<string>();
            // Recording the role stops Migrate and LaneFor from bringing the deleted built-in lane
            // back.
            if (Roles.Contains(lane.Kind) && !board.RemovedRoles.Contains(lane.Kind)) board.RemovedRoles.Add(lane.Kind);
            board.Lists.Remove(lane);
            board.LayoutVersion += 1;
        }

        // beforeId is another existing list; an empty beforeId moves the list to the far right.
        public static void ReorderLane(Board board, string laneId, string beforeId, int version) {
            if (version != board.LayoutVersion)
                throw new Exception("Sütunların sırası başqa əməkdaş tərəfindən dəyişdirilib. Yenidən cəhd edin.");
            var lane = board.Lists.FirstOrDefault(x => x.Id == laneId);
            if (lane == null) throw new Exception("Siyahı tapılmadı.");
            // Moving a lane before itself is a no-op and leaves LayoutVersion unchanged.
            if (laneId == beforeId) return;
            var lists = board.Lists.Where(x => x.Id != laneId).ToList();
            // Example: with [A, B, C, D] and D moved before B, the list is [A, B, C], the index is
            // 1, and the result is [A, D, B, C].
            int index = string.IsNullOrEmpty(beforeId) ? lists.Count : lists.FindIndex(x => x.Id == beforeId);
            if (index < 0) throw new Exception("Hədəf sütun tapılmadı.");
            lists.Insert(index, lane);
            board.Lists = lists;
            board.LayoutVersion += 1;
        }
    }
}
