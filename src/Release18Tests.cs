/*
 * Runs backend checks against a store file in the given directory. Every request goes through a
 * helper that stamps the acting member before Store.Apply. The steps build on one another, so each
 * check relies on the card, board and revision left by the one before. It covers team-note
 * authorship and ownership, board deletion with revision checks, archiving, restore and
 * persistence across a reopened store. It also checks the generated notification chime's loudness
 * and length.
 */
using System;
using System.IO;

namespace TaskFlow
{
    public static class Release18Tests
    {
        public static void Backend(string dir)
        {
            Action<bool, string> check = Program.Check;
            var store = new Store(Path.Combine(dir, "release18.json"));
            // The actor is set on the request here. The spoofed TeamCommentAuthor values sent on
            // the card below check that the store records its own attribution instead of the one
            // supplied.
            Func<string, Request, Reply> ask = (actor, r) => { r.Actor = actor; return store.Apply(r); };
            var w = ask("Aysel", new Request { Op = "join" }).State;
            var board = w.Boards[0];
            var card = new Card
            {
                Title = "Müəllif",
                ListId = board.Lists[0].Id,
                TeamComment = "Ayselin şərhi",
                TeamCommentAuthor = "Saxta"
            };
            var reply = ask("Aysel", new Request { Op = "save", BoardId = board.Id, Card = card });
            // The saved copy from the reply is used from here on, so later edits carry the stored
            // author and timestamp.
            card = reply.State.Boards[0].Cards[0];
            check(card.TeamCommentAuthor == "Aysel" && !string.IsNullOrEmpty(card.TeamCommentAt), "server records real comment author and timestamp");

            card.Description = "Başqa sahə";
            card.TeamCommentAuthor = "Saxta";
            reply = ask("Loğman", new Request { Op = "save", BoardId = board.Id, Card = card });
            card = reply.State.Boards[0].Cards[0];
            check(card.TeamCommentAuthor == "Aysel", "unrelated edit preserves comment author and rejects spoofed attribution");

            card.TeamComment = "Loğmanın əlavəsi";
            // A different actor changing the note text must be refused, because the note already
            // has an author.
            reply = ask("Loğman", new Request { Op = "save", BoardId = board.Id, Card = card });
            check(!reply.Ok, "another employee cannot replace the author’s team note");

            card.TeamComment = "Ayselin əlavəsi";
            reply = ask("Aysel", new Request { Op = "save", BoardId = board.Id, Card = card });
            check(reply.Ok, "author can update own team note");

            // With only one active board, deletion must fail. A second board is then added, and
            // the revision from that reply is the one later deletions must match.
            check(!ask("Aysel", new Request { Op = "deleteBoard", BoardId = board.Id, Revision = reply.State.Revision }).Ok, "last active board cannot be deleted");
            reply = ask("Aysel", new Request { Op = "board", Text = "İkinci lövhə" });
            // Sending the revision minus one acts like a client that has not seen the latest
            // change.
            var stale = ask("Aysel", new Request { Op = "deleteBoard", BoardId = board.Id, Revision = reply.State.Revision - 1 });
            check(!stale.Ok, "board deletion rejects stale workspace revision");
            reply = ask("Aysel", new Request { Op = "deleteBoard", BoardId = board.Id, Revision = reply.State.Revision });
            check(reply.Ok && reply.State.Boards[0].Archived && reply.State.Boards[0].Cards.Count == 1, "delete board archives its tasks without data loss");
            check(!ask("Aysel", new Request { Op = "save", BoardId = board.Id, Card = reply.State.Boards[0].Cards[0] }).Ok, "archived board rejects stale card edits");
            // A second Store on the same file re-reads what was written, which acts like a
            // restart.
            var persisted = new Store(Path.Combine(dir, "release18.json")).Apply(new Request { Op = "get", Actor = "Aysel" });
            check(persisted.State.Boards[0].Archived, "board deletion persists across restart");
            reply = ask("Aysel", new Request { Op = "restoreBoard", BoardId = board.Id });
            check(reply.Ok && !reply.State.Boards[0].Archived && reply.State.Boards[0].Cards[0].TeamCommentAuthor == "Aysel",
                "restore board recovers task and attribution");

            // A card saved with an empty team note gets no owner. A different member may then fill
            // the note in and becomes its recorded author.
            var blank = new Card { Title = "Boş qeyd", ListId = board.Lists[0].Id, TeamComment = "" };
            blank = ask("Aysel", new Request { Op = "save", BoardId = board.Id, Card = blank }).State.Boards[0].Cards.Find(x => x.Id == blank.Id);
            blank.TeamComment = "Loğmanın qeydi";
            reply = ask("Loğman", new Request { Op = "save", BoardId = board.Id, Card = blank });
            check(reply.Ok && reply.State.Boards[0].Cards.Find(x => x.Id == blank.Id).TeamCommentAuthor == "Loğman", "an empty team note saved with a new card is left open to others");

            var alert = NotificationService.Chime();
            int peak = 0;
            double sum = 0;
            // Samples are read after the 44-byte canonical WAV header, as 16-bit values two bytes
            // apart.
            for (int i = 44; i < alert.Length; i += 2)
            {
                int sample = BitConverter.ToInt16(alert, i);
                peak = Math.Max(peak, Math.Abs(sample));
                sum += (double)sample * sample;
            }
            // RMS divides the summed squares by the sample count, (length − 44) / 2. For a
            // 44,144-byte array that is 22,050 samples. A peak below 32767 means no sample reached
            // the 16-bit limit.
            double rms = Math.Sqrt(sum / ((alert.Length - 44) / 2));
            check(peak > 24000 && peak < 32767 && rms > 10000, "stronger notification chime has higher sustained level without clipping");
            check(alert.Length > 44000, "notification alert lasts more than one second");
        }
    }
}
