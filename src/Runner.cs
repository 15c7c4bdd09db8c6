/*
 * Runs external programs and turns catalog items into install and uninstall actions. Every process
 * goes through Run, which captures standard output and records exit code 3010 in the shared
 * RebootNeeded flag. Install fetches the payload, runs the item's command and, if that fails, its
 * fallback once. Uninstall asks PlanUninstall for a list of commands and runs each of them.
 * AllItems must hold the full catalog so inf plans can find sibling variants.
 */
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
        /// <summary>
        /// Run sets RebootNeeded, and nothing in this class clears it.
        /// </summary>
        public static bool PlanLegacy, RebootNeeded;
        public static List<Item> AllItems = new List<Item>();

        public class Plan
        {
            public Item Item;
            public List<string[]> Steps = new List<string[]>();
        }

        public static int Run(string exe, string args, StringBuilder output = null)
        {
            using (Process p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }))
            {
                // Output is read to the end before waiting, so a full pipe cannot stall the child.
                string text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (output != null) output.Append(text);
                if (p.ExitCode == 3010) RebootNeeded = true;
                return p.ExitCode;
            }
        }

        public static bool Ok(int code)
        {
            // Exit code 3010 means success with a reboot required.
            return code == 0 || code == 3010;
        }

        public static int Install(Item it)
        {
            // When the fetch fails, nothing runs and -1 is returned.
            try { CloudCatalog.Fetch(it); }
            catch (Exception ex) { Log.Write("install.log", "fetch " + it.FileName + ": " + ex.Message); return -1; }
            int code = Exec(it.Exe, it.Args);
            // The fallback runs only when the first code fails and a fallback exists, and its code
            // replaces the first; for example a pnputil that rejects /add-driver gets -i -a.
            return Ok(code) || it.FallbackExe == null ? code : Exec(it.FallbackExe, it.FallbackArgs);
        }

        // Logged; a program that cannot start counts as -1.
        private static int Exec(string exe, string args)
        {
            int code = -1;
            try { code = Run(exe, args); }
            catch (Exception ex) { Log.Write("install.log", exe + ": " + ex.Message); }
            // This line is logged even when the start failed, showing -1.
            Log.Write("install.log", exe + " " + args + " -> " + code);
            return code;
        }

        public static Plan PlanUninstall(Item it)
        {
            Plan plan = new Plan { Item = it };
            if (it.Kind == "inf")
            {
                // The whole row's files, so a sibling variant installed earlier goes too.
                List<string> names = AllItems.Where(i => string.Equals(i.Category + "|" + i.Friendly, it.Category + "|" + it.Friendly, StringComparison.OrdinalIgnoreCase))
                    .Concat(new[] { it }).Select(i => Path.GetFileName(i.FileName)).ToList();
                // One delete is added per store entry whose original name matches, for example
                // oem0.inf and oem1.inf when two variants were installed. DriverStore exceptions
                // reach Uninstall, which catches them.
                foreach (KeyValuePair<string, string> entry in Inventory.DriverStore().Where(e => names.Contains(e.Value, StringComparer.OrdinalIgnoreCase)))
                    plan.Steps.Add(new[] { "pnputil", PlanLegacy ? "-f -d " + entry.Key : "/delete-driver " + entry.Key + " /uninstall /force" });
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
            return plan.Item.FileName + " (" + plan.Item.Friendly + ")"
                + (plan.Steps.Count == 0 ? "\n  установленного не найдено" : string.Concat(plan.Steps.Select(s => "\n  " + s[0] + " " + s[1])));
        }

        public static bool Uninstall(Item it)
        {
            Plan plan;
            try { plan = PlanUninstall(it); }
            catch (Exception ex) { Log.Write("install.log", "uninstall " + it.FileName + ": " + ex.Message); return false; }
            bool ok = true;
            // With &= every step runs even after a failure, and a plan with no steps counts as
            // success.
            foreach (string[] step in plan.Steps) ok &= Ok(Exec(step[0], step[1]));
            return ok;
        }
    }
}
