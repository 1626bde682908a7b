/*
 * Keeps member profiles (display name, bio, photo and dated status) and draws round avatars from
 * them. Apply validates profile and status requests and writes them into a Workspace. Use installs
 * a workspace's profile list, which Name, HasStatus, MarkSeen and Paint then read. Paint decodes
 * each photo once into a bitmap cache keyed by member, and Use prunes that cache when a profile or
 * its photo changes. Which statuses have been viewed is stored per member as the status timestamp,
 * in a JSON file under the data directory that is loaded on first use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TaskFlow
{
    public class MemberProfile
    {
        public string Member { get; set; }
        public string DisplayName { get; set; }
        public string Bio { get; set; }
        public string Photo { get; set; }
        public string StatusText { get; set; }
        public string StatusAt { get; set; }
    }

    public static class People
    {
        /// <summary>
        /// Holds the profile list from the workspace last passed to Use, and is empty until then.
        /// Lookups against it ignore case.
        /// </summary>
        static List<MemberProfile> current = new List<MemberProfile>();
        /// <summary>
        /// Holds decoded avatars keyed by the member string passed to Paint. Each bitmap is owned
        /// here and disposed when pruned.
        /// </summary>
        static readonly Dictionary<string, Bitmap> photos = new Dictionary<string, Bitmap>();
        /// <summary>
        /// The photo string each cached bitmap was decoded from, so a profile changed in place is
        /// still seen as changed.
        /// </summary>
        static readonly Dictionary<string, string> photoSources = new Dictionary<string, string>();

        public static MemberProfile Find(Workspace w, string member)
        {
            return w == null || w.Profiles == null ? null : w.Profiles.FirstOrDefault(p => string.Equals(p.Member, member, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A cached bitmap is kept only when the member appears in both the old and new lists and
        /// its photo string is unchanged. Otherwise it is disposed and removed, so Paint decodes it
        /// again. Keys are compared case-sensitively here.
        /// </summary>
        public static void Use(Workspace w)
        {
            var next = w == null || w.Profiles == null ? new List<MemberProfile>() : w.Profiles;
            foreach (string key in photos.Keys.ToArray())
            {
                var a = current.FirstOrDefault(p => p.Member == key);
                var b = next.FirstOrDefault(p => p.Member == key);
                if (b == null || a == null || photoSources[key] != b.Photo)
                {
                    photos[key].Dispose();
                    photos.Remove(key);
                }
            }
            current = next;
        }

        public static string Name(string member)
        {
            MemberProfile p = current.FirstOrDefault(x => string.Equals(x.Member, member, StringComparison.OrdinalIgnoreCase));
            // Falls back to the member string itself when there is no profile or the display name
            // is blank.
            return p != null && !string.IsNullOrWhiteSpace(p.DisplayName) ? p.DisplayName : member;
        }

        public static bool Active(MemberProfile p)
        {
            DateTimeOffset at;
            // A status counts only while it has text and a parseable timestamp within the last 24
            // hours, not in the future. For example, one stamped 23 hours ago is active, while one
            // from 25 hours ago is not.
            return p != null && !string.IsNullOrWhiteSpace(p.StatusText) && DateTimeOffset.TryParse(p.StatusAt, out at) && at <= DateTimeOffset.UtcNow && at > DateTimeOffset.UtcNow.AddHours(-24);
        }

        static string SeenFile { get { return Path.Combine(Program.DataDir, "seen-status.json"); } }
        /// <summary>
        /// Maps each member to the StatusAt last viewed. It is null until LoadSeen runs, and
        /// LoadSeen falls back to an empty map when the file is missing or unreadable.
        /// </summary>
        static Dictionary<string, string> seen;
        static void LoadSeen()
        {
            if (seen != null) return;
            try { seen = Json.Read<Dictionary<string, string>>(File.ReadAllText(SeenFile)); } catch { }
            if (seen == null) seen = new Dictionary<string, string>();
        }

        public static bool HasStatus(string member)
        {
            MemberProfile p = current.FirstOrDefault(x => string.Equals(x.Member, member, StringComparison.OrdinalIgnoreCase));
            if (!Active(p)) return false;
            LoadSeen();
            string old;
            // A status counts as unseen unless the stored timestamp equals the current StatusAt.
            // Posting again therefore shows the ring even with identical text.
            return !(seen.TryGetValue(p.Member, out old) && old == p.StatusAt);
        }

        public static void MarkSeen(string member, bool save)
        {
            MemberProfile p = current.FirstOrDefault(x => string.Equals(x.Member, member, StringComparison.OrdinalIgnoreCase));
            if (!Active(p)) return;
            LoadSeen();
            seen[p.Member] = p.StatusAt;
            // With save false the mark stays in memory until a later call with save true writes
            // the whole map. Write errors are ignored.
            if (!save) return;
            try { Directory.CreateDirectory(Program.DataDir); File.WriteAllText(SeenFile, Json.Write(seen)); } catch { }
        }

        public static void Paint(Graphics g, Rectangle bounds, string member)
        {
            var saved = g.Save();
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                var outer = bounds;
                // The gradient ring is drawn 2 px inside the bounds on each side. The avatar then
                // shrinks a further 4 px per side so it sits inside the ring.
                if (HasStatus(member))
                {
                    outer.Inflate(-2, -2);
                    using (var ring = new LinearGradientBrush(outer, Color.FromArgb(251,39,93), Color.FromArgb(255,173,36), 45))
                    using (var pen = new Pen(ring, 2.5f))
                        g.DrawEllipse(pen, outer);
                    outer.Inflate(-4, -4);
                }
                MemberProfile profile = current.FirstOrDefault(x => string.Equals(x.Member, member, StringComparison.OrdinalIgnoreCase));
                Bitmap photo = null;
                // Decoding happens only on a cache miss. A photo that fails to decode is not
                // cached, so initials are drawn and decoding is tried again on the next paint.
                if (profile != null && !string.IsNullOrEmpty(profile.Photo) && !photos.TryGetValue(member, out photo))
                {
                    try { using (var ms = new MemoryStream(Convert.FromBase64String(profile.Photo))) using (var img = Image.FromStream(ms)) photo = new Bitmap(img); photos[member] = photo; photoSources[member] = profile.Photo; } catch { }
                }
                if (photo != null)
                {
                    // Clipping to the ellipse makes the square bitmap round. Restore in the
                    // finally block undoes the clip and render settings for the caller.
                    using (var path = new GraphicsPath()) { path.AddEllipse(outer); g.SetClip(path, CombineMode.Intersect); g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(photo, outer); }
                }
                else
                {
                    using (var fill = new SolidBrush(Art.PersonColor(member))) g.FillEllipse(fill, outer);
                    // Without a photo, a colored disc shows the initials of the display name,
                    // using the smaller font when the circle is 35 px tall or less.
                    UiText.Draw(g, Art.Initials(Name(member)), Theme.Font(outer.Height > 35 ? 10 : 8, FontStyle.Bold), outer, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
            finally { g.Restore(saved); }
        }

        /// <summary>
        /// Turns an image file into the base64 JPEG string stored as Photo. It rotates by the EXIF
        /// orientation tag, takes the largest centered square and scales it to 192×192, which fits
        /// Apply's 256-pixel limit. For a 4000×3000 source the square is 3000 wide, starting at x =
        /// 500, y = 0.
        /// </summary>
        public static string PreparePhoto(string file)
        {
            using (Image src = Image.FromFile(file))
            {
                if (src.Width > 12000 || src.Height > 12000) throw new Exception("Daha kiçik şəkil seçin.");
                // Orientation values other than 3, 6 and 8 leave the image as is, and metadata
                // errors are ignored.
                try { if (src.PropertyIdList.Contains(0x0112)) { int o = src.GetPropertyItem(0x0112).Value[0]; if (o == 3) src.RotateFlip(RotateFlipType.Rotate180FlipNone); if (o == 6) src.RotateFlip(RotateFlipType.Rotate90FlipNone); if (o == 8) src.RotateFlip(RotateFlipType.Rotate270FlipNone); } } catch { }
                using (Bitmap b = new Bitmap(192,192)) using (Graphics g = Graphics.FromImage(b))
                {
                    // The white fill shows under any transparent areas, since the JPEG output
                    // keeps no alpha channel.
                    g.Clear(Color.White); g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    int side = Math.Min(src.Width, src.Height);
                    g.DrawImage(src, new Rectangle(0,0,192,192), new Rectangle((src.Width-side)/2, (src.Height-side)/2, side, side), GraphicsUnit.Pixel);
                    using (var ms = new MemoryStream()) { b.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg); return Convert.ToBase64String(ms.ToArray()); }
                }
            }
        }

        public static string Apply(Workspace w, Request r, string actor) { return Apply(w, r, actor, false); }

        /// <summary>
        /// Returns a short activity text for the change. Only the host may edit another member's
        /// profile, and a member without a profile gets one named after them before the request is
        /// applied.
        /// </summary>
        public static string Apply(Workspace w, Request r, string actor, bool isHost)
        {
            if (!w.Members.Any(x => string.Equals(x, actor, StringComparison.OrdinalIgnoreCase))) throw new Exception("Əvvəlcə komandaya qoşulun.");
            string target = string.IsNullOrEmpty(r.Target) ? actor : r.Target;
            // Like the actor check, the target matches ignoring case and takes the stored spelling.
            target = w.Members.FirstOrDefault(x => string.Equals(x, target, StringComparison.OrdinalIgnoreCase)); if (target == null) throw new Exception("Əməkdaş tapılmadı.");
            if (!isHost && !string.Equals(target, actor, StringComparison.OrdinalIgnoreCase)) throw new Exception("Yalnız öz profilinizi dəyişə bilərsiniz.");
            if (w.Profiles == null) w.Profiles = new List<MemberProfile>();
            MemberProfile p = Find(w, target);
            if (p == null) { p = new MemberProfile { Member = target, DisplayName = target }; w.Profiles.Add(p); }
            // Any op other than profile is treated as a status update.
            if (r.Op == "profile")
            {
                string name = (r.Text ?? "").Trim();
                if (name.Length == 0 || name.Length > 80) throw new Exception("Ad və soyad 1–80 simvol olmalıdır.");
                string photo = r.Extra ?? "";
                // The size bound applies to the base64 text and is checked before decoding. The
                // decoded image must then be 1–256 pixels on each side, and any failure is
                // reported as an invalid photo.
                if (photo.Length > 70000) throw new Exception("Profil şəkli çox böyükdür.");
                if (photo.Length > 0) try { using (var ms = new MemoryStream(Convert.FromBase64String(photo))) using (Image img = Image.FromStream(ms)) { if (img.Width > 256 || img.Height > 256 || img.Width < 1 || img.Height < 1) throw new Exception(); } } catch { throw new Exception("Profil şəkli düzgün deyil."); }
                if (r.Bio != null && r.Bio.Length > 1000) throw new Exception("Bio ən çox 1000 simvol ola bilər.");
                // A null Bio leaves the existing bio unchanged, while an empty photo string clears
                // the photo.
                p.DisplayName = name; p.Photo = photo; if (r.Bio != null) p.Bio = r.Bio.Trim();
                return "profilini yenilədi";
            }
            string status = (r.Text ?? "").Trim();
            if (status.Length > 500) throw new Exception("Status ən çox 500 simvol ola bilər.");
            // An empty status clears both text and time, so Active turns false. Otherwise StatusAt
            // is the current UTC time in round-trip format, which TryParse in Active reads back.
            p.StatusText = status; p.StatusAt = status.Length == 0 ? null : DateTimeOffset.UtcNow.ToString("O");
            return status.Length == 0 ? "statusunu sildi" : "status paylaşdı";
        }
    }
}
