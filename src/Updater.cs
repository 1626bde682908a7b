/*
 * Checks a JSON manifest for a newer release, then downloads the zip package, checks its SHA-256
 * and extracts it to a temp folder. Because the running program cannot overwrite itself, Launch
 * starts a temp copy of the executable with "--apply-update" arguments, and Apply in that copy
 * waits for the old process, copies the files over and starts the new version. Watch, Check and
 * Prompt run this on the UI thread through timers and BeginInvoke, using the static flags so that
 * only one check or dialog runs at a time. UpdaterTests runs the whole path against a local
 * HttpListener, and SoundFiles writes embedded sounds to disk.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace TaskFlow {
public class UpdateManifest {
public string Version { get; set; }
public string Url { get; set; }
public string Sha256 { get; set; }
public string Notes { get; set; }
}

public static class Updater {
/// <summary>
/// Used when no override file is present or it is empty.
/// </summary>
public const string DefaultManifest = "https://updates.example/version.json";

/// <summary>
/// checking is set while a background fetch runs and shown while the dialog is open; Check returns
/// early on either.
/// </summary>
static bool checking, shown;
/// <summary>
/// Held in a static field so the repeating timer stays referenced for the life of the program.
/// </summary>
static Timer timer;

// A file next to the program overrides the built-in address.
public static string ManifestUrl() {
 try {
  string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update-url.txt");
  if (File.Exists(beside)) {
   string local = File.ReadAllText(beside).Trim();
   // A blank override file or any read error falls back to the built-in address.
   if (local.Length > 0) return local;
  }
 } catch { }
 return DefaultManifest;
}

// Releases are compared by their major and minor number only.
public static Version Current { get { Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version; return new Version(v.Major, v.Minor); } }

public static bool TryParse(string text, out Version version) {
 version = null;
 if (string.IsNullOrWhiteSpace(text)) return false;
 Version raw;
 if (!Version.TryParse(text.Trim(), out raw)) return false;
 // Build and revision are dropped, so "1.50.7" parses to 1.50 and equals a current 1.50; "99"
 // alone fails because Version.TryParse needs at least two parts.
 version = new Version(raw.Major, Math.Max(0, raw.Minor));
 return true;
}

/// <summary>
/// Strictly greater only; unparsable text is never newer.
/// </summary>
public static bool IsNewer(string remote, Version current) { Version v; return TryParse(remote, out v) && v > current; }

// Only an HTTPS address (or loopback for testing) can be followed.
public static bool Safe(string url) {
 Uri uri;
 return Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));
}

static WebClient Client() {
 // The OR keeps the protocols already enabled; a platform that rejects the flag is ignored.
 try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
 WebClient wc = new WebClient();
 wc.Headers[HttpRequestHeader.UserAgent] = "hum-bal/" + Current;
 wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
 return wc;
}

public static UpdateManifest Fetch(string manifestUrl) {
 if (!Safe(manifestUrl)) return null;
 using (WebClient wc = Client()) {
  UpdateManifest m = Json.Read<UpdateManifest>(wc.DownloadString(manifestUrl));
  // Null means no update: no manifest, a version that is not newer, a package address that fails
  // Safe, or no hash. Network and parse errors are not caught here.
  if (m == null || !IsNewer(m.Version, Current) || !Safe(ResolveUrl(manifestUrl, m.Url)) || string.IsNullOrEmpty(m.Sha256)) return null;
  m.Url = ResolveUrl(manifestUrl, m.Url);
  return m;
 }
}

// A relative package address resolves against the manifest's own address.
static string ResolveUrl(string manifestUrl, string url) {
 Uri uri;
 return Uri.TryCreate(new Uri(manifestUrl), url ?? "", out uri) ? uri.ToString() : "";
}

public static string Download(UpdateManifest manifest, Action<int> progress) {
 string root = Path.Combine(Path.GetTempPath(), "hum-bal-update");
 // The staging folder is cleared on each download so old package files are not mixed in.
 try { if (Directory.Exists(root)) Directory.Delete(root, true); } catch { }
 Directory.CreateDirectory(root);
 string zip = Path.Combine(root, "update.zip");
 using (WebClient wc = Client()) {
  ManualResetEvent done = new ManualResetEvent(false);
  Exception failure = null;
  wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e) { if (progress != null) progress(e.ProgressPercentage); };
  wc.DownloadFileCompleted += delegate(object s, AsyncCompletedEventArgs e) { failure = e.Error; done.Set(); };
  wc.DownloadFileAsync(new Uri(manifest.Url), zip);
  // Blocks the calling thread until the async download completes, while progress events keep
  // reporting percentages; UpdateForm calls this from a background task.
  done.WaitOne();
  if (failure != null) throw failure;
 }
 using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(zip)) {
  // The digest is turned into hex without dashes and compared case-insensitively with the trimmed
  // manifest value, so a mismatch stops before anything is extracted.
  if (!string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
   throw new Exception("Yüklənən faylın yoxlama kodu uyğun gəlmir. Yenilənmə dayandırıldı.");
 }
 string folder = Path.Combine(root, "files");
 ZipFile.ExtractToDirectory(zip, folder);
 string exe = Path.GetFileName(Application.ExecutablePath);
 // The package must hold an executable with the running program's file name; the returned folder
 // is the stage passed to Launch.
 if (!File.Exists(Path.Combine(folder, exe))) throw new Exception("Yenilənmə paketində proqram faylı tapılmadı.");
 return folder;
}

// The running copy can't replace its own files; it hands over to a copy
// saved in the temp folder with the stage and its own process id.
// When the program folder is not writable, the helper asks for elevation.
public static void Launch(string stage) {
 string helper = Path.Combine(Path.GetTempPath(), "hum-bal-updater.exe");
 File.Copy(Application.ExecutablePath, helper, true);
 // Trimming the trailing backslash stops the quoted argument from ending in \" and escaping its
 // closing quote.
 string target = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
 // Arguments are the flag, this process id, the stage, the program folder and the executable name,
 // read by Apply as args[0] to args[4].
 var startInfo = new ProcessStartInfo(helper, "--apply-update " + Process.GetCurrentProcess().Id + " \"" + stage + "\" \"" + target + "\" \"" + Path.GetFileName(Application.ExecutablePath) + "\"");
 startInfo.UseShellExecute = false;
 // The "runas" verb works only through the shell, so shell execution is switched on with it.
 if (!Writable(target)) { startInfo.UseShellExecute = true; startInfo.Verb = "runas"; }
 Process.Start(startInfo);
}

internal static bool Writable(string dir) {
 // Writes and deletes a probe file; any exception counts as not writable.
 try { string file = Path.Combine(dir, ".write-test-" + Guid.NewGuid().ToString("N")); File.WriteAllText(file, "x"); File.Delete(file); return true; }
 catch { return false; }
}

// Runs from the temp copy: waits out the old copy, replaces the files, and
// starts the new version.
public static int Apply(string[] args) {
 try {
  // Exit code 2 marks malformed arguments.
  int id; if (args.Length < 5 || !int.TryParse(args[1], out id)) return 2;
  string stage = args[2], target = args[3], exe = args[4];
  // Waits up to 30 s for the old copy to exit; an id with no running process throws and is
  // ignored.
  try { using (Process old = Process.GetProcessById(id)) old.WaitForExit(30000); } catch { }
  Exception failure = null;
  // Up to 20 tries 500 ms apart, about 10 s, for files that may still be locked by the exiting
  // copy.
  for (int tries = 0; tries < 20; tries++) {
   try { Copy(stage, target); failure = null; break; } catch (Exception ex) { failure = ex; Thread.Sleep(500); }
  }
  if (failure != null) { MessageBox.Show("Yenilənmə faylları əvəz edilə bilmədi:\r\n" + failure.Message + "\r\n\r\nProqramı yenidən yükləyin.", "hum bal", MessageBoxButtons.OK, MessageBoxIcon.Warning); return 1; }
  string started = Path.Combine(target, exe);
  // An elevated helper starts the new version through explorer so that it
  // runs under the signed-in desktop account.
  if (Installer.IsElevated) Process.Start(new ProcessStartInfo("explorer.exe", "\"" + started + "\"")); else Process.Start(new ProcessStartInfo(started) { UseShellExecute = false, WorkingDirectory = target });
  // Deletes the stage's parent, the whole update temp folder including the zip.
  try { Directory.Delete(Path.GetDirectoryName(stage), true); } catch { }
  return 0;
 } catch (Exception ex) {
  try { MessageBox.Show(ex.Message, "hum bal", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
  return 1;
 }
}

/// <summary>
/// Overwrites matching files and recurses into subfolders; files only in the target are left in
/// place.
/// </summary>
internal static void Copy(string from, string to) {
 Directory.CreateDirectory(to);
 foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
 foreach (string folder in Directory.GetDirectories(from)) Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
}

// Checks shortly after start-up and then every six hours.
public static void Watch(Form owner) {
 if (string.IsNullOrEmpty(ManifestUrl())) return;
 Action check = delegate { Check(owner); };
 // 6 × 3,600,000 ms = 21,600,000 ms. Windows Forms timers tick on the UI thread, so Check always
 // starts there.
 timer = new Timer(); timer.Interval = 6 * 3600000; timer.Tick += delegate { check(); }; timer.Start();
 // The start-up check waits 4 s and the timer disposes itself after its single tick.
 Timer first = new Timer(); first.Interval = 4000; first.Tick += delegate { first.Stop(); first.Dispose(); check(); }; first.Start();
}

public static void Check(Form owner) {
 if (checking || shown || owner.IsDisposed) return;
 checking = true;
 System.Threading.Tasks.Task.Run(delegate {
  UpdateManifest manifest = null;
  // Fetch errors are swallowed, so a network failure just means no prompt until the next tick.
  try { manifest = Fetch(ManifestUrl()); } catch { }
  // Prompt runs on the UI thread through BeginInvoke, since the task runs on a pool thread.
  try { if (manifest != null && !owner.IsDisposed) owner.BeginInvoke(new Action(delegate { Prompt(owner, manifest); })); } catch { }
  checking = false;
 });
}

static void Prompt(Form owner, UpdateManifest manifest) {
 if (shown || owner.IsDisposed) return;
 // shown is reset after the dialog closes, so choosing to update later lets a later tick prompt
 // again.
 shown = true;
 // The dialog closes with OK once the helper has started; the program exits after the dialog's
 // own loop has ended.
 using (UpdateForm dialog = new UpdateForm(manifest)) if (dialog.ShowDialog(owner) == DialogResult.OK) Application.Exit();
 shown = false;
}
}

// Asks the user first; on confirmation it downloads, replaces and restarts.
public class UpdateForm : Form {
readonly UpdateManifest manifest;
readonly Label status;
readonly Button now, later;
readonly ProgressBar bar;
/// <summary>
/// True while downloading; OnFormClosing then cancels any close, including the Escape key through
/// CancelButton.
/// </summary>
bool busy;

public UpdateForm(UpdateManifest m) {
 manifest = m;
 Text = "hum bal • Yeni versiya";
 StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
 MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; ClientSize = new Size(460, 230);
 BackColor = Theme.Bg; Font = Theme.Font(10); Icon = Art.AppIcon;
 Controls.Add(Theme.Label("Yeni versiya hazırdır: " + m.Version, 24, 22, 412, 32, 15, FontStyle.Bold));
 string notes = string.IsNullOrWhiteSpace(m.Notes) ? "Yeniləmə proqramı avtomatik bağlayıb yenidən açacaq. Məlumatlarınız saxlanılır." : m.Notes.Trim();
 Label details = Theme.Label(notes, 24, 62, 412, 70, 10); details.ForeColor = Theme.Muted; Controls.Add(details);
 bar = new ProgressBar { Location = new Point(24, 138), Size = new Size(412, 8), Visible = false, Style = ProgressBarStyle.Continuous }; Controls.Add(bar);
 status = Theme.Label("", 24, 150, 412, 22, 9); status.ForeColor = Theme.Muted; Controls.Add(status);
 now = Theme.Btn("İndi yenilə", Start, true); now.SetBounds(24, 178, 170, 42); Controls.Add(now);
 later = Theme.Btn("Sonra", delegate { Close(); }, false); later.SetBounds(204, 178, 120, 42); Controls.Add(later);
 AcceptButton = now; CancelButton = later;
}

protected override void OnFormClosing(FormClosingEventArgs e) { if (busy) e.Cancel = true; base.OnFormClosing(e); }

void Start() {
 if (busy) return;
 // Both buttons are disabled for the download so it cannot be started twice or dismissed.
 busy = true; now.Enabled = later.Enabled = false; bar.Visible = true; status.Text = "Yüklənir…";
 System.Threading.Tasks.Task.Run(delegate {
  try {
   // Progress arrives on a background thread and is posted to the UI, clamped to the bar's 0 to
   // 100 range.
   string folder = Updater.Download(manifest, delegate(int p) { try { BeginInvoke(new Action(delegate { bar.Value = Math.Max(0, Math.Min(100, p)); status.Text = "Yüklənir… " + p + "%"; })); } catch { } });
   Updater.Launch(folder);
   // Busy is cleared first; otherwise OnFormClosing would cancel the close.
   BeginInvoke(new Action(delegate { busy = false; DialogResult = DialogResult.OK; }));
  } catch (Exception ex) {
   // On failure the form returns to its idle state with the error text shown so the user can retry
   // or close.
   try { BeginInvoke(new Action(delegate { busy = false; bar.Visible = false; status.Text = ex.Message; now.Enabled = later.Enabled = true; })); } catch { }
  }
 });
}
}

public static class UpdaterTests {
/// <summary>
/// Returns 0 when every check passes and 1 otherwise, writing each failure to standard error.
/// </summary>
public static int Run(string dir) {
 int failed = 0;
 Action<bool, string> check = delegate(bool ok, string name) { if (!ok) { failed++; Console.Error.WriteLine("FAIL " + name); } };
 try {
  Directory.CreateDirectory(dir);
  string root = Path.Combine(dir, "src"), web = Path.Combine(dir, "site"), app = Path.Combine(dir, "app");
  Directory.CreateDirectory(root); Directory.CreateDirectory(web); Directory.CreateDirectory(app);
  string exeName = Path.GetFileName(Application.ExecutablePath);
  // The package must contain an executable with the running program's name, or Download would
  // refuse it.
  File.Copy(Application.ExecutablePath, Path.Combine(root, exeName), true);
  File.WriteAllText(Path.Combine(root, "marker.txt"), "new");
  Directory.CreateDirectory(Path.Combine(root, "sound")); File.WriteAllText(Path.Combine(root, "sound", "a.txt"), "s");
  File.WriteAllText(Path.Combine(app, "marker.txt"), "old");
  // keep.txt is absent from the package, to show that Copy leaves unrelated files alone.
  File.WriteAllText(Path.Combine(app, "keep.txt"), "mine");
  string zip = Path.Combine(web, "u.zip");
  ZipFile.CreateFromDirectory(root, zip);
  string hash;
  using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(zip)) hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");

  check(Updater.IsNewer("99.1", Updater.Current), "newer");
  check(!Updater.IsNewer(Updater.Current.ToString(), Updater.Current), "same not newer");
  check(!Updater.IsNewer("junk", Updater.Current), "junk");
  check(!Updater.Safe("http://example.com/x"), "http remote refused");
  check(Updater.Safe("https://example.com/x"), "https ok");

  // A random port from 20000 to 39999 reduces clashes with other listeners.
  int port = new Random().Next(20000, 40000);
  HttpListener listener = new HttpListener();
  listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
  string bad = "";
  // Serves the manifest at /version.json with the relative address "u.zip" and the zip on any
  // other path; bad is read on each request, so setting it later changes the next manifest's hash.
  Thread server = new Thread(delegate() { try { while (true) { HttpListenerContext context = listener.GetContext(); string path = context.Request.Url.AbsolutePath; byte[] body; if (path == "/version.json") body = System.Text.Encoding.UTF8.GetBytes(Json.Write(new UpdateManifest { Version = "99.1", Url = "u.zip", Sha256 = bad.Length > 0 ? bad : hash, Notes = "n" })); else body = File.ReadAllBytes(zip); context.Response.OutputStream.Write(body, 0, body.Length); context.Response.Close(); } } catch { } });
  // A background thread does not keep the process alive after the test returns.
  server.IsBackground = true; server.Start();
  string manifestUrl = "http://127.0.0.1:" + port + "/version.json";

  UpdateManifest remote = Updater.Fetch(manifestUrl);
  check(remote != null && remote.Url.EndsWith("/u.zip"), "manifest fetched and url resolved");
  if (remote != null) {
   string staged = Updater.Download(remote, null);
   check(File.Exists(Path.Combine(staged, "marker.txt")), "downloaded and extracted");
   // Apply to a copy so this process keeps its own folder. It runs in a second process, as
   // Launch hands it over: after copying it starts the missing program named last and ends on an
   // error box, so the test waits for the copied files and then ends that process.
   using (Process apply = Process.Start(Application.ExecutablePath, "--apply-update 0 \"" + staged + "\" \"" + app + "\" nonexistent.exe")) {
    // Polls up to 300 × 100 ms = 30 s for the subfolder file and the new marker.
    for (int wait = 0; wait < 300 && !(File.Exists(Path.Combine(app, "sound", "a.txt")) && File.ReadAllText(Path.Combine(app, "marker.txt")) == "new"); wait++) Thread.Sleep(100);
    try { apply.Kill(); } catch { }
   }
   check(File.ReadAllText(Path.Combine(app, "marker.txt")) == "new", "files replaced");
   check(File.ReadAllText(Path.Combine(app, "keep.txt")) == "mine", "other files kept");
   check(File.Exists(Path.Combine(app, "sound", "a.txt")), "subfolder copied");
   // "00" can never match a full SHA-256 hex digest, so the next download must be refused.
   bad = "00";
   remote = Updater.Fetch(manifestUrl);
   bool rejected = false;
   try { Updater.Download(remote, null); } catch { rejected = true; }
   check(rejected, "wrong hash refused");
  }
  listener.Stop();
 } catch (Exception ex) { failed++; Console.Error.WriteLine("EXC " + ex); }
 return failed == 0 ? 0 : 1;
}
}

// Notification sounds ship inside the program as embedded resources and
// are written to the sound folder once. A file already there is left alone,
// so a new build never overwrites a sound under the same name.
public static class SoundFiles {
const string Prefix = "BrateTor.Sound.";
public static void Ensure() {
 try {
  System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
  string folder = NoticeSounds.Folder;
  foreach (string resource in assembly.GetManifestResourceNames()) {
   if (!resource.StartsWith(Prefix)) continue;
   // The part of the resource name after the prefix becomes the file name, so "<prefix>ding.wav"
   // is written as ding.wav.
   string path = Path.Combine(folder, resource.Substring(Prefix.Length));
   if (File.Exists(path)) continue;
   Directory.CreateDirectory(folder);
   // Errors are caught for the whole loop, so one failing resource stops the rest without reaching
   // the caller.
   using (Stream source = assembly.GetManifestResourceStream(resource)) using (FileStream target = File.Create(path)) source.CopyTo(target);
  }
 } catch { }
}
}
}
