/*
 * Reads whether test signing is on for the current boot entry. When EnableRemediation is set and
 * test signing is off, it turns it on, and if bcdedit succeeds both flags are set.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace DriverInstaller
{
    public static class SystemCheck
    {
        public static bool EnableRemediation, TestSigning, RebootRequired;

        public static void Probe()
        {
            StringBuilder output = new StringBuilder();
            Runner.Run("bcdedit", "/enum {current}", output);
            // The pattern matches a testsigning yes line at any line start, ignoring case.
            TestSigning = Regex.IsMatch(output.ToString(), @"^\s*testsigning\s+yes\b", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            Log.Write("syscheck.log", "testsigning=" + TestSigning);
            if (!EnableRemediation || TestSigning) return;
            int code = Runner.Run("bcdedit", "/set {current} testsigning on");
            // The flags follow only the bcdedit exit code; the setting is not read back.
            TestSigning = RebootRequired = Runner.Ok(code);
            Log.Write("syscheck.log", "bcdedit /set {current} testsigning on -> " + code);
        }
    }
}
