using System;
namespace TaskFlow {
    // SKELETON: to be written
    public static class UiTests { public static int Run(string dir) { throw new NotImplementedException(); } }
}
