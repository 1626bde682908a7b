/*
 * Runs a shared task-board workspace over the local network, with every change protected by a
 * shared password. Cipher turns the password into an AES key and an HMAC key. Server reads one
 * sealed line per TCP connection, opens it, and checks clock skew, replay id and member access. It
 * then hands the request to Store.Apply and seals the reply back on the same connection. Store
 * applies each operation to a deep copy under a lock, saves it to the file, and only then swaps it
 * in, so a refused operation leaves the state untouched. Server.Call is the client side of the
 * same exchange, and Settings keeps the password protected for the current Windows user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TaskFlow
{
/// <summary>
/// PBKDF2 with a fixed salt and 50000 iterations derives two 32-byte keys, so peers with the same
/// password get identical keys. Sealed text is base64 of IV (16 bytes), ciphertext, and an
/// HMAC-SHA256 tag (32 bytes).
/// </summary>
public sealed class Cipher
{
    readonly byte[] enc, mac;
    public Cipher(string password)
    {
        using (var d = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes("TaskFlow-LAN-v1-key-2026"), 50000))
        {
            // The derived stream is read in this order on every peer, so the first 32 bytes are
            // always the AES key and the next 32 the MAC key; swapping the calls would make the
            // keys differ from other peers.
            enc = d.GetBytes(32);
            mac = d.GetBytes(32);
        }
    }
    /// <summary>
    /// Encrypts, then authenticates. A fresh random IV per call makes two seals of the same text
    /// differ. For example, 5 bytes of UTF-8 pad to one 16-byte block; with the IV and tag that
    /// gives 64 bytes, or 88 base64 characters.
    /// </summary>
    public string Seal(string s)
    {
        using (var a = Aes.Create())
        {
            a.Key = enc;
            a.GenerateIV();
            var data = Encoding.UTF8.GetBytes(s);
            byte[] cipher;
            using (var t = a.CreateEncryptor()) cipher = t.TransformFinalBlock(data, 0, data.Length);
            // The tag covers the IV as well as the ciphertext, so a changed IV fails the check in
            // Open.
            var body = a.IV.Concat(cipher).ToArray();
            byte[] tag;
            using (var h = new HMACSHA256(mac)) tag = h.ComputeHash(body);
            return Convert.ToBase64String(body.Concat(tag).ToArray());
        }
    }
    /// <summary>
    /// Reverses Seal, checking the tag before any decryption so a forged or damaged message never
    /// reaches AES.
    /// </summary>
    public string Open(string s)
    {
        var all = Convert.FromBase64String(s);
        // 64 is the smallest possible sealed message: a 16-byte IV, one 16-byte cipher block and a
        // 32-byte tag.
        if (all.Length < 64) throw new Exception("Yanlış komanda açarı.");
        int end = all.Length - 32;
        byte[] calc;
        using (var h = new HMACSHA256(mac)) calc = h.ComputeHash(all, 0, end);
        int diff = 0;
        // All 32 bytes are compared by OR-ing their XOR differences instead of stopping at the
        // first mismatch, so the time taken does not depend on where they differ.
        for (int i = 0; i < 32; i++) diff |= calc[i] ^ all[end + i];
        if (diff != 0) throw new Exception("Yanlış komanda açarı və ya zədələnmiş mesaj.");
        using (var a = Aes.Create())
        {
            a.Key = enc;
            a.IV = all.Take(16).ToArray();
            // The ciphertext starts after the IV and ends before the tag, so it is end - 16 bytes
            // long.
            using (var t = a.CreateDecryptor()) return Encoding.UTF8.GetString(t.TransformFinalBlock(all, 16, end - 16));
        }
    }
}
/// <summary>
/// Owns the workspace in memory and its JSON file. Every change goes through Apply under gate.
/// </summary>
public class Store
{
    readonly string file;
    readonly object gate = new object();
    /// <summary>
    /// Replaced as a whole after each successful change and never edited in place; callers always
    /// get copies.
    /// </summary>
    Workspace state;
    public Store(string path)
    {
        file = path;
        if (File.Exists(file))
        {
            // A file that reads but lacks any of the four collections stops startup instead of
            // starting with empty data that would later overwrite it.
            state = Json.Read<Workspace>(File.ReadAllText(file, Encoding.UTF8));
            if (state == null || state.Boards == null || state.Members == null || state.Activity == null)
                throw new Exception("Məlumat faylı oxuna bilmir. Ehtiyat nüsxəni yoxlayın.");
        }
        else state = Workspace.Fresh();
        // When Migrate reports a change, the unmigrated file is copied once to a backup. An
        // existing backup is never replaced, so it keeps the earliest content.
        if (Workflow.Migrate(state))
        {
            if (File.Exists(file))
            {
                string backup = file + ".before-ham-bal-1.8.json";
                if (!File.Exists(backup)) File.Copy(file, backup, false);
            }
            // The revision bump makes clients holding the old revision receive the migrated state
            // on their next get.
            state.Revision++;
            Save(state);
        }
    }
    /// <summary>
    /// Null becomes empty, then the text is trimmed and cut to max characters; for example "  abcd
    /// " with max 2 gives "ab".
    /// </summary>
    static string Clean(string s, int max) { return (s ?? "").Trim().Substring(0, Math.Min((s ?? "").Trim().Length, max)); }
    public Reply Apply(Request r) { return Apply(r, false); }
    public Reply Apply(Request r, bool isHost)
    {
        lock (gate) try
        {
            string actor = Clean(r.Actor, 80);
            if (actor.Length == 0) throw new Exception("Adınızı daxil edin.");
            // A get needs no protocol check. A client that already holds the current revision gets
            // a null State, meaning nothing new.
            if (r.Op == "get") return new Reply { Protocol = 8, Ok = true, State = r.Revision == state.Revision ? null : Json.Copy(state) };
            // Every operation other than get needs protocol 8 or above; Server marks requests
            // without the field as protocol 0.
            if (r.Protocol < 8) throw new Exception("Bu kompüterdə hum bal 1.50 versiyasını quraşdırın. Köhnə proqram bu əməliyyatı dəstəkləmir.");
            // All changes go to this copy. Any exception below skips the swap, so state stays as
            // it was.
            var next = Json.Copy(state);
            // Only a join by an existing member clears this, which skips the revision bump and the
            // save.
            bool changed = true;
            string summary = null;
            // Looked up once for all branches; it is null when no board has the id.
            var board = next.Boards.FirstOrDefault(x => x.Id == r.BoardId);
            if (r.Op == "join")
            {
                // Names match without case, so "Ana" and "ana" count as one member.
                if (!next.Members.Any(x => string.Equals(x, actor, StringComparison.OrdinalIgnoreCase)))
                {
                    next.Members.Add(actor);
                    summary = "komandaya qoşuldu";
                }
                else changed = false;
            }
            else if (r.Op == "profile" || r.Op == "personStatus")
            {
                summary = People.Apply(next, r, actor, isHost);
            }
            else if (r.Op == "presence")
            {
                Collaboration.Presence(next, r, actor, isHost);
                // Presence writes no activity line, but changed stays true, so it still bumps the
                // revision and saves.
                summary = null;
            }
            else if (r.Op == "board")
            {
                string title = Clean(r.Text, 100);
                if (title.Length == 0) throw new Exception("Lövhənin adını yazın.");
                next.Boards.Add(Workflow.NewBoard(title));
                summary = "lövhə yaratdı: " + title;
            }
            else if (r.Op == "deleteBoard")
            {
                if (board == null || board.Archived) throw new Exception("Lövhə tapılmadı.");
                // Deleting a board needs the client to hold the current workspace revision, not
                // just the board id.
                if (r.Revision != state.Revision) throw new Exception("Lövhə yenilənib. Yenidən cəhd edin.");
                // At least one board must stay unarchived.
                if (next.Boards.Count(x => !x.Archived) <= 1) throw new Exception("Son lövhəni silmək olmaz. Əvvəl yeni lövhə yaradın.");
                // The board is archived rather than removed, which is what lets restoreBoard bring
                // it back.
                board.Archived = true;
                summary = "lövhəni sildi: " + board.Title;
            }
            else if (r.Op == "restoreBoard")
            {
                if (board == null || !board.Archived) throw new Exception("Silinmiş lövhə tapılmadı.");
                board.Archived = false;
                summary = "lövhəni bərpa etdi: " + board.Title;
            }
            else if (r.Op == "member")
            {
                string name = Clean(r.Text, 80);
                if (name.Length == 0) throw new Exception("Əməkdaşın adını yazın.");
                if (next.Members.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase))) throw new Exception("Bu ad artıq mövcuddur.");
                next.Members.Add(name);
                summary = "əməkdaş əlavə etdi: " + name;
            }
            else
            {
                // Every operation from here on needs a live, unarchived board.
                if (board == null || board.Archived) throw new Exception("Lövhə tapılmadı.");
                if (r.Op == "lane")
                {
                    string title = Clean(r.Text, 100);
                    if (title.Length == 0) throw new Exception("Siyahının adını yazın.");
                    board.Lists.Add(new Lane { Title = title, Kind = "custom" });
                    summary = "siyahı yaratdı: " + title;
                }
                else if (r.Op == "renameBoard")
                {
                    string title = Clean(r.Text, 100);
                    if (title.Length == 0) throw new Exception("Ad boş ola bilməz.");
                    board.Title = title;
                    summary = "lövhənin adını dəyişdi: " + title;
                }
                else if (r.Op == "renameLane")
                {
                    var lane = board.Lists.FirstOrDefault(x => x.Id == r.Target);
                    if (lane == null) throw new Exception("Siyahı tapılmadı.");
                    string title = Clean(r.Text, 100);
                    if (title.Length == 0) throw new Exception("Ad boş ola bilməz.");
                    lane.Title = title;
                    summary = "siyahının adını dəyişdi: " + title;
                }
                else if (r.Op == "deleteLane")
                {
                    Workflow.DeleteLane(board, r.Target, r.Revision);
                    summary = "sütunu sildi; tapşırıqları Görüləcək siyahısına köçürdü";
                }
                else if (r.Op == "restoreLane")
                {
                    // Only a known role whose lane was removed on this board can be restored. The
                    // layout version is then bumped so clients see the changed columns.
                    if (!Workflow.Roles.Contains(r.Extra) || board.RemovedRoles == null || !board.RemovedRoles.Contains(r.Extra)) throw new Exception("Silinmiş sütun tapılmadı.");
                    board.RemovedRoles.Remove(r.Extra);
                    Workflow.LaneFor(board, r.Extra);
                    board.LayoutVersion++;
                    summary = "sütunu bərpa etdi";
                }
                else if (r.Op == "reorderLane")
                {
                    Workflow.ReorderLane(board, r.Target, r.Extra, r.Revision);
                    summary = "sütunların yerini dəyişdi";
                }
                else if (r.Op == "save")
                {
                    // The submitted card is copied, so the checks below never edit the request
                    // object.
                    var c = Json.Copy(r.Card);
                    if (c == null) throw new Exception("Kart yoxdur.");
                    c.Title = Clean(c.Title, 200); c.Description = Clean(c.Description, 20000);
                    if (c.TeamComment != null) c.TeamComment = Clean(c.TeamComment, 20000);
                    if (c.Title.Length == 0) throw new Exception("Tapşırığın başlığını yazın.");
                    // The target list must belong to this board, which stops a card from being
                    // placed in another board's list.
                    if (!board.Lists.Any(x => x.Id == c.ListId)) throw new Exception("Siyahı tapılmadı.");
                    Assignments.Validate(c, next.Members);
                    DateTime d;
                    // An empty due date is allowed; anything else must be exactly yyyy-MM-dd, such
                    // as 2024-03-09.
                    if (!string.IsNullOrEmpty(c.Due) && !DateTime.TryParseExact(c.Due, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d)) throw new Exception("Son tarix düzgün deyil.");
                    // An unknown priority becomes Normal instead of failing the save.
                    if (!new[] { "Aşağı", "Normal", "Yüksək", "Təcili" }.Contains(c.Priority)) c.Priority = "Normal";
                    if (c.Checklist == null) c.Checklist = new List<Todo>();
                    if (c.Checklist.Count > 200) throw new Exception("Ən çox 200 yoxlama bəndi ola bilər.");
                    foreach (var todo in c.Checklist) todo.Text = Clean(todo.Text, 500);
                    var old = board.Cards.FirstOrDefault(x => x.Id == c.Id);
                    // A stale version is refused, so no one saves over text added meanwhile and no
                    // change overwrites another.
                    if (old != null && old.Version != c.Version) throw new Exception("Bu kart başqa əməkdaş tərəfindən dəyişdirilib. Pəncərəni bağlayıb kartı yenidən açın; yazdığınız mətni əvvəlcə kopyalayın.");
                    // A new card must arrive with version 0. A nonzero version with no stored card
                    // means it was deleted after the client opened it.
                    if (old == null && c.Version != 0) throw new Exception("Kart artıq silinib.");
                    // A null team comment means "not sent", so the stored one is kept.
                    if (old != null && c.TeamComment == null) c.TeamComment = old.TeamComment;
                    // A changed team comment may only be edited by its recorded author, and then
                    // gets a fresh author and time. An unchanged one keeps its old stamp.
                    if ((c.TeamComment ?? "") != (old == null ? "" : old.TeamComment ?? ""))
                    {
                        if (old != null && !string.IsNullOrEmpty(old.TeamCommentAuthor) && !string.Equals(old.TeamCommentAuthor, actor, StringComparison.OrdinalIgnoreCase)) throw new Exception("Bu komanda qeydini yalnız müəllifi dəyişə bilər.");
                        c.TeamCommentAuthor = actor;
                        c.TeamCommentAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                    }
                    else { c.TeamCommentAuthor = old == null ? null : old.TeamCommentAuthor; c.TeamCommentAt = old == null ? null : old.TeamCommentAt; }
                    // Messages, files, working, progress and comments always come from the stored
                    // card, never from the client, so a save cannot rewrite them; comments are
                    // only appended below.
                    c.Messages = old == null ? new List<ChatMessage>() : old.Messages;
                    c.Files = old == null ? new List<SharedFile>() : old.Files;
                    c.Working = old == null || old.Working == null ? new List<string>() : old.Working;
                    c.Progress = old == null || old.Progress == null ? new Dictionary<string, string>() : old.Progress;
                    c.Comments = old == null ? new List<Note>() : old.Comments;
                    // Example: two clients open version 3. The first save stores 4, and the
                    // second, still sending 3, is refused by the check above.
                    c.Version = old == null ? 1 : old.Version + 1;
                    // At most 50 comments per save. One empty comment fails the whole save, since
                    // nothing is stored until the end.
                    if (r.PendingComments != null)
                    {
                        if (r.PendingComments.Count > 50) throw new Exception("Bir dəfəyə ən çox 50 şərh əlavə edin.");
                        foreach (var text in r.PendingComments)
                        {
                            string t = Clean(text, 5000);
                            if (t.Length == 0) throw new Exception("Şərh boşdur.");
                            c.Comments.Add(new Note { Author = actor, Text = t, At = DateTime.Now.ToString("yyyy-MM-dd HH:mm") });
                        }
                    }
                    if (r.PendingNotes != null)
                    {
                        if (r.PendingNotes.Count > 50) throw new Exception("Bir dəfəyə ən çox 50 əməkdaş qeydi əlavə edin.");
                        foreach (var n in r.PendingNotes)
                        {
                            if (n == null) throw new Exception("Qeyd boşdur.");
                            // The recipient is matched without case but stored with the member
                            // list's own spelling.
                            var rec = next.Members.FirstOrDefault(x => string.Equals(x, n.Recipient, StringComparison.OrdinalIgnoreCase));
                            if (rec == null) throw new Exception("Əməkdaş tapılmadı.");
                            DateTime noteDate;
                            if (!DateTime.TryParseExact(n.Due, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out noteDate)) throw new Exception("Əməkdaşın tarixi düzgün deyil.");
                            string t = Clean(n.Text, 5000);
                            if (t.Length == 0) throw new Exception("Şərh boşdur.");
                            c.Comments.Add(new Note { Recipient = rec, Due = n.Due, Text = t, Author = actor, At = DateTime.Now.ToString("yyyy-MM-dd HH:mm") });
                        }
                    }
                    // Lane rules, then progress sync (only when the list changed), then assignee
                    // notices all run before the card replaces the stored one.
                    Workflow.ApplySave(board, c, old);
                    if (old != null && old.ListId != c.ListId) Collaboration.SyncProgress(board, c);
                    else Collaboration.Normalize(board, c);
                    Workflow.NotifyNewAssignees(next, board, c, old, actor);
                    // Replacing at the same index keeps the card's position in the board's list.
                    if (old != null) board.Cards[board.Cards.IndexOf(old)] = c; else board.Cards.Add(c);
                    summary = (old == null ? "tapşırıq yaratdı: " : "tapşırığı yenilədi: ") + c.Title;
                }
                else
                {
                    var card = board.Cards.FirstOrDefault(x => x.Id == r.Target);
                    if (card == null) throw new Exception("Kart artıq mövcud deyil.");
                    if (new[] { "chat", "editChat", "editNote", "shareFile", "removeFile" }.Contains(r.Op)) summary = Collaboration.Apply(next, board, card, r, actor);
                    else if (r.Op == "setlane")
                    {
                        // Unlike status, setlane checks the stage against Collaboration.Order, not
                        // Workflow.Roles.
                        if (!Collaboration.Order.Contains(r.Extra)) throw new Exception("Status düzgün deyil.");
                        Workflow.Place(board, card, Workflow.LaneFor(board, r.Extra).Id, null);
                        Collaboration.SyncProgress(board, card);
                        summary = "tapşırığı " + RoleInfo.Label(r.Extra) + " siyahısına keçirdi: " + card.Title;
                    }
                    else if (r.Op == "working" || r.Op == "progress")
                    {
                        // An old client's 1/0 "working" flag is turned into a definite stage; a newer
                        // client names the stage itself.
                        string stage = r.Op == "working" ? (r.Extra == "1" ? "doing" : "todo") : (r.Extra ?? "");
                        Collaboration.SetProgress(board, card, actor, stage);
                        summary = (stage == "todo" ? "statusunu sıfırladı: " : "statusunu dəyişdi (" + RoleInfo.Label(stage) + "): ") + card.Title;
                    }
                    else if (r.Op == "comment")
                    {
                        string text = Clean(r.Text, 5000);
                        if (text.Length == 0) throw new Exception("Şərh boşdur.");
                        card.Comments.Add(new Note { Author = actor, Text = text, At = DateTime.Now.ToString("yyyy-MM-dd HH:mm") });
                        // The version bump makes a later save from a dialog opened before this
                        // comment fail the version check.
                        card.Version++;
                        summary = "şərh yazdı: " + card.Title;
                    }
                    else if (r.Op == "move" || r.Op == "status")
                    {
                        // Here Revision carries the card's version, not the workspace revision.
                        if (card.Version != r.Revision) throw new Exception("Kart yenilənib. Yenidən cəhd edin.");
                        // For move, Extra is already a lane id; for status it is a role that is
                        // turned into that role's lane.
                        string lane = r.Extra; if (r.Op == "status") { if (!Workflow.Roles.Contains(r.Extra)) throw new Exception("Status düzgün deyil."); lane = Workflow.LaneFor(board, r.Extra).Id; }
                        Workflow.Place(board, card, lane, r.Before);
                        Collaboration.SyncProgress(board, card);
                        card.Version++; summary = "tapşırığın statusunu və yerini dəyişdi: " + card.Title;
                    }
                    else if (r.Op == "delete")
                    {
                        // A stale card version refuses the delete, so a card edited meanwhile is
                        // not removed unseen.
                        if (card.Version != r.Revision) throw new Exception("Kart yenilənib. Yenidən açın.");
                        board.Cards.Remove(card);
                        summary = "kartı sildi: " + card.Title;
                    }
                    else throw new Exception("Naməlum əməliyyat.");
                }
            }
            if (changed)
            {
                next.Revision++;
                // Activity is kept newest first and cut to 300 entries; for example 301 entries
                // drop the oldest one.
                if (summary != null) next.Activity.Insert(0, DateTime.Now.ToString("dd.MM HH:mm") + "  " + actor + " — " + summary);
                if (next.Activity.Count > 300) next.Activity.RemoveRange(300, next.Activity.Count - 300);
                // Saving before the swap means a failed write leaves memory matching the file, and
                // the catch reports the error.
                Save(next); state = next;
            }
            // A copy is returned, so nothing done with the reply can touch the stored state.
            return new Reply { Protocol = 8, Ok = true, State = Json.Copy(state) };
        }
        catch (Exception ex) { return new Reply { Protocol = 8, Ok = false, Error = ex.Message }; }
    }
    /// <summary>
    /// The data is written to a temporary file and flushed to disk first. It then replaces the real
    /// file, keeping a .bak copy, or is simply moved into place the first time.
    /// </summary>
    void Save(Workspace s)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        string tmp = file + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var b = Encoding.UTF8.GetBytes(Json.Write(s)); fs.Write(b, 0, b.Length); fs.Flush(true);
        }
        if (File.Exists(file)) File.Replace(tmp, file, file + ".bak", true); else File.Move(tmp, file);
    }
}
/// <summary>
/// Takes connections, runs each on its own task, and answers one sealed request per connection.
/// </summary>
public sealed class Server : IDisposable
{
    readonly TcpListener listener; readonly Cipher cipher; readonly Store store; readonly MemberAccess access; volatile bool stopped;
    /// <summary>
    /// At most 24 connections are handled at once; extra ones are closed at once instead of queued.
    /// </summary>
    readonly SemaphoreSlim slots = new SemaphoreSlim(24);
    /// <summary>
    /// Maps each request id to its request time, to refuse replays.
    /// </summary>
    readonly Dictionary<string, long> seen = new Dictionary<string, long>();
    public Server(string key, int port, string file)
    {
        cipher = new Cipher(key);
        store = new Store(file);
        access = new MemberAccess(file + ".access.json");
        listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        Task.Run(new Action(Loop));
    }
    public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
    void Loop()
    {
        while (!stopped)
        {
            TcpClient tcp;
            // After Dispose a failing accept ends the loop; any other failure just waits for the
            // next client.
            try { tcp = listener.AcceptTcpClient(); } catch { if (stopped) break; continue; }
            if (!slots.Wait(0)) { tcp.Close(); continue; }
            // The slot taken above is released in Handle's finally block.
            Task.Run(delegate { Handle(tcp); });
        }
    }
    /// <summary>
    /// Reads up to a newline and drops carriage returns. The end of the stream throws, and a line
    /// over 24 Mi characters is refused instead of growing without limit.
    /// </summary>
    static string ReadLine(StreamReader r)
    {
        var sb = new StringBuilder();
        while (true)
        {
            int ch = r.Read(); if (ch < 0) throw new IOException("Bağlantı bağlandı.");
            if (ch == '\n') return sb.ToString();
            if (ch != '\r') sb.Append((char)ch);
            if (sb.Length > 24 * 1024 * 1024) throw new IOException("Mesaj çox böyükdür.");
        }
    }
    void Handle(TcpClient tcp)
    {
        try
        {
            using (tcp)
            {
                tcp.ReceiveTimeout = 8000; tcp.SendTimeout = 8000;
                using (var net = tcp.GetStream())
                using (var reader = new StreamReader(net, Encoding.UTF8, false, 8192, true))
                using (var writer = new StreamWriter(net, new UTF8Encoding(false), 8192, true) { AutoFlush = true })
                {
                    // A message that fails to open throws, and the outer catch closes the
                    // connection without any reply.
                    var raw = cipher.Open(ReadLine(reader));
                    var req = Json.Read<Request>(raw);
                    // A request whose JSON has no Protocol field is treated as protocol 0, which
                    // Store refuses for anything but get.
                    if (!Json.Read<Dictionary<string, object>>(raw).ContainsKey("Protocol")) req.Protocol = 0;
                    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // Requests over 120 seconds apart from this clock are refused; the seen list
                    // keeps an id for 180 seconds past its request time, longer than that window,
                    // so a replayed id is always still remembered.
                    if (Math.Abs(now - req.Time) > 120) throw new Exception("Kompüterlərin saatını yoxlayın.");
                    lock (seen)
                    {
                        // Ids older than 180 seconds by request time are pruned before the check,
                        // so the table stays small.
                        foreach (var key in seen.Where(x => now - x.Value > 180).Select(x => x.Key).ToArray()) seen.Remove(key);
                        // An empty id is refused too, since it could not be told apart from a
                        // repeat.
                        if (string.IsNullOrEmpty(req.Id) || seen.ContainsKey(req.Id)) throw new Exception("Təkrar sorğu.");
                        seen[req.Id] = req.Time;
                    }
                    // An access refusal still gets a sealed reply carrying the error, then the
                    // connection ends.
                    try { access.Verify(req); }
                    catch (Exception ex) { writer.WriteLine(cipher.Seal(Json.Write(new Reply { Protocol = 8, Error = ex.Message }))); return; }
                    // The sender's address is taken from the socket, replacing any value sent in
                    // the request.
                    req.RemoteHost = ((IPEndPoint)tcp.Client.RemoteEndPoint).Address.ToString();
                    writer.WriteLine(cipher.Seal(Json.Write(store.Apply(req))));
                }
            }
        }
        catch { }
        finally { slots.Release(); }
    }
    /// <summary>
    /// The host's own operations skip sealing, replay and access checks, and are applied with
    /// isHost set.
    /// </summary>
    public Reply ApplyLocal(Request r)
    {
        access.Host(r.Actor);
        if (r.Op == "resetMemberAccess")
        {
            // After the access reset, the reply is a get so the host receives current state.
            try { access.Reset(r.Target); return store.Apply(new Request { Op = "get", Actor = r.Actor }, true); }
            catch (Exception ex) { return new Reply { Protocol = 8, Error = ex.Message }; }
        }
        r.RemoteHost = PeerFiles.LocalAddress();
        return store.Apply(r, true);
    }
    public void Dispose() { stopped = true; listener.Stop(); }
    /// <summary>
    /// Client side of the exchange: a temporary credential is filled in when none is set,
    /// connecting waits up to 3.5 seconds, and one sealed line goes each way.
    /// </summary>
    public static Reply Call(string host, int port, Cipher cipher, Request req)
    {
        if (string.IsNullOrEmpty(req.Credential)) req.Credential = ClientIdentity.Temporary(req.Actor ?? "");
        using (var tcp = new TcpClient())
        {
            var connect = tcp.ConnectAsync(host, port);
            if (!connect.Wait(3500)) throw new Exception("Serverə qoşulmaq mümkün olmadı. IP ünvanını və şəbəkəni yoxlayın.");
            tcp.ReceiveTimeout = 10000; tcp.SendTimeout = 10000;
            using (var net = tcp.GetStream())
            using (var reader = new StreamReader(net, Encoding.UTF8, false, 8192, true))
            using (var writer = new StreamWriter(net, new UTF8Encoding(false), 8192, true) { AutoFlush = true })
            {
                writer.WriteLine(cipher.Seal(Json.Write(req)));
                return Json.Read<Reply>(cipher.Open(ReadLine(reader)));
            }
        }
    }
}
/// <summary>
/// Saved connection settings. Key is not serialized; only Secret, the DPAPI-protected form, is
/// written, and only the same Windows user can unprotect it.
/// </summary>
public class Settings
{
    public string Name { get; set; }
    public string Host { get; set; }
    public string Secret { get; set; }
    public int Port { get; set; }
    public bool IsHost { get; set; }
    [ScriptIgnore]
    public string Key
    {
        // Any failure, such as an empty, damaged or other-user secret, yields an empty key instead
        // of an exception.
        get { try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Secret), null, DataProtectionScope.CurrentUser)); } catch { return ""; } }
        set { Secret = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser)); }
    }
    /// <summary>
    /// Defaults point at this machine on port 47831 with an empty name and key.
    /// </summary>
    public Settings() { Port = 47831; Host = "127.0.0.1"; Name = ""; Secret = ""; }
}
}
