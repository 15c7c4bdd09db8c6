/*
 * Decides whether catalog items are already on the machine. For driver packages it reads the
 * pnputil driver store listing, which maps published oemN.inf names to original inf names. Other
 * kinds are looked up by display name in the uninstall registry keys. BuildScanTable applies this
 * to every visible row and its variants and returns a text table with installed and missing
 * counts.
 */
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
            // Windows 7's pnputil only knows -e.
            int code = Runner.Run("pnputil", "/enum-drivers", output);
            // The output is cleared so only the -e listing is parsed after a failed first attempt.
            if (code != 0) code = Runner.Run("pnputil", "-e", output.Clear());
            if (code != 0) throw new InvalidOperationException("pnputil -e: " + code);
            // Labels are localized: go by values.
            Dictionary<string, string> store = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string published = null;
            // The text after each line's first colon is a value. An oem*.inf value starts an entry
            // and the next other inf value becomes its original name; for example oem3.inf
            // followed by netcard.inf gives store[oem3.inf] = netcard.inf. Inf values seen before
            // any oem name are ignored.
            foreach (string line in output.ToString().Split('\n').Where(l => l.Contains(":")))
            {
                string value = line.Substring(line.IndexOf(':') + 1).Trim();
                if (!value.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)) continue;
                if (value.StartsWith("oem", StringComparison.OrdinalIgnoreCase)) published = value;
                else if (published != null) store[published] = value;
            }
            return store;
        }

        public static string UninstallString(string friendly)
        {
            string[] roots = { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
            // Both the native and the WOW6432Node uninstall roots are searched, and a root that is
            // absent is skipped.
            foreach (RegistryKey entry in roots.Select(Registry.LocalMachine.OpenSubKey).Where(k => k != null).SelectMany(k => k.GetSubKeyNames().Select(k.OpenSubKey)))
            {
                using (entry)
                    if (((entry.GetValue("DisplayName") as string) ?? "").IndexOf(friendly, StringComparison.OrdinalIgnoreCase) >= 0)
                        return (entry.GetValue("QuietUninstallString") ?? entry.GetValue("UninstallString")) as string;
            }
            return null;
        }

        // A null store is read here, and only for inf items.
        public static bool IsInstalled(Item it, Dictionary<string, string> store)
        {
            // Only the file-name part is compared, so net/netcard_x64.inf matches a store value of
            // netcard_x64.inf.
            return it.Kind == "inf" ? (store ?? DriverStore()).Values.Contains(Path.GetFileName(it.FileName), StringComparer.OrdinalIgnoreCase) : UninstallString(it.Friendly) != null;
        }

        public static string BuildScanTable(List<Item> items)
        {
            Dictionary<string, string> store = null;
            StringBuilder sb = new StringBuilder();
            // An unreadable store becomes a # note at the top of the table instead of an
            // exception.
            try { store = DriverStore(); }
            catch (Exception ex) { sb.AppendLine("# хранилище драйверов не прочитано: " + ex.Message); }
            int installed = 0, missing = 0;
            foreach (Item it in items.Where(i => i.Visible).SelectMany(i => i.Variants ?? new List<Item> { i }))
            {
                // With no store, inf items show ? and count as neither installed nor missing,
                // while other kinds are still checked in the registry.
                string state = it.Kind == "inf" && store == null ? "?" : IsInstalled(it, store) ? "установлен" : "нет";
                if (state == "нет") missing++;
                else if (state != "?") installed++;
                sb.AppendLine(state.PadRight(10) + " [" + it.Category + "] " + it.Friendly + " | " + it.FileName);
            }
            return "SCAN " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\ninstalled=" + installed + " missing=" + missing + "\n" + sb;
        }
    }
}
