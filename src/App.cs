/*
 * Reads command-line switches into static flags and starts a system probe. It then either runs one
 * batch mode, or checks the machine and opens the main window. A batch mode writes a text result
 * under the log directory, prints it and shuts down with an exit code. The window path first
 * requires a non-ARM64 system and administrator rights. Batch modes are tested in a fixed order,
 * so when several switches are given, the first matching block wins. Handlers hooked in the
 * constructor send unhandled exceptions through Crash, which logs them to crash.log, and Report,
 * which also shows a message box once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DriverInstaller
{
    public partial class App : Application
    {
        /// <summary>
        /// Set to CloudCatalog.Root at startup and passed as the source root to the report and
        /// self-test runners.
        /// </summary>
        public static string SourceDir;
        /// <summary>
        /// These flags are written only by OnStartup from exact switch matches, and are false when
        /// their switch is absent.
        /// </summary>
        public static bool DryRun, LayoutAudit, ModalAudit, PreviewUninstallProgress, LegacyProgress;
        public static bool PreviewToggles;
        /// <summary>
        /// SimScreen and PreviewUninstall stay null unless their switch is present.
        /// PreviewUninstall becomes an empty string when its switch has no following value.
        /// </summary>
        public static string SimScreen, PreviewUninstall; public static bool PreviewNoReboot, PreviewDone, PreviewReboot, PreviewProgress;
        public static bool Os64;        // OS bitness, not Environment.Is64BitProcess
        // Single-shot guard for the crash MessageBox.
        private static int shown;

        /// <summary>
        /// Runs once, before the first App instance exists, so Os64 is set before OnStartup reads
        /// it.
        /// </summary>
        static App()
        {
            Os64 = Environment.Is64BitOperatingSystem;
            try
            {
                // AppContext is looked up by name. Where the type is absent, Type.GetType returns
                // null and the switch is skipped instead of failing.
                Type context = Type.GetType("System.AppContext");
                MethodInfo setSwitch = context == null ? null : context.GetMethod("SetSwitch");
                if (setSwitch != null)
                    setSwitch.Invoke(null, new object[] { "Switch.System.Windows.DoNotScaleForDpiChanges", false });
            }
            catch { }
        }

        /// <summary>
        /// Sets the same DPI switch again, then hooks the three crash paths.
        /// </summary>
        public App()
        {
            try
            {
                Type context = Type.GetType("System.AppContext");
                if (context != null)
                    context.GetMethod("SetSwitch").Invoke(null, new object[] { "Switch.System.Windows.DoNotScaleForDpiChanges", false });
            }
            catch { }

            // A UI-thread exception is reported, marked handled so WPF does not rethrow it, and
            // the app exits with code 1.
            DispatcherUnhandledException += (s, e) =>
            {
                Report(e.Exception);
                e.Handled = true;
                Shutdown(1);
            };
            // This handler only reports. The runtime still ends the process after a non-UI
            // unhandled exception.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Report(e.ExceptionObject as Exception);
            // Unobserved task faults are only written to crash.log, with no dialog. SetObserved
            // stops the runtime's unobserved-exception policy from escalating them.
            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                Crash(e.Exception);
                e.SetObserved();
            };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Guards against a null argument array so the Contains calls below never throw.
            string[] args = e.Args ?? new string[0];
            SourceDir = CloudCatalog.Root;
            DryRun = args.Contains("--dry-run");
            LayoutAudit = args.Contains("--layout-audit");
            ModalAudit = args.Contains("--modal-audit");
            PreviewUninstallProgress = args.Contains("--preview-uninstall-progress");
            LegacyProgress = args.Contains("--legacy-progress");
            PreviewToggles = args.Contains("--preview-toggles");
            Runner.PlanLegacy = args.Contains("--plan-legacy");
            DriverInstaller.MainWindow.Smooth.Legacy = args.Contains("--legacy-bar");
            DriverInstaller.MainWindow.ProgRow.NoStageFix = args.Contains("--no-stage-fix");

            int sim = Array.IndexOf(args, "--sim-screen");
            // The value is taken only if another argument follows. A trailing --sim-screen leaves
            // SimScreen null.
            if (sim >= 0 && sim + 1 < args.Length) SimScreen = args[sim + 1];
            int confirm = Array.IndexOf(args, "--preview-uninstall-confirm");
            // Presence is tracked by null versus non-null, so a bare switch still counts; the
            // PreviewNoReboot check below depends on this.
            if (confirm >= 0) PreviewUninstall = confirm + 1 < args.Length ? args[confirm + 1] : "";

            PreviewDone = args.Contains("--preview-done");
            PreviewProgress = args.Contains("--preview-progress");
            PreviewReboot = args.Contains("--preview-reboot") || args.Contains("--preview-dse") || args.Contains("--preview-dse-off");
            // Any preview, audit or dry-run mode turns PreviewNoReboot on.
            PreviewNoReboot = PreviewToggles || PreviewUninstallProgress || PreviewDone || PreviewReboot || PreviewProgress
                || LayoutAudit || ModalAudit || PreviewUninstall != null || DryRun;
            SystemCheck.EnableRemediation = args.Contains("--enable-remediation");

            // Batch detection uses prefixes, so any argument starting with --scan or --selftest
            // counts. Batch runs probe synchronously, so the results exist before the branches
            // below read them. Interactive runs probe on a background task to keep startup fast.
            bool batch = args.Any(a => a.StartsWith("--scan") || a == "--list" || a == "--report-only" || a.StartsWith("--dry-run-") || a.StartsWith("--selftest"));
            if (!batch)
                Task.Factory.StartNew(() => { try { SystemCheck.Probe(); } catch { } });
            else
            {
                try { SystemCheck.Probe(); } catch { }
            }
            if (SystemCheck.EnableRemediation) Log.Write("syscheck.log", "WARNING: --enable-remediation set");
            // A failure to create the log directory is ignored. The later File.WriteAllText calls
            // are guarded in the same way.
            try { Directory.CreateDirectory(Log.Dir); } catch { }

            // Only these exact switches skip the ARM64 and administrator checks. Each one matches
            // a batch block below.
            bool interactive = !args.Contains("--scan") && !args.Contains("--list") && !args.Contains("--report-only")
                && !args.Contains("--dry-run-plan") && !args.Contains("--dry-run-uninstall-plan")
                && !args.Contains("--selftest-cycles") && !args.Contains("--selftest-install") && !args.Contains("--cloud-cycles");
            if (interactive && Platform.IsArm64)
            {
                MessageBox.Show("Эта версия Windows (ARM64) не поддерживается: драйверы в комплекте только для x86/x64.",
                    "EvneLin Driver Installer", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                // Exit code 2 marks an unsupported ARM64 system, and code 3 below marks missing
                // administrator rights.
                Shutdown(2);
                return;
            }
            if (interactive && !Platform.IsAdmin())
            {
                MessageBox.Show("Нужны права администратора. Запустите программу ещё раз и подтвердите запрос Windows (UAC).",
                    "EvneLin Driver Installer", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Shutdown(3);
                return;
            }

            if (args.Contains("--scan"))
            {
                string table = Inventory.BuildScanTable(CloudCatalog.Build(Os64));
                string path = Path.Combine(Log.Dir, "scan.txt");
                // If writing the file fails, the table is still printed and the exit code stays 0.
                try { File.WriteAllText(path, table, Encoding.UTF8); } catch { }
                SelfTest.ConsoleWrite(table);
                SelfTest.ConsoleWrite("Записано: " + path);
                Shutdown(0);
                return;
            }

            if (args.Contains("--dry-run-uninstall-plan"))
            {
                List<Item> items = CloudCatalog.Build(Os64);
                // Runner.AllItems gets its own copy of the catalog before any PlanUninstall call.
                Runner.AllItems = items.ToList();
                StringBuilder sb = new StringBuilder("DRY-RUN UNINSTALL PLAN " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " — ничего не удаляется\n\n");
                foreach (Item row in items.Where(i => i.Visible && !i.Excluded))
                {
                    // A row with no variant list, or a list of at most one, is planned as itself.
                    // Otherwise each variant gets its own plan.
                    List<Item> variants = row.Variants == null || row.Variants.Count <= 1 ? new List<Item> { row } : row.Variants;
                    foreach (Item variant in variants)
                    {
                        try { sb.AppendLine(Runner.DescribePlan(Runner.PlanUninstall(variant))); }
                        catch (Exception ex) { sb.AppendLine("# " + variant.FileName + " план: " + ex.Message); }
                    }
                }
                string path = Path.Combine(Log.Dir, "uninstall_plan.txt");
                try { File.WriteAllText(path, sb.ToString(), Encoding.UTF8); } catch { }
                SelfTest.ConsoleWrite(sb.ToString());
                Shutdown(0);
                return;
            }

            if (args.Contains("--dry-run-plan"))
            {
                string plan = DryPlan.Build(CloudCatalog.Build(Os64), args);
                string path = Path.Combine(Log.Dir, "dryplan.txt");
                try { File.WriteAllText(path, plan, Encoding.UTF8); } catch { }
                SelfTest.ConsoleWrite(plan);
                Shutdown(0);
                return;
            }

            if (args.Contains("--list") || args.Contains("--report-only"))
            {
                List<Item> items = CloudCatalog.Build(Os64);
                bool reportOnly = args.Contains("--report-only");
                // When both --list and --report-only are given, the report wins, and it goes to
                // report-only.txt.
                string text = reportOnly ? Scanner.BuildReport(items, SourceDir, Os64) : BuildList(items);
                string path = Path.Combine(Log.Dir, reportOnly ? "report-only.txt" : "plan.txt");
                try { File.WriteAllText(path, text, Encoding.UTF8); } catch { }
                SelfTest.ConsoleWrite(text);
                SelfTest.ConsoleWrite("Wrote " + path);
                Shutdown(0);
                return;
            }

            if (args.Contains("--cloud-cycles"))
            {
                int cycles = 3;
                int at = Array.IndexOf(args, "--cloud-cycles");
                // With no value the count stays 3. A non-numeric value makes TryParse write 0,
                // which Math.Max raises to 1. For example, "--cloud-cycles x" runs one cycle.
                if (at + 1 < args.Length) int.TryParse(args[at + 1], out cycles);
                Shutdown(CloudCycles.Run(Os64, Math.Max(1, cycles)));
                return;
            }

            if (args.Contains("--selftest-cycles"))
            {
                int cycles = 5;
                string only = null;
                // The loop stops one short of the end, so a trailing --selftest-cycles or --only
                // with no value is ignored.
                for (int k = 0; k < args.Length - 1; k++)
                {
                    if (args[k] == "--selftest-cycles") int.TryParse(args[k + 1], out cycles);
                    if (args[k] == "--only") only = args[k + 1];
                }
                SelfTestCycles.Force = args.Contains("--force");
                // Math.Max(0, …) lets an explicit 0 through and turns negative or unparsable
                // counts into 0.
                Shutdown(SelfTestCycles.Run(SourceDir, Os64, Math.Max(0, cycles), only));
                return;
            }

            if (args.Contains("--selftest-install"))
            {
                int cycles = 1;
                for (int k = 0; k < args.Length - 1; k++)
                {
                    if (args[k] == "--cycles") int.TryParse(args[k + 1], out cycles);
                }
                // Negative, zero or unparsable --cycles values become a single cycle.
                if (cycles < 1) cycles = 1;
                Shutdown(SelfTest.RunCycles(SourceDir, Os64, cycles));
                return;
            }

            // Shortcut creation runs in the background, and its failures are discarded.
            Task.Factory.StartNew(() => { try { Shortcuts.Ensure(); } catch { } });
            try
            {
                Log.Write("scan.log", "STARTUP OnStartup done +"
                    + (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds.ToString("0") + "ms since process start");
            }
            catch { }
            new MainWindow().Show();
        }

        /// <summary>
        /// Lists every catalog item, including hidden variants and items of the wrong bitness, with
        /// its command and fallback.
        /// </summary>
        private static string BuildList(List<Item> items)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("EvneLin Driver Installer plan " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("source=" + SourceDir + " os=" + (Os64 ? "x64" : "x86") + " items=" + items.Count);
            List<Item> rows = items.Where(i => i.Visible).ToList();
            sb.AppendLine("rows=" + rows.Count
                + " reachable=" + rows.Sum(r => r.Variants == null ? 1 : Math.Max(1, r.Variants.Count))
                + " bitness-hidden=" + items.Count(i => !i.ArchOk));
            foreach (Item it in items)
            {
                // Visible takes precedence: a visible item prints as ROW even when ArchOk is
                // false.
                sb.AppendLine("[" + it.Category + "] " + (it.Visible ? "ROW " : !it.ArchOk ? "ARCH" : "VAR ")
                    + " bits=" + it.Bits + " kind=" + it.Kind + " size=" + Scanner.Size(it.Size)
                    + " | " + it.Friendly + " | " + it.FileName);
                sb.AppendLine("    cmd: " + it.Command);
                if (!string.IsNullOrEmpty(it.FallbackExe))
                    sb.AppendLine("    fallback: " + it.FallbackExe + " " + it.FallbackArgs);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Appends the exception (or "(null)") to crash.log and returns that file's path for the
        /// dialog text.
        /// </summary>
        private static string Crash(Exception ex)
        {
            Log.Write("crash.log", ex != null ? ex.ToString() : "(null)");
            return Path.Combine(Log.Dir, "crash.log");
        }

        private static void Report(Exception ex)
        {
            string path = Crash(ex);
            // Every exception is logged, but the Interlocked swap allows the dialog only for the
            // first one, even across threads.
            if (Interlocked.Exchange(ref shown, 1) == 1) return;
            try
            {
                MessageBox.Show("Ошибка EvneLin Driver Installer:\n\n"
                    + (ex != null ? ex.GetType().Name + ": " + ex.Message : "")
                    + "\n\nПодробности: " + path,
                    "EvneLin Driver Installer", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            catch { }
        }
    }
}
