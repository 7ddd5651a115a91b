/*
 * Appends timestamped lines to debug.log in the per-user data folder, and only when settings.ini
 * enables it.
 */
using System;
using System.IO;

namespace Talrinor
{
    // settings.ini の [Debug] Enabled=1 のときだけ debug.log に追記する。
    internal static class DebugLog
    {
        /// <summary>
        /// DataDir must stay above Enabled, because Settings.Get builds its path from DataDir
        /// during this class's static initialization.
        /// </summary>
        public static readonly string DataDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talrinor");

        // 起動時に一度だけ読む
        public static readonly bool Enabled = Settings.Get("Debug", "Enabled", "0") == "1";

        public static Func<string> StatePrefix = () => "";

        public static void Log(string msg)
        {
            if (!Enabled) { return; }
            try
            {
                Directory.CreateDirectory(DataDir);
                File.AppendAllText(Path.Combine(DataDir, "debug.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + StatePrefix() + " " + msg + Environment.NewLine);
            }
            catch { }
        }
    }
}
