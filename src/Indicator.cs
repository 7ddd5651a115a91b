/*
 * Keeps a small always-on-top status window that does not take activation, showing whether flick
 * input is on and letting the user switch it with the ON and OFF segments. Init builds the
 * controls, reads the enabled flag from the registry, places the window from settings.ini or near
 * the work-area corner, and starts a 250 ms timer. Init must run before SetBadge or Repaint,
 * because both use controls that Init creates. Each Tick polls App.Current and system state to
 * hide or show the window, set its opacity and show a delayed tooltip. Dragging moves the window
 * directly, and the clamped position is then saved back to settings.ini.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Talrinor
{
    // 画面右下の状態表示。状態はポーリングで見る。
    internal sealed class Indicator : Form
    {
        /// <summary>
        /// Subkey that ReadEnabled looks up first under HKCU and then under HKLM; ToggleEnabled
        /// writes only the HKCU copy.
        /// </summary>
        private const string IND_REG = @"Software\Talrinor";
        /// <summary>
        /// Opacity while flick is off and the cursor is away, out of 255, so 165 gives Opacity of
        /// about 0.65.
        /// </summary>
        private const int IND_ALPHA_OFF = 165;
        private static readonly Color IND_RED = Color.FromArgb(0xE6, 0x00, 0x12);
        private static readonly Color IND_GRAY = Color.FromArgb(0x6E, 0x6E, 0x6E);
        /// <summary>
        /// Colours for whichever segment is not the active one; Seg picks between these and the
        /// active colour.
        /// </summary>
        private static readonly Color IND_IDLE_BG = Color.FromArgb(0xED, 0xED, 0xED);
        private static readonly Color IND_IDLE_FG = Color.FromArgb(0xA8, 0xA8, 0xA8);

        private PictureBox icon;
        private Label label;
        private Label onSeg;
        private Label offSeg;
        private Panel badge;
        private readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// Polling period for Tick, so the 700 ms tooltip delay is reached on about the third tick
        /// after hovering starts.
        /// </summary>
        private readonly Timer tick = new Timer { Interval = 250 };

        private int badgeCount;
        private bool enabled;
        /// <summary>
        /// -1 matches neither 0 nor 1, so the first comparison in Tick always repaints.
        /// </summary>
        private int shownOn = -1;
        /// <summary>
        /// -1 never equals a wanted alpha, so the first visible Tick always sets Opacity;
        /// afterwards Opacity is written only when the wanted value changes.
        /// </summary>
        private int alpha = -1;
        /// <summary>
        /// Zero means no hover is being timed; otherwise it holds the Environment.TickCount at
        /// which hovering began.
        /// </summary>
        private int hoverStart;
        private bool tipShown;

        private bool dragging;
        private Point dragMouse0;
        private Point dragWin0;

        /// <summary>
        /// Showing the window does not activate it, so keyboard focus stays with the window the
        /// user is typing into.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Adds a thin frame even though FormBorderStyle is None, because these bits are
                // ORed in after the base parameters are built.
                cp.Style |= 0x00800000;       // WS_BORDER
                             // WS_EX_NOACTIVATE | WS_EX_TOPMOST | WS_EX_TOOLWINDOW
                cp.ExStyle |= 0x08000000 | 0x00000008 | 0x00000080;
                return cp;
            }
        }

        /// <summary>
        /// Converts a layout size given at 96 DPI into device pixels; with scale 1.5, Px(28) is 42
        /// and Px(18) is 27. Scale is 0 until Init sets it, so every Px call before then gives 0.
        /// </summary>
        private int Px(int v) { return (int)Math.Round(v * scale); }
        private float scale;

        // コードビハインドで組み立てる（フォームの Designer は不要）
        public void Init()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None; // 既定の Font(8.25pt) でスケールされ位置がずれるのを防ぐ
            BackColor = Color.White;
            Text = "calrivel インジケーター";
            // Must be set before the first Px call below, since every control position and size
            // depends on it.
            scale = Win.DpiScale();

            Font font = new Font("Yu Gothic UI", 10f, FontStyle.Bold);
            icon = new PictureBox
            {
                Location = new Point(Px(6), Px(5)),
                Size = new Size(Px(18), Px(18)),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Image = App.AppIcon(new Size(Px(18), Px(18))).ToBitmap()
            };
            label = new Label
            {
                Location = new Point(Px(28), 0),
                Size = new Size(Px(68), Px(28)),
                Font = font,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(0x33, 0x33, 0x33),
                Text = "フリック"
            };
            onSeg = new Label
            {
                Location = new Point(Px(96), 0),
                Size = new Size(Px(42), Px(28)),
                Font = font,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "ON",
                Cursor = Cursors.Hand
            };
            offSeg = new Label
            {
                Location = new Point(Px(138), 0),
                Size = new Size(Px(42), Px(28)),
                Font = font,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "OFF",
                Cursor = Cursors.Hand
            };
            // 未読バッジは赤丸に白字で小さく左上に重ねる。
            badge = new Panel
            {
                Location = new Point(Px(15), Px(1)),
                Size = new Size(Px(14), Px(14)),
                BackColor = Color.White,
                Cursor = Cursors.Hand,
                Visible = false
            };
            // The rectangle is one pixel smaller than the panel so the right and bottom edges of
            // the ellipse are not clipped.
            badge.Paint += delegate(object o, PaintEventArgs e)
            {
                DrawBadge(e.Graphics, new Rectangle(0, 0, badge.Width - 1, badge.Height - 1), badgeCount);
            };
            // A left click on the badge opens the notices instead of starting a drag, because the
            // badge is not given the drag handlers.
            badge.MouseDown += delegate(object o, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left)
                {
                    App.Current.ShowNotices();
                }
            };

            Controls.AddRange(new Control[] { icon, label, onSeg, offSeg, badge });
            // Brought to the front so the badge, at x 15 to 29, is drawn over the icon (6 to 24)
            // and the label, which starts at 28.
            badge.BringToFront();
            // Widths add up to the client width: the label starts at 28 and is 68 wide, which
            // gives 96; the ON segment spans 96 to 138 and the OFF segment 138 to 180.
            ClientSize = new Size(Px(180), Px(28));

            onSeg.MouseDown += delegate(object o, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) { SetFlick(true); }
            };
            offSeg.MouseDown += delegate(object o, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) { SetFlick(false); }
            };

            // Only the form, the icon and the label start a drag. The segments and the badge keep
            // their own click handling.
            foreach (Control c in new Control[] { this, icon, label })
            {
                c.Cursor = Cursors.SizeAll;
                c.MouseDown += DragStart;
                c.MouseMove += DragMove;
                c.MouseUp += DragEnd;
            }

            // The order matters: the flag is needed for the menu check mark, and Repaint sets
            // shownOn before the first Tick compares against it.
            enabled = ReadEnabled();
            Repaint();
            // Creates the window handle without showing the window; Tick decides whether the
            // window becomes visible.
            CreateHandle();
            Place();
            App.Current.SetIndicatorMenuChecked(enabled);

            tick.Tick += delegate { Tick(); };
            tick.Start();
            // Runs one Tick immediately, so visibility and opacity are decided without waiting for
            // the first 250 ms interval.
            Tick();
        }

        /// <summary>
        /// HKLM is consulted only when HKCU has no ShowIndicator value, and any registry error is
        /// treated as a missing value. No value means disabled; otherwise a DWORD 1 gives "1" and
        /// is enabled, while "" or "0" is disabled.
        /// </summary>
        private static bool ReadEnabled()
        {
            object v = null;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(IND_REG))
                {
                    if (k != null) { v = k.GetValue("ShowIndicator"); }
                }
            }
            catch { }
            if (v == null)
            {
                try
                {
                    using (RegistryKey k = Registry.LocalMachine.OpenSubKey(IND_REG))
                    {
                        if (k != null) { v = k.GetValue("ShowIndicator"); }
                    }
                }
                catch { }
            }
            if (v == null) { return false; }
            string s = v.ToString();
            return s != "" && s != "0";
        }

        public void ToggleEnabled()
        {
            // The in-memory flag flips first; if the registry write below fails, the error is
            // swallowed and the new state lasts only for this session.
            enabled = !enabled;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(IND_REG))
                {
                    k.SetValue("ShowIndicator", enabled ? 1 : 0, RegistryValueKind.DWord);
                }
            }
            catch { }
            App.Current.SetIndicatorMenuChecked(enabled);
            // Applies the new flag at once, hiding or showing the window without waiting for the
            // timer.
            Tick();
        }

        public void SetBadge(int count)
        {
            badgeCount = count;
            // Zero or negative counts hide the badge; Invalidate makes the panel redraw the new
            // number.
            badge.Visible = count > 0;
            badge.Invalidate();
        }

        /// <summary>
        /// Fills the rectangle with a red circle and centres the count in white; counts above 9
        /// show as "9+". The font height is 55% of the rectangle for one character and 42% for two,
        /// so a 13-pixel rectangle gives about 7.2 px or 5.5 px.
        /// </summary>
        public static void DrawBadge(Graphics g, Rectangle r, int count)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using (SolidBrush brush = new SolidBrush(IND_RED))
            {
                g.FillEllipse(brush, r);
            }
            string text = count > 9 ? "9+" : count.ToString();
            using (Font f = new Font("Segoe UI", r.Height * (text.Length > 1 ? 0.42f : 0.55f), FontStyle.Bold, GraphicsUnit.Pixel))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // The layout box is moved down by half a pixel and made one pixel larger than the
                // circle, so the text sits centred on the filled ellipse.
                g.DrawString(text, f, Brushes.White, new RectangleF(r.X, r.Y + 0.5f, r.Width + 1, r.Height + 1), sf);
            }
        }

        // ------------------------------------------------------------
        // 状態表示
        // ------------------------------------------------------------
        private void SetFlick(bool on)
        {
            // Repaints right after telling App, so the segments change without waiting for the
            // next Tick.
            App.Current.SetFlick(on);
            Repaint();
        }

        public void Repaint()
        {
            bool on = App.Current.FlickOn;
            // Records what is drawn, so Tick repaints only when App.Current.FlickOn differs from
            // it.
            shownOn = on ? 1 : 0;
            Seg(onSeg, on, IND_RED);
            Seg(offSeg, !on, IND_GRAY);
        }

        private static void Seg(Label c, bool active, Color color)
        {
            c.BackColor = active ? color : IND_IDLE_BG;
            c.ForeColor = active ? Color.White : IND_IDLE_FG;
        }

        private void Tick()
        {
            bool on = App.Current.FlickOn;
            // Picks up flick changes made elsewhere in App, so the segments follow within one
            // tick.
            if ((on ? 1 : 0) != shownOn) { Repaint(); }

            // 全画面・プレゼンテーション中は SHQueryUserNotificationState が 2,3,4 を返す。
            int state = 0;
            // If the call throws, state stays 0 and the screen is treated as not fullscreen.
            try { Native.SHQueryUserNotificationState(out state); } catch { }
            bool fullscreen = state == 2 || state == 3 || state == 4;

            // Disabled or expired always hides the window. Fullscreen or a non-Japanese IME hides
            // it only while no drag is in progress, so the window stays on screen during a drag.
            // HideTip also clears any tooltip, and returning here skips the opacity and hover
            // logic.
            if (!enabled || App.Current.Expired || (!dragging && (fullscreen || !Win.IsJapaneseIME())))
            {
                if (Visible) { Hide(); }
                HideTip();
                return;
            }
            if (!Visible) { Visible = true; }

            // Hover is tested with the window under the cursor rather than with mouse events, so
            // it also counts when the cursor is over a child control.
            bool hover = IsOurWindow(Native.WindowFromPoint(Cursor.Position));
            // Fully opaque while flick is on or the cursor is over the window; otherwise the
            // window is partly transparent.
            int want = (on || hover) ? 255 : IND_ALPHA_OFF;
            if (want != alpha) { Opacity = want / 255.0; alpha = want; }

            // The tooltip appears once per hover, after the cursor has stayed over the window for
            // more than 700 ms with no drag. Moving away, or starting a drag, resets the timer and
            // hides the tooltip.
            if (hover && !dragging)
            {
                if (hoverStart == 0)
                {
                    hoverStart = Environment.TickCount;
                }
                else if (!tipShown && Environment.TickCount - hoverStart > 700)
                {
                    Point pp = PointToClient(Cursor.Position);
                    // The tooltip is placed 16 pixels right of and below the cursor, in client
                    // coordinates of this form.
                    tip.Show("calrivel — フリック入力", this, pp.X + 16, pp.Y + 16);
                    tipShown = true;
                }
            }
            else
            {
                hoverStart = 0;
                HideTip();
            }
        }

        // 子コントロールにもマウスが来うるので、ウィンドウ全体の当たり判定にする
        private bool IsOurWindow(IntPtr h)
        {
            return h == Handle || h == icon.Handle || h == label.Handle
                || h == onSeg.Handle || h == offSeg.Handle || h == badge.Handle;
        }

        private void HideTip()
        {
            // Hides the tooltip only if one is currently shown.
            if (tipShown) { tip.Hide(this); tipShown = false; }
        }

        // ------------------------------------------------------------
        // ドラッグ移動
        // ------------------------------------------------------------
        private void DragStart(object sender, MouseEventArgs e)
        {
            // Records the start positions of the cursor and of the window in screen coordinates.
            // Capture keeps mouse messages coming to the pressed control even after the cursor
            // leaves it.
            if (e.Button != MouseButtons.Left) { return; }
            HideTip();
            dragging = true;
            dragMouse0 = Cursor.Position;
            dragWin0 = Location;
            ((Control)sender).Capture = true;
        }

        private void DragMove(object sender, MouseEventArgs e)
        {
            if (!dragging) { return; }
            Point c = Cursor.Position;
            // The new position is the old window position plus the cursor movement, taken from
            // Cursor.Position in screen coordinates so the result does not depend on which child
            // was pressed. For example, a window at (100,200) dragged from (150,210) to (170,230)
            // moves to (120,220).
            Native.SetWindowPos(Handle, IntPtr.Zero,
                dragWin0.X + c.X - dragMouse0.X, dragWin0.Y + c.Y - dragMouse0.Y, 0, 0,
                0x0001 | 0x0004 | 0x0010); // SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE
        }

        private void DragEnd(object sender, MouseEventArgs e)
        {
            if (!dragging) { return; }
            dragging = false;
            ((Control)sender).Capture = false;
            // Ticks during the drag reset hoverStart to 0; setting it to now makes the tooltip
            // wait a fresh 700 ms after the drop.
            hoverStart = Environment.TickCount;
            // The dropped position is clamped onto a screen before it is saved, so the stored
            // coordinates are always ones the window could be placed at.
            ClampAndSave();
        }

        protected override void WndProc(ref Message m)
        {
            // WM_MOUSEACTIVATE にはアクティブ化しない旨 (MA_NOACTIVATE) を返す
            if (m.Msg == 0x0021)
            {
                // Returns without calling base, so a click never activates the indicator.
                m.Result = (IntPtr)3;
                return;
            }
            // WM_DISPLAYCHANGE
            if (m.Msg == 0x007E)
            {
                // ClampAndSave runs 1.5 s after a display change. The timer disposes itself on its
                // first tick, so it fires once; several changes in a row each start their own
                // timer. The message still goes on to base.WndProc.
                Timer t = new Timer { Interval = 1500 };
                t.Tick += delegate { t.Dispose(); ClampAndSave(); };
                t.Start();
            }
            base.WndProc(ref m);
        }

        private void Place()
        {
            string sx = IniRead("X");
            string sy = IniRead("Y");
            Point p;
            int xi, yi;
            // Both coordinates must parse; a missing or malformed X or Y falls back to the default
            // corner, and a saved point is still clamped.
            if (int.TryParse(sx, out xi) && int.TryParse(sy, out yi))
            {
                p = Clamp(new Point(xi, yi));
            }
            else
            {
                p = DefaultPos();
            }
            Location = p;
        }

        private Point DefaultPos()
        {
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // Bottom-right of the primary screen's working area, with a 12-pixel margin; it uses
            // the current outer Width and Height, so ClientSize must already be set.
            return new Point(wa.Right - Width - 12, wa.Bottom - Height - 12);
        }

        /// <summary>
        /// Uses the screen whose working area contains the window's centre and pulls the window
        /// fully inside that area. For a 180×28 window at (1800,1000) on a 1920×1040 area, the
        /// centre (1890,1014) is inside, so the result is (1740,1000). If the centre is on no
        /// screen, the default position is used.
        /// </summary>
        private Point Clamp(Point p)
        {
            Point center = new Point(p.X + Width / 2, p.Y + Height / 2);
            foreach (Screen s in Screen.AllScreens)
            {
                Rectangle wa = s.WorkingArea;
                if (wa.Contains(center))
                {
                    return new Point(
                        Math.Max(wa.Left, Math.Min(p.X, wa.Right - Width)),
                        Math.Max(wa.Top, Math.Min(p.Y, wa.Bottom - Height)));
                }
            }
            return DefaultPos();
        }

        /// <summary>
        /// The ini path is fixed once, when the class is first used, from DebugLog.DataDir.
        /// </summary>
        private static readonly string IniFile =
            System.IO.Path.Combine(DebugLog.DataDir, "settings.ini");

        private void ClampAndSave()
        {
            Location = Clamp(Location);
            try
            {
                // The data directory is created before writing, and write errors are ignored, so
                // the window keeps its new position even when saving fails.
                System.IO.Directory.CreateDirectory(DebugLog.DataDir);
                Native.WritePrivateProfileString("Indicator", "X", Location.X.ToString(), IniFile);
                Native.WritePrivateProfileString("Indicator", "Y", Location.Y.ToString(), IniFile);
            }
            catch { }
        }

        private static string IniRead(string key)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(64);
            // A missing key yields the empty default, which then fails int.TryParse in Place.
            // Values are read into a 64-character buffer.
            Native.GetPrivateProfileString("Indicator", key, "", sb, sb.Capacity, IniFile);
            return sb.ToString();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer and the tooltip are owned by this form and are released together with
                // it.
                tick.Dispose();
                tip.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
