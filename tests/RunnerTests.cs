using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace DriverInstaller.Tests
{
    public class RunnerTests : Fixture
    {
        [Fact]
        public void InstallScanPlanAndUninstallAsTheProgramChainsThem()
        {
            Runner.AllItems = CloudCatalog.Build(true);
            Item row = Runner.AllItems.Single(i => i.Visible && i.Category == "Сеть");
            Assert.Equal(0, Runner.Install(row));
            Assert.Contains("установлен [Сеть] Сетевой адаптер | net/netcard_x64.inf", Inventory.BuildScanTable(Runner.AllItems));
            Assert.Equal(0, Runner.Install(row.Variants[1]));
            Assert.Equal("net/netcard_x64.inf (Сетевой адаптер)\n  pnputil /delete-driver oem0.inf /uninstall /force\n  pnputil /delete-driver oem1.inf /uninstall /force",
                Runner.DescribePlan(Runner.PlanUninstall(row)));
            Assert.True(Runner.Uninstall(row));
            Assert.Empty(Inventory.DriverStore());
        }

        [Fact]
        public void InstallFallsBackToTheWindows7FormAndFailsOnAMissingFile()
        {
            Item codec = CloudCatalog.Build(true).Single(i => i.Category == "Звук");
            System.Environment.SetEnvironmentVariable("PNPUTIL_LEGACY", "1");
            Assert.Equal(0, Runner.Install(codec));
            Assert.Equal("codec.inf", Inventory.DriverStore()["oem0.inf"]);
            Runner.PlanLegacy = true;
            Assert.Equal(new[] { "pnputil", "-f -d oem0.inf" }, Runner.PlanUninstall(codec).Steps.Single());
            CloudCatalog.Url = null;
            File.Delete(Path.Combine(CloudCatalog.Root, codec.FileName));
            Assert.False(Runner.Ok(Runner.Install(codec)));
        }

        [Fact]
        public void ProgramUninstallComesFromTheRegistry()
        {
            Item tool = CloudCatalog.Build(true).Single(i => i.Kind == "exe");
            string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\DriverInstallerTest";
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key))
            {
                k.SetValue("DisplayName", "Панель настройки 2.1");
                k.SetValue("UninstallString", "\"C:\\Program Files\\Panel\\uninst.exe\" /S /norestart");
            }
            try { Assert.Equal(new[] { "C:\\Program Files\\Panel\\uninst.exe", "/S /norestart" }, Runner.PlanUninstall(tool).Steps.Single()); }
            finally { Registry.LocalMachine.DeleteSubKeyTree(key); }
            Assert.Empty(Runner.PlanUninstall(tool).Steps);
            Assert.True(Runner.Uninstall(tool));
        }
    }
}
