using System;
using System.Collections.Generic;

namespace DriverInstaller
{
    // Temporary shell until its issue lands.
    public static class SelfTest
    {
        public static void ConsoleWrite(string text) { Console.WriteLine(text); }
        public static int RunCycles(string sourceDir, bool os64, int cycles) { throw new NotImplementedException(); }
    }
}
