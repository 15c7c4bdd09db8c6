/*
 * Reports whether the OS is ARM64 and whether the process runs as an administrator.
 */
using System;
using System.Security.Principal;

namespace DriverInstaller
{
    public static class Platform
    {
        public static bool IsArm64
        {
            // PROCESSOR_ARCHITEW6432 comes first because it holds the native architecture when a
            // 32-bit process runs under WOW64.
            get { return "ARM64".Equals(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"), StringComparison.OrdinalIgnoreCase); }
        }

        public static bool IsAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
