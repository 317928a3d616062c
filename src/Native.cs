/*
 * Wraps Win32 calls that read the asynchronous key state and find which process owns the
 * foreground window, so callers can poll keys and check focus without the engine's input. The own
 * process id and the Wine check are each computed once, when the type initializes.
 */
using System;
using System.Runtime.InteropServices;

namespace SODInputSoftlockFix
{
    // Reading the keyboard and the foreground window straight from Windows.
    internal static partial class Native
    {
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string moduleName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string procName);

        private static readonly uint OwnPid = (uint)Environment.ProcessId;

        public static readonly bool IsWine = DetectWine();

        /// <summary>
        /// Only the high bit is tested, which marks the key as held at this moment; the low bit,
        /// about earlier presses, is ignored.
        /// </summary>
        public static bool IsDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

        /// <summary>
        /// Any one of three codes counts as the modifier being held.
        /// </summary>
        public static bool CtrlDown => IsDown(0x11) || IsDown(0xA2) || IsDown(0xA3);
        public static bool ShiftDown => IsDown(0x10) || IsDown(0xA0) || IsDown(0xA1);
        public static bool AltDown => IsDown(0x12) || IsDown(0xA4) || IsDown(0xA5);

        // Wine and Proton load their own ntdll.dll, the only one that exports wine_get_version.
        private static bool DetectWine()
        {
            IntPtr ntdll = GetModuleHandle("ntdll.dll");
            return ntdll != IntPtr.Zero && GetProcAddress(ntdll, "wine_get_version") != IntPtr.Zero;
        }

        // Compares process ids, not window titles.
        public static bool IsGameForeground()
        {
            IntPtr hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero)
            {
                return false;
            }

            // The returned thread id is discarded; only the owning process id is compared, so any
            // window of this process counts.
            GetWindowThreadProcessId(hwnd, out uint pid);
            return pid == OwnPid;
        }
    }
}
