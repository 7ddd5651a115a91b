/*
 * Reads and writes keys of settings.ini in DebugLog.DataDir through the Win32 profile-string
 * calls.
 */
using System.IO;
using System.Text;

namespace Talrinor
{
    // DataDir の settings.ini を読み書きする。
    internal static class Settings
    {
        private static string IniFile { get { return Path.Combine(DebugLog.DataDir, "settings.ini"); } }

        public static string Get(string section, string key, string def)
        {
            // Values longer than 1023 characters come back cut off.
            StringBuilder sb = new StringBuilder(1024);
            Native.GetPrivateProfileString(section, key, def, sb, sb.Capacity, IniFile);
            return sb.ToString();
        }

        public static void Set(string section, string key, string value)
        {
            // The profile call does not create missing folders, so DataDir is made first.
            Directory.CreateDirectory(DebugLog.DataDir);
            Native.WritePrivateProfileString(section, key, value, IniFile);
        }
    }
}
