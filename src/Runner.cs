using System;
using System.Collections.Generic;

namespace DriverInstaller
{
    // Temporary shell until its issue lands.
    public static class Runner
    {
        public static bool PlanLegacy;
        public static List<Item> AllItems;
        public class Plan { }
        public static Plan PlanUninstall(Item it) { throw new NotImplementedException(); }
        public static string DescribePlan(Plan plan) { throw new NotImplementedException(); }
    }
}
