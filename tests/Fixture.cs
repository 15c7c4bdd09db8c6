using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DriverInstaller.Tests
{
    // Each test gets a fresh Root, the stubs/cloud catalog through a file:// Url, and its own stand-in stores.
    public abstract class Fixture
    {
        public static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);
        public readonly string Temp = Path.Combine(Path.GetTempPath(), "di-" + Guid.NewGuid().ToString("N"));

        protected Fixture()
        {
            Directory.CreateDirectory(Temp);
            CloudCatalog.Root = Path.Combine(Temp, "drivers");
            CloudCatalog.Url = new Uri(Path.Combine(Stubs, "cloud") + "/").AbsoluteUri;
            Environment.SetEnvironmentVariable("PNPUTIL_STORE", Path.Combine(Temp, "store"));
            Environment.SetEnvironmentVariable("PNPUTIL_LEGACY", null);
            Environment.SetEnvironmentVariable("BCDEDIT_STORE", Path.Combine(Temp, "bcd"));
            Runner.AllItems = new System.Collections.Generic.List<Item>();
            Runner.PlanLegacy = false;
        }

        private static string FindStubs(string dir)
        {
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return Path.Combine(dir, "stubs");
        }
    }
}
