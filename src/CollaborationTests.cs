/*
 * Runs an end-to-end self-test of the collaboration workspace and writes a pass or fail report,
 * and also creates the random member tokens sent as join credentials. Run first drives a
 * file-backed Store directly through request operations (profiles, notes, chat, file-share
 * metadata). It then transfers a file between two PeerFiles endpoints over loopback and makes
 * encrypted calls to a networked Server, and UI finishes with checks on real forms. Each passing
 * Check appends to the shared static checks list, and the first failing Check throws, which ends
 * the run with the passes gathered so far. ClientIdentity keeps tokens either in a per-process
 * cache or in a per-user protected file on disk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TaskFlow {
    public static class CollaborationTests {
        /// <summary>
        /// Shared by Run and UI: Run clears it at the start, and UI receives this same list as its
        /// results, so the report lists every pass in order.
        /// </summary>
        static readonly List<string> checks = new List<string>();
        /// <summary>
        /// Throws instead of returning, so the first unmet expectation aborts the whole run with
        /// its message as the exception text; only passes are recorded.
        /// </summary>
        static void Check(bool ok, string message) { if (!ok) throw new Exception(message); checks.Add("PASS: " + message); }
        /// <summary>
        /// Pre-order, depth-first walk over every nested control, so checks can find controls by
        /// type or accessible name however deeply the layout nests them.
        /// </summary>
        static IEnumerable<Control> All(Control root) { foreach (Control c in root.Controls) { yield return c; foreach (Control child in All(c)) yield return child; } }
        static void Capture(Form f, string path) {
            // Pending messages are processed first so layout and painting settle; the theme is
            // then applied and the form is rendered at its full outer size into a PNG.
            Application.DoEvents();
            UiAppearance.Apply(f);
            using (Bitmap bitmap = new Bitmap(f.Width, f.Height)) { f.DrawToBitmap(bitmap, new Rectangle(Point.Empty, f.Size)); bitmap.Save(path); }
        }
        /// <summary>
        /// Waits for a task started on the UI thread by pumping the message loop rather than
        /// blocking on it, because continuations posted to the Windows Forms synchronization
        /// context only run while messages are processed.
        /// </summary>
        static void Pump(System.Threading.Tasks.Task task) {
            var deadline = DateTime.UtcNow.AddSeconds(12);
            while (!task.IsCompleted && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(5); }
            // Gives up after 12 seconds. GetResult then rethrows a faulted task's own exception
            // rather than an AggregateException, so the report shows the original message.
            if (!task.IsCompleted) throw new Exception("UI operation timed out");
            task.GetAwaiter().GetResult();
        }
        /// <summary>
        /// Returns 0 when all checks pass and 1 on the first failure. Either way it writes
        /// collaboration-results.txt in dir, and on failure the file holds the exception followed
        /// by the passes so far.
        /// </summary>
        public static int Run(string dir) {
            checks.Clear();
            try {
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "collaboration.json");
                Store store = new Store(path);
                // Stamps the caller onto each request. The one-argument Store.Apply is the
                // ordinary caller path; the tests call the overload that takes true where
                // host-level edits are expected to succeed.
                Func<string, Request, Reply> apply = (actor, r) => { r.Actor = actor; return store.Apply(r); };
                // Setup: the host joins and then adds two members; "Old Identity" is the stable
                // member ID that later profile renames must keep.
                apply("Server", new Request { Op = "join" }); apply("Server", new Request { Op = "member", Text = "Old Identity" });
                apply("Server", new Request { Op = "member", Text = "Digər əməkdaş" });
                Request profile = new Request { Op = "profile", Actor = "Server", Target = "Old Identity", Text = "Nərmin Həsənova", Bio = "Dizayner və animator", Extra = "" };
                // The same profile request is applied twice, first on the ordinary path where
                // changing another member must fail, then with the flag set, where it must
                // succeed.
                Check(!store.Apply(profile).Ok, "ordinary network caller cannot edit another profile");
                Reply renamed = store.Apply(profile, true);
                Check(renamed.Ok && People.Find(renamed.State, "Old Identity").DisplayName == "Nərmin Həsənova" && People.Find(renamed.State, "Old Identity").Bio == "Dizayner və animator", "server can edit display name and biography while preserving identity");
                // No Target here, so the actor edits their own profile; the next check resolves
                // the new name through the unchanged member ID.
                Reply self = apply("Old Identity", new Request { Op = "profile", Text = "Nərmin Yeni Ad", Bio = "Haqqımda yeni məlumat", Extra = "" });
                // Loads this state into People so that People.Name can look up display names from
                // it.
                People.Use(self.State);
                Check(People.Name("Old Identity") == "Nərmin Yeni Ad", "renamed display name is resolved from stable member ID");

                Board board = self.State.Boards[0];
                Card card = new Card { Title = "Birgə iş", ListId = board.Lists[0].Id, TeamComment = "Server qeydi" };
                Assignments.Set(card, new[] { "Old Identity" });
                // The supplied note Author differs from the caller. The following check expects
                // the store to record the caller as author and to assign a note Id.
                Reply saved = apply("Server", new Request { Op = "save", BoardId = board.Id, Card = card, PendingNotes = new List<Note> { new Note { Author = "Saxta müəllif", Recipient = "Old Identity", Due = "2026-10-23", Text = "Banner hazırla" } } });
                Check(saved.Ok, "new task stores structured employee note");
                card = saved.State.Boards[0].Cards[0];
                Note note = System.Linq.Enumerable.Single(card.Comments);
                Check(note.Author == "Server" && !string.IsNullOrEmpty(note.Id), "server owns note author and stable edit ID");
                // Note edits address the card through Target and the note Id through Extra, and
                // carry Revision as the version the caller last saw.
                Check(!apply("Old Identity", new Request { Op = "editNote", BoardId = board.Id, Target = card.Id, Extra = note.Id, Revision = note.Version, Text = "Başqasının qeydi", Due = note.Due }).Ok, "another employee cannot edit note even through direct API");
                Reply edited = apply("Server", new Request { Op = "editNote", BoardId = board.Id, Target = card.Id, Extra = note.Id, Revision = note.Version, Text = "Banner və animasiya hazırla", Due = "2026-10-24" });
                Check(edited.Ok && System.Linq.Enumerable.Single(edited.State.Boards[0].Cards[0].Comments).Text.Contains("animasiya"), "note author edits text and due date");
                // Resends the version read before the successful edit, so the revision is now
                // stale and the store must refuse it.
                Check(!apply("Server", new Request { Op = "editNote", BoardId = board.Id, Target = card.Id, Extra = note.Id, Revision = note.Version, Text = "köhnə redaktə", Due = note.Due }).Ok, "stale note edit is rejected");

                // Mentions carry member IDs; the check looks for a notification addressed to the
                // tagged member whose title begins with "@".
                Reply chat = apply("Old Identity", new Request { Op = "chat", BoardId = board.Id, Target = card.Id, Text = "@Server baxa bilərsən?", Mentions = new List<string> { "Server" } });
                Check(chat.Ok && System.Linq.Enumerable.Any(chat.State.Notifications, x => x.Recipient == "Server" && x.Title.StartsWith("@")), "chat mention records notification for tagged member");
                ChatMessage message = System.Linq.Enumerable.Single(chat.State.Boards[0].Cards[0].Messages);
                // Chat edits are author-only: even the host, using the ordinary path, cannot
                // change a message it did not write.
                Check(!apply("Server", new Request { Op = "editChat", BoardId = board.Id, Target = card.Id, Extra = message.Id, Revision = message.Version, Text = "Dəyişmə" }).Ok, "even host cannot rewrite another author's chat message");
                Reply editedChat = apply("Old Identity", new Request { Op = "editChat", BoardId = board.Id, Target = card.Id, Extra = message.Id, Revision = message.Version, Text = "Banner hazırdır" });
                Check(editedChat.Ok && System.Linq.Enumerable.Single(editedChat.State.Boards[0].Cards[0].Messages).Text == "Banner hazırdır", "author edits own chat message");
                // Copies the card as it was read right after creation, before the chat message and
                // the note edit. Saving that copy must not roll back Messages or Comments already
                // held by the store.
                Card metadata = Json.Copy(card); metadata.Title = "Yeni başlıq";
                Reply preserved = apply("Server", new Request { Op = "save", BoardId = board.Id, Card = metadata });
                Check(preserved.Ok && preserved.State.Boards[0].Cards[0].Messages.Count == 1 && System.Linq.Enumerable.Single(preserved.State.Boards[0].Cards[0].Comments).Text.Contains("animasiya"), "metadata save preserves concurrent chat and edited employee notes");

                string shared = Path.Combine(dir, "sender-files");
                string download = Path.Combine(dir, "receiver-files"); Directory.CreateDirectory(download);
                string bigSource = Path.Combine(dir, "iş nümunəsi.bin");
                // 210003 random bytes are large enough for the transfer to span several chunks,
                // per the check message. Random content also gives a base64 prefix unlikely to
                // appear in the workspace JSON by chance.
                byte[] payload = new byte[210003]; using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(payload);
                File.WriteAllBytes(bigSource, payload);
                // Port 0 is passed and the listening port is read back from Port; both endpoints
                // use the same key string, which the transfer depends on.
                SharedFile sharedFile; using (PeerFiles sender = new PeerFiles("peer-test-key", shared, "Old Identity", 0)) {
                    // Deleting the source right after sharing shows the sender serves its own held
                    // copy (Id + ".shared") rather than the original path.
                    sharedFile = sender.Share(bigSource); File.Delete(bigSource);
                    Check(File.Exists(Path.Combine(shared, sharedFile.Id + ".shared")), "shared copy is held on sender PC independently of original file");
                    PeerPresence presence = new PeerPresence { Member = "Old Identity", Host = "127.0.0.1", Port = sender.Port };
                    using (PeerFiles receiver = new PeerFiles("peer-test-key", download, "Server", 0)) {
                        string output = Path.Combine(download, "download.bin");
                        receiver.Download(sharedFile, presence, output, null, CancellationToken.None).GetAwaiter().GetResult();
                        Check(System.Linq.Enumerable.SequenceEqual(File.ReadAllBytes(output), payload), "encrypted direct peer transfer preserves all bytes across multiple chunks");
                        // A copy with a wrong Ticket must make Download throw and leave neither
                        // the output nor any *.partial file behind.
                        SharedFile bad = Json.Copy(sharedFile); bad.Ticket = "wrong"; bool rejected = false;
                        try { receiver.Download(bad, presence, Path.Combine(download, "bad.bin"), null, CancellationToken.None).GetAwaiter().GetResult(); } catch { rejected = true; }
                        Check(rejected && !File.Exists(Path.Combine(download, "bad.bin")) && !System.Linq.Enumerable.Any(Directory.GetFiles(download, "*.partial")), "invalid download ticket rejected and partial files removed");
                        // Replaces the expected hash with one that does not match the payload, so
                        // verification must fail and the output file must never be published.
                        SharedFile corrupt = Json.Copy(sharedFile); corrupt.Sha256 = new string('0', 64); rejected = false;
                        try { receiver.Download(corrupt, presence, Path.Combine(download, "corrupt.bin"), null, CancellationToken.None).GetAwaiter().GetResult(); } catch { rejected = true; }
                        Check(rejected && !File.Exists(Path.Combine(download, "corrupt.bin")), "hash verification rejects corrupted transfer without publishing output");
                    }
                }
                // A new sender on the same shared directory simulates an app restart; the presence
                // carries only host and port, no member name.
                using (PeerFiles restarted = new PeerFiles("peer-test-key", shared, "Old Identity", 0)) using (PeerFiles receiver = new PeerFiles("peer-test-key", download, "Server", 0)) {
                    receiver.Download(sharedFile, new PeerPresence { Host = "127.0.0.1", Port = restarted.Port }, Path.Combine(download, "after-restart.bin"), null, CancellationToken.None).GetAwaiter().GetResult();
                    Check(System.Linq.Enumerable.SequenceEqual(File.ReadAllBytes(Path.Combine(download, "after-restart.bin")), payload), "shared file remains available after app restart");
                }
                // The request carries no Owner; the check expects the store to set Owner from the
                // calling actor.
                Reply shareReply = apply("Old Identity", new Request { Op = "shareFile", BoardId = board.Id, Target = card.Id, File = sharedFile });
                Check(shareReply.Ok && System.Linq.Enumerable.Single(shareReply.State.Boards[0].Cards[0].Files).Owner == "Old Identity", "server stores attachment metadata and fixes owner from caller");
                string workspaceText = File.ReadAllText(path);
                // Compares against the first 120 base64 characters of the payload to show the
                // workspace file stores only attachment metadata.
                Check(!workspaceText.Contains(Convert.ToBase64String(payload).Substring(0, 120)), "workspace holds metadata, not file contents");
                // A fresh Store over the same file reloads from disk, which shows that the files
                // and messages were persisted, not just held in memory.
                Reply reloaded = new Store(path).Apply(new Request { Actor = "Server", Op = "get" });
                Check(reloaded.State.Boards[0].Cards[0].Files.Count == 1 && reloaded.State.Boards[0].Cards[0].Messages.Count == 2, "chat, file metadata and notes survive restart");

                // A real Server with its own workspace file; network calls use a Cipher built from
                // the same key string.
                using (Server server = new Server("identity-network-test", 0, Path.Combine(dir, "identity-server.json"))) {
                    Cipher cipher = new Cipher("identity-network-test");
                    Request join = new Request { Op = "join", Actor = "Lalə" };
                    // The first join carries no Credential. Per the check, this registers a device
                    // credential for the member.
                    Check(Server.Call("127.0.0.1", server.Port, cipher, join).Ok, "first join registers protected member device credential");
                    // Padding the name with spaces and sending a different temporary credential
                    // must not pass as the already registered member.
                    Request impersonation = new Request { Op = "join", Actor = " Lalə ", Credential = ClientIdentity.Temporary("Attacker") };
                    Check(!Server.Call("127.0.0.1", server.Port, cipher, impersonation).Ok, "another device cannot impersonate author by changing caller name or whitespace");
                    // ApplyLocal goes through the host's local path, which is how the host
                    // identity joins. The presence request then records its file port as the
                    // server peer.
                    server.ApplyLocal(new Request { Op = "join", Actor = "Server" });
                    Reply local = server.ApplyLocal(new Request { Op = "presence", Actor = "Server", PeerPort = 47832 });
                    Check(local.Ok && System.Linq.Enumerable.Single(local.State.Peers).IsServer, "host file endpoint is marked by trusted local connection");
                    Check(!Server.Call("127.0.0.1", server.Port, cipher, new Request { Op = "join", Actor = "Server" }).Ok, "host identity cannot be claimed by a network caller");
                    // Only an explicit host reset clears the registered device, after which a join
                    // with a new credential succeeds.
                    Check(server.ApplyLocal(new Request { Op = "resetMemberAccess", Actor = "Server", Target = "Lalə" }).Ok, "host can explicitly reset device access after computer change");
                    Check(Server.Call("127.0.0.1", server.Port, cipher, new Request { Op = "join", Actor = "Lalə", Credential = ClientIdentity.Temporary("New device") }).Ok, "new device can join after explicit host reset");
                }
                // Runs only after every store, peer and network check has passed, and appends its
                // passes to the same list.
                UI(dir, checks);
                File.WriteAllText(Path.Combine(dir, "collaboration-results.txt"), "ALL COLLABORATION TESTS PASSED\r\n" + string.Join("\r\n", checks));
                return 0;
            } catch (Exception e) { File.WriteAllText(Path.Combine(dir, "collaboration-results.txt"), e + "\r\n" + string.Join("\r\n", checks)); return 1; }
        }
        /// <summary>
        /// Builds a host-side MainForm over a local Store and checks the task editor, mention
        /// suggestions, chat sending, theme colours and the profile dialog. It saves screenshots to
        /// dir along the way.
        /// </summary>
        public static void UI(string dir, List<string> results) {
            Settings settings = new Settings { Name = "Server", IsHost = true }; settings.Key = "collaboration-ui-key";
            Store store = new Store(Path.Combine(dir, "ui-collaboration.json")); store.Apply(new Request { Actor = "Server", Op = "join" }); store.Apply(new Request { Actor = "Server", Op = "member", Text = "Old Identity" });
            store.Apply(new Request { Actor = "Server", Target = "Old Identity", Op = "profile", Text = "Nərmin Həsənova", Extra = "", Bio = "Dizayner" }, true);
            // The executor passed to MainForm applies every request to the local store with the
            // flag set to true, so the UI acts with host rights and no network.
            using (MainForm main = new MainForm(settings, null, true, r => store.Apply(r, true))) {
                // Installs a Windows Forms synchronization context so awaits inside Execute resume
                // on this thread, where Pump drives them.
                System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                Pump(main.Execute(new Request { Op = "join" })); Board board = main.State.Boards[0];
                Card card = new Card { Title = "Samsung · Yeni kampaniya", ListId = board.Lists[0].Id }; Assignments.Set(card, new[] { "Old Identity" });
                Pump(main.Execute(new Request { Op = "save", BoardId = board.Id, Card = card, PendingNotes = new List<Note> { new Note { Recipient = "Old Identity", Text = "Yeni kampaniya üçün bannerləri hazırla.", Due = "2026-10-23" } } }));
                card = main.State.Boards[0].Cards[0];
                Pump(main.Execute(new Request { Op = "chat", BoardId = board.Id, Target = card.Id, Text = "@Nərmin Həsənova faylı burada paylaşa bilərsən.", Mentions = new List<string> { "Old Identity" } }));
                main.Show();
                // Only the member ID is passed; the dialog title must come from the profile name
                // set above.
                using (PersonCommentForm form = new PersonCommentForm("Old Identity", null)) Check(form.Text.StartsWith("Nərmin Həsənova"), "employee comment dialog uses updated profile name");
                using (CardForm editor = new CardForm(main, main.State.Boards[0], main.State.Boards[0].Cards[0])) {
                    editor.Show(main); Application.DoEvents();
                    Check(System.Linq.Enumerable.Count(System.Linq.Enumerable.OfType<TaskChatPanel>(All(editor))) == 1, "saved task opens right-side live chat");
                    Check(!System.Linq.Enumerable.Any(System.Linq.Enumerable.OfType<Button>(All(editor)), x => x.Text == "Şərh yaz" || x.Text == "Əməkdaş qeydləri") && !System.Linq.Enumerable.Any(System.Linq.Enumerable.OfType<Label>(All(editor)), x => x.Text == "TƏSVİR"), "redundant actions and description section removed");
                    Check(System.Linq.Enumerable.Count(System.Linq.Enumerable.OfType<NoteCard>(All(editor))) == 1 && System.Linq.Enumerable.Any(System.Linq.Enumerable.OfType<Button>(All(editor)), x => x.Text.StartsWith("Server · Dəyiş")), "employee note displays author action and recipient text");
                    // Simulates typing: sets "@Nə", then inserts "r" at the caret, and calls the
                    // private Suggest through reflection to rebuild the mention list.
                    TextBox input = System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<TextBox>(All(editor)), x => x.AccessibleName == "Çat mesajı"); input.Text = "@Nə"; input.SelectionStart = input.Text.Length; input.SelectedText = "r"; input.SelectionStart = input.Text.Length; typeof(TaskChatPanel).GetMethod("Suggest", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<TaskChatPanel>(All(editor))), null);
                    Application.DoEvents();
                    // Expects exactly one suggestion for the typed prefix, matched against display
                    // names rather than member IDs.
                    Check(System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<ListBox>(All(editor)), x => x.AccessibleName == "İşarələnəcək əməkdaşlar").Items.Count == 1, "typing @ searches current employee display names");
                    // A bare "@" lists every member; Down is sent as a key press and release, and
                    // the release must not rebuild the list back to its first entry.
                    ListBox mentions = System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<ListBox>(All(editor)), x => x.AccessibleName == "İşarələnəcək əməkdaşlar"); input.Text = "@"; input.SelectionStart = 1; typeof(TaskChatPanel).GetMethod("Suggest", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<TaskChatPanel>(All(editor))), null);
                    // OnKeyDown and OnKeyUp are protected on Control, so reflection raises both,
                    // just as a real key press would.
                    foreach (string key in new[] { "OnKeyDown", "OnKeyUp" }) typeof(Control).GetMethod(key, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(input, new object[] { new KeyEventArgs(Keys.Down) });
                    Check(mentions.Items.Count > 1 && mentions.SelectedIndex == 1, "Down moves to the next mention suggestion");
                    input.Text = "Hazırdır"; Button send = System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<Button>(All(editor)), x => x.Text == "Göndər");
                    // A fresh context is installed before the click so the send handler's awaited
                    // continuations post back to this pumped thread.
                    System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext()); send.PerformClick();
                    // Pumps until the second message appears, the Send button is enabled again and
                    // the input is cleared, or eight seconds pass.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(8); while ((main.State.Boards[0].Cards[0].Messages.Count < 2 || !send.Enabled || input.Text.Length > 0) && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(5); }
                    Check(main.State.Boards[0].Cards[0].Messages.Count == 2 && send.Enabled && input.Text.Length == 0, "chat sends without saving or closing task editor");
                    Capture(editor, Path.Combine(dir, "workspace-light.png"));
                    // Renders the same editor in light and then dark appearance, and afterwards
                    // restores light so later forms start from it.
                    UiAppearance.Set(true, false);
                    Capture(editor, Path.Combine(dir, "workspace-dark.png"));
                    // Brightness is HSL lightness from 0 to 1: a white background mapped below
                    // 0.30 and ink text above 0.80 means dark surfaces with light text.
                    Color dark = UiAppearance.Background(Color.White); Check(dark.GetBrightness() < 0.30 && UiAppearance.Text(Theme.Ink).GetBrightness() > 0.80, "dark theme has dark surfaces and readable light text");
                    UiAppearance.Set(false, false);
                    editor.Close();
                }
                // An unsaved card has no Id yet; the editor must not show chat or the upload zone
                // for it.
                using (CardForm create = new CardForm(main, board, new Card { ListId = board.Lists[0].Id })) {
                    create.Show(); Application.DoEvents();
                    Check(!System.Linq.Enumerable.Any(System.Linq.Enumerable.OfType<TaskChatPanel>(All(create))) && !System.Linq.Enumerable.Any(System.Linq.Enumerable.OfType<UploadZone>(All(create))), "new task hides chat and upload until first save");
                    System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<TextBox>(All(create)), x => x.AccessibleName == "Tapşırığın başlığı").Text = "Yeni tapşırıq";
                    System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<Button>(All(create)), x => x.Text == "Yadda saxla").PerformClick();
                    // The save is asynchronous, so the test pumps until the editor hides itself or
                    // eight seconds pass.
                    DateTime closing = DateTime.UtcNow.AddSeconds(8); while (create.Visible && DateTime.UtcNow < closing) { Application.DoEvents(); Thread.Sleep(5); }
                    // Expects two cards on the board: the one created earlier plus this new one.
                    Check(!create.Visible && main.State.Boards[0].Cards.Count == 2, "saving a new task stores it and closes its editor");
                    create.Close();
                }
                // The dialog executes requests through main.Execute, so any change goes through
                // the same host store.
                using (PeopleSettingsForm dialog = new PeopleSettingsForm(main.State, settings.Name, null, r => main.Execute(r), true, null, null)) {
                    dialog.Show(); Application.DoEvents();
                    Check(System.Linq.Enumerable.Any(System.Linq.Enumerable.OfType<TextBox>(All(dialog)), x => x.AccessibleName == "Bio"), "profile exposes biography field");
                    // Fails if any tab is titled "Görünüş".
                    Check(System.Linq.Enumerable.All(System.Linq.Enumerable.Cast<TabPage>(System.Linq.Enumerable.Single(System.Linq.Enumerable.OfType<TabControl>(All(dialog))).TabPages), x => x.Text != "Görünüş"), "profile settings no longer offer a light theme (dark only)");
                    Capture(dialog, Path.Combine(dir, "profile-bio.png")); dialog.Close();
                }
                main.Close();
            }
            // A single summary line covers all the UI checks above, which throw on failure through
            // Check.
            results.Add("PASS: new collaboration editor and profile controls verified");
        }
    }

    /// <summary>
    /// Creates random 32-byte tokens, encoded as base64, that identify a member's device. Tokens
    /// come either from a per-process cache or from a per-user protected file.
    /// </summary>
    public static class ClientIdentity {
        /// <summary>
        /// Case-insensitive keys, so member names differing only in letter case share one token.
        /// </summary>
        static readonly Dictionary<string, string> temporary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static string NewToken() { byte[] bytes = new byte[32]; using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(bytes); return Convert.ToBase64String(bytes); }
        /// <summary>
        /// Creates the token on first request under a lock; later calls in the same process return
        /// the same token for that member.
        /// </summary>
        public static string Temporary(string member) { lock (temporary) { string token; if (!temporary.TryGetValue(member, out token)) { token = NewToken(); temporary[member] = token; } return token; } }
        /// <summary>
        /// Reads or creates member-identity.json in directory. Each token is stored encrypted with
        /// Windows DPAPI for the current user, so only that Windows account can decrypt it.
        /// </summary>
        public static string Load(string directory, string member) {
            Directory.CreateDirectory(directory); string file = Path.Combine(directory, "member-identity.json");
            // Rewraps the deserialized dictionary with a case-insensitive comparer so lookups
            // ignore letter case, as the temporary cache does.
            var values = File.Exists(file) ? new Dictionary<string, string>(Json.Read<Dictionary<string, string>>(File.ReadAllText(file)), StringComparer.OrdinalIgnoreCase) : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string encrypted;
            // A stored token is decrypted and returned unchanged, so the same member keeps the
            // same credential across restarts.
            if (values.TryGetValue(member, out encrypted)) return System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            string token = NewToken(); values[member] = Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(token), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
            // Writes to a .tmp file first, then swaps it in with File.Replace, or File.Move when
            // no file exists yet, so a failed write leaves the previous file in place.
            string temp = file + ".tmp"; File.WriteAllText(temp, Json.Write(values)); if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file); return token;
        }
    }
}
