/*
 * Formats byte counts and builds a report-only listing that compares catalog files with a source
 * folder without installing anything. BuildReport walks the visible rows and their variants. It
 * marks each file as OK, MISSING or SIZE with actual and expected bytes, and totals the bytes that
 * would need downloading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DriverInstaller
{
    public static class Scanner
    {
        public static string Size(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            double value = bytes / 1024.0;
            int unit = 0;
            // The value is divided at most twice more, so GB is the largest unit; 1536 gives 1.5
            // KB and 12 << 20 gives 12.0 MB. Invariant culture always prints a dot.
            for (; value >= 1024 && unit < 2; unit++) value /= 1024;
            return value.ToString("0.0", CultureInfo.InvariantCulture) + " " + new[] { "KB", "MB", "GB" }[unit];
        }

        public static string BuildReport(List<Item> items, string sourceDir, bool os64)
        {
            StringBuilder sb = new StringBuilder("REPORT-ONLY " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " — ничего не устанавливается\n");
            sb.AppendLine("source=" + sourceDir + " os=" + (os64 ? "x64" : "x86"));
            int ok = 0, missing = 0, wrong = 0;
            long download = 0;
            foreach (Item it in items.Where(i => i.Visible).SelectMany(i => i.Variants ?? new List<Item> { i }))
            {
                FileInfo file = new FileInfo(Path.Combine(sourceDir, it.FileName));
                string state = !file.Exists ? "MISSING" : file.Length != it.Size ? "SIZE " + file.Length + "/" + it.Size : "OK";
                if (state == "OK") ok++;
                else { download += it.Size; if (file.Exists) wrong++; else missing++; }
                sb.AppendLine(state + " | " + it.Friendly + " | " + it.FileName + " | " + Size(it.Size));
            }
            sb.AppendLine("ok=" + ok + " missing=" + missing + " size-mismatch=" + wrong + " to-download=" + Size(download));
            return sb.ToString();
        }
    }
}
