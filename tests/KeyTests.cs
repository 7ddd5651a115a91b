/*
 * Checks key handling end to end through App. Expected strings are romaji for the kana plus braced
 * names such as {BS}, {Tab} or {Beep}. Reflection reaches private Engine fields, and the last test
 * reads debug.log.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Talrinor.Tests
{
    // キー入力の仕事（JOBS 8〜18）を App とスタンドインを通して試す。
    public class KeyTests
    {
        [Fact]
        public void ADanKeysTypeTheirKanaAndConfirmAConversionFirst()
        {
            Ui.Run(app =>
            {
                // Ten keys give ten kana in order, from ma to na.
                Assert.Equal("masahawakaatayarana", Ui.Keys("key W E R A S D F X C V"));
                Assert.Equal("nnltu-", Ui.Keys("key O Z Q"));
                // E after N is preceded by {Tab}{Enter}, which confirms the conversion before sa.
                Assert.Equal("ka{Tab}{Enter}sa", Ui.Keys("key S N E"));
            });
        }

        [Fact]
        public void FlickReplacesTheKanaWithItsColumn()
        {
            Ui.Run(app =>
            {
                // Each later key erases the last kana with {BS} and types another of the ka
                // column: ki, ku, ke, ko.
                Assert.Equal("ka{BS}ki{BS}ku{BS}ke{BS}ko", Ui.Keys("key S J I L K"));
                Assert.Equal("ya{BS}yu{BS}yo", Ui.Keys("key X I K"));
                // In the ya and wa columns, the same keys give brackets, wo, nn and the long mark.
                Assert.Equal("ya{BS}「ya{BS}」wa{BS}wowa{BS}nnwa{BS}-", Ui.Keys("key X J L X L A J A I A L"));
            });
        }

        [Fact]
        public void UCyclesDakutenAndBeepsWhereThereIsNone()
        {
            Ui.Run(app =>
            {
                // U steps ka to ga and back, and the ha row cycles ha, ba, pa, ha.
                Assert.Equal("ka{BS}ga{BS}ka", Ui.Keys("key S U U"));
                Assert.Equal("ha{BS}ba{BS}pa{BS}ha", Ui.Keys("key R U U U"));
                Assert.Equal("ya{BS}lya", Ui.Keys("key X U"));
                // ra has no variant, so U beeps and opens a TopTip, which is gone after a 2300 ms
                // pump.
                Assert.Equal("ra{Beep}", Ui.Keys("key C U"));
                TopTip tip = Application.OpenForms.OfType<TopTip>().Single();
                Assert.Equal("この文字に濁点・小文字はありません", tip.Controls[0].Text);
                Ui.Pump(2300);
                Assert.Empty(Application.OpenForms.OfType<TopTip>());
            });
        }

        [Fact]
        public void ConversionKeys()
        {
            Ui.Run(app =>
            {
                // Each N adds a {Tab}, and M gives {Enter}.
                Assert.Equal("ka{Tab}{Tab}{Enter}", Ui.Keys("key S N N M"));
                // With LShift held, J and L give {Left} and {Right} instead of kana.
                Assert.Equal("ka {Left}{Right}{Esc}{BS}{Up}",
                    Ui.Keys("key S Space\ndown LShift\nkey J L\nup LShift\nkey Esc P I"));
                Assert.Equal("ka{Enter}{Left}", Ui.Keys("key S Enter J"));
            });
        }

        [Fact]
        public void SymbolKeysPassAndLeaveKana()
        {
            Ui.Run(app => Assert.Equal("ka1{Left}", Ui.Keys("key S 1 J")));
        }

        [Fact]
        public void CapsLockTogglesKanaAndEnAndShiftCapsLockTogglesCapsLock()
        {
            Ui.Run(app =>
            {
                Assert.Equal("ka", Ui.Keys("key Caps Caps S"));   // 2回押しはかなへ戻す
                Ui.Pump(400);
                Assert.Equal("s", Ui.Keys("key Caps S"));
                Ui.Pump(400);
                // Two Caps presses under LShift yield a single {Caps}.
                Assert.Equal("{Caps}", Ui.Keys("down LShift\nkey Caps Caps\nup LShift"));
                // かなへ戻す。CapsLock 中のかなは一時的に解除して打つ
                Assert.Equal("{Caps}ka{Caps}", Ui.Keys("key Caps S"));
                Ui.Pump(700);
                Assert.Equal("{Caps}", Ui.Keys("down LShift\nkey Caps\nup LShift"));
                // 起動から約25日を過ぎると TickCount は負になり、記録した 0 との差も負になる
                foreach (string name in new[] { "lastCapsTime", "shiftCapsTime" })
                    typeof(Engine).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)
                        .SetValue(app.Engine, Environment.TickCount + 1000000000);
                // With both fields moved ahead of TickCount, one Caps must still give plain s, and
                // one Shift+Caps must still give {Caps}.
                Assert.Equal("s", Ui.Keys("key Caps S"));
                Assert.Equal("{Caps}", Ui.Keys("down LShift\nkey Caps\nup LShift"));
            });
        }

        [Fact]
        public void TrackedWindowsKeepTheirOwnModeAndANewOneInheritsIt()
        {
            Ui.Run(app =>
            {
                Ui.Keys("window olk.exe 受信トレイ - Outlook");
                Ui.Pump(1100);
                // The first window starts in plain mode, and Caps twice puts it in kana. A second
                // window of the same exe, with the IME reported closed, still starts in kana.
                Assert.Equal("s", Ui.Keys("key S"));
                Assert.Equal("ka", Ui.Keys("key Caps Caps S"));
                Ui.Keys("window olk.exe 新しいメッセージ - Outlook\nime 0 0");
                Ui.Pump(1100);
                Assert.Equal("ka", Ui.Keys("key S"));
                Ui.Keys("focus 1\nime 0 0");   // ほかの exe は IME の状態を読む
                Ui.Pump(300);
                Assert.Equal("s", Ui.Keys("key S"));
            });
        }

        [Fact]
        public void AClickResetsTheKanaState()
        {
            // The click between keys drops the pending kana, so J gives {Left} rather than a
            // ka-column flick.
            Ui.Run(app => Assert.Equal("ka{Left}", Ui.Keys("key S\nclick\nkey J")));
        }

        [Fact]
        public void RunawayGuardTurnsFlickOffWithANotice()
        {
            Ui.Run(app =>
            {
                // Of 41 presses of S, the output ends in kas: the last press passes as plain s
                // after the guard turns flick off.
                Assert.EndsWith("kas", Ui.Keys("key" + string.Concat(Enumerable.Repeat(" S", 41))));
                Assert.False(app.FlickOn);
                Assert.Single(app.Notices);
            });
        }

        [Fact]
        public void KeysPassUntouched()
        {
            Ui.Run(app =>
            {
                // Injected keys pass as s whatever their extra-info value.
                Assert.Equal("ss", Ui.Keys("inject S 0\ninject S 0xFFC3D3E1"));
                Assert.Equal("{Ctrl+s}{Alt+s}", Ui.Keys("down Ctrl\nkey S\nup Ctrl\ndown Alt\nkey S\nup Alt"));
                // Layout 0409, a different exe's window, or flick turned off each let S through as
                // s.
                Assert.Equal("s", Ui.Keys("layout 0409\nkey S\nlayout 0411"));
                Assert.Equal("s", Ui.Keys("window chrome.exe ワカイトキー体験 - Chrome\nkey S\nfocus 1"));
                app.SetFlick(false);
                Assert.Equal("s", Ui.Keys("key S"));
            });
        }

        [Fact]
        public void DebugLogWritesEachKindOfLine()
        {
            // These fragments appear only if DebugLog.Enabled, which is read once per process, is
            // true.
            Ui.Run(app => Ui.Keys("key S Space Enter\ninject S 0"));
            string log = File.ReadAllText(Path.Combine(DebugLog.DataDir, "debug.log"));
            foreach (string line in new[] { "lm=kana DETECT open=1 conv=0x19", "km=normal lm=kana HOTKEY kana ka",
                "km=kana lm=kana PHYS Space", "RESET", "INJECTED vk=53" })
            {
                Assert.Contains(line, log);
            }
        }
    }
}
