/*
 * Declares the Win32 constants, structures and imports used for low-level keyboard and mouse
 * hooks, synthetic input, IME queries, window and process lookups, and settings.ini access.
 * Structure layouts are sequential so that their fields match the native order.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace Talrinor
{
    // user32 / imm32 / kernel32 / shell32 の宣言。キーコードは KeySender が持つ。
    internal static class Native
    {
        /// <summary>
        /// Hook ids for SetWindowsHookEx. Low-level hooks are called on the installing thread,
        /// which needs a message loop.
        /// </summary>
        public const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
        public const int WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104;
        public const int WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204, WM_MBUTTONDOWN = 0x0207;
        /// <summary>
        /// Bits in the hook structures' flags field that mark input produced by SendInput rather
        /// than by a device.
        /// </summary>
        public const uint LLKHF_INJECTED = 0x10, LLMHF_INJECTED = 0x01;
        public const int INPUT_KEYBOARD = 1;
        /// <summary>
        /// With KEYEVENTF_UNICODE, wVk is 0 and wScan carries one UTF-16 code unit.
        /// </summary>
        public const int KEYEVENTF_EXTENDEDKEY = 0x1, KEYEVENTF_KEYUP = 0x2, KEYEVENTF_UNICODE = 0x4;
        /// <summary>
        /// WM_IME_CONTROL goes to the window returned by ImmGetDefaultIMEWnd. SMTO_ABORTIFHUNG
        /// makes SendMessageTimeout return instead of waiting on a hung window.
        /// </summary>
        public const uint WM_IME_CONTROL = 0x0283, SMTO_ABORTIFHUNG = 0x2;
        public const int IMC_GETCONVERSIONMODE = 0x1, IMC_GETOPENSTATUS = 0x5;
        /// <summary>
        /// Bits of the conversion mode returned for IMC_GETCONVERSIONMODE.
        /// </summary>
        public const int IME_CMODE_NATIVE = 0x1, IME_CMODE_ROMAN = 0x10;
        /// <summary>
        /// Access right that QueryFullProcessImageName needs.
        /// </summary>
        public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        /// <summary>
        /// A delegate passed to SetWindowsHookEx must stay referenced from managed code while the
        /// hook is installed. Otherwise the garbage collector can free it under the native caller.
        /// </summary>
        public delegate IntPtr HookProc(int nCode, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Returning false stops EnumWindows early.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        public struct KBDLLHOOKSTRUCT
        {
            /// <summary>
            /// Field order and types follow the native KBDLLHOOKSTRUCT. dwExtraInfo is
            /// pointer-sized, so it is a UIntPtr.
            /// </summary>
            public uint vkCode, scanCode, flags, time;
            public UIntPtr dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MSLLHOOKSTRUCT
        {
            /// <summary>
            /// System.Drawing.Point is two ints, the same layout as the native POINT.
            /// </summary>
            public Point pt;
            public uint mouseData, flags, time;
            public UIntPtr dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MOUSEINPUT
        {
            public int dx, dy;
            public uint mouseData, dwFlags, time;
            public UIntPtr dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct KEYBDINPUT
        {
            public ushort wVk, wScan;
            public uint dwFlags, time;
            public UIntPtr dwExtraInfo;
        }

        /// <summary>
        /// The union holds MOUSEINPUT too, so that Marshal.SizeOf(INPUT) is the size SendInput checks.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct InputUnion
        {
            [FieldOffset(0)] public MOUSEINPUT mi;
            [FieldOffset(0)] public KEYBDINPUT ki;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct INPUT
        {
            /// <summary>
            /// Sequential layout lets the runtime place the union after the padding that the native
            /// struct has on 64-bit.
            /// </summary>
            public int type;
            public InputUnion u;
        }

        // --- user32 ---
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll")]
        public static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Returns how many events were inserted. cbSize must be Marshal.SizeOf(typeof(INPUT)).
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);
        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(int vk);
        [DllImport("user32.dll")]
        public static extern short GetKeyState(int vk);
        [DllImport("user32.dll")]
        public static extern IntPtr GetKeyboardLayout(uint idThread);
        /// <summary>
        /// The low byte of the result is the virtual key and the high byte is the shift state. The
        /// result is -1 when the layout has no key for the character.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern short VkKeyScanEx(char ch, IntPtr hkl);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern uint MapVirtualKeyEx(uint uCode, uint uMapType, IntPtr hkl);
        [DllImport("user32.dll")]
        public static extern bool MessageBeep(uint uType);
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int maxCount);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowTextLength(IntPtr hwnd);
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam,
            uint flags, uint timeout, out IntPtr result);
        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")]
        public static extern IntPtr WindowFromPoint(Point pt);

        // --- imm32 ---
        [DllImport("imm32.dll")]
        public static extern IntPtr ImmGetDefaultIMEWnd(IntPtr hwnd);

        // --- kernel32 ---
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr GetModuleHandle(string name);
        [DllImport("kernel32.dll")]
        public static extern IntPtr OpenProcess(uint access, bool inherit, uint processId);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref uint size);
        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr handle);
        /// <summary>
        /// Copies def when the section or key is missing, and truncates values longer than the
        /// buffer.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern uint GetPrivateProfileString(string section, string key, string def,
            StringBuilder value, int size, string file);
        /// <summary>
        /// A null value deletes the key, while an empty string stores it with an empty value.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern bool WritePrivateProfileString(string section, string key, string value, string file);

        // --- shell32 ---
        [DllImport("shell32.dll")]
        public static extern int SHQueryUserNotificationState(out int state);

        // 押されているか（GetAsyncKeyState の最上位ビット）
        public static bool IsDown(int vk) { return (GetAsyncKeyState(vk) & 0x8000) != 0; }

        // トグル中か（GetKeyState の最下位ビット）
        public static bool IsToggled(int vk) { return (GetKeyState(vk) & 1) != 0; }
    }
}
