/*
 * Appends timestamped lines to named files in a logs folder beside the executable, serialised by a
 * single lock.
 */
using System;
using System.IO;

namespace DriverInstaller
{
    public static class Log
    {
        public static readonly string Dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
        private static readonly object Lock = new object();

        public static void Write(string file, string line)
        {
            lock (Lock)
            {
                // Any failure is swallowed, so Write never throws to its caller.
                try { Directory.CreateDirectory(Dir); File.AppendAllText(Path.Combine(Dir, file), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine); }
                catch { }
            }
        }
    }
}
