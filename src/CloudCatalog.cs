/*
 * Builds the list of installable items from a pipe-separated catalog file under Root. When the
 * CloudUrl app setting is set, it first refreshes that file and later each payload from that URL.
 * Build parses each line into an Item and derives the install command from the file extension. It
 * then marks one architecture-matching item per category and name as the visible row, which
 * carries its variants. Fetch returns the local path of one item's payload and downloads it when
 * the local length differs from the catalog size. Both methods read the public Root and Url
 * fields, which callers may reassign.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace DriverInstaller
{
    public static class CloudCatalog
    {
        public static string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers");
        public static string Url = ConfigurationManager.AppSettings["CloudUrl"];

        public static List<Item> Build(bool os64)
        {
            string path = Path.Combine(Root, "catalog.txt");
            // A failed download is only logged, so a catalog.txt already on disk still drives the
            // build.
            if (!string.IsNullOrEmpty(Url))
                try { Download("catalog.txt", path); }
                catch (Exception ex) { Log.Write("cloud.log", "catalog download failed, local copy used: " + ex.Message); }
            List<Item> items = new List<Item>();
            if (!File.Exists(path)) { Log.Write("cloud.log", "catalog missing: " + path); return items; }
            // Blank lines and lines starting with # are ignored. The fields are
            // Category|Friendly|FileName|Bits|Size, with an optional sixth field for arguments.
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                // A leading dash sets Excluded on the item and is stripped before splitting, so
                // the remaining fields parse as usual.
                string[] f = (line.StartsWith("-") ? line.Substring(1) : line).Split('|');
                int bits;
                long size;
                // A line is dropped when it has fewer than five fields or a non-numeric bits or
                // size field; for example A|P|b.inf|x|1 fails on x.
                if (f.Length < 5 || !int.TryParse(f[3], out bits) || !long.TryParse(f[4], out size)) { Log.Write("cloud.log", "catalog line skipped: " + line); continue; }
                string p = Path.Combine(Root, f[2]), kind = Path.GetExtension(p).TrimStart('.').ToLowerInvariant();
                // Bits 0 suits any architecture; otherwise it must be 64 on a 64-bit OS and 32 on
                // any other.
                Item it = new Item { Category = f[0], Friendly = f[1], FileName = f[2], Kind = kind, Bits = bits, Size = size,
                    Excluded = line.StartsWith("-"), ArchOk = bits == 0 || bits == (os64 ? 64 : 32), Exe = p, Args = f.Length > 5 ? f[5] : "" };
                if (kind == "msi") { it.Exe = "msiexec"; it.Args = "/i \"" + p + "\" /qn /norestart"; }
                // An inf item gets the older -i -a pnputil syntax as a fallback, which
                // Runner.Install tries when the first command does not succeed.
                if (kind == "inf") { it.Exe = it.FallbackExe = "pnputil"; it.Args = "/add-driver \"" + p + "\" /install"; it.FallbackArgs = "-i -a \"" + p + "\""; }
                items.Add(it);
            }
            // Items are grouped by category and name, ignoring case, and only ArchOk items stay in
            // each group. The first one in catalog order becomes the visible row and holds the
            // whole group as Variants; a group with no match has no visible row. For example a.msi
            // and c.inf under A|P and a|p form one row.
            foreach (List<Item> variants in items.GroupBy(i => i.Category + "|" + i.Friendly, StringComparer.OrdinalIgnoreCase).Select(g => g.Where(i => i.ArchOk).ToList()))
            {
                if (variants.Count > 0) { variants[0].Visible = true; variants[0].Variants = variants; }
            }
            return items;
        }

        public static string Fetch(Item it)
        {
            string path = Path.Combine(Root, it.FileName);
            // With no Url the local path is returned unchecked; otherwise a local file whose
            // length equals the catalog size is reused.
            if (string.IsNullOrEmpty(Url) || File.Exists(path) && new FileInfo(path).Length == it.Size) return path;
            // Backslashes in catalog file names become slashes so the name can be appended to the
            // URL.
            Download(it.FileName.Replace('\\', '/'), path);
            long length = new FileInfo(path).Length;
            // A wrongly sized download stays on disk but raises IOException, which callers report
            // as a failure.
            if (length != it.Size) throw new IOException(it.FileName + ": " + length + " bytes, catalog says " + it.Size);
            return path;
        }

        // The whole file is read first, so a failed download leaves the old copy in place.
        private static void Download(string name, string path)
        {
            byte[] data = new WebClient().DownloadData(Url + name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            Log.Write("cloud.log", "downloaded " + Url + name);
        }
    }
}
