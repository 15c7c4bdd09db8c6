using System;
using System.Collections.Generic;

namespace DriverInstaller
{
    // Temporary shell until its issue lands.
    public static class Scanner
    {
        public static string Size(long bytes) { throw new NotImplementedException(); }
        public static string BuildReport(List<Item> items, string sourceDir, bool os64) { throw new NotImplementedException(); }
    }
}
