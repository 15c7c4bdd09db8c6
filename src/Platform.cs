using System;
using System.Security.Principal;

namespace DriverInstaller
{
    public static class Platform
    {
        public static bool IsArm64
        {
            get
            {
                string arch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
                return string.Equals(arch, "ARM64", StringComparison.OrdinalIgnoreCase);
            }
        }

        public static bool IsAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
