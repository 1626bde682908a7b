using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;

namespace TaskFlow {
// Installs the running copy for the current user, with Start-menu and desktop
// shortcuts, and removes it again. The user's data in Program.DataDir is a
// separate folder and is never touched.
public static class Installer {
public static string InstallDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "hum bal"); } }

public static bool IsElevated { get { using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); } }

// The Start-menu and desktop shortcuts. A special folder the system does not
// have (Mono on Linux has no Programs folder, a new account may have no Desktop) gives no shortcut.
static List<string> Shortcuts() {
 List<string> links = new List<string>();
 foreach (Environment.SpecialFolder folder in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.Desktop }) {
  string dir = Environment.GetFolderPath(folder);
  if (dir.Length > 0 && Directory.Exists(dir)) links.Add(Path.Combine(dir, "hum bal.lnk"));
 }
 return links;
}

public static int Install(string source, string target, bool interactive) {
 try {
  // Files are overwritten but never deleted, so files the target already has stay.
  Updater.Copy(source, target);
  if (interactive) {
   string exe = Path.Combine(target, Path.GetFileName(Application.ExecutablePath));
   foreach (string link in Shortcuts()) DesktopIdentity.Register(link, exe, true);
   // Started the same way Updater.Launch starts its helper, which also works under Mono.
   Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = target });
  }
  return 0;
 } catch (Exception ex) {
  string text = "hum bal quraşdırıla bilmədi:\r\n" + ex.Message;
  if (interactive) MessageBox.Show(text, "hum bal", MessageBoxButtons.OK, MessageBoxIcon.Warning); else Console.Error.WriteLine(text);
  return 1;
 }
}

// The install folder usually does not exist yet; one that can't be made is not writable.
static bool Writable(string dir) {
 try { Directory.CreateDirectory(dir); } catch { return false; }
 return Updater.Writable(dir);
}

// True when the program was installed (or handed over to the installer) and this process should end.
public static bool Offer() {
 string here = Path.GetDirectoryName(Application.ExecutablePath), target = InstallDir;
 if (string.Equals(Path.GetFullPath(here).TrimEnd('\\', '/'), Path.GetFullPath(target).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return false;
 if (MessageBox.Show("hum bal bu kompüterə quraşdırılsın?\r\n\r\nProqram Start menyusuna və iş masasına əlavə olunacaq. Quraşdırmadan da davam etmək olar.", "hum bal", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
 if (Writable(target)) return Install(here, target, true) == 0;
 // As in Updater.Launch, a second copy asks for elevation with the "runas" verb, which needs shell execute.
 try { Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--install \"" + here + "\"") { UseShellExecute = true, Verb = "runas" }); return true; }
 catch (Exception ex) { MessageBox.Show("hum bal quraşdırıla bilmədi:\r\n" + ex.Message, "hum bal", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
}

public static int Uninstall() {
 if (MessageBox.Show("hum bal bu kompüterdən silinsin?\r\n\r\nQısayollar və proqram faylları silinəcək, məlumatlarınız saxlanılacaq.", "hum bal", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 1;
 try {
  foreach (string link in Shortcuts()) File.Delete(link);
  if (Directory.Exists(InstallDir)) Directory.Delete(InstallDir, true);
 } catch (Exception ex) {
  MessageBox.Show("hum bal silinə bilmədi:\r\n" + ex.Message, "hum bal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
  return 1;
 }
 MessageBox.Show("hum bal bu kompüterdən silindi. Məlumatlarınız saxlanıldı.", "hum bal", MessageBoxButtons.OK, MessageBoxIcon.Information);
 return 0;
}
}
}
