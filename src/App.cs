/*
 * Runs the tray-resident application. The constructor reads the license and trial start, builds
 * the tray menu, starts the Engine and only then creates the Indicator, and menu handlers call
 * back into SetFlick, ShowNotices, ActivateLicense and Exit. Flick on or off lives in
 * Engine.Suspended, and FlickOn and the menu check are read back from it. Notices collects
 * messages, and unread counts the ones not yet shown, which the Indicator badge mirrors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace Talrinor
{
    // 常駐本体。タスクトレイのメニュー・エンジン・インジケーター・お知らせをまとめる。
    internal sealed class App : ApplicationContext
    {
        /// <summary>
        /// Trial length in days. Expired uses a strict greater-than against it, so a trial started
        /// exactly 30 days ago still runs.
        /// </summary>
        private const int TrialDays = 30;

        public static App Current { get; private set; }

        internal readonly Engine Engine;
        internal readonly Indicator Indicator;
        internal readonly List<string> Notices = new List<string>();
        private int unread;
        /// <summary>
        /// Refreshed after every activation attempt from Licenses.Current.Check, not from the state
        /// that Activate returns.
        /// </summary>
        private bool licensed;
        private readonly DateTime trialStart;
        internal readonly NotifyIcon Tray;
        private readonly ToolStripMenuItem flickItem;
        private readonly ToolStripMenuItem indicatorItem;

        public App()
        {
            Current = this;
            licensed = Licenses.Current.Check(null).IsValid;
            trialStart = ReadTrialStart();

            flickItem = new ToolStripMenuItem("フリック入力", null, delegate { SetFlick(!FlickOn); });
            indicatorItem = new ToolStripMenuItem("インジケーターを表示", null, delegate { Indicator.ToggleEnabled(); });
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.AddRange(new ToolStripItem[]
            {
                flickItem,
                indicatorItem,
                new ToolStripMenuItem("お知らせ", null, delegate { ShowNotices(); }),
                new ToolStripMenuItem("ライセンス認証…", null, delegate { ActivateLicense(); }),
                new ToolStripSeparator(),
                new ToolStripMenuItem("終了", null, delegate { Exit(); })
            });
            Tray = new NotifyIcon
            {
                Icon = AppIcon(SystemInformation.SmallIconSize),
                Text = "calrivel",
                ContextMenuStrip = menu,
                Visible = true
            };

            Engine = new Engine();
            // Assigned before Start, so the handler is in place once the Engine runs. It turns
            // flick off through SetFlick, which also clears the tray check, and adds a notice.
            Engine.RunawayStopped = delegate
            {
                SetFlick(false);
                Notify("短時間に大量のキー入力があったため、フリック入力を OFF にしました。");
            };
            // A failed Start becomes a notice instead of ending the app. SetFlick still runs
            // below, and FlickOn also reads Engine.Running.
            try { Engine.Start(); }
            catch (InvalidOperationException ex) { Notify(ex.Message); }
            if (Expired) { Notify("試用期間が終わりました。フリック入力を使うにはライセンスを認証してください。"); }
            SetFlick(true);   // 期限切れなら OFF のまま

            Indicator = new Indicator();
            Indicator.Init();
            // Notices added before the Indicator existed only raised unread. This call pushes that
            // count to the badge.
            Indicator.SetBadge(unread);
        }

        /// <summary>
        /// The trial starts at the first start, recorded once in settings.ini. A record that can't be
        /// read counts as a trial long over.
        /// </summary>
        private static DateTime ReadTrialStart()
        {
            string s = Settings.Get("License", "TrialStart", "");
            DateTime t;
            if (s == "")
            {
                t = DateTime.UtcNow;
                Settings.Set("License", "TrialStart", t.ToString("o", CultureInfo.InvariantCulture));
            }
            else if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t))
            {
                t = DateTime.MinValue;
            }
            return t;
        }

        public static Icon AppIcon(Size size)
        {
            using (Stream s = typeof(App).Assembly.GetManifestResourceStream("Talrinor.app.ico"))
            {
                return new Icon(s, size);
            }
        }

        public bool Expired
        {
            // Example: unlicensed with trialStart 31 days back, 31 days exceeds 30 and Expired is
            // true. Once licensed, it is false whatever the date.
            get { return !licensed && DateTime.UtcNow - trialStart > TimeSpan.FromDays(TrialDays); }
        }

        public bool FlickOn { get { return Engine.Running && !Engine.Suspended; } }

        public void SetFlick(bool on)
        {
            // Expired wins over the request: SetFlick(true) during an expired trial still sets
            // Suspended, so FlickOn stays false.
            Engine.Suspended = !on || Expired;
            flickItem.Checked = FlickOn;
        }

        public void SetIndicatorMenuChecked(bool on) { indicatorItem.Checked = on; }

        // ------------------------------------------------------------------ お知らせ

        private void Notify(string text)
        {
            Notices.Add(text);
            unread++;
            // Indicator is still null while the constructor is reporting notices.
            if (Indicator != null) { Indicator.SetBadge(unread); }
        }

        public void ShowNotices()
        {
            // The badge is cleared before MessageBox.Show, which blocks until the box closes.
            unread = 0;
            Indicator.SetBadge(0);
            MessageBox.Show(Notices.Count == 0 ? "お知らせはありません。"
                : string.Join(Environment.NewLine + Environment.NewLine, Notices), "calrivel お知らせ");
        }

        // ------------------------------------------------------------------ ライセンス

        private void ActivateLicense()
        {
            string code = Interaction.InputBox("ライセンスコードを入力してください。", "calrivel ライセンス認証", "");
            // Interaction.InputBox returns an empty string when cancelled, so a cancel or a blank
            // entry leaves the license untouched.
            if (code.Trim() == "") { return; }
            LicenseState state = Licenses.Current.Activate(code, null).State;
            // A change here changes Expired, but flick stays as it is until SetFlick is next
            // called.
            licensed = Licenses.Current.Check(null).IsValid;
            MessageBox.Show(StateText(state), "calrivel ライセンス認証");
        }

        private static string StateText(LicenseState state)
        {
            switch (state)
            {
                case LicenseState.Valid: return "ライセンスを認証しました。";
                case LicenseState.Invalid: return "ライセンスコードが正しくありません。";
                case LicenseState.Revoked: return "このライセンスは無効にされています。";
                case LicenseState.NotAvailable: return "このビルドではライセンス認証を利用できません。";
                default: return "ライセンスコードがありません。";
            }
        }

        // ------------------------------------------------------------------ 終了

        public void Exit()
        {
            // The order is Engine, then Indicator, then the tray icon is hidden before it is
            // disposed. ExitThread then ends the loop run by Application.Run.
            Engine.Dispose();
            Indicator.Dispose();
            Tray.Visible = false;
            Tray.Dispose();
            ExitThread();
        }
    }
}
