using System;
using System.Collections.Generic;

namespace DriverInstaller
{
    // Temporary shell until its issue lands.
    public static class Shortcuts
    {
        public static void Ensure() { throw new NotImplementedException(); }
    }
}
