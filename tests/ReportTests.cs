using System.IO;
using Xunit;

namespace DriverInstaller.Tests
{
    public class ReportTests : Fixture
    {
        [Fact]
        public void ReportTellsPresentMissingAndWrongSizedFiles()
        {
            foreach (Item it in CloudCatalog.Build(true).FindAll(i => i.Kind == "inf" && i.ArchOk && i.FileName != "net/netcard.inf")) CloudCatalog.Fetch(it);
            File.WriteAllText(Path.Combine(Temp, "drivers/net/netcard_x64.inf"), "short");
            string report = Scanner.BuildReport(CloudCatalog.Build(true), CloudCatalog.Root, true);
            Assert.Contains("SIZE 5/62 | Сетевой адаптер | net/netcard_x64.inf", report);
            Assert.Contains("MISSING | Сетевой адаптер | net/netcard.inf", report);
            Assert.Contains("ok=1 missing=2 size-mismatch=1 to-download=207 B", report);
            Assert.Contains("OK | Аудиокодек", report);
        }

        [Fact]
        public void DryPlanSkipsExcludedRowsAndNarrowsToOnly()
        {
            string plan = DryPlan.Build(CloudCatalog.Build(true), new[] { "--dry-run-plan" });
            Assert.Contains("    fallback: pnputil -i -a", plan);
            Assert.DoesNotContain("setup.exe", plan);
            Assert.Contains("rows=2", plan);
            Assert.Contains("rows=1", DryPlan.Build(CloudCatalog.Build(true), new[] { "--only", "CODEC" }));
            Assert.Contains("Нет строк", DryPlan.Build(CloudCatalog.Build(true), new[] { "--only", "nothing" }));
        }

        [Fact]
        public void SizeStepsThroughUnits()
        {
            Assert.Equal(new[] { "512 B", "1.5 KB", "12.0 MB", "1.2 GB" },
                new[] { Scanner.Size(512), Scanner.Size(1536), Scanner.Size(12L << 20), Scanner.Size(1288490189) });
        }
    }
}
