using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace DriverInstaller
{
    public static class Inventory
    {
        public static Dictionary<string, string> DriverStore()
        {
            StringBuilder output = new StringBuilder();
            int code = Runner.Run("pnputil", "/enum-drivers", output);
            // Windows 7's pnputil only knows -e.
            if (code != 0) code = Runner.Run("pnputil", "-e", output.Clear());
            if (code != 0) throw new InvalidOperationException("pnputil -e: код " + code);
            // Labels are in the user's language, so lines are told apart by their values.
            Dictionary<string, string> store = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string published = null;
            foreach (string line in output.ToString().Split('\n'))
            {
                string value = line.Substring(line.IndexOf(':') + 1).Trim();
                if (line.IndexOf(':') < 0 || !value.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)) continue;
                if (value.StartsWith("oem", StringComparison.OrdinalIgnoreCase)) published = value;
                else if (published != null) store[published] = value;
            }
            return store;
        }

        public static string UninstallString(string friendly)
        {
            foreach (string path in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
            {
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(path))
                {
                    foreach (string name in root == null ? new string[0] : root.GetSubKeyNames())
                    {
                        using (RegistryKey entry = root.OpenSubKey(name))
                        {
                            string display = entry == null ? null : entry.GetValue("DisplayName") as string;
                            if (display != null && display.IndexOf(friendly, StringComparison.OrdinalIgnoreCase) >= 0)
                                return (entry.GetValue("QuietUninstallString") ?? entry.GetValue("UninstallString")) as string;
                        }
                    }
                }
            }
            return null;
        }

        public static bool IsInstalled(Item it, Dictionary<string, string> store)
        {
            return it.Kind == "inf" ? store.Values.Contains(Path.GetFileName(it.FileName), StringComparer.OrdinalIgnoreCase) : UninstallString(it.Friendly) != null;
        }

        public static string BuildScanTable(List<Item> items)
        {
            Dictionary<string, string> store = null;
            string error = null;
            try { store = DriverStore(); }
            catch (Exception ex) { error = ex.Message; }
            List<Item> rows = items.Where(i => i.Visible).SelectMany(i => i.Variants ?? new List<Item> { i }).ToList();
            List<string> states = rows.Select(i => i.Kind == "inf" && store == null ? "?" : IsInstalled(i, store) ? "установлен" : "нет").ToList();
            StringBuilder sb = new StringBuilder("SCAN " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n");
            sb.AppendLine("installed=" + states.Count(s => s == "установлен") + " missing=" + states.Count(s => s == "нет"));
            if (error != null) sb.AppendLine("# хранилище драйверов не прочитано: " + error);
            for (int k = 0; k < rows.Count; k++)
                sb.AppendLine(states[k].PadRight(10) + " [" + rows[k].Category + "] " + rows[k].Friendly + " | " + rows[k].FileName);
            return sb.ToString();
        }
    }
}
