using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace dalreNor.Plugins.Vibrate
{
    /// <summary>
    /// How the vibrator is found among the notification LEDs: HTC drives it as LED 1, Samsung as
    /// the last LED; otherwise it is the LED marked by a cycle adjust of -1.
    /// </summary>
    public enum VibrationDevice
    {
        ToshibaDefault,
        Samsung,
        HTC
    }

    /// <summary>
    /// Plays a pattern such as "v200 p200 v200" (vibrate or pause, in milliseconds) on the
    /// vibrator through the NLED driver, on a background thread.
    /// </summary>
    public class Vibration
    {
        private const uint NLED_COUNT_INFO_ID = 0;
        private const uint NLED_SUPPORTS_INFO_ID = 1;
        private const uint NLED_SETTINGS_INFO_ID = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct NLED_SUPPORTS_INFO
        {
            public uint LedNum;
            public int lCycleAdjust;
            public int fAdjustTotalCycleTime, fAdjustOnTime, fAdjustOffTime, fMetaCycleOn, fMetaCycleOff;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NLED_SETTINGS_INFO
        {
            public uint LedNum;
            public int OffOnBlink;
            public int TotalCycleTime, OnTime, OffTime, MetaCycleOn, MetaCycleOff;
        }

        [DllImport("coredll.dll")]
        private static extern bool NLedGetDeviceInfo(uint nInfoId, ref uint count);

        [DllImport("coredll.dll")]
        private static extern bool NLedGetDeviceInfo(uint nInfoId, ref NLED_SUPPORTS_INFO info);

        [DllImport("coredll.dll")]
        private static extern bool NLedSetDevice(uint nDeviceId, ref NLED_SETTINGS_INFO info);

        public void Vibrate(string pattern, VibrationDevice device)
        {
            Thread t = new Thread(delegate() { Play(pattern, device); });
            t.IsBackground = true;
            t.Start();
        }

        private static uint FindLed(VibrationDevice device)
        {
            if (device == VibrationDevice.HTC) return 1;
            uint count = 0;
            NLedGetDeviceInfo(NLED_COUNT_INFO_ID, ref count);
            if (device == VibrationDevice.Samsung) return count - 1;
            NLED_SUPPORTS_INFO si = new NLED_SUPPORTS_INFO();
            for (uint i = 0; i < count; i++)
            {
                si.LedNum = i;
                if (NLedGetDeviceInfo(NLED_SUPPORTS_INFO_ID, ref si) && si.lCycleAdjust == -1) return i;
            }
            return count - 1;
        }

        private static void Play(string pattern, VibrationDevice device)
        {
            NLED_SETTINGS_INFO led = new NLED_SETTINGS_INFO();
            led.LedNum = FindLed(device);
            foreach (string step in pattern.Split(' '))
            {
                int ms;
                // Steps that are not a letter and a number are skipped.
                if (step.Length < 2 || !Int32.TryParse(step.Substring(1), out ms)) continue;
                led.OffOnBlink = step[0] == 'v' ? 1 : 0;
                NLedSetDevice(NLED_SETTINGS_INFO_ID, ref led);
                Thread.Sleep(ms);
            }
            led.OffOnBlink = 0;
            NLedSetDevice(NLED_SETTINGS_INFO_ID, ref led);
        }
    }
}
