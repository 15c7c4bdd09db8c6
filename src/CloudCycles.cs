/*
 * Stress-tests the cloud source by deleting and re-downloading every architecture-matching catalog
 * item, cycle after cycle. Each outcome goes to the console and to cloud.log. It returns 0 only
 * when every cycle found items and every fetch matched its catalog size, and returns 1 at once
 * when no URL is configured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DriverInstaller
{
    public static class CloudCycles
    {
        public static int Run(bool os64, int cycles)
        {
            Action<string> say = line => SelfTest.Say("cloud.log", line);
            if (string.IsNullOrEmpty(CloudCatalog.Url)) { say("CloudUrl не задан в DriverInstaller.exe.config"); return 1; }
            say("CLOUD-CYCLES " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " url=" + CloudCatalog.Url + " cycles=" + cycles);
            int failed = 0;
            for (int c = 1; c <= cycles; c++)
            {
                // The catalog is rebuilt, and so re-downloaded, each cycle; hidden variants and
                // excluded items are included because only ArchOk filters.
                List<Item> items = CloudCatalog.Build(os64).Where(i => i.ArchOk).ToList();
                if (items.Count == 0) { say(c + " FAIL: каталог пуст"); failed++; }
                foreach (Item it in items)
                {
                    string path = Path.Combine(CloudCatalog.Root, it.FileName);
                    try
                    {
                        // Deleting first makes Fetch download instead of accepting a correctly
                        // sized copy.
                        if (File.Exists(path)) File.Delete(path);
                        CloudCatalog.Fetch(it);
                        say(c + " OK " + it.FileName);
                    }
                    catch (Exception ex) { say(c + " FAIL " + it.FileName + ": " + ex.Message); failed++; }
                }
            }
            say("failed=" + failed);
            return failed == 0 ? 0 : 1;
        }
    }
}
