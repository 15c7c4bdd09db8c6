using System;
using System.Collections.Generic;

namespace DriverInstaller
{
    // Temporary shell until its issue lands.
    public static class SelfTestCycles
    {
        public static bool Force;
        public static int Run(string sourceDir, bool os64, int cycles, string only) { throw new NotImplementedException(); }
    }
}
