using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace DriverInstaller
{
    public static class Runner
    {
        public static bool PlanLegacy, RebootNeeded;
        public static List<Item> AllItems = new List<Item>();

        public class Plan
        {
            public Item Item;
            public List<string[]> Steps = new List<string[]>();
        }

        public static int Run(string exe, string args, StringBuilder output = null)
        {
            ProcessStartInfo start = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using (Process p = Process.Start(start))
            {
                string text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (output != null) output.Append(text);
                if (p.ExitCode == 3010) RebootNeeded = true;
                return p.ExitCode;
            }
        }

        public static bool Ok(int code)
        {
            return code == 0 || code == 3010;
        }

        public static int Install(Item it)
        {
            try { CloudCatalog.Fetch(it); }
            catch (Exception ex)
            {
                Log.Write("install.log", "fetch " + it.FileName + ": " + ex.Message);
                return -1;
            }
            int code = Exec(it.Exe, it.Args);
            if (!Ok(code) && !string.IsNullOrEmpty(it.FallbackExe)) code = Exec(it.FallbackExe, it.FallbackArgs);
            return code;
        }

        // A program that cannot start counts as -1.
        private static int Exec(string exe, string args)
        {
            int code;
            try { code = Run(exe, args); }
            catch (Exception ex) { Log.Write("install.log", exe + " " + args + ": " + ex.Message); return -1; }
            Log.Write("install.log", exe + " " + args + " -> " + code);
            return code;
        }

        public static Plan PlanUninstall(Item it)
        {
            Plan plan = new Plan { Item = it };
            if (it.Kind == "inf")
            {
                // Every variant of the row, so a sibling installed earlier is removed too.
                List<string> names = AllItems.Where(i => string.Equals(i.Category, it.Category, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(i.Friendly, it.Friendly, StringComparison.OrdinalIgnoreCase)).Concat(new[] { it })
                    .Select(i => Path.GetFileName(i.FileName)).ToList();
                foreach (KeyValuePair<string, string> entry in Inventory.DriverStore())
                {
                    if (names.Contains(entry.Value, StringComparer.OrdinalIgnoreCase))
                        plan.Steps.Add(new[] { "pnputil", PlanLegacy ? "-f -d " + entry.Key : "/delete-driver " + entry.Key + " /uninstall /force" });
                }
            }
            else if (it.Kind == "msi")
                plan.Steps.Add(new[] { "msiexec", "/x \"" + Path.Combine(CloudCatalog.Root, it.FileName) + "\" /qn /norestart" });
            else
            {
                string cmd = (Inventory.UninstallString(it.Friendly) ?? "").Trim();
                bool quoted = cmd.StartsWith("\"");
                int at = quoted ? cmd.IndexOf('"', 1) : cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                int end = at < 0 ? cmd.Length : at + (quoted ? 1 : 4);
                if (cmd.Length > 0) plan.Steps.Add(new[] { cmd.Substring(0, end).Trim('"'), cmd.Substring(end).Trim() });
            }
            return plan;
        }

        public static string DescribePlan(Plan plan)
        {
            StringBuilder sb = new StringBuilder(plan.Item.FileName + " (" + plan.Item.Friendly + ")");
            foreach (string[] step in plan.Steps) sb.Append("\n  " + step[0] + " " + step[1]);
            if (plan.Steps.Count == 0) sb.Append("\n  установленного не найдено, удалять нечего");
            return sb.ToString();
        }

        public static bool Uninstall(Item it)
        {
            Plan plan;
            try { plan = PlanUninstall(it); }
            catch (Exception ex)
            {
                Log.Write("install.log", "uninstall plan " + it.FileName + ": " + ex.Message);
                return false;
            }
            bool ok = true;
            foreach (string[] step in plan.Steps) ok &= Ok(Exec(step[0], step[1]));
            return ok;
        }
    }
}
