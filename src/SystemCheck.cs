using System;
using System.Linq;
using System.Text;

namespace DriverInstaller
{
    public static class SystemCheck
    {
        public static bool EnableRemediation, TestSigning, RebootRequired;

        public static void Probe()
        {
            StringBuilder output = new StringBuilder();
            Runner.Run("bcdedit", "/enum {current}", output);
            TestSigning = output.ToString().Split('\n').Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Any(w => w.Length > 1 && w[0].Equals("testsigning", StringComparison.OrdinalIgnoreCase) && w[1].Equals("Yes", StringComparison.OrdinalIgnoreCase));
            Log.Write("syscheck.log", "testsigning=" + TestSigning);
            if (!EnableRemediation || TestSigning) return;
            int code = Runner.Run("bcdedit", "/set {current} testsigning on");
            // The switch takes effect only after a reboot, which the window offers.
            TestSigning = RebootRequired = Runner.Ok(code);
            Log.Write("syscheck.log", "bcdedit /set {current} testsigning on -> " + code);
        }
    }
}
