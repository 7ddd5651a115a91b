/*
 * Wraps Native calls that read the foreground window, a window's exe name and title, the visible
 * top-level windows, the foreground keyboard layout and the screen DPI scale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;

namespace Talrinor
{
    // 窓・プロセス・キーボード配列の問い合わせ。
    internal static class Win
    {
        public static IntPtr Active() { return Native.GetForegroundWindow(); }

        /// <summary>
        /// The exe's file name, such as "olk.exe", or null when it can't be read.
        /// </summary>
        public static string ProcessName(IntPtr hwnd)
        {
            uint pid;
            Native.GetWindowThreadProcessId(hwnd, out pid);
            IntPtr p = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (p == IntPtr.Zero) { return null; }
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                uint size = (uint)sb.Capacity;
                if (!Native.QueryFullProcessImageName(p, 0, sb, ref size)) { return null; }
                string path = sb.ToString();
                // Example: a path ending in \App\tool.exe gives tool.exe. A path with no backslash
                // comes back whole, because LastIndexOf returns -1.
                return path.Substring(path.LastIndexOf('\\') + 1);
            }
            finally { Native.CloseHandle(p); }
        }

        public static string Title(IntPtr hwnd)
        {
            int len = Native.GetWindowTextLength(hwnd);
            if (len <= 0) { return ""; }
            // Capacity len + 1 leaves room for the terminating null that GetWindowText writes.
            StringBuilder sb = new StringBuilder(len + 1);
            Native.GetWindowText(hwnd, sb, sb.Capacity);
            return sb.ToString();
        }

        public static List<IntPtr> VisibleWindows()
        {
            List<IntPtr> list = new List<IntPtr>();
            // EnumWindows calls back synchronously, so the list is complete when it returns.
            Native.EnumWindows(delegate(IntPtr h, IntPtr l)
            {
                if (Native.IsWindowVisible(h)) { list.Add(h); }
                return true;
            }, IntPtr.Zero);
            return list;
        }

        // フォアグラウンド窓のスレッドのキーボード配列
        public static IntPtr ForegroundHKL()
        {
            uint pid;
            // The thread id, not the process id, selects the layout.
            return Native.GetKeyboardLayout(Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out pid));
        }

        /// <summary>
        /// The low word of an HKL is its language id, and 0x0411 is Japanese.
        /// </summary>
        public static bool IsJapaneseIME() { return (ForegroundHKL().ToInt64() & 0xFFFF) == 0x0411; }

        public static float DpiScale()
        {
            // Scales against the 96 DPI baseline: 144 DPI gives 1.5.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) { return g.DpiX / 96f; }
        }
    }
}
