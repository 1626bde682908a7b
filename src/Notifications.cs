using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Windows.Forms;

namespace TaskFlow {
    /// <summary>
    /// Owns the tray icon and delivers assignment notices: a line in the StickyNotice window, a
    /// desktop toast and, when the user wants it, the chosen sound.
    /// </summary>
    public sealed class NotificationService : IDisposable {
        readonly MainForm owner; readonly string dataDir; readonly Action openInbox;
        readonly NotifyIcon tray; readonly ContextMenuStrip menu = new ContextMenuStrip();
        NoticePreferences preferences; StickyNotice sticky; SoundPlayer player; bool hinted;

        public NotificationService(MainForm owner, string dataDir, Action restore, Action openInbox, Action exit) {
            this.owner = owner; this.dataDir = dataDir; this.openInbox = openInbox;
            preferences = NoticeSounds.Load(dataDir);
            menu.Items.Add("Aç", null, delegate { restore(); });
            menu.Items.Add("Bildirişlər", null, delegate { openInbox(); });
            menu.Items.Add("Çıxış", null, delegate { exit(); });
            tray = new NotifyIcon { Icon = Art.AppIcon, Text = "hum bal", ContextMenuStrip = menu, Visible = true };
            tray.DoubleClick += delegate { restore(); };
        }

        public bool SoundEnabled { get { return preferences.SoundEnabled; } }
        public string SoundFile { get { return preferences.SoundFile; } }

        /// <summary>
        /// Shown the first time the window is closed in this run, so the user knows the program
        /// keeps running in the tray.
        /// </summary>
        public void BackgroundHint() {
            if (hinted) return;
            hinted = true;
            NativeToast.Show(tray, "hum bal işləməyə davam edir", "Yeni tapşırıqlar haqqında bildiriş gələcək. Tam çıxış: bu işarə → Çıxış.");
        }

        public void Deliver(List<AssignmentNotice> notices) { Show(notices, preferences.SoundEnabled); }

        /// <summary>
        /// A sample notice through the same path as Deliver, always with sound so it can be heard.
        /// </summary>
        public void Test() {
            try { Show(new List<AssignmentNotice> { new AssignmentNotice { Actor = owner.Identity, Recipient = owner.Identity, Title = "Sınaq bildirişi" } }, true); }
            catch (Exception issue) { Theme.Error(issue); }
        }

        void Show(List<AssignmentNotice> notices, bool sound) {
            // The window is made again after the user closed it with X.
            if (sticky == null || sticky.IsDisposed) sticky = new StickyNotice(openInbox);
            foreach (AssignmentNotice notice in notices) sticky.Add(notice.Title, "Təyin edən: " + People.Name(notice.Actor));
            if (!sticky.Visible) sticky.Show();
            // Toasts go out after the window is up, so Mono draws the balloon above it.
            foreach (AssignmentNotice notice in notices) NativeToast.Show(tray, "hum bal • Yeni tapşırıq", notice.Title + "\r\nTəyin edən: " + People.Name(notice.Actor));
            if (!sound) return;
            // The player is kept until the next sound, so it is not collected while playing.
            if (player != null) player.Dispose();
            player = new SoundPlayer(NoticeSounds.Resolve(preferences.SoundFile));
            player.Play();
        }

