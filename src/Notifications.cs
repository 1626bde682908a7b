using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TaskFlow {
    // SKELETON: to be written
    public sealed class NotificationService : IDisposable {
        public NotificationService(MainForm owner, string dataDir, Action restore, Action openInbox, Action exit) { throw new NotImplementedException(); }
        public bool SoundEnabled { get { throw new NotImplementedException(); } }
        public string SoundFile { get { throw new NotImplementedException(); } }
        public void BackgroundHint() { throw new NotImplementedException(); }
        public void Deliver(List<AssignmentNotice> notices) { throw new NotImplementedException(); }
        public void RecordError(string message) { throw new NotImplementedException(); }
        public void SetSound(bool enabled) { throw new NotImplementedException(); }
        public void ConfigureSound(bool enabled, string file) { throw new NotImplementedException(); }
        public void Test() { throw new NotImplementedException(); }
        public static byte[] Chime() { throw new NotImplementedException(); }
        public void Dispose() { }
    }
    public static class NativeToast { public static string Send(string title, string text) { throw new NotImplementedException(); } }
    public static class DesktopIdentity { public static void Register(string shortcutPath, string targetExe, bool force) { throw new NotImplementedException(); } }
    public static class NotificationTests { public static void Run(string dir) { throw new NotImplementedException(); } }
}
