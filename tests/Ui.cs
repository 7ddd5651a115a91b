/*
 * Runs every test on one background STA thread that takes work from a blocking queue, so Windows
 * Forms code and message pumping stay on that thread. Before the thread starts, the static
 * constructor points XDG_DATA_HOME at a fresh temp folder holding a settings.ini with debug
 * enabled. Run queues a test, blocks the caller until it finishes and rethrows any failure there.
 * Pump waits while dispatching messages, and Keys sends command text through StubRun and returns
 * the decoded reply.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talrinor.Tests
{
    // テストはすべて一つの UI スレッドで、テストごとに新しい App を作って走らせる。
    internal static class Ui
    {
        /// <summary>
        /// Callers on any thread add actions; the UI thread runs them one at a time, in order.
        /// </summary>
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static Ui()
        {
            // データは一時フォルダーに置き、デバッグログを有効にしておく（DebugLog は一度だけ読む）。
            string data = Path.Combine(Path.GetTempPath(), "talrinor-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Directory.CreateDirectory(Path.Combine(data, "Talrinor"));
            File.WriteAllText(Path.Combine(data, "Talrinor", "settings.ini"), "[Debug]\nEnabled=1\n");
            // The loop blocks while the queue is empty, and IsBackground keeps this thread from
            // holding the process open.
            Thread t = new Thread(() => { foreach (Action a in work.GetConsumingEnumerable()) { a(); } });
            t.IsBackground = true;
            // Windows Forms needs a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        /// <summary>
        /// Runs setup, then the test with a new App, on the UI thread; the App exits afterwards.
        /// </summary>
        public static void Run(Action<App> test, Action setup = null)
        {
            // Written on the UI thread and read only after done.Wait returns.
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                work.Add(() =>
                {
                    App app = null;
                    try
                    {
                        Keys("focus 1\nlayout 0411\nime 1 0x19\nfullscreen 0\nhooks 1\nmouse 1 1");
                        // Tests start with Caps Lock off.
                        if (Native.IsToggled(KeySender.VK_CAPITAL)) { Keys("inject Caps 0"); }
                        // Set before setup, so a setup action can overwrite it.
                        Settings.Set("License", "TrialStart", DateTime.UtcNow.ToString("o"));
                        if (setup != null) { setup(); }
                        app = new App();
                        test(app);
                    }
                    catch (Exception e) { error = e; }
                    finally
                    {
                        // done.Set sits in finally so the caller is released even when setup, the
                        // App constructor or the test throws.
                        if (app != null) { app.Exit(); }
                        done.Set();
                    }
                });
                done.Wait();
            }
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
            if (error != null) { ExceptionDispatchInfo.Capture(error).Throw(); }
        }

        // メッセージを処理しながら待つ（タイマーとマウスのため）
        public static void Pump(int ms)
        {
            int end = Environment.TickCount + ms;
            // Comparing the difference works across TickCount wraparound; with TickCount 100 and
            // ms 50, end is 150 and the loop stops once TickCount reaches 150.
            while (Environment.TickCount - end < 0)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        [DllImport("user32.dll")]
        private static extern int StubRun(string commands, byte[] received, int size);

        /// <summary>
        /// Runs stand-in commands and returns what the focused window received.
        /// </summary>
        public static string Keys(string commands)
        {
            byte[] buf = new byte[8192];
            int n = StubRun(commands, buf, buf.Length);
            // Only the n bytes StubRun reports are decoded.
            return Encoding.UTF8.GetString(buf, 0, n);
        }
    }
}
