/*
 * Drives a real Store through join, get, save, board and deleteBoard requests and checks what a
 * NotificationCursor's Accept returns. A notice must reach only its recipient and arrive once,
 * even to a cursor restarted with differently cased host and member. It must be dropped once its
 * card is reassigned or its board deleted, and repeated assignments must give only the newest
 * notice. A workspace from another server must resynchronise the cursor. The sound preferences
 * must survive a NotificationService reload, and the Chime bytes must carry a consistent WAV
 * header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace TaskFlow
{
    /// <summary>
    /// The rules assignment delivery rests on, through a real Store and NotificationCursor as
    /// MainForm uses them: each reply's state goes to Accept for the signed-in member.
    /// </summary>
    public static class NotificationTests
    {
        public static void Run(string dir)
        {
            Action<bool, string> check = Program.Check;
            Store store = new Store(Path.Combine(dir, "notification-server.json"));
            // Sets the actor, applies the request and returns the new state; a failed reply
            // throws, so one bad request ends Run.
            Func<string, Request, Workspace> ask = (actor, r) => { r.Actor = actor; Reply reply = store.Apply(r); if (!reply.Ok) throw new Exception(reply.Error); return reply.State; };
            foreach (string member in new[] { "Yoxlayan", "Aysel", "Elvin" }) ask(member, new Request { Op = "join" });
            Workspace state = ask("Yoxlayan", new Request { Op = "get" });
            Board board = state.Boards[0];
            // Saves a new card, or the current copy of an existing one, with the given assignees.
            Func<Board, string, string[], Workspace> assign = (b, title, people) =>
            {
                // Looks the card up by title in the latest state, so a second assign edits the
                // saved card instead of adding a new one.
                Card card = state.Boards.First(x => x.Id == b.Id).Cards.FirstOrDefault(x => x.Title == title) ?? new Card { Title = title, ListId = b.Lists[0].Id };
                Assignments.Set(card, people);
                // Keeps state current, so each later Accept sees this save.
                return state = ask("Yoxlayan", new Request { Op = "save", BoardId = b.Id, Card = card });
            };
            string ayselDir = Path.Combine(dir, "notices-aysel");
            NotificationCursor aysel = new NotificationCursor(ayselDir, "server", 47831, "Aysel");

            assign(board, "Dizaynı hazırla", new[] { "Aysel" });
            List<AssignmentNotice> first = aysel.Accept(state, "Aysel");
            // Elvin's cursor keeps its own folder and must get nothing from an assignment to
            // Aysel.
            check(first.Count == 1 && first[0].Title == "Dizaynı hazırla" && new NotificationCursor(Path.Combine(dir, "notices-elvin"), "server", 47831, "Elvin").Accept(state, "Elvin").Count == 0, "assignment notice reaches only its recipient");
            // The restarted cursor names the same host and member in other case and spacing.
            check(aysel.Accept(state, "Aysel").Count == 0 && new NotificationCursor(ayselDir, "SERVER", 47831, " aysel ").Accept(state, "Aysel").Count == 0, "notice is delivered once, also after a restart");

            // Both notices lose their card before Aysel's next refresh: one card goes to Elvin,
            // the other's board is deleted.
            assign(board, "Animasiya", new[] { "Aysel" });
            // After this reassignment Aysel's earlier Animasiya notice no longer matches the card.
            assign(board, "Animasiya", new[] { "Elvin" });
            state = ask("Yoxlayan", new Request { Op = "board", Text = "Kampaniya" });
            // The new board is expected at the end of the list.
            Board campaign = state.Boards.Last();
            assign(campaign, "Banner", new[] { "Aysel" });
            state = ask("Yoxlayan", new Request { Op = "deleteBoard", BoardId = campaign.Id, Revision = state.Revision });
            check(aysel.Accept(state, "Aysel").Count == 0, "notice is delivered only while the card is still assigned on a live board");

            assign(board, "Hesabat", new[] { "Aysel" });
            assign(board, "Hesabat", new[] { "Elvin" });
            assign(board, "Hesabat", new[] { "Aysel" });
            List<AssignmentNotice> newest = aysel.Accept(state, "Aysel");
            // Hesabat goes to Aysel twice, so the one notice must carry the highest Revision among
            // her Hesabat notifications.
            check(newest.Count == 1 && newest[0].Revision == state.Notifications.Where(x => x.Title == "Hesabat" && x.Recipient == "Aysel").Max(x => x.Revision), "repeated assignments of one card give only the newest notice");

            // Another server's workspace is only taken as the new starting point; what is assigned
            // there afterwards is delivered.
            store = new Store(Path.Combine(dir, "notification-other-server.json"));
            foreach (string member in new[] { "Yoxlayan", "Aysel" }) ask(member, new Request { Op = "join" });
            state = ask("Yoxlayan", new Request { Op = "get" });
            board = state.Boards[0];
            assign(board, "Köhnə iş", new[] { "Aysel" });
            // The first look at the other workspace only resets the cursor, so the Köhnə iş
            // assignment made before it is not delivered.
            bool resynced = aysel.Accept(state, "Aysel").Count == 0;
            assign(board, "Yeni iş", new[] { "Aysel" });
            List<AssignmentNotice> after = aysel.Accept(state, "Aysel");
            check(resynced && after.Count == 1 && after[0].Title == "Yeni iş", "different workspace resynchronises the cursor");

            string preferences = Path.Combine(dir, "notice-preferences");
            string sound = NoticeSounds.Choices().Last().File;
            // Saving with sound off and then SetSound(true) keeps the chosen file; the first
            // service is disposed before a second one loads the saved preferences.
            using (var service = new NotificationService(null, preferences, delegate { }, delegate { }, delegate { })) { service.ConfigureSound(false, sound); service.SetSound(true); }
            using (var reloaded = new NotificationService(null, preferences, delegate { }, delegate { }, delegate { }))
                check(reloaded.SoundEnabled && reloaded.SoundFile == sound, "sound preferences round-trip through the notification service");

            byte[] wav = NotificationService.Chime();
            // The WAV header must agree with its length: with 26460 samples the data is 52920
            // bytes, the RIFF size is 52956 and the array holds 52964 bytes.
            check(Encoding.ASCII.GetString(wav, 0, 4) == "RIFF" && BitConverter.ToInt32(wav, 4) == wav.Length - 8 && Encoding.ASCII.GetString(wav, 8, 8) == "WAVEfmt "
                && BitConverter.ToInt16(wav, 20) == 1 && BitConverter.ToInt32(wav, 28) == BitConverter.ToInt32(wav, 24) * BitConverter.ToInt16(wav, 32) && BitConverter.ToInt16(wav, 34) == 16
                && Encoding.ASCII.GetString(wav, 36, 4) == "data" && BitConverter.ToInt32(wav, 40) == wav.Length - 44, "chime is a valid 16-bit PCM WAV");
        }
    }
}
