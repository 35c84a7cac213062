// Stand-in for the script host's GTA.UI namespace: notifications (printed to the host's output as
// "[notify] TEXT"), the screen's shape (a 16:9 screen) and the UI enums src/ and the menus use.
using System.Threading;

namespace GTA.UI
{
    public enum Alignment { Left, Center, Right }

    public enum HudComponent { Cash = 3, MpCash = 4, CashChange = 13 }

    public static class Notification
    {
        private static int _next;

        public static int Show(string message, bool blinking = false)
        {
            Sim.Print("[notify] " + message);
            return Interlocked.Increment(ref _next);
        }
    }

    public static class Screen
    {
        public const float Width = 1280f, Height = 720f;
        public static float AspectRatio => Width / Height;
    }
}
