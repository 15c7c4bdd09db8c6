using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace DriverInstaller.Tests
{
    public class SystemTests : Fixture
    {
        [Fact]
        public void ProbeSwitchesTestSigningOnOnlyWithRemediation()
        {
            SystemCheck.EnableRemediation = false;
            SystemCheck.Probe();
            Assert.False(SystemCheck.TestSigning || File.Exists(Path.Combine(Temp, "bcd")));
            SystemCheck.EnableRemediation = true;
            SystemCheck.Probe();
            SystemCheck.EnableRemediation = false;
            Assert.True(SystemCheck.RebootRequired);
            SystemCheck.RebootRequired = false;
            SystemCheck.Probe();
            Assert.True(SystemCheck.TestSigning && !SystemCheck.RebootRequired);
        }

        [Fact]
        public void EnsureWritesTheShortcutOnce()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), path = Path.Combine(desktop, "EvneLin Driver Installer.url");
            Directory.CreateDirectory(desktop);
            File.Delete(path);
            Shortcuts.Ensure();
            Assert.Contains("URL=file:///", File.ReadAllText(path));
            File.WriteAllText(path, "own");
            Shortcuts.Ensure();
            Assert.Equal("own", File.ReadAllText(path));
            File.Delete(path);
        }

        [Fact]
        public void AudioMuteBlanksTheSchemeAndRestoresIt()
        {
            string scheme = @"AppEvents\Schemes\Apps\.Default";
            Registry.CurrentUser.CreateSubKey(scheme + @"\SystemAsterisk\.Current").SetValue(null, "ding.wav");
            try
            {
                using (AudioMute.Begin())
                {
                    Assert.Equal("", Registry.CurrentUser.OpenSubKey(scheme + @"\SystemAsterisk\.Current").GetValue(null));
                    Assert.Equal("", Registry.CurrentUser.OpenSubKey(scheme + @"\DeviceFail\.Default").GetValue(null));
                }
                Assert.Equal("ding.wav", Registry.CurrentUser.OpenSubKey(scheme + @"\SystemAsterisk\.Current").GetValue(null));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree("AppEvents"); }
        }
    }
}
