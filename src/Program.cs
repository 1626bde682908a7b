/*
 * Dispatches on the first command-line argument to one of many modes: updating, installing,
 * uninstalling, self-testing, running UI test suites, exporting the icon, a notification check, or
 * the "--preview" family. Preview modes build a demo MainForm, pick a target form and write
 * screenshots or text reports to paths derived from args[1]. With no special mode, a named mutex
 * allows one running instance per user, settings are loaded or collected through SetupForm, a
 * Server is started when this machine hosts, and the main window runs. A later launch sets a named
 * event, and the running instance's wait callback marshals RestoreWindow onto the UI thread.
 * SelfTest drives Cipher, Server and Store end to end, and every Check adds a line to a shared
 * list that is written to test-result.txt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace TaskFlow {
    public static class Program {
        /// <summary>
        /// DataDir is a writable static field, so the config, workspace and cache paths follow any
        /// change to it; ConfigFile rebuilds its path on every read.
        /// </summary>
        public static string DataDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskFlowLAN");
        public static string ConfigFile { get { return System.IO.Path.Combine(DataDir, "connection.json"); } }

        [STAThread]
        public static int Main(string[] args) {
            // The empty catch keeps a failure to set this switch from stopping startup in any
            // mode.
            try { System.AppContext.SetSwitch("Switch.System.Windows.Forms.DoNotSupportSelectAllShortcutInMultilineTextBox", false); } catch { }
            // The mode checks run in order and each match returns, so one launch runs exactly one
            // mode. The modes before EnableVisualStyles and UiAppearance.Start run without that UI
            // setup.
            if (args.Length > 0 && args[0] == "--apply-update")
                return Updater.Apply(args);
            // "--install" needs a second argument; on its own it matches nothing here and falls
            // through to the single-instance startup below, where Installer.Offer is skipped
            // because args is not empty.
            if (args.Length > 1 && args[0] == "--install")
                return Installer.Install(args[1], Installer.InstallDir, true);
            if (args.Length > 0 && args[0] == "--uninstall") {
                Application.EnableVisualStyles();
                return Installer.Uninstall();
            }
            // Without an explicit folder, a new temp folder named with a GUID in "N" format (32
            // hex digits, no dashes) is used, which satisfies SelfTest's rule that the folder
            // holds no workspace yet.
            if (args.Length > 0 && args[0] == "--self-test")
                return SelfTest(args.Length > 1 ? args[1] : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TaskFlow-test-" + Guid.NewGuid().ToString("N")));
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Only a bare launch or "--show" passes true; every later mode, including tests and
            // previews, passes false.
            UiAppearance.Start(args.Length == 0 || args[0] == "--show");
            // Each test mode below needs a second argument naming its output location and returns
            // that suite's exit code.
            if (args.Length > 1 && args[0] == "--update-test")
                return UpdaterTests.Run(args[1]);
            if (args.Length > 1 && args[0] == "--install-test")
                return InstallerTests.Run(args[1]);
            if (args.Length > 1 && args[0] == "--ui-test")
                return UiTests.Run(args[1]);
            if (args.Length > 1 && args[0] == "--collaboration-test")
                return CollaborationTests.Run(args[1]);
            if (args.Length > 1 && args[0] == "--text-ui-test")
                return TextLayoutTests.Run(args[1]);
            if (args.Length > 1 && args[0] == "--calendar-ui-test")
                return CalendarRestoreTests.Run(args[1]);
            if (args.Length > 1 && args[0] == "--polish-ui-test")
                return PolishTests.UI(args[1]);
            if (args.Length > 1 && args[0] == "--profile-ui-test")
                return ProfileTests.UI(args[1]);
            if (args.Length > 1 && args[0] == "--export-icon") {
                // The icon is written straight to the file named by args[1]; an exception here is
                // not caught in Main.
                using (var icon = System.IO.File.Create(args[1])) Art.AppIcon.Save(icon);
                return 0;
            }
            // Registers the shortcut identity, sends one toast, plays the chime and writes a short
            // report to args[1]; any exception replaces the report with its full text and returns
            // 1.
            if (args.Length > 1 && args[0] == "--notification-check") {
                try {
                    // Run through the installed shortcut’s real identity when available. For an unregistered
                    // source run this still tests the same API and displays a normal notification window.
                    DesktopIdentity.Register(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "hum bal.lnk"), Application.ExecutablePath, true);
                    string result = NativeToast.Send("hum bal • Sınaq bildirişi", "Sizə tapşırıq təyin ediləndə səs və Windows bildirişi gələcək.");
                    // PlaySync blocks until the sound ends, so the "playback completed" line is
                    // only written after the chime has finished or thrown.
                    using (var wav = new System.IO.MemoryStream(NotificationService.Chime())) {
                        using (var player = new System.Media.SoundPlayer(wav)) player.PlaySync();
                    }
                    System.IO.File.WriteAllText(args[1], "Windows notification API accepted: " + result + "\r\nSound playback completed without error.\r\n" + DateTime.Now.ToString("O"));
                    return 0;
                } catch (Exception ex) {
                    System.IO.File.WriteAllText(args[1], ex.ToString());
                    return 1;
                }
            }
            // StartsWith accepts "--preview" and every suffixed form; the exact argument value
            // then chooses maximized state or the initial target form.
            if (args.Length > 1 && args[0].StartsWith("--preview")) {
                try {
                    // HB_DARK=1 switches to dark mode before any preview form is built, so the
                    // forms are created under the dark appearance.
                    if (Environment.GetEnvironmentVariable("HB_DARK") == "1") UiAppearance.Set(true, false);
                    var settings = new Settings { Name = "Demo İstifadəçi", IsHost = true };
                    settings.Key = "preview-key-only-2026";
                    // The fourth MainForm argument is MouseDrive.Transport() only when HB_DRAG=1
                    // and null otherwise.
                    var preview = new MainForm(settings, null, true, Environment.GetEnvironmentVariable("HB_DRAG") == "1" ? MouseDrive.Transport() : null);
                // This inner try/finally disposes the preview on every exit inside it, including
                // the early returns of the capture modes; the outer catch records any exception in
                // args[1] + ".error.txt" and returns 1.
                try {
                    // target starts as the preview and is replaced by whichever form the arguments
                    // select. HB_VIEW is checked after "--preview-editor" and "--preview-setup",
                    // so a recognised HB_VIEW wins over them.
                    Form target = preview;
                    MouseDrive.Host = preview;
                    preview.Demo();
                    if (args[0] == "--preview-maximized") preview.WindowState = FormWindowState.Maximized;
                    if (args[0] == "--preview-editor") {
                        // The [0] indexes throw when the demo state has no board or card, and the
                        // outer catch reports that.
                        target = new CardForm(preview, preview.State.Boards[0], preview.State.Boards[0].Cards[0]);
                    }
                    if (args[0] == "--preview-setup") target = new SetupForm(settings);
                    string view = Environment.GetEnvironmentVariable("HB_VIEW");
                    if (view == "profile") {
                        // The profile has to be added before People.Use and before the form is
                        // built, so the form opens on a member who has a bio and a status.
                        preview.State.Profiles.Add(new MemberProfile { Member = preview.State.Members[0], DisplayName = preview.State.Members[0],
                            Bio = "Dizayn və marketinq.", StatusText = "Bu gün ofisdəyəm, 15:00-da görüş var.", StatusAt = DateTimeOffset.UtcNow.ToString("O") });
                        People.Use(preview.State);
                        target = new MemberProfileForm(preview.State, preview.State.Members[0], delegate { });
                    } else if (view == "profile2") target = new MemberProfileForm(preview.State, preview.State.Members[1], delegate { });
                    else if (view == "settings") {
                        target = new PeopleSettingsForm(preview.State, preview.State.Members[0], null, delegate(Request r) { return null; }, true, null, null);
                        // Selects the fourth tab (index 3) of the first TabControl found by the
                        // depth-first FindControls walk; First throws when the form contains no
                        // TabControl.
                        System.Linq.Enumerable.OfType<TabControl>(FindControls(target)).First().SelectedIndex = 3;
                    } else if (view == "chat") {
                        // The chat view writes a 480x260 gradient PNG into DataDir's cache folder.
                        // Its file name equals the first SharedFile Id and the FileId of the "I"
                        // message, which ties the attachment, the message and the image together.
                        Card feedCard = preview.State.Boards[0].Cards[0];
                        string previewDir = System.IO.Path.Combine(DataDir, "cache");
                        System.IO.Directory.CreateDirectory(previewDir);
                        string previewImage = System.IO.Path.Combine(previewDir, "00000000000000000000000000000abc.png");
                        using (var sample = new Bitmap(480, 260)) using (var canvasGraphics = Graphics.FromImage(sample)) {
                            using (var background = new LinearGradientBrush(new Rectangle(0, 0, 480, 260), Color.FromArgb(251, 39, 93), Color.FromArgb(0, 202, 114), 30)) canvasGraphics.FillRectangle(background, 0, 0, 480, 260);
                            canvasGraphics.DrawString("test şəkil", new Font("Segoe UI", 28), Brushes.White, 20, 100);
                            sample.Save(previewImage, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        feedCard.Files.Add(new SharedFile { Id = "00000000000000000000000000000abc", Owner = preview.State.Members[1], Name = "foto.png",
                            Size = new System.IO.FileInfo(previewImage).Length, At = "x" });
                        feedCard.Files.Add(new SharedFile { Id = "00000000000000000000000000000def", Owner = preview.State.Members[1], Name = "hesabat.docx", Size = 48200, At = "x" });
                        // Bu preview/Ekran Testi fiksturu şəxsi yazışmaları deyil, vizual chat variantlarını göstərir.
                        feedCard.Messages.Clear();
                        string chatVariant = Environment.GetEnvironmentVariable("HB_CHATVAR") ?? "";
                        if (chatVariant.Contains("L")) feedCard.Messages.Add(new ChatMessage { Author = preview.State.Members[1],
                            Text = "Baxın: https://example.com/brief?id=12 və www.portal.example, sonra yazın.", At = "21.10 10:12" });
                        if (chatVariant.Contains("I")) feedCard.Messages.Add(new ChatMessage { Author = preview.State.Members[1],
                            Text = "Fayl paylaşdı", FileId = "00000000000000000000000000000abc", At = "21.10 10:13" });
                        if (chatVariant.Contains("D")) feedCard.Messages.Add(new ChatMessage { Author = preview.State.Members[0],
                            Text = "Fayl paylaşdı", FileId = "00000000000000000000000000000def", At = "21.10 10:14" });
                        target = new CardForm(preview, preview.State.Boards[0], feedCard);
                    } else if (view == "viewer") {
                        // The viewer image goes to the temp folder at 1600x900, larger than the
                        // chat sample, so the viewer gets a full-size picture to scale.
                        string shot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "hb-viewer-preview.png");
                        using (var sample = new Bitmap(1600, 900)) using (var canvasGraphics = Graphics.FromImage(sample)) {
                            using (var background = new LinearGradientBrush(new Rectangle(0, 0, 1600, 900), Color.FromArgb(251, 39, 93), Color.FromArgb(0, 202, 114), 30)) canvasGraphics.FillRectangle(background, 0, 0, 1600, 900);
                            canvasGraphics.DrawString("test şəkil", new Font("Segoe UI", 72), Brushes.White, 100, 350); sample.Save(shot, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        target = new ImageViewerForm(shot, "foto.png", delegate { return System.Threading.Tasks.Task.FromResult(0); });
                    } else if (view == "comment") target = new PersonCommentForm(preview.State.Members[0], null);
                    else if (view == "new") {
                        // Yeni düyməsi boş qovluğa getmir — mövcud İlk listi lent kimi tövsiyə edir.
                        Board board = preview.State.Boards[0];
                        target = new CardForm(preview, board, new Card { ListId = Workflow.LaneFor(board, "todo").Id });
                    } else if (view == "scroll") {
                        Card feedCard = preview.State.Boards[0].Cards[0];
                        // Adds six files. The ids come from i.ToString("x32"), which zero-pads to
                        // 32 hex digits; i = 5 gives 31 zeros followed by 5.
                        for (int i = 0; i < 6; i++) feedCard.Files.Add(new SharedFile { Id = i.ToString("x32"), Owner = preview.State.Members[0], Name = "fayl-" + i + ".png", Size = 100000 + i, At = "20.10 16:30" });
                        target = new CardForm(preview, preview.State.Boards[0], feedCard);
                    } else if (view == "agenda") target = new DayAgendaForm(DateTime.Today, Schedule.ForDay(preview.State, DateTime.Today));
                    // The capture flags are checked in this order: HB_SCREEN, HB_POPUP, HB_LAYOUT,
                    // HB_OPEN, HB_DRAG, HB_REPRO, then the default single-bitmap capture. Each
                    // mode returns, so only the first flag that is set takes effect.
                    string screen = Environment.GetEnvironmentVariable("HB_SCREEN");
                    if (screen == "2") {
                        // Modal dropdown/calendar must be painted while its parent is visible; capture before dismissing it.
                        preview.StartPosition = FormStartPosition.Manual; preview.Location = new Point(40, 40); preview.WindowState = FormWindowState.Maximized; preview.Show();
                        Application.DoEvents(); System.Threading.Thread.Sleep(500); Application.DoEvents();
                        // The timer ticks on the UI thread inside ShowDialog's modal loop. Every
                        // 35 ms it captures one frame, modal0 to modal4, and the fifth tick closes
                        // target, which ends ShowDialog so the return that follows is reached.
                        int shotNo = 0; var shots = new Timer { Interval = 35 };
                        shots.Tick += delegate {
                            // The capture area is the top-left corner of the primary screen
                            // clamped to 1700x1000; a 1366x768 screen gives 1366x768, and a
                            // 2560x1440 screen gives 1700x1000.
                            var bounds = new Rectangle(0, 0, Math.Min(1700, Screen.PrimaryScreen.Bounds.Width), Math.Min(1000, Screen.PrimaryScreen.Bounds.Height));
                            using (var shot = new Bitmap(bounds.Width, bounds.Height)) using (var graphics = Graphics.FromImage(shot)) {
                                graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size); shot.Save(args[1] + ".modal" + shotNo + ".png");
                            }
                            shotNo++;
                            if (shotNo >= 5) { shots.Stop(); target.Close(); }
                        };
                        shots.Start(); target.ShowDialog(preview); return 0;
                    }
                    if (screen == "1") {
                        // Dedicated full-screen verification. Do not interleave direct CopyFromScreen with
                        // Render/Paint: on some Windows GDI drivers that intermittently fails silently.
                        preview.StartPosition = FormStartPosition.Manual; preview.Location = new Point(40, 40);
                        preview.Show(); Application.DoEvents(); System.Threading.Thread.Sleep(600); Application.DoEvents();
                        target.StartPosition = FormStartPosition.Manual; target.Location = new Point(180, 120); target.Show();
                        // The sleeps add up, so frames screen0 to screen3 are taken about 0, 150,
                        // 750 and 2250 ms after target is shown, each after DoEvents has handled
                        // pending messages.
                        int[] waits = { 0, 150, 600, 1500 };
                        for (int index = 0; index < waits.Length; index++) {
                            int wait = waits[index];
                            if (wait > 0) System.Threading.Thread.Sleep(wait);
                            Application.DoEvents();
                            var bounds = new Rectangle(0, 0, Math.Min(1700, Screen.PrimaryScreen.Bounds.Width), Math.Min(1000, Screen.PrimaryScreen.Bounds.Height));
                            using (var bitmap = new Bitmap(bounds.Width, bounds.Height)) using (var graphics = Graphics.FromImage(bitmap)) {
                                graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size); bitmap.Save(args[1] + ".screen" + index + ".png");
                            }
                        }
                        target.Close(); return 0;
                    }

                    // HB_POPUP opens each dropdown of the target in turn, captures the screen and
                    // clicks again before moving on. The shoot helper sleeps 350 ms and pumps
                    // messages before capturing, so each popup has time to paint.
                    if (Environment.GetEnvironmentVariable("HB_POPUP") == "1") {
                        target.StartPosition = FormStartPosition.Manual; target.Location = new Point(200, 60); target.Show();
                        Application.DoEvents(); System.Threading.Thread.Sleep(500); Application.DoEvents();
                        Action<string> shoot = delegate(string name) {
                            System.Threading.Thread.Sleep(350); Application.DoEvents();
                            var bounds = new Rectangle(0, 0, Math.Min(1700, Screen.PrimaryScreen.Bounds.Width), Math.Min(1000, Screen.PrimaryScreen.Bounds.Height));
                            using (var bitmap = new Bitmap(bounds.Width, bounds.Height)) using (var graphics = Graphics.FromImage(bitmap)) {
                                graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size); bitmap.Save(args[1] + "." + name + ".png");
                            }
                        };
                        // The control list is taken once. Each First throws unless target holds a
                        // MemberPicker, a ModernDatePicker and a ModernCombo, so this mode only
                        // works with a form that has all three.
                        var controls = FindControls(target).ToList();
                        MemberPicker picker = System.Linq.Enumerable.First(System.Linq.Enumerable.OfType<MemberPicker>(controls));
                        picker.PerformClick(); shoot("member"); picker.PerformClick(); Application.DoEvents();
                        ModernDatePicker date = System.Linq.Enumerable.First(System.Linq.Enumerable.OfType<ModernDatePicker>(controls));
                        date.PerformClick(); shoot("date"); date.PerformClick(); Application.DoEvents();
                        ModernCombo box = System.Linq.Enumerable.First(System.Linq.Enumerable.OfType<ModernCombo>(controls));
                        // ShowChoices is non-public and is reached by reflection. It is called
                        // again after the capture, matching the paired PerformClick calls above; a
                        // missing method makes GetMethod return null and Invoke throw.
                        typeof(ModernCombo).GetMethod("ShowChoices", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(box, null); shoot("combo");
                        typeof(ModernCombo).GetMethod("ShowChoices", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(box, null);
                        target.Close(); return 0;
                    }
                    // HB_LAYOUT=1 : tam olçülü həqiqi pəncərə (böyük modal pəncərələr actual size bitmap-da xarab yığılır).
                    if (Environment.GetEnvironmentVariable("HB_LAYOUT") == "1") {
                        // The pointer is parked at (1200, 700) before the window is maximized, so
                        // any hover state in the capture comes from a fixed position.
                        MouseDrive.Move(new Point(1200, 700));
                        preview.WindowState = FormWindowState.Maximized; preview.Show();
                        Application.DoEvents(); System.Threading.Thread.Sleep(900); Application.DoEvents();
                        System.Threading.Thread.Sleep(300); Application.DoEvents();
                        // The layout capture is clamped to 1920x1080, larger than the 1700x1000
                        // used by the modal and popup captures, and is saved directly to args[1].
                        var bounds = new Rectangle(0, 0, Math.Min(1920, Screen.PrimaryScreen.Bounds.Width), Math.Min(1080, Screen.PrimaryScreen.Bounds.Height));
                        using (var bitmap = new Bitmap(bounds.Width, bounds.Height)) using (var graphics = Graphics.FromImage(bitmap)) {
                            graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size); bitmap.Save(args[1]);
                        }
                        preview.Close(); return 0;
                    }
                    if (Environment.GetEnvironmentVariable("HB_OPEN") == "1") {
                        preview.WindowState = FormWindowState.Maximized; preview.Show();
                        Application.DoEvents(); System.Threading.Thread.Sleep(500); Application.DoEvents();
                        // Open is a non-public MainForm method taking a board and a card, reached
                        // by reflection.
                        var method = typeof(MainForm).GetMethod("Open", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        int shotCount = 0;
                        // Both timers tick inside Application.Run(preview): launch after 100 ms,
                        // snap every 40 ms.
                        var launch = new Timer { Interval = 100 }; var snap = new Timer { Interval = 40 };
                        // The launch timer fires once and starts the snap timer before opening the
                        // card, so the frames record the editor appearing. The editor is modal, so
                        // the preview closes once it has returned: Mono's ShowDialog still uses its
                        // owner's handle after the dialog ends.
                        launch.Tick += delegate { launch.Stop(); snap.Start(); method.Invoke(preview, new object[] { preview.State.Boards[0], preview.State.Boards[0].Cards[0] }); preview.Close(); };
                        // Takes at most eight frames, open0 to open7, about 40 ms apart, beginning
                        // as the editor opens.
                        snap.Tick += delegate {
                            if (shotCount < 8) {
                            var bounds = new Rectangle(0, 0, Math.Min(1920, Screen.PrimaryScreen.Bounds.Width), Math.Min(1080, Screen.PrimaryScreen.Bounds.Height));
                            using (var bitmap = new Bitmap(bounds.Width, bounds.Height)) using (var graphics = Graphics.FromImage(bitmap)) { graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size); bitmap.Save(args[1] + ".open" + shotCount + ".png"); }
                            shotCount++;
                            }
                            // The editor is closed only once it is modal: Open first shows it to
                            // prepare it, and one closed then is gone before its ShowDialog. After
                            // the frames the timer slows down, as Mono's Application.DoEvents, which
                            // Open calls then, returns only when no tick is due.
                            if (shotCount >= 8) snap.Interval = 250;
                            // Cards are closed only after the eighth frame and only once some
                            // CardForm reports Modal. The open-form list is copied with ToArray
                            // first, because closing forms changes Application.OpenForms while the
                            // loop runs.
                            if (shotCount >= 8 && System.Linq.Enumerable.Any(System.Linq.Enumerable.Cast<Form>(Application.OpenForms), x => x is CardForm && x.Modal)) {
                                snap.Stop();
                                foreach (var f in System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Cast<Form>(Application.OpenForms))) if (f is CardForm) f.Close();
                            }
                        };
                        launch.Start(); Application.Run(preview); return 0;
                    }
                    if (Environment.GetEnvironmentVariable("HB_DRAG") == "1") {
                        preview.WindowState = FormWindowState.Maximized; preview.Show();
                        Application.DoEvents(); System.Threading.Thread.Sleep(600); Application.DoEvents();
                        // The drag starts on the first CardTile whose title starts with "Sayt" and
                        // ends on the first RoundPanel whose Tag is a string. Either First throws
                        // when no such control exists.
                        CardTile tile = System.Linq.Enumerable.First(System.Linq.Enumerable.OfType<CardTile>(FindControls(preview)), x => x.Card.Title.StartsWith("Sayt"));
                        Point tilePoint = tile.PointToScreen(new Point(tile.Width / 2, tile.Height / 2));
                        // Drag search expands collapsed/empty lists; the visible empty rectangle is always in lane 1.
                        RoundPanel dropPanel = System.Linq.Enumerable.First(System.Linq.Enumerable.OfType<RoundPanel>(FindControls(preview)), x => x.Tag is string);
                        // The drop point is a third of the way down the panel at its horizontal
                        // centre.
                        Point targetPoint = dropPanel.PointToScreen(new Point(dropPanel.Width / 2, dropPanel.Height / 3));
                        int step = 0;
                        var clock = new Timer { Interval = 45 };
                        Action<string> shot = delegate(string name) {
                            var bounds = new Rectangle(0, 0, Math.Min(1920, Screen.PrimaryScreen.Bounds.Width), Math.Min(1080, Screen.PrimaryScreen.Bounds.Height));
                            using (var bitmap = new Bitmap(bounds.Width, bounds.Height)) using (var graphics = Graphics.FromImage(bitmap)) { graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size); bitmap.Save(args[1] + "." + name + ".png"); }
                        };
                        // Each 45 ms tick moves the script on one step: step 1 moves to the tile
                        // centre, step 3 presses, step 5 makes a small first motion of (14, 4).
                        // Steps 7 to 26 slide to the drop point, step 28 captures and releases,
                        // and steps 36 and 70 capture the aftermath; step 70 also closes the
                        // window, about 3.15 s after the start.
                        clock.Tick += delegate {
                            step++;
                            if (step == 1) MouseDrive.Move(tilePoint);
                            else if (step == 3) MouseDrive.Down();
                            else if (step == 5) MouseDrive.Move(new Point(tilePoint.X + 14, tilePoint.Y + 4));
                            else if (step >= 7 && step <= 26) {
                                // ratio runs from 0 at step 7 to exactly 1 at step 26 over 20
                                // positions. With a tile x of 300 and a target x of 900, step 16
                                // gives 9/19 ≈ 0.474 and x = (int)(300 + 600 × 0.474) = 584, where
                                // the drag-mid frame is taken.
                                double ratio = (step - 7) / 19.0;
                                MouseDrive.Move(new Point((int)(tilePoint.X + (targetPoint.X - tilePoint.X) * ratio), (int)(tilePoint.Y + (targetPoint.Y - tilePoint.Y) * ratio)));
                                if (step == 16) shot("drag-mid");
                            } else if (step == 28) { shot("drag-end"); MouseDrive.Up(); }
                            else if (step == 36) shot("after1");
                            else if (step == 70) { shot("after2"); clock.Stop(); preview.Close(); }
                        };
                        clock.Start(); Application.Run(preview); return 0;
                    }
                    if (Environment.GetEnvironmentVariable("HB_REPRO") == "1") {
                        preview.Show(); Application.DoEvents();
                        // Six rounds each retitle the first card and raise its Version, call the
                        // non-public Render, then record the text and colours of every Button
                        // under the non-public "boards" control. This produces one line per round
                        // in repro.txt before a bitmap of the whole preview is saved.
                        var sb = new System.Text.StringBuilder(); var method = typeof(MainForm).GetMethod("Render", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        var boardsField = typeof(MainForm).GetField("boards", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                        for (int i = 0; i < 6; i++) {
                            preview.State.Boards[0].Cards[0].Title = "Kart " + i; preview.State.Boards[0].Cards[0].Version++;
                            method.Invoke(preview, null); Application.DoEvents();
                            var inner = (Control)boardsField.GetValue(preview); var buttons = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<Button>(FindControls(inner)));
                            sb.AppendLine("round " + i + ": " + string.Join(" | ", System.Linq.Enumerable.Select(buttons, b2 => b2.Text + " back=" + b2.BackColor.R + "," + b2.BackColor.G + "," + b2.BackColor.B + " fore=" + b2.ForeColor.R + "," + b2.ForeColor.G + "," + b2.ForeColor.B)));
                        }
                        System.IO.File.WriteAllText(args[1] + ".repro.txt", sb.ToString());
                        using (var bmp = new Bitmap(preview.Width, preview.Height)) { preview.DrawToBitmap(bmp, new Rectangle(Point.Empty, preview.Size)); bmp.Save(args[1]); }
                        preview.Close(); return 0;
                    }
                    // Measure once after message work has settled so
                    // macro overhead is not mistaken for a UI blocking regression.
                    var openTimer = System.Diagnostics.Stopwatch.StartNew(); target.Show(); Application.DoEvents();
                    long shownMs = openTimer.ElapsedMilliseconds;
                    Application.DoEvents(); Application.DoEvents();
                    System.IO.File.WriteAllText(args[1] + ".open.txt", "show=" + shownMs + "ms settle=" + openTimer.ElapsedMilliseconds + "ms");
                    // The scroll view looks for the SmoothFlow that directly contains an
                    // UploadZone and scrolls it to its end, so the capture shows the bottom of the
                    // six-file list.
                    if (view == "scroll") {
                        var flow = System.Linq.Enumerable.First(System.Linq.Enumerable.OfType<SmoothFlow>(FindControls(target)), x => System.Linq.Enumerable.Any(System.Linq.Enumerable.OfType<UploadZone>(x.Controls)));
                        flow.ScrollTo(false, flow.ScrollLimit(false));
                        Application.DoEvents();
                    }
                    // HB_TOGGLE=2 applies the theme to target, then switches to dark and back to
                    // light with messages pumped between each change. HB_TOGGLE=1 below only acts
                    // when the preview started dark.
                    if (Environment.GetEnvironmentVariable("HB_TOGGLE") == "2") {
                        UiAppearance.Apply(target);
                        Application.DoEvents(); UiAppearance.Set(true, false);
                        Application.DoEvents(); UiAppearance.Set(false, false);
                        Application.DoEvents();
                    }
                    if (UiAppearance.Dark) {
                        UiAppearance.Apply(target);
                        Application.DoEvents();
                        if (Environment.GetEnvironmentVariable("HB_TOGGLE") == "1") {
                            UiAppearance.Set(false, false);
                            Application.DoEvents();
                            UiAppearance.Apply(target);
                            Application.DoEvents();
                        }
                    }
                    // For card editors, every ComboBox's text and SelectedIndex is written to
                    // args[1] + ".txt". The check runs after that write, so when an index is -1
                    // the report still exists, the exception goes to .error.txt, and no bitmap is
                    // saved.
                    if (target is CardForm) {
                        var boxes = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OfType<ComboBox>(FindControls(target)));
                        System.IO.File.WriteAllText(args[1] + ".txt", string.Join("\r\n", System.Linq.Enumerable.Select(boxes, x => x.Text + " | " + x.SelectedIndex)));
                        if (System.Linq.Enumerable.Any(boxes, x => x.SelectedIndex < 0)) throw new Exception("Card editor selection missing");
                    }
                    // DrawToBitmap renders target at its own size without reading the screen, so
                    // this default capture does not depend on what else is on screen.
                    using (var bitmap = new Bitmap(target.Width, target.Height)) { target.DrawToBitmap(bitmap, new Rectangle(Point.Empty, target.Size)); bitmap.Save(args[1]); }
                    // target is disposed here only when it is a separate form; the preview itself
                    // is disposed by the finally below.
                    target.Close(); if (target != preview) target.Dispose();
                } finally { preview.Dispose(); }
                    return 0;
                } catch (Exception ex) {
                    System.IO.File.WriteAllText(args[1] + ".error.txt", ex.ToString());
                    return 1;
                }
            }
            // Installer.Offer is only consulted for a bare launch; when it returns true, startup
            // ends without opening the app.
            if (args.Length == 0 && Installer.Offer()) return 0;
            bool mine = false;
            // The mutex lives in the per-session Local namespace and carries the user name, so
            // each user gets one instance. WaitOne(0) tests it without blocking, and an abandoned
            // mutex, left by an owner that exited without releasing it, still gives ownership to
            // this process.
            using (var single = new System.Threading.Mutex(false, "Local\\TaskFlowLAN-" + Environment.UserName)) {
                try { mine = single.WaitOne(0); } catch (System.Threading.AbandonedMutexException) { mine = true; }
                if (!mine) {
                    // The event name matches the one the running instance waits on below; setting
                    // it asks that instance to restore its window, and this process exits with 0.
                    using (var show = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "Local\\TaskFlowLAN-Show-" + Environment.UserName)) show.Set();
                    return 0;
                }
            // The finally releases the mutex only when this process acquired it, because
            // ReleaseMutex throws for a mutex the thread does not own.
            try {
                System.IO.Directory.CreateDirectory(DataDir);
                Settings settings = null;
                // An unreadable or malformed config file is ignored and leaves settings null,
                // which sends the user to SetupForm.
                if (System.IO.File.Exists(ConfigFile)) { try { settings = Json.Read<Settings>(System.IO.File.ReadAllText(ConfigFile)); } catch { } }
                // SetupForm is shown when there are no settings, when the key is empty, or when
                // Shift is held at launch, and it starts from any settings that were read.
                // Cancelling it ends the program with 0.
                if (settings == null || string.IsNullOrEmpty(settings.Key) || (Control.ModifierKeys & Keys.Shift) == Keys.Shift) {
                    using (var setup = new SetupForm(settings ?? new Settings())) {
                        if (setup.ShowDialog() != DialogResult.OK) return 0;
                        settings = setup.Result;
                    }
                }
                Server server = null;
                // A Server is created only on the host, with its workspace file in DataDir. It is
                // built before the settings are written, so an exception here reaches Theme.Error
                // before the config is saved.
                if (settings.IsHost) server = new Server(settings.Key, settings.Port, System.IO.Path.Combine(DataDir, "workspace.json"));
                // UTF8Encoding(false) writes the JSON without a byte-order mark.
                System.IO.File.WriteAllText(ConfigFile, Json.Write(settings), new System.Text.UTF8Encoding(false));
                using (var main = new MainForm(settings, server, false, null)) {
                    using (var show = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "Local\\TaskFlowLAN-Show-" + Environment.UserName)) {
                        IntPtr created = main.Handle; // create the native window before the worker thread can post restore
                        // Timeout -1 waits forever, and executeOnlyOnce false re-arms the wait
                        // after each signal, so every later launch triggers a restore. The
                        // callback runs on a pool thread, so BeginInvoke moves RestoreWindow to
                        // the UI thread. The IsDisposed check and catch cover a window that is
                        // closing.
                        System.Threading.RegisteredWaitHandle reg = System.Threading.ThreadPool.RegisterWaitForSingleObject(show,
                            delegate {
                                try { if (!main.IsDisposed) main.BeginInvoke(new Action(delegate { main.RestoreWindow(); })); } catch { }
                            }, null, -1, false);
                        try {
                            // Updater.Watch starts from the first Shown event, after the main
                            // window is on screen.
                            main.Shown += delegate { Updater.Watch(main); };
                            Application.Run(main);
                        } finally { reg.Unregister(null); }
                    }
                }
                return 0;
            } catch (Exception ex) {
                Theme.Error(ex);
                return 1;
            } finally { if (mine) single.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Walks the control tree depth-first in pre-order and yields lazily; a parent holding A
        /// (with child A1) and B yields A, A1, B.
        /// </summary>
        static IEnumerable<Control> FindControls(Control parent) {
            foreach (Control control in parent.Controls) {
                yield return control;
                foreach (Control child in FindControls(control)) yield return child;
            }
        }

        /// <summary>
        /// testResults is shared by SelfTest and every backend suite it calls. Check throws on the
        /// first failure, so the list then holds only the passes before it and is not written out.
        /// </summary>
        static List<string> testResults = new List<string>();
        public static void Check(bool ok, string name) {
            if (!ok) throw new Exception("FAIL: " + name);
            testResults.Add("PASS: " + name);
        }
        static int SelfTest(string dir) {
            try {
                System.IO.Directory.CreateDirectory(dir);
                string path = System.IO.Path.Combine(dir, "workspace.json");
                var sampleSettings = new Settings { Key = "secret-test-123456" };
                // The serialized settings must not contain the plaintext key, yet reading them
                // back must restore it exactly.
                Check(!Json.Write(sampleSettings).Contains("secret-test-123456") && Json.Read<Settings>(Json.Write(sampleSettings)).Key == "secret-test-123456", "saved settings contain protected key only");
                // The run must start with no workspace.json in the folder, so every count checked
                // below starts from an empty store.
                if (System.IO.File.Exists(path)) throw new Exception("Test qovluğu boş olmalıdır.");
                var cipher = new Cipher("test-key-123456789");
                string packet = cipher.Seal("Salam, Azərbaycan ✓");
                Check(cipher.Open(packet) == "Salam, Azərbaycan ✓", "encrypted Unicode round trip");
                bool rejected = false;
                try { new Cipher("wrong-password").Open(packet); } catch { rejected = true; }
                Check(rejected, "wrong key rejected");
                // Flips the lowest bit of byte 20 of the decoded packet, so the packet must be at
                // least 21 bytes long. Open on the altered packet must throw for the check to
                // pass.
                byte[] tampered = Convert.FromBase64String(packet); tampered[20] ^= 1;
                rejected = false;
                try { cipher.Open(Convert.ToBase64String(tampered)); } catch { rejected = true; }
                Check(rejected, "tampered packet rejected");

                // Port 0 is passed, and the port actually used is read back from server.Port for
                // every call.
                using (var server = new Server("test-key-123456789", 0, path)) {
                    // Each request sent through call is stamped with the actor "Aysel" before it
                    // is sent.
                    Func<Request, Reply> call = r => { r.Actor = "Aysel"; return Server.Call("127.0.0.1", server.Port, cipher, r); };
                    Reply joined = call(new Request { Op = "join" });
                    Check(joined.Ok && joined.State.Members.Count == 1, "LAN join and persistence");
                    var board = joined.State.Boards[0];
                    var task = new Card { Title = "Test tapşırığı", ListId = board.Lists[0].Id, Assignee = "Aysel" };
                    var add = call(new Request { Op = "save", BoardId = board.Id, Card = task });
                    Check(add.Ok, "create task over encrypted TCP: " + add.Error);
                    var created = add.State.Boards[0].Cards[0];
                    // The copy is taken before the move, so it keeps the old Version; saving it
                    // after the move must be refused as a conflict.
                    var staleCopy = Json.Copy(created);
                    var move = call(new Request { Op = "move", BoardId = board.Id, Target = task.Id, Extra = board.Lists[1].Id, Revision = created.Version });
                    Check(move.Ok && move.State.Boards[0].Cards[0].ListId == board.Lists[1].Id, "move between lists");
                    staleCopy.Title = "Stale update";
                    Check(!call(new Request { Op = "save", BoardId = board.Id, Card = staleCopy }).Ok, "concurrent edit conflict prevented");
                    Check(call(new Request { Op = "comment", BoardId = board.Id, Target = task.Id, Text = "Hazırdır ✓" }).Ok, "comment append");
                    // A second member, "Elvin", joins directly, because the parallel comments
                    // below are sent as Elvin.
                    Check(Server.Call("127.0.0.1", server.Port, cipher, new Request { Actor = "Elvin", Op = "join" }).Ok, "second client joins before authenticated writes");

                    // Eight tasks each send one comment at the same time. Together with the
                    // earlier "Hazırdır ✓" comment this makes nine, which is the count checked
                    // after WaitAll.
                    var operations = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, 8), i => System.Threading.Tasks.Task.Run(() =>
                        Server.Call("127.0.0.1", server.Port, cipher, new Request { Actor = "Elvin", Op = "comment", BoardId = board.Id, Target = task.Id, Text = "Parallel " + i }))));
                    System.Threading.Tasks.Task.WaitAll(operations);
                    Check(System.Linq.Enumerable.All(operations, x => x.Result.Ok), "eight concurrent clients");
                    var final = call(new Request { Op = "get" });
                    Check(final.State.Boards[0].Cards[0].Comments.Count == 9, "no comments lost during concurrent writes");
                    var checklistCard = final.State.Boards[0].Cards[0];
                    checklistCard.Checklist.Add(new Todo { Text = "Yoxla", Done = true });
                    checklistCard.Complete = true; checklistCard.Due = "2026-10-25";
                    var enriched = call(new Request { Op = "save", BoardId = board.Id, Card = checklistCard });
                    Check(enriched.Ok && enriched.State.Boards[0].Cards[0].Checklist[0].Done, "checklist, due date and completion");
                    // A get that carries the current Revision must return no State, meaning
                    // nothing changed since that revision.
                    Check(call(new Request { Op = "get", Revision = enriched.State.Revision }).State == null, "unchanged revision response");
                    // The same Request object is sent twice; the first call must succeed and the
                    // second must throw.
                    var original = new Request { Op = "get" };
                    Check(call(original).Ok, "fresh request accepted");
                    bool replayRejected = false;
                    try { call(original); } catch { replayRejected = true; }
                    Check(replayRejected, "replayed request rejected");
                }
                // A new Store is opened on the same file after the server is disposed, so the nine
                // comments must come from disk, with the .bak copy written beside it.
                var reopened = new Store(path);
                var loaded = reopened.Apply(new Request { Op = "get", Actor = "Test" });
                Check(loaded.Ok && loaded.State.Boards[0].Cards[0].Comments.Count == 9, "data survives server restart");
                Check(System.IO.File.Exists(path + ".bak"), "atomic backup written");
                var restoreTask = loaded.State.Boards[0].Cards[0];
                // restoreTask still holds its pre-delete Version, so a save of that copy
                // afterwards must fail rather than bring the card back.
                Check(reopened.Apply(new Request { Op = "delete", Actor = "Test", BoardId = loaded.State.Boards[0].Id, Target = restoreTask.Id, Revision = restoreTask.Version }).Ok, "delete task");
                Check(!reopened.Apply(new Request { Op = "save", Actor = "Test", BoardId = loaded.State.Boards[0].Id, Card = restoreTask }).Ok, "deleted task cannot be resurrected by stale editor");
                // The remaining suites use the same folder and add their results through Check
                // into the shared list.
                ProfileTests.Backend(dir);
                WorkingTests.Backend(dir);
                NotificationTests.Run(dir);
                WorkflowTests.Run(dir);
                PolishTests.Backend(dir);
                Release18Tests.Backend(dir);
                Release17Tests.Backend(dir);
                Release15Tests.Backend(dir);
                Release14Tests.Backend(dir);
                // On success the file lists every PASS line after the header; on failure, handled
                // below, it holds only the exception text, and the folder is created again in case
                // the failure happened before it existed.
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "test-result.txt"), "ALL TESTS PASSED\r\n" + DateTime.Now.ToString("O") + "\r\n\r\n" + string.Join("\r\n", testResults));
                return 0;
            } catch (Exception ex) {
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "test-result.txt"), ex.ToString());
                return 1;
            }
        }
    }
}
