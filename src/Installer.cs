using System;

namespace TaskFlow {
    // SKELETON: to be written
    public static class Installer {
        public static string InstallDir { get { throw new NotImplementedException(); } }
        public static bool IsElevated { get { throw new NotImplementedException(); } }
        public static int Install(string source, string target, bool interactive) { throw new NotImplementedException(); }
        public static bool Offer() { throw new NotImplementedException(); }
        public static int Uninstall() { throw new NotImplementedException(); }
    }
    public static class InstallerTests { public static int Run(string dir) { throw new NotImplementedException(); } }
}
