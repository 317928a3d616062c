// Host side of the Windows stand-in (user32.c): holds keys down and moves focus, as a player would.
using System.Runtime.InteropServices;

namespace StandIn
{
    public static class Windows
    {
        [DllImport("user32.dll")]
        public static extern void HoldKey(int vk, bool down);

        [DllImport("user32.dll")]
        public static extern void FocusWindowOf(uint processId);
    }
}
