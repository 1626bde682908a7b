using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;

namespace TaskFlow
{
    /// <summary>
    /// Drag test helper that drives the real mouse, on purpose.
    /// </summary>
    public static class MouseDrive
    {
        [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
        /// <summary>
        /// Flags used below are the standard mouse_event values: 0x0001 move, 0x0002 left down,
        /// 0x0004 left up.
        /// </summary>
        [DllImport("user32.dll")] private static extern void mouse_event(uint flags, uint dx, uint dy, uint data, UIntPtr extra);

        public static MainForm Host;

        /// <summary>
        /// After positioning, a zero-length relative move event is sent as well.
        /// </summary>
        public static void Move(Point p) { SetCursorPos(p.X, p.Y); mouse_event(0x0001, 0, 0, 0, UIntPtr.Zero); }
        public static void Down() { mouse_event(0x0002, 0, 0, 0, UIntPtr.Zero); }
        public static void Up() { mouse_event(0x0004, 0, 0, 0, UIntPtr.Zero); }

        public static Func<Request, Reply> Transport()
        {
            return r =>
            {
                // Working on a copy leaves Host.State untouched. Non-"move" ops, or an unknown
                // board, return the copy unchanged with Ok true.
                Workspace w = Json.Copy<Workspace>(Host.State);
                Board b = w.Boards.FirstOrDefault(x => x.Id == r.BoardId);
                if (r.Op == "move" && b != null)
                {
                    // First throws if the target card is not on the board.
                    Card c = b.Cards.First(x => x.Id == r.Target);
                    Workflow.Place(b, c, r.Extra, r.Before);
                    Collaboration.SyncProgress(b, c);
                    c.Version++;
                    w.Revision++;
                }
                return new Reply { Protocol = 8, Ok = true, State = w };
            };
        }
    }
}
