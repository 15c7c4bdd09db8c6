/*
 * Console and log output for command-line runs, plus an install self-test. Say sends a line both
 * to the console and to a log file. RunCycles installs every visible, non-excluded row once per
 * cycle. A row passes when its install code succeeds and it is then detected as installed. It
 * returns 0 only when rows exist and none failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace DriverInstaller
{
    public static class SelfTest
    {
        private static bool attached;

        // A WinExe has no console: borrow the parent's.
        public static void ConsoleWrite(string text)
        {
            // attached is set before the call, so a failed attach is not retried. An argument of
            // -1 attaches to the parent process's console.
            if (!attached) try { attached = true; AttachConsole(-1); } catch { }
            Console.WriteLine(text);
        }

        public static void Say(string log, string line)
        {
            ConsoleWrite(line);
            Log.Write(log, line);
        }

        public static int RunCycles(string sourceDir, bool os64, int cycles)
        {
            // sourceDir appears only in the header line; files come from CloudCatalog.
            List<Item> rows = CloudCatalog.Build(os64).Where(i => i.Visible && !i.Excluded).ToList();
            Say("selftest.log", "SELFTEST-INSTALL " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " source=" + sourceDir + " cycles=" + cycles);
            if (rows.Count == 0) Say("selftest.log", "Нет строк для проверки");
            // An empty catalog counts as one failure.
            int failed = rows.Count == 0 ? 1 : 0, passed = 0;
            for (int c = 1; c <= cycles; c++)
            {
                foreach (Item it in rows)
                {
                    int code = Runner.Install(it);
                    bool ok = false;
                    // A null store makes each check read the driver store again, and any exception
                    // counts as a failure.
                    try { ok = Runner.Ok(code) && Inventory.IsInstalled(it, null); } catch { }
                    if (ok) passed++; else failed++;
                    Say("selftest.log", c + (ok ? " OK " : " FAIL ") + it.Friendly + " code=" + code);
                }
            }
            Say("selftest.log", "passed=" + passed + " failed=" + failed);
            return failed == 0 ? 0 : 1;
        }

        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);
    }
}
