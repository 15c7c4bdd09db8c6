/*
 * Renders a text plan of what an install would run, without running anything. Build keeps visible,
 * non-excluded rows that pass the optional --only filter. It prints each row's command and any
 * fallback, then ends with the row count and the total size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DriverInstaller
{
    public static class DryPlan
    {
        public static string Build(List<Item> items, string[] args)
        {
            int at = Array.IndexOf(args, "--only");
            // An --only given as the last argument has no value and is treated as absent.
            string only = at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
            // Each row's own item is listed, not a variant chosen elsewhere.
            List<Item> rows = items.Where(i => i.Visible && !i.Excluded && Matches(i, only)).ToList();
            StringBuilder sb = new StringBuilder("DRY-RUN PLAN " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " — ничего не устанавливается\n");
            sb.AppendLine("args=" + string.Join(" ", args));
            foreach (Item it in rows)
            {
                sb.AppendLine("[" + it.Category + "] " + it.Friendly);
                sb.AppendLine("    cmd: " + it.Command);
                if (!string.IsNullOrEmpty(it.FallbackExe)) sb.AppendLine("    fallback: " + it.FallbackExe + " " + it.FallbackArgs);
            }
            if (rows.Count == 0) sb.AppendLine("Нет строк для установки" + (only == null ? "" : ", подходящих под --only " + only));
            sb.AppendLine("rows=" + rows.Count + " size=" + Scanner.Size(rows.Sum(i => i.Size)));
            return sb.ToString();
        }

        /// <summary>
        /// The match is a case-insensitive substring of the friendly name or the file name, and
        /// null matches every item; for example CODEC matches a codec file name.
        /// </summary>
        public static bool Matches(Item it, string only)
        {
            return only == null || it.Friendly.IndexOf(only, StringComparison.OrdinalIgnoreCase) >= 0 || it.FileName.IndexOf(only, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
