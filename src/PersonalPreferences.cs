/*
 * Lists the .wav notification sounds in the data directory's sound folder and maps a chosen name
 * to its full path, using the default when none is set. Notice preferences are read from and
 * written to a JSON file in a given directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TaskFlow
{
    public class SoundChoice
    {
        public string File { get; set; }
        public string Title { get; set; }
        public override string ToString() { return Title; }
    }

    public static class NoticeSounds
    {
        public const string Default = "Message Notification.wav";
        public static string Folder { get { return Path.Combine(Program.DataDir, "sound"); } }

        public static List<SoundChoice> Choices()
        {
            SoundFiles.Ensure();
            if (!Directory.Exists(Folder)) return new List<SoundChoice>();
            return Directory.GetFiles(Folder, "*.wav").OrderBy(x => x)
                .Select(x => new SoundChoice { File = Path.GetFileName(x), Title = Path.GetFileNameWithoutExtension(x) }).ToList();
        }

        public static string Resolve(string file)
        {
            if (string.IsNullOrEmpty(file)) file = Default;
            // Names with a directory part are rejected, as are names not among the listed .wav
            // files (compared ignoring case). Only a bare listed name is joined to the folder.
            if (file != Path.GetFileName(file) || !Choices().Any(x => string.Equals(x.File, file, StringComparison.OrdinalIgnoreCase)))
                throw new Exception("Bildiriş səsi tapılmadı. Proqramın sound qovluğunu yoxlayın.");
            return Path.Combine(Folder, file);
        }

        public static NoticePreferences Load(string dir)
        {
            // A missing or unreadable file, or JSON that reads as null, gives default preferences
            // instead of an error.
            try { return Json.Read<NoticePreferences>(File.ReadAllText(Path.Combine(dir, "notice-preferences.json"))) ?? new NoticePreferences(); }
            catch { return new NoticePreferences(); }
        }

        public static void Save(string dir, NoticePreferences p)
        {
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "notice-preferences.json"), temp = file + ".tmp";
            // Writing to a temporary file first and then swapping it in means a failed write
            // leaves the previous preferences file untouched.
            File.WriteAllText(temp, Json.Write(p));
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
        }
    }
}
