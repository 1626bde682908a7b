using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace TaskFlow {
/// <summary>
/// Loads the embedded font resources once, on first use, and hands out fonts from the private
/// collection.
/// </summary>
public static class AppFonts {
    private static readonly PrivateFontCollection collection = new PrivateFontCollection();
    /// <summary>
    /// Keeps each unmanaged font buffer; the buffers are never freed, so they stay valid for the
    /// collection and GDI for the life of the process.
    /// </summary>
    private static readonly List<IntPtr> memory = new List<IntPtr>();
    [DllImport("gdi32.dll")]
    private static extern IntPtr AddFontMemResourceEx(IntPtr data, uint size, IntPtr reserved, ref uint count);
    static AppFonts() {
        foreach (string name in new[]{"Regular","Medium","SemiBold","Bold"}) {
            using (var s = typeof(AppFonts).Assembly.GetManifestResourceStream("MoMush.Font." + name)) {
                if (s == null) throw new Exception("Space Grotesk şrifti tapılmadı.");
                byte[] data = new byte[s.Length]; int read = 0;
                // Stream.Read may return fewer bytes than asked, so reading loops until the buffer
                // is full or the stream ends.
                while (read < data.Length) {
                    int n = s.Read(data, read, data.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                IntPtr ptr = Marshal.AllocCoTaskMem(data.Length);
                Marshal.Copy(data, 0, ptr, data.Length);
                memory.Add(ptr);
                collection.AddMemoryFont(ptr, data.Length);
                uint installed = 0;
                // Also registers the same buffer with GDI, so text drawn through GDI can use the
                // font as well as GDI+.
                if (AddFontMemResourceEx(ptr, (uint)data.Length, IntPtr.Zero, ref installed) == IntPtr.Zero)
                    throw new Exception("Space Grotesk şrifti yüklənmədi.");
            }
        }
    }
    /// <summary>
    /// Prefers the family named "Space Grotesk"; if none has that name, falls back to the first
    /// loaded family. Mono's GDI+ (libgdiplus with Pango) cannot measure a font of a private
    /// collection, so there the family is taken by name from fontconfig, where
    /// AddFontMemResourceEx registered the same font.
    /// </summary>
    public static Font Create(float size, FontStyle style) {
        foreach (FontFamily family in collection.Families)
            if (family.Name == "Space Grotesk") return Type.GetType("Mono.Runtime") == null ? new Font(family, size, style) : new Font(family.Name, size, style);
        return new Font(collection.Families[0], size, style);
    }
}
}
