/*
 * xUnit tests for the installer. Each test gets a fresh temporary folder as CloudCatalog.Root and
 * takes the catalog and payloads from a stubs/cloud folder above the test output. The
 * PNPUTIL_STORE and BCDEDIT_STORE environment variables name paths inside that folder. Each test
 * mutates shared static fields and process environment variables, so the constructor resets them
 * first.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using DriverInstaller;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Tests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder.
    /// </summary>
    readonly string Temp = Path.GetTempPath() + Guid.NewGuid() + "/";
    readonly Item Net, Codec, Tool;

    public Tests()
    {
        CloudCatalog.Root = Temp + "drivers";
        CloudCatalog.Url = new Uri(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/cloud/"))).AbsoluteUri;
        Environment.SetEnvironmentVariable("PNPUTIL_STORE", Temp + "store");
        Environment.SetEnvironmentVariable("PNPUTIL_LEGACY", null);
        Environment.SetEnvironmentVariable("BCDEDIT_STORE", Temp + "bcd");
        Runner.PlanLegacy = SelfTestCycles.Force = false;
        Runner.AllItems = CloudCatalog.Build(true);
        // The expected pattern ARCH ROW VAR ROW ROW puts the network row at index 1, the codec at
        // 3 and the setup.exe program at 4.
        Net = Runner.AllItems[1];
        Codec = Runner.AllItems[3];
        Tool = Runner.AllItems[4];
    }

    [Fact]
    public void CatalogFormsRows()
    {
        string p = Path.Combine(CloudCatalog.Root, "net/netcard_x64.inf");
        Assert.Equal("-i -a \"" + p + "\" net/netcard_x64.inf net/netcard.inf", Net.FallbackArgs + " " + string.Join(" ", Net.Variants.Select(i => i.FileName)));
        Assert.Equal("ARCH ROW VAR ROW ROW", string.Join(" ", Runner.AllItems.Select(i => i.Visible ? "ROW" : i.ArchOk ? "VAR" : "ARCH")));
        // The first item loses to its group's 64-bit match here but becomes a row on a 32-bit
        // build.
        Assert.True(Tool.Excluded && Tool.Category == "Утилиты" && Tool.Command.EndsWith("setup.exe /S") && CloudCatalog.Build(false)[0].Visible);
        CloudCatalog.Url = null;
        // With no URL, b.inf fails on non-numeric bits and c has too few fields, while a.msi and
        // c.inf join despite the case difference.
        File.WriteAllText(Temp + "drivers/catalog.txt", "A|P|a.msi|0|1\nA|P|b.inf|x|1\nA|P|c\na|p|c.inf|0|2");
        Assert.Equal("a.msi c.inf", string.Join(" ", CloudCatalog.Build(true)[0].Variants.Select(i => i.FileName)));
        Directory.Delete(Temp + "drivers", true);
        Assert.Empty(CloudCatalog.Build(true));
    }

    [Fact]
    public void InstallScanPlanAndUninstall()
    {
        Assert.Equal(0, Runner.Install(Net));
        Assert.Contains("установлен [Сеть] Сетевой адаптер | net/netcard_x64.inf", Inventory.BuildScanTable(Runner.AllItems));
        // Installing the second variant as well makes the plan delete both published names.
        Runner.Install(Net.Variants[1]);
        Assert.Equal("net/netcard_x64.inf (Сетевой адаптер)\n  pnputil /delete-driver oem0.inf /uninstall /force\n  pnputil /delete-driver oem1.inf /uninstall /force",
            Runner.DescribePlan(Runner.PlanUninstall(Net)));
        Assert.True(Runner.Uninstall(Net));
        Assert.Empty(Inventory.DriverStore());
    }

    [Fact]
    public void InstallFallsBackToWindows7()
    {
        // Legacy mode makes the install take the -i -a fallback and the plan use -f -d.
        Environment.SetEnvironmentVariable("PNPUTIL_LEGACY", "1");
        Runner.PlanLegacy = true;
        Assert.Equal(0, Runner.Install(Net));
        Assert.Equal("-f -d oem0.inf", Runner.PlanUninstall(Net).Steps.Single()[1]);
    }

    [Fact]
    public void ProgramUninstallComesFromTheRegistry()
    {
        string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\DriverInstallerTest";
        // This writes under HKLM, which needs administrator rights; the display name contains
        // Tool's friendly name.
        RegistryKey k = Registry.LocalMachine.CreateSubKey(key);
        k.SetValue("DisplayName", "Панель настройки 2");
        k.SetValue("UninstallString", "\"C:\\P\\un.exe\" /S");
        try { Assert.Equal(new[] { "C:\\P\\un.exe", "/S" }, Runner.PlanUninstall(Tool).Steps.Single()); }
        finally { Registry.LocalMachine.DeleteSubKeyTree(key); }
    }

    [Fact]
    public void ReportTellsPresentMissingAndWrongSizedFiles()
    {
        CloudCatalog.Fetch(Codec);
        Directory.CreateDirectory(Temp + "drivers/net");
        // A 5-byte file against the catalog's 27 gives a size mismatch; 97 B is the catalog size
        // of the three entries not OK.
        File.WriteAllText(Temp + "drivers/net/netcard_x64.inf", "short");
        string report = Scanner.BuildReport(Runner.AllItems, CloudCatalog.Root, true);
        Assert.Contains("SIZE 5/27 | Сетевой адаптер | net/netcard_x64.inf", report);
        Assert.Contains("ok=1 missing=2 size-mismatch=1 to-download=97 B", report);
        // 1288490189 bytes divided by 1024 three times is about 1.2 GB.
        Assert.Equal("1.5 KB 12.0 MB 1.2 GB", string.Join(" ", new[] { 1536, 12L << 20, 1288490189 }.Select(Scanner.Size)));
    }

    [Fact]
    public void DryPlanSkipsExcludedRowsAndNarrowsToOnly()
    {
        string plan = DryPlan.Build(Runner.AllItems, new string[0]);
        // Tool is excluded, so only two rows remain and setup.exe is absent.
        Assert.True(plan.Contains("    fallback: pnputil -i -a") && plan.Contains("rows=2") && !plan.Contains("setup.exe"));
        Assert.Contains("rows=1", DryPlan.Build(Runner.AllItems, new[] { "--only", "CODEC" }));
        Assert.Contains("Нет строк", DryPlan.Build(Runner.AllItems, new[] { "--only", "none" }));
    }

    [Fact]
    public void SelfTestsPassAndFail()
    {
        Assert.Equal(0, SelfTest.RunCycles(CloudCatalog.Root, true, 2));
        // RunCycles already installed the codec, so without Force it is skipped and counts as a
        // pass.
        Assert.Equal(0, SelfTestCycles.Run(CloudCatalog.Root, true, 2, "codec"));
        Assert.Equal(2, Inventory.DriverStore().Count);
        SelfTestCycles.Force = true;
        // With Force every target, including both network variants, is cycled and removed, leaving
        // the store empty.
        Assert.Equal(0, SelfTestCycles.Run(CloudCatalog.Root, true, 1, null));
        Assert.Empty(Inventory.DriverStore());
        Assert.Equal(1, SelfTestCycles.Run(CloudCatalog.Root, true, 1, "none"));
        CloudCatalog.Url = null;
        Directory.Delete(Temp + "drivers/net", true);
        // With no URL nothing is downloaded, so the deleted network files make those installs
        // fail.
        Assert.Equal(1, SelfTest.RunCycles(CloudCatalog.Root, true, 1));
    }

    [Fact]
    public void CloudCyclesFetchEveryFileAndCatchWrongSizes()
    {
        Assert.Equal(0, CloudCycles.Run(true, 2));
        File.WriteAllText(Temp + "catalog.txt", "A|X|bcd|0|99");
        File.WriteAllText(Temp + "bcd", "short");
        // The temporary catalog lists bcd at 99 bytes, but the file holds 5, so the fetch raises a
        // size error.
        CloudCatalog.Url = new Uri(Temp).AbsoluteUri;
        Assert.Equal(1, CloudCycles.Run(true, 1));
        CloudCatalog.Url = null;
        // With no URL the run returns 1 before any cycle.
        Assert.Equal(1, CloudCycles.Run(true, 1));
    }

    [Fact]
    public void ProbeSwitchesTestSigningOnOnlyWithRemediation()
    {
        SystemCheck.Probe();
        Assert.False(SystemCheck.TestSigning || File.Exists(Temp + "bcd"));
        SystemCheck.EnableRemediation = true;
        SystemCheck.Probe();
        SystemCheck.EnableRemediation = SystemCheck.TestSigning = false;
        SystemCheck.Probe();
        // RebootRequired is still true from the second probe, and the third probe reads the
        // enabled setting back.
        Assert.True(SystemCheck.TestSigning && SystemCheck.RebootRequired);
    }

    [Fact]
    public void ShortcutIsWrittenOnce()
    {
        string path = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + "/EvneLin Driver Installer.url";
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.Delete(path);
        Shortcuts.Ensure();
        Assert.Contains("URL=file:///", File.ReadAllText(path));
        File.WriteAllText(path, "own");
        Shortcuts.Ensure();
        // The second call leaves a file with foreign content untouched.
        Assert.Equal("own", File.ReadAllText(path));
    }

    [Fact]
    public void AudioMuteBlanksTheSchemeAndRestoresIt()
    {
        string key = @"AppEvents\Schemes\Apps\.Default\SystemAsterisk\.Current";
        Registry.CurrentUser.CreateSubKey(key).SetValue(null, "ding.wav");
        using (AudioMute.Begin())
            Assert.Equal("|", Registry.CurrentUser.OpenSubKey(key).GetValue(null) + "|" + Registry.CurrentUser.OpenSubKey(key.Replace("SystemAsterisk", "DeviceFail")).GetValue(null));
        Assert.Equal("ding.wav", Registry.CurrentUser.OpenSubKey(key).GetValue(null));
        Registry.CurrentUser.DeleteSubKeyTree("AppEvents");
    }
}
