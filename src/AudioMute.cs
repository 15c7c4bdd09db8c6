/*
 * The object returned by Begin is meant to be held for the install pass and disposed afterwards.
 * Apply records each original value before changing it, and Restore writes those records back.
 * Each step has its own try/catch that logs to install.log. A failing registry key, beep call or
 * volume call therefore does not stop the other steps or reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;

namespace DriverInstaller
{
    // Silences the system for the install pass: blanks the current user's sound scheme
    // entries, turns the system beep off and sets the waveOut volume to 0. Dispose restores
    // the saved scheme values, the beep and the volume.
    public sealed class AudioMute : IDisposable
    {
        /// <summary>
        /// _volumeSaved is set only when waveOutGetVolume succeeded, so Restore never writes a
        /// volume it did not read.
        /// </summary>
        private bool _volumeSaved, _disposed;
        /// <summary>
        /// Packs the left channel in the low word and the right in the high word. It is used only
        /// when _volumeSaved is true.
        /// </summary>
        private uint _savedVolume = 0xFFFFFFFF;
        private uint _savedBeep = 1;

        // A missing Apps\.Default scheme key is logged and skipped.
        public static AudioMute Begin()
        {
            AudioMute m = new AudioMute();
            m.Apply();
            return m;
        }

        private void Apply()
        {
            try
            {
                MuteScheme();
                // The beep is read first, then turned off with fWinIni 0, so the mute is neither
                // saved to the profile nor broadcast.
                try { SystemParametersInfo(SPI_GETBEEP, 0, ref _savedBeep, 0); SystemParametersInfo(SPI_SETBEEP, 0, IntPtr.Zero, 0); }
                catch (Exception ex) { Log.Write("install.log", "SPI_SETBEEP: " + ex.Message); }
                // A return of 0 means success. The volume is forced to 0 only after the old level
                // is safely stored.
                try { if (waveOutGetVolume(IntPtr.Zero, out _savedVolume) == 0) { _volumeSaved = true; waveOutSetVolume(IntPtr.Zero, 0); } }
                catch (Exception ex) { Log.Write("install.log", "waveOutSetVolume: " + ex.Message); }
                Log.Write("install.log", "audio muted for install");
            }
            catch (Exception ex) { Log.Write("install.log", "AudioMute.Apply: " + ex.Message); }
        }

        private void MuteScheme()
        {
            using (RegistryKey root = Registry.CurrentUser.OpenSubKey(
                @"AppEvents\Schemes\Apps\.Default", true))
            {
                if (root == null) { Log.Write("install.log", "audio: AppEvents scheme key missing"); return; }
                foreach (string ev in EventNames)
                {
                    foreach (string sfx in Suffixes)
                    {
                        string path = ev + @"\" + sfx;
                        try
                        {
                            // A missing event subkey is created. Its original value then reads as
                            // null and is recorded as an empty string.
                            using (RegistryKey k = root.OpenSubKey(path, true) ?? CreateSub(root, path))
                            {
                                if (k == null) continue;
                                string orig = k.GetValue(null) as string;
                                string full = @"AppEvents\Schemes\Apps\.Default\" + path;
                                // Only the first value seen for a key is kept, so the original
                                // value can never be replaced by the blank this method writes.
                                if (!_saved.ContainsKey(full)) _saved[full] = orig ?? "";
                                k.SetValue(null, "", RegistryValueKind.String);
                            }
                        }
                        catch (Exception ex) { Log.Write("install.log", "audio mute " + path + ": " + ex.Message); }
                    }
                }
            }
        }

        private static RegistryKey CreateSub(RegistryKey parent, string path)
        {
            try { return parent.CreateSubKey(path); } catch { return null; }
        }

        public void Dispose()
        {
            // A second Dispose is a no-op, so values are written back at most once.
            if (_disposed) return;
            _disposed = true;
            try { Restore(); }
            catch (Exception ex) { Log.Write("install.log", "AudioMute.Restore: " + ex.Message); }
        }

        private void Restore()
        {
            foreach (KeyValuePair<string, string> kv in _saved)
            {
                try
                {
                    // Keys are reopened by their full path under HKCU. A key that has vanished
                    // since muting is skipped.
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(kv.Key, true))
                    {
                        if (k != null) k.SetValue(null, kv.Value ?? "", RegistryValueKind.String);
                    }
                }
                catch (Exception ex) { Log.Write("install.log", "audio restore " + kv.Key + ": " + ex.Message); }
            }
            // The beep goes back to the state read before muting (on if it could not be read).
            try { SystemParametersInfo(SPI_SETBEEP, _savedBeep, IntPtr.Zero, SPIF_SENDCHANGE); } catch { }
            // Restores the exact packed left/right level read in Apply.
            if (_volumeSaved) try { waveOutSetVolume(IntPtr.Zero, _savedVolume); } catch { }
            Log.Write("install.log", "audio restored");
        }

        /// <summary>
        /// Maps full HKCU key paths, case-insensitively, to their default value before muting.
        /// </summary>
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static readonly string[] EventNames = {
            "DeviceConnect", "DeviceDisconnect", "DeviceFail",
            "SystemAsterisk", "SystemExclamation", "SystemNotification",
            "WindowsLogon", "WindowsLogoff", "SystemDefault", "SystemHand",
            "SystemQuestion", "CriticalBatteryAlarm", "LowBatteryAlarm"
        };
        private static readonly string[] Suffixes = { ".Current", ".Default" };
        /// <summary>
        /// In SystemParametersInfo, action 1 reads the beep state and action 2 sets it.
        /// SPIF_SENDCHANGE broadcasts the restored setting.
        /// </summary>
        private const uint SPI_GETBEEP = 1, SPI_SETBEEP = 2, SPIF_SENDCHANGE = 2;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);
        [DllImport("user32.dll")] private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref uint pvParam, uint fWinIni);
        [DllImport("winmm.dll")] private static extern int waveOutGetVolume(IntPtr hwo, out uint dwVolume);
        [DllImport("winmm.dll")] private static extern int waveOutSetVolume(IntPtr hwo, uint dwVolume);
    }
}
