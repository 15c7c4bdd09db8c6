using System;
using System.Collections.Generic;

namespace DriverInstaller
{
    // Temporary shell until its issue lands.
    public static class Inventory
    {
        public static string BuildScanTable(List<Item> items) { throw new NotImplementedException(); }
    }
}
