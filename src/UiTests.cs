using System;
using System.Collections.Generic;
using System.IO;

namespace TaskFlow
{
    /// <summary>
    /// The --ui-test mode: runs the window tests that need no server. The first failed check
    /// throws, so the results file holds the passes before it and the error.
    /// </summary>
    public static class UiTests
    {
        public static int Run(string dir)
        {
            var results = new List<string>();
            try
            {
                Directory.CreateDirectory(dir);
                ButtonPaintTests.Run(dir, results);
                ChatBubbleTests.UI(results);
                MenuTests.UI(results);
                ViewerTests.UI(dir, results);
                Release14Tests.UI(dir, results);
                File.WriteAllText(Path.Combine(dir, "ui-test-results.txt"), "ALL UI TESTS PASSED\r\n" + string.Join("\r\n", results));
                return 0;
            }
            catch (Exception error)
            {
                File.WriteAllText(Path.Combine(dir, "ui-test-results.txt"), string.Join("\r\n", results) + "\r\n" + error);
                return 1;
            }
        }
    }
}
