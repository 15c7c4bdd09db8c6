using System;
using System.Collections.Generic;

namespace DriverInstaller
{
    // Temporary shell until its issue lands.
    public static class SystemCheck
    {
        public static bool EnableRemediation;
        public static void Probe() { throw new NotImplementedException(); }
    }
}
