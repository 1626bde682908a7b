using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Net.Mail;
using System.Media;
using System.Web.Script.Serialization;

namespace TaskFlow {
    public class CursorData {
        public string WorkspaceId { get; set; }
        public int Revision { get; set; }
    }

    public sealed class NotificationCursor {
        private readonly string file; private CursorData cursor;
        public NotificationCursor(string dir, string host, int port, string actor) {
            // Host is lowercased and actor trimmed and uppercased, so "Alice " and "alice" on the
            // same host and port share one cursor file.
            string identity = host.ToLowerInvariant() + ":" + port + "/" + actor.Trim().ToUpperInvariant();
            string hash;
            // The file name uses the first 24 hex characters of the SHA-256 of that identity.
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", "").Substring(0, 24);
            file = Path.Combine(dir, "notice-cursor-" + hash + ".json");
            // An unreadable cursor file is treated as no cursor, so the next Accept considers
            // every notification new.
            try { if (File.Exists(file)) cursor = Json.Read<CursorData>(File.ReadAllText(file)); } catch { cursor = null; }
        }
        public List<AssignmentNotice> Accept(Workspace state, string actor) {
            var delivered = new List<AssignmentNotice>();
            // Nothing is delivered when the workspace Id changed or its revision went backwards;
            // the cursor is only reset then.
            if (state.Notifications != null && (cursor == null || (cursor.WorkspaceId == state.Id && state.Revision >= cursor.Revision))) {
                int after = cursor == null ? -1 : cursor.Revision;
                // Takes revisions in (after, state.Revision] for this actor, on a non-archived
                // board's matching card; e.g. cursor 5 and state 9 give revisions 6–9, keeping
                // only the newest per card, oldest first.
                delivered = state.Notifications.Where(x => x.Revision > after && x.Revision <= state.Revision && string.Equals(x.Recipient, actor.Trim(), StringComparison.OrdinalIgnoreCase) && state.Boards.Any(b => !b.Archived && b.Id == x.BoardId && b.Cards.Any(c => c.Id == x.CardId && Assignments.Has(c, actor.Trim())))).GroupBy(x => x.CardId).Select(g => g.OrderByDescending(x => x.Revision).First()).OrderBy(x => x.Revision).ToList();
            }
            // The cursor is saved whenever the workspace or revision differs, even if nothing was
            // delivered.
            if (cursor == null || cursor.WorkspaceId != state.Id || cursor.Revision != state.Revision) {
                var next = new CursorData { WorkspaceId = state.Id, Revision = state.Revision };
                // Writing to a temp file and then swapping it in keeps a half-written cursor from
                // replacing the old one; the in-memory cursor changes only after the write
                // succeeds.
                Directory.CreateDirectory(Path.GetDirectoryName(file)); string tmp = file + ".tmp"; File.WriteAllText(tmp, Json.Write(next), new UTF8Encoding(false));
                if (File.Exists(file)) File.Replace(tmp, file, null, true); else File.Move(tmp, file); cursor = next;
            }
            return delivered;
        }
    }

    public class NoticePreferences { public string SoundFile { get; set; } public bool SoundEnabled { get; set; } public NoticePreferences() { SoundEnabled = true; SoundFile = NoticeSounds.Default; } }
}
