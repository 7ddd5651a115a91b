/*
 * Checks the tray menu, licensing, trial, and the Indicator's position, visibility, badge and
 * dragging through whole App runs under xUnit. Tests often pass Ui.Run a second lambda that writes
 * registry or settings.ini values, and several tests call Ui.Run more than once with different
 * stored values.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Talrinor.Tests
{
    // トレイ・ライセンス・試用期間・インジケーターの仕事（JOBS 1〜7, 19〜21）
    public class AppTests
    {
        /// <summary>
        /// Writes DWORD 1 to ShowIndicator under the current user's Software key.
        /// </summary>
        private static void ShowIndicator()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Talrinor"))
            {
                k.SetValue("ShowIndicator", 1, RegistryValueKind.DWord);
            }
        }

        private static Label Segment(App app, string text)
        {
            // Single throws when no label, or more than one label, carries the text.
            return app.Indicator.Controls.OfType<Label>().Single(l => l.Text == text);
        }

        private static string Click(Control c, string how = "click")
        {
            // Uses the control's center in screen coordinates. An empty how leaves the script with
            // only the mouse line.
            Point p = c.PointToScreen(new Point(c.Width / 2, c.Height / 2));
            return Ui.Keys("mouse " + p.X + " " + p.Y + "\n" + how);
        }

        private static ToolStripMenuItem Item(App app, string text)
        {
            return app.Tray.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
        }

        [Fact]
        public void AHookThatCantBeSetBecomesANoticeAndFlickStaysOff()
        {
            Ui.Run(app =>
            {
                // With the script "hooks 0" in the second lambda, SetFlick(true) must still leave
                // FlickOn false. Exactly one notice must record the failure, and S must pass as s.
                app.SetFlick(true);
                Assert.False(app.FlickOn);
                Assert.Single(app.Notices);
                Assert.Equal("s", Ui.Keys("key S"));
            }, () => Ui.Keys("hooks 0"));
        }

        [Fact]
        public void LicenceCodesAreNotAvailableAndNothingIsStored()
        {
            Ui.Run(app =>
            {
                // A code of 115 characters: the prefix followed by 112 twos.
                string code = "WK-" + new string('2', 112);
                Assert.Equal(LicenseState.NotAvailable, Licenses.Current.Activate(code, null).State);
                Assert.Equal(LicenseState.None, Licenses.Current.Check(null).State);
                Settings.Set("License", "Code", code);
                Assert.Equal(LicenseState.NotAvailable, Licenses.Current.Check(null).State);
                Settings.Set("License", "Code", "");
            });
        }

        [Fact]
        public void AfterTheTrialFlickStaysOffAndTheIndicatorHides()
        {
            Ui.Run(app =>
            {
                // Trial start 31 days back: 31 exceeds TrialDays 30, so Expired holds, SetFlick
                // cannot turn flick on, and there is one notice.
                Assert.True(app.Expired);
                app.SetFlick(true);
                Assert.False(app.FlickOn);
                Assert.Single(app.Notices);
                Ui.Pump(300);
                Assert.False(app.Indicator.Visible);
            }, () =>
            {
                ShowIndicator();
                Settings.Set("License", "TrialStart", DateTime.UtcNow.AddDays(-31).ToString("o"));
            });
            // One day back is inside the trial, so flick is on.
            Ui.Run(app => Assert.True(app.FlickOn && !app.Expired),
                () => Settings.Set("License", "TrialStart", DateTime.UtcNow.AddDays(-1).ToString("o")));
            // An empty TrialStart makes ReadTrialStart record a new start.
            Ui.Run(app => Assert.NotEqual("", Settings.Get("License", "TrialStart", "")),
                () => Settings.Set("License", "TrialStart", ""));
        }

        [Fact]
        public void IndicatorShowsInTheCornerOnlyWhileItShould()
        {
            Ui.Run(app =>
            {
                Ui.Pump(300);
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                // The default spot is 12 pixels in from the working area's bottom-right. Example:
                // with Right 1920 and Width 100, X is 1808.
                Assert.Equal(new Point(wa.Right - app.Indicator.Width - 12, wa.Bottom - app.Indicator.Height - 12),
                    app.Indicator.Location);
                // Each script must hide the Indicator, and the following script restores layout
                // 0411 and fullscreen 0 before the next round.
                foreach (string hide in new[] { "layout 0409", "fullscreen 1" })
                {
                    Assert.True(app.Indicator.Visible);
                    Ui.Keys(hide);
                    Ui.Pump(300);
                    Assert.False(app.Indicator.Visible);
                    Ui.Keys("layout 0411\nfullscreen 0");
                    Ui.Pump(300);
                }
                // Toggling from the menu hides the Indicator, clears the check and stores 0 in the
                // per-user ShowIndicator value.
                Item(app, "インジケーターを表示").PerformClick();
                Assert.False(app.Indicator.Visible || Item(app, "インジケーターを表示").Checked);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Talrinor"))
                {
                    Assert.Equal(0, k.GetValue("ShowIndicator"));
                }
            }, () =>
            {
                ShowIndicator();
                Settings.Set("Indicator", "X", "");
            });
        }

        [Fact]
        public void AMachineWideSettingShowsTheIndicator()
        {
            Ui.Run(app =>
            {
                Ui.Pump(300);
                Assert.True(app.Indicator.Visible && Item(app, "インジケーターを表示").Checked);
            }, () =>
            {
                // Only the machine-wide value remains, and it alone must show the Indicator and
                // check the menu.
                Registry.CurrentUser.CreateSubKey(@"Software\Talrinor").DeleteValue("ShowIndicator", false);
                Registry.LocalMachine.CreateSubKey(@"Software\Talrinor").SetValue("ShowIndicator", 1);
            });
            Registry.LocalMachine.CreateSubKey(@"Software\Talrinor").DeleteValue("ShowIndicator", false);
        }

        [Fact]
        public void SegmentsAndTrayItemSetFlickAndBothShowIt()
        {
            Ui.Run(app =>
            {
                Ui.Pump(300);
                // Clicking OFF, then moving the pointer to 1,1, must turn flick off, uncheck the
                // tray item and leave the resting opacity at 165/255.
                Click(Segment(app, "OFF"));
                Ui.Keys("mouse 1 1");
                Ui.Pump(300);
                Assert.False(app.FlickOn || Item(app, "フリック入力").Checked);
                Assert.Equal(165 / 255.0, app.Indicator.Opacity, 3);
                Click(Segment(app, "ON"), "");   // 指を置くと不透明に、0.7 秒でツールチップ
                Ui.Pump(1200);
                Assert.Equal(1.0, app.Indicator.Opacity, 3);
                // Reads the private tipShown field by reflection, so renaming that field breaks
                // this test.
                Assert.True((bool)typeof(Indicator).GetField("tipShown", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(app.Indicator));
                Click(Segment(app, "ON"));
                Ui.Pump(300);
                Assert.True(app.FlickOn && Item(app, "フリック入力").Checked);
                Item(app, "フリック入力").PerformClick();
                Ui.Pump(300);
                // The tray item toggles flick off again, and the OFF segment's background must
                // then be 0x6E6E6E.
                Assert.Equal(Color.FromArgb(0x6E, 0x6E, 0x6E).ToArgb(), Segment(app, "OFF").BackColor.ToArgb());
            }, ShowIndicator);
        }

        [Fact]
        public void BadgeCountsUnreadNoticesAndAClickShowsThem()
        {
            Ui.Run(app =>
            {
                Panel badge = app.Indicator.Controls.OfType<Panel>().Single();
                // 41 presses of S set off the runaway guard, whose notice raises the badge.
                Ui.Keys("key" + string.Concat(Enumerable.Repeat(" S", 41)));
                Ui.Pump(300);
                Assert.True(badge.Visible);
                Form box = null;
                // MessageBox.Show is modal, so this timer polls every 300 ms from inside its loop,
                // finds the box by its title and closes it.
                Timer t = new Timer { Interval = 300 };
                t.Tick += delegate
                {
                    box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "calrivel お知らせ");
                    if (box != null) { t.Dispose(); box.Close(); }
                };
                t.Start();
                Click(badge);
                Ui.Pump(1000);
                Assert.NotNull(box);
                Assert.False(badge.Visible);
            }, ShowIndicator);
        }

        [Fact]
        public void DraggingMovesTheIndicatorWithinTheScreenAndTheNextStartPutsItThere()
        {
            Point dropped = Point.Empty;
            Ui.Run(app =>
            {
                Ui.Pump(300);
                Control label = app.Indicator.Controls.OfType<Label>().First();
                Click(label, "press");
                Ui.Pump(200);
                // Dragging toward 5,5, outside the top-left, must leave the Indicator clamped at
                // the working area's origin with its X saved to settings.ini.
                Ui.Keys("mouse 300 200\nmouse 5 5");   // 左上の外へ
                Ui.Pump(200);
                Ui.Keys("release");
                Ui.Pump(300);
                dropped = app.Indicator.Location;
                Assert.Equal(Screen.PrimaryScreen.WorkingArea.Location, dropped);
                Assert.Equal(dropped.X.ToString(), Settings.Get("Indicator", "X", ""));
            }, ShowIndicator);
            Ui.Run(app => Assert.Equal(dropped, app.Indicator.Location));
            // An X of 5000, off screen, must fall back to the corner default.
            Ui.Run(app =>
            {
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                Assert.Equal(new Point(wa.Right - app.Indicator.Width - 12, wa.Bottom - app.Indicator.Height - 12),
                    app.Indicator.Location);
            }, () => Settings.Set("Indicator", "X", "5000"));
        }

        [Fact]
        public void ExitRemovesTheHooksAndTheTrayIcon()
        {
            Ui.Run(app =>
            {
                // After the exit item, the tray icon is hidden and S passes as s.
                Item(app, "終了").PerformClick();
                Assert.False(app.Tray.Visible);
                Assert.Equal("s", Ui.Keys("key S"));
            });
        }
    }
}
