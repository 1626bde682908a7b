/*
 * Checks Installer.Install in non-interactive mode against a source and target folder built under
 * dir. A first install must copy every file byte for byte, a second must overwrite a changed file
 * while keeping a file only the target has, and a missing source must give 1. Each failed check is
 * counted and written to the error stream, and the method returns 0 only when none failed.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TaskFlow {
// Installs into folders under dir only (never InstallDir), without shortcuts or a start.
public static class InstallerTests {
public static int Run(string dir) {
 int failed = 0;
 Action<bool, string> check = delegate(bool ok, string name) { if (!ok) { failed++; Console.Error.WriteLine("FAIL " + name); } };
 try {
  string source = Path.Combine(dir, "source"), target = Path.Combine(dir, "target");
  Directory.CreateDirectory(Path.Combine(source, "sound"));
  File.Copy(Application.ExecutablePath, Path.Combine(source, Path.GetFileName(Application.ExecutablePath)), true);
  File.WriteAllText(Path.Combine(source, "marker.txt"), "one");
  File.WriteAllBytes(Path.Combine(source, "sound", "a.wav"), new byte[] { 0, 1, 2, 255 });

  check(Installer.Install(source, target, false) == 0, "install");
  bool same = true;
  foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
   // Maps each source file to its place in the target, so dir/source/sound/a.wav is compared with
   // dir/target/sound/a.wav.
   string copy = target + file.Substring(source.Length);
   same &= File.Exists(copy) && File.ReadAllBytes(copy).SequenceEqual(File.ReadAllBytes(file));
  }
  check(same, "files arrive byte for byte");

  File.WriteAllText(Path.Combine(source, "marker.txt"), "two");
  File.WriteAllText(Path.Combine(target, "keep.txt"), "mine");
  check(Installer.Install(source, target, false) == 0, "second install");
  check(File.ReadAllText(Path.Combine(target, "marker.txt")) == "two", "changed file overwritten");
  check(File.ReadAllText(Path.Combine(target, "keep.txt")) == "mine", "other files kept");

  check(Installer.Install(Path.Combine(dir, "missing"), Path.Combine(dir, "nowhere"), false) == 1, "missing source fails");
 } catch (Exception ex) { failed++; Console.Error.WriteLine("EXC " + ex); }
 return failed == 0 ? 0 : 1;
}
}
}
