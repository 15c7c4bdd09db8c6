/*
 * Holds one parsed catalog entry with its install commands and architecture flags; a visible row
 * also holds its variants.
 */
using System.Collections.Generic;

namespace DriverInstaller
{
    public class Item
    {
        public string Category, Friendly, FileName, Kind, Exe, Args, FallbackExe, FallbackArgs;
        public int Bits;
        public long Size;
        public bool Visible, Excluded, ArchOk;
        public List<Item> Variants;

        public string Command { get { return (Exe + " " + Args).Trim(); } }
    }
}
