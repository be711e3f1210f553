using System;
using System.Runtime.InteropServices;

namespace evritra.mivenor.service.common.utilities
{
    public static class SysSleepManagement
    {
        /// <summary>
        /// With ES_CONTINUOUS the flags stay in force until the next call, instead of only
        /// resetting the idle timer once.
        /// </summary>
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint esFlags);

        // keep the machine, and the display when asked, awake
        public static void PreventSleep(bool includeDisplay)
        {
            uint flags = ES_CONTINUOUS | ES_SYSTEM_REQUIRED;
            if (includeDisplay)
            {
                flags |= ES_DISPLAY_REQUIRED;
            }

            SetState(flags);
        }

        public static void RestoreSleep()
        {
            // ES_CONTINUOUS alone clears the required flags, so the machine can sleep normally
            // again.
            SetState(ES_CONTINUOUS);
        }

        private static void SetState(uint flags)
        {
            // only Windows has this call
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // The execution state belongs to the calling thread, so PreventSleep and
                // RestoreSleep are meant to run on the same thread.
                SetThreadExecutionState(flags);
            }
        }
    }
}
