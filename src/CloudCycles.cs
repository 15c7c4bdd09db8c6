using System;
using System.Collections.Generic;

namespace DriverInstaller
{
    // Temporary shell until its issue lands.
    public static class CloudCycles
    {
        public static int Run(bool os64, int cycles) { throw new NotImplementedException(); }
    }
}
