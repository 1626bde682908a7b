using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TaskFlow {
    public class ChatMessage {
        public string Id { get; set; }
        public string Author { get; set; }
        public string Text { get; set; }
        public string At { get; set; }
        public string EditedAt { get; set; }
        public string FileId { get; set; }
        public System.Collections.Generic.List<string> Mentions { get; set; }
        public int Version { get; set; }
        /// <summary>
        /// A new message gets a fresh 32-character hex Id, because the "N" Guid format has no
        /// hyphens. It starts at Version 1 with an empty, non-null Mentions list.
        /// </summary>
        public ChatMessage() { Id = Guid.NewGuid().ToString("N"); Version = 1; Mentions = new System.Collections.Generic.List<string>(); }
    }
    public class SharedFile {
        public string Id { get; set; }
        public string Owner { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
        public string Ticket { get; set; }
        public string At { get; set; }
    }
    public class PeerPresence {
        public bool IsServer { get; set; }
        public string Member { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string At { get; set; }
    }

    // Role labels and colours.
    public static class RoleInfo {
        public static string Label(string role) {
            switch (role) {
                case "todo": return "Görüləcək";
                case "doing": return "İcradadır";
                case "review": return "Yoxlamada";
                case "waiting": return "Gözləmədə";
                case "done": return "Tamamlandı";
                default: return "Hələ başlamayıb";
            }
        }
        public static Color DotColor(string role) {
            switch (role) {
                case "todo": return Color.FromArgb(231, 76, 60);
                case "doing": return Color.FromArgb(52, 152, 219);
                case "review": return Color.FromArgb(241, 196, 15);
                case "waiting": return Color.FromArgb(155, 89, 182);
                case "done": return Color.FromArgb(46, 204, 113);
                default: return Color.FromArgb(127, 140, 141);
            }
        }
        public static Color TextColor(string role) {
            switch (role) {
                case "todo": return Color.FromArgb(240, 128, 116);
                case "doing": return Color.FromArgb(93, 173, 226);
                case "review": return Color.FromArgb(244, 208, 63);
                case "waiting": return Color.FromArgb(195, 155, 211);
                case "done": return Color.FromArgb(88, 214, 141);
                // Unknown roles take their text colour from Theme.Muted rather than a fixed value,
                // so it follows the theme.
                default: return Theme.Muted;
            }
        }
        // Picks dark or white text for a solid fill.
        public static Color OnColor(Color back) {
            // This is a weighted brightness using the 0.299/0.587/0.114 luma weights on a 0–255
            // scale. For example, (241, 196, 15) gives about 188.8, which is above 140, so dark
            // text is used; (52, 152, 219) gives about 129.7, so white is used.
            double l = 0.299 * back.R + 0.587 * back.G + 0.114 * back.B;
            return l > 140 ? Color.FromArgb(24, 26, 30) : Color.White;
        }
        static readonly Color[] Extra = { Color.FromArgb(26, 188, 156), Color.FromArgb(230, 126, 34), Color.FromArgb(41, 128, 185), Color.FromArgb(142, 68, 173) };
        public static Color LaneColor(string kind, int customIndex) {
            // Any kind outside the five built-in roles takes Extra[customIndex % 4], so index 5
            // gets the second palette entry and the colours repeat every four custom lanes.
            return (kind == "todo" || kind == "doing" || kind == "review" || kind == "waiting" || kind == "done") ? DotColor(kind) : Extra[customIndex % Extra.Length];
        }
    }
}
