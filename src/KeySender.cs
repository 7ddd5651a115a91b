/*
 * Synthesizes keyboard input for the foreground application through SendInput. Each public method
 * gathers its key-down and key-up events into a list and sends them in one SendInput call, with
 * scan codes looked up in the layout handle returned by Win.ForegroundHKL. Every event carries
 * Marker in dwExtraInfo. Tap, Combo and ComboScan press single keys or modifier chords,
 * TapWithoutShift lifts and restores held Shift keys around a tap, and Text types strings through
 * layout keys or as Unicode characters.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Talrinor
{
    internal static class KeySender
    {
        public const ushort VK_BACK = 0x08, VK_TAB = 0x09, VK_RETURN = 0x0D, VK_SHIFT = 0x10,
            VK_CONTROL = 0x11, VK_MENU = 0x12, VK_CAPITAL = 0x14, VK_ESCAPE = 0x1B,
            VK_LEFT = 0x25, VK_UP = 0x26, VK_RIGHT = 0x27, VK_DOWN = 0x28,
            VK_LSHIFT = 0xA0, VK_RSHIFT = 0xA1;

        // 自アプリ発のイベントはこの値で識別して除外
        public static readonly UIntPtr Marker = new UIntPtr(0xFFC3D44D);

        /// <summary>
        /// SendInput needs the marshalled size of one INPUT structure as its size argument.
        /// </summary>
        private static readonly int InputSize = Marshal.SizeOf(typeof(Native.INPUT));

        private static bool IsExtended(ushort vk)
        {
            // These codes are Page Up through the arrow keys (0x21 to 0x28), Insert, Delete, right
            // Ctrl, right Alt, numpad Divide and Num Lock. They are sent with the extended flag so
            // they are not read as the keypad keys that share their scan codes.
            return (vk >= 0x21 && vk <= 0x28) || vk == 0x2D || vk == 0x2E ||
                   vk == 0xA3 || vk == 0xA5 || vk == 0x6F || vk == 0x90;
        }

        private static Native.INPUT KeyInput(ushort vk, ushort sc, bool up)
        {
            Native.INPUT inp = new Native.INPUT();
            inp.type = Native.INPUT_KEYBOARD;
            inp.u.ki.wVk = vk;
            inp.u.ki.wScan = sc;
            inp.u.ki.dwFlags = (uint)((up ? Native.KEYEVENTF_KEYUP : 0) |
                                      (IsExtended(vk) ? Native.KEYEVENTF_EXTENDEDKEY : 0));
            inp.u.ki.dwExtraInfo = Marker;
            return inp;
        }

        private static Native.INPUT UnicodeInput(char c, bool up)
        {
            Native.INPUT inp = new Native.INPUT();
            inp.type = Native.INPUT_KEYBOARD;
            // For Unicode events the virtual key stays 0 and wScan carries one UTF-16 code unit,
            // so a character outside the BMP goes out as two surrogate units.
            inp.u.ki.wScan = c;
            inp.u.ki.dwFlags = (uint)(Native.KEYEVENTF_UNICODE | (up ? Native.KEYEVENTF_KEYUP : 0));
            inp.u.ki.dwExtraInfo = Marker;
            return inp;
        }

        // スキャンコードは MapVirtualKeyEx (MAPVK_VK_TO_VSC) で引いて vk と一緒に送る。
        private static void AddKey(List<Native.INPUT> list, ushort vk, bool up, IntPtr hkl)
        {
            ushort sc = (ushort)Native.MapVirtualKeyEx(vk, 0u /* MAPVK_VK_TO_VSC */, hkl);
            list.Add(KeyInput(vk, sc, up));
        }

        private static void AddTap(List<Native.INPUT> list, ushort vk, IntPtr hkl)
        {
            AddKey(list, vk, false, hkl);
            AddKey(list, vk, true, hkl);
        }

        private static void Flush(List<Native.INPUT> list)
        {
            // An empty list sends nothing.
            if (list.Count > 0)
            {
                Native.SendInput((uint)list.Count, list.ToArray(), InputSize);
            }
        }

        // 単発キー
        public static void Tap(ushort vk)
        {
            List<Native.INPUT> buf = new List<Native.INPUT>();
            AddTap(buf, vk, Win.ForegroundHKL());
            Flush(buf);
        }

        // 修飾キー付き
        public static void Combo(ushort modVk, ushort vk)
        {
            IntPtr hkl = Win.ForegroundHKL();
            List<Native.INPUT> buf = new List<Native.INPUT>();
            AddKey(buf, modVk, false, hkl);
            AddTap(buf, vk, hkl);
            AddKey(buf, modVk, true, hkl);
            Flush(buf);
        }

        // スキャンコード指定のキーを修飾キー付きで打つ
        public static void ComboScan(ushort modVk, ushort sc)
        {
            IntPtr hkl = Win.ForegroundHKL();
            // Converts the scan code to a virtual key in the same layout, but sends the given scan
            // code unchanged instead of mapping it back.
            ushort vk = (ushort)Native.MapVirtualKeyEx(sc, 1u /* MAPVK_VSC_TO_VK */, hkl);
            List<Native.INPUT> buf = new List<Native.INPUT>();
            AddKey(buf, modVk, false, hkl);
            buf.Add(KeyInput(vk, sc, false));
            buf.Add(KeyInput(vk, sc, true));
            AddKey(buf, modVk, true, hkl);
            Flush(buf);
        }

        // 押下中の Shift を一時的に離してからキーを打ち、元に戻す
        public static void TapWithoutShift(ushort vk)
        {
            IntPtr hkl = Win.ForegroundHKL();
            // The Shift state is read once when the method is called. Only the sides that are down
            // are released and pressed again afterwards.
            bool ls = Native.IsDown(VK_LSHIFT);
            bool rs = Native.IsDown(VK_RSHIFT);
            List<Native.INPUT> buf = new List<Native.INPUT>();
            if (ls) { AddKey(buf, VK_LSHIFT, true, hkl); }
            if (rs) { AddKey(buf, VK_RSHIFT, true, hkl); }
            AddTap(buf, vk, hkl);
            if (ls) { AddKey(buf, VK_LSHIFT, false, hkl); }
            if (rs) { AddKey(buf, VK_RSHIFT, false, hkl); }
            Flush(buf);
        }

        // 文字列送信。ASCII は VkKeyScanEx で引いた物理キーで打ち、それ以外は Unicode で送る。
        // ラテン文字を含むときは CapsLock が有効なら一時的に解除する。
        public static void Text(string s)
        {
            IntPtr hkl = Win.ForegroundHKL();
            List<Native.INPUT> buf = new List<Native.INPUT>();
            bool latin = false;
            foreach (char c in s)
            {
                if (Char.IsLetter(c) && c < 128) { latin = true; }
            }
            // CapsLock is tapped off before the text and tapped back on after it, only when the
            // string has an ASCII letter and CapsLock is on. The letters then take their case only
            // from the Shift bit returned by VkKeyScanEx.
            bool caps = latin && Native.IsToggled(VK_CAPITAL);
            if (caps) { AddTap(buf, VK_CAPITAL, hkl); }
            foreach (char c in s)
            {
                // VkKeyScanEx returns -1 when the layout has no key for the character. Such
                // characters, those that need Ctrl or Alt (AltGr), and all non-ASCII ones are sent
                // as Unicode.
                short r = c < 128 ? Native.VkKeyScanEx(c, hkl) : (short)-1;
                // In the high byte of the result, 0x200 marks Ctrl and 0x400 marks Alt.
                if (r == -1 || (r & 0x600) != 0)
                {
                    buf.Add(UnicodeInput(c, false));
                    buf.Add(UnicodeInput(c, true));
                    continue;
                }
                // The low byte is the virtual key; for a result of 0x0141, vk is 0x41 and Shift is
                // pressed and released around the tap.
                ushort vk = (ushort)(r & 0xFF);
                // Bit 0x100 of the high byte means Shift is needed.
                bool shift = (r & 0x100) != 0;
                if (shift) { AddKey(buf, VK_SHIFT, false, hkl); }
                AddTap(buf, vk, hkl);
                if (shift) { AddKey(buf, VK_SHIFT, true, hkl); }
            }
            if (caps) { AddTap(buf, VK_CAPITAL, hkl); }
            Flush(buf);
        }
    }
}