        /// <summary>
        /// Called from a catch block, so a log that cannot be written is ignored.
        /// </summary>
        public void RecordError(string message) {
            try { Directory.CreateDirectory(dataDir); File.AppendAllText(Path.Combine(dataDir, "notification-errors.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + "\r\n"); }
            catch { }
        }

        public void SetSound(bool enabled) { ConfigureSound(enabled, preferences.SoundFile); }

        public void ConfigureSound(bool enabled, string file) {
            var next = new NoticePreferences { SoundEnabled = enabled, SoundFile = file };
            NoticeSounds.Save(dataDir, next);
            preferences = next;
        }

        /// <summary>
        /// 1.2 seconds of 16-bit mono PCM at 22050 Hz: two bell notes (B5, then E6) with a soft
        /// second harmonic, a 10 ms attack, a slow decay and a 15 ms fade at each note's end so
        /// nothing clicks. The loudest sample stays near 26000, clear of the 16-bit limit.
        /// </summary>
        public static byte[] Chime() {
            const int rate = 22050, count = rate * 6 / 5; const double split = 0.4, length = 1.2;
            using (var stream = new MemoryStream()) using (var w = new BinaryWriter(stream)) {
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + count * 2); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(count * 2);
                for (int i = 0; i < count; i++) {
                    double t = (double)i / rate; bool second = t >= split;
                    double local = second ? t - split : t, end = second ? length - split : split, tone = second ? 1318.5 : 987.8;
                    double envelope = Math.Min(1, local / 0.01) * Math.Min(1, (end - local) / 0.015) * Math.Exp(-local * 0.8);
                    w.Write((short)(30000 * envelope * (0.8 * Math.Sin(2 * Math.PI * tone * t) + 0.2 * Math.Sin(4 * Math.PI * tone * t))));
                }
                w.Flush();
                return stream.ToArray();
            }
        }

        public void Dispose() {
            tray.Visible = false; tray.Dispose(); menu.Dispose();
            if (sticky != null) sticky.Dispose();
            if (player != null) player.Dispose();
        }
    }

    /// <summary>
    /// A desktop notification as a tray balloon: Windows shows it as a toast (its WinRT toast API
    /// is not used), Mono draws the balloon itself.
    /// </summary>
    public static class NativeToast {
        static NotifyIcon own;

        /// <summary>
        /// For callers without a tray icon of their own. The icon stays, so the balloon does too,
        /// until the process ends; it is removed then rather than by its finalizer, which under
        /// Mono runs after the window system has shut down and crashes the exit.
        /// </summary>
        public static string Send(string title, string text) {
            if (own == null) {
                own = new NotifyIcon { Icon = Art.AppIcon, Text = "hum bal", Visible = true };
                AppDomain.CurrentDomain.ProcessExit += delegate { own.Dispose(); };
            }
            return Show(own, title, text);
        }

        /// <summary>
        /// Returns "shell" when the Windows shell took the balloon, "balloon" when Mono drew it.
        /// </summary>
        internal static string Show(NotifyIcon icon, string title, string text) {
            icon.ShowBalloonTip(10000, title, text, ToolTipIcon.Info);
            return Type.GetType("Mono.Runtime") == null ? "shell" : "balloon";
        }
    }

    /// <summary>
    /// Keeps the Start-menu shortcut pointing at the program, so its notifications carry the name
    /// "hum bal". The .lnk file is written directly (MS-SHLLINK): header, LinkInfo with the local
    /// path, end block.
    /// </summary>
    public static class DesktopIdentity {
        /// <summary>
        /// Writes the shortcut when it is missing; an existing one holding another link is
        /// rewritten only when replace is set. A path without a folder (Mono has no Programs
        /// folder) gives no shortcut.
        /// </summary>
        public static void Register(string shortcutPath, string targetExe, bool replace) {
            if (string.IsNullOrEmpty(Path.GetDirectoryName(shortcutPath))) return;
            byte[] link = Link(Path.GetFullPath(targetExe));
            if (File.Exists(shortcutPath) && (!replace || File.ReadAllBytes(shortcutPath).SequenceEqual(link))) return;
            File.WriteAllBytes(shortcutPath, link);
        }

        static byte[] Link(string target) {
            byte[] ansi = Encoding.Default.GetBytes(target + "\0"), wide = Encoding.Unicode.GetBytes(target + "\0");
            // LinkInfo: a 0x24 header (with the Unicode offsets), a VolumeID for a fixed drive with
            // an empty label, the ANSI path, an empty suffix, the Unicode path, an empty suffix.
            int header = 0x24, volume = 17, basePath = header + volume, suffix = basePath + ansi.Length, wideBase = suffix + 1, wideSuffix = wideBase + wide.Length;
            using (var stream = new MemoryStream()) using (var w = new BinaryWriter(stream)) {
                // Header: size, CLSID, flags HasLinkInfo | IsUnicode, a normal file, no times, size or
                // icon, shown normally, no hot key.
                w.Write(0x4C); w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                w.Write(0x02 | 0x80); w.Write(0x80); w.Write(new byte[28]); w.Write(0); w.Write(1); w.Write(new byte[12]);
                w.Write(wideSuffix + 2); w.Write(header); w.Write(1); w.Write(header); w.Write(basePath); w.Write(0); w.Write(suffix); w.Write(wideBase); w.Write(wideSuffix);
                w.Write(volume); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);
                w.Write(ansi); w.Write((byte)0); w.Write(wide); w.Write((short)0);
                w.Write(0);
                w.Flush();
                return stream.ToArray();
            }
        }
    }
}
