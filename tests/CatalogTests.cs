using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace DriverInstaller.Tests
{
    public class CatalogTests : Fixture
    {
        [Fact]
        public void BuildDownloadsTheCatalogAndFormsRows()
        {
            List<Item> items = CloudCatalog.Build(true);
            Assert.True(File.Exists(Path.Combine(CloudCatalog.Root, "catalog.txt")));
            Assert.Equal(5, items.Count);
            Assert.Equal(new[] { "net/netcard_x86.inf" }, items.Where(i => !i.ArchOk).Select(i => i.FileName));
            Item net = items.Single(i => i.Visible && i.Kind == "inf" && i.Category == "Сеть");
            Assert.Equal(new[] { "net/netcard_x64.inf", "net/netcard.inf" }, net.Variants.Select(i => i.FileName));
            Assert.Equal(3, items.Count(i => i.Visible));
            string p = Path.Combine(CloudCatalog.Root, "net/netcard_x64.inf");
            Assert.Equal("pnputil /add-driver \"" + p + "\" /install", net.Command);
            Assert.Equal("-i -a \"" + p + "\"", net.FallbackArgs);
            Item setup = items.Single(i => i.Kind == "exe");
            Assert.True(setup.Excluded && setup.Visible);
            Assert.Equal("Утилиты", setup.Category);
            Assert.Equal(Path.Combine(CloudCatalog.Root, "tools/setup.exe") + " /S", setup.Command);
            Assert.Null(setup.FallbackExe);
            Assert.True(CloudCatalog.Build(false).Single(i => i.FileName == "net/netcard_x86.inf").Visible);
        }

        [Fact]
        public void BuildSkipsBadLinesAndJoinsRowsIgnoringCase()
        {
            CloudCatalog.Url = null;
            Assert.Empty(CloudCatalog.Build(true));
            Directory.CreateDirectory(CloudCatalog.Root);
            File.WriteAllText(Path.Combine(CloudCatalog.Root, "catalog.txt"),
                "A|Pkg|a.msi|0|1\nA|Pkg|b.inf|x|1\nonly|three|fields\na|PKG|c.inf|0|2|\n");
            List<Item> items = CloudCatalog.Build(true);
            Assert.Equal(new[] { "a.msi", "c.inf" }, items.Select(i => i.FileName));
            Assert.Equal(2, items[0].Variants.Count);
            Assert.False(items[1].Visible);
        }

        [Fact]
        public void FetchDownloadsMissingFilesAndChecksTheirSize()
        {
            Item it = new Item { FileName = "audio/codec.inf", Size = new FileInfo(Path.Combine(Stubs, "cloud/audio/codec.inf")).Length };
            Assert.True(File.Exists(CloudCatalog.Fetch(it)));
            it.Size++;
            Assert.Throws<IOException>(() => CloudCatalog.Fetch(it));
        }
    }
}
