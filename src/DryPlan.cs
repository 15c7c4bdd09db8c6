using System;
using System.Collections.Generic;

namespace DriverInstaller
{
    // Temporary shell until its issue lands.
    public static class DryPlan
    {
        public static string Build(List<Item> items, string[] args) { throw new NotImplementedException(); }
    }
}
