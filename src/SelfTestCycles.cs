/*
 * Runs install-then-uninstall cycles on each visible, non-excluded row and all its variants. The
 * targets can be narrowed with the same match DryPlan uses for --only. An item already installed
 * is skipped unless Force is set, because every cycle ends by uninstalling it. A cycle passes only
 * when the install succeeds and is detected, and the uninstall succeeds and the item is then gone.
 * It returns 0 only with at least one target and no failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DriverInstaller
{
    public static class SelfTestCycles
    {
        public static bool Force;

        public static int Run(string sourceDir, bool os64, int cycles, string only)
        {
            Action<string> say = line => SelfTest.Say("selftest.log", line);
            List<Item> targets = CloudCatalog.Build(os64).Where(i => i.Visible && !i.Excluded)
                .SelectMany(i => i.Variants ?? new List<Item> { i }).Where(i => DryPlan.Matches(i, only)).ToList();
            say("SELFTEST-CYCLES " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " source=" + sourceDir + " cycles=" + cycles);
            if (targets.Count == 0) say("Нет целей для проверки" + (only == null ? "" : " по --only " + only));
            // No targets counts as one failure, so an --only that matches nothing returns 1.
            int failed = targets.Count == 0 ? 1 : 0;
            foreach (Item it in targets)
            {
                try
                {
                    if (!Force && Inventory.IsInstalled(it, null))
                        say("SKIP " + it.FileName + ": уже установлен, запустите с --force");
                    else for (int c = 1; c <= cycles; c++)
                    {
                        bool installed = Runner.Ok(Runner.Install(it)) && Inventory.IsInstalled(it, null);
                        say(c + (installed ? " install OK " : " install FAIL ") + it.FileName);
                        bool removed = Runner.Uninstall(it) && !Inventory.IsInstalled(it, null);
                        say(c + (removed ? " uninstall OK " : " uninstall FAIL ") + it.FileName);
                        // Each failed cycle adds one, so a target can fail several times.
                        if (!installed || !removed) failed++;
                    }
                }
                catch (Exception ex) { say("FAIL " + it.FileName + ": " + ex.Message); failed++; }
            }
            say("failed=" + failed);
            return failed == 0 ? 0 : 1;
        }
    }
}
