/*
 * Writes, only once, a desktop Internet shortcut whose URL is the running assembly as a file URL
 * and whose icon comes from the assembly.
 */
using System;
using System.IO;
using System.Reflection;

namespace DriverInstaller
{
    public static class Shortcuts
    {
        public static void Ensure()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "EvneLin Driver Installer.url");
            // An existing file is kept whatever its content.
            if (File.Exists(path)) return;
            string exe = Assembly.GetExecutingAssembly().Location;
            File.WriteAllText(path, "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n");
        }
    }
}
