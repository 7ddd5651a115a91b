/*
 * Shows one small borderless note at a time near the mouse pointer and closes it when a timer
 * fires. The static current links Popup with OnFormClosed, so a new note first closes the old one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Talrinor
{
    // マウスポインタの近くに出す、フォーカスを取らない最前面の小さな通知。
    internal sealed class TopTip : Form
    {
        private static TopTip current;

        /// <summary>
        /// Show then leaves focus with the window the user was typing in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // WS_EX_NOACTIVATE | WS_EX_TOPMOST | WS_EX_TOOLWINDOW
                cp.ExStyle |= 0x08000000 | 0x00000008 | 0x00000080;
                return cp;
            }
        }

        /// <summary>
        /// Shows text near the mouse pointer for the given seconds. A new popup replaces the one
        /// still shown.
        /// </summary>
        public static void Popup(string text, int seconds)
        {
            if (current != null) { current.Close(); }
            TopTip tip = new TopTip
            {
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                TopMost = true,
                StartPosition = FormStartPosition.Manual,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.FromArgb(0xFF, 0xFF, 0xE1),
                Location = Cursor.Position + new Size(16, 16)
            };
            tip.Controls.Add(new Label { Text = text, AutoSize = true, Padding = new Padding(6) });
            current = tip;
            tip.Show();
            // Example: seconds 2 gives a 2000 ms interval. The timer disposes itself on its first
            // tick, so it fires once. A WinForms Timer rejects an interval of 0, so seconds must
            // be at least 1.
            Timer t = new Timer { Interval = seconds * 1000 };
            t.Tick += delegate
            {
                t.Dispose();
                tip.Close();
            };
            t.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Only the note still recorded clears current, so closing an older note cannot drop a
            // newer one.
            if (current == this) { current = null; }
            base.OnFormClosed(e);
        }
    }
}
