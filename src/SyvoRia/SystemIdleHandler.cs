/*
 * Keeps the device from suspending by periodically telling the OS that activity occurred. Start
 * reads the battery and mains suspend timeouts from the registry, takes the shorter configured
 * one, converts it to milliseconds and halves it. It then arms a timer whose callback resets the
 * system idle timer at that period. The single shared instance owns the timer, which is created
 * disarmed, so nothing fires until Start runs. Stop disarms it until Start is called again.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace SyvoRia
{
    /// <summary>
    /// Singleton class to control broadcasting notifications to avoid the system idle framework from suspending
    /// the device under certain circumstances. 
    /// 
    /// The behavior of the SHIdleTimerReset notification on Windows Mobile 6 is a little complicated. If the
    /// session was idle more than 2x the refresh interval when the notification arrives, the
    /// underlying system sends a SUSPEND notification, followed by a RESUME notification. After the RESUME
    /// notification, the system sets the wake lock for the configured WAKE_UP_IDLE timeout interval to allow the
    /// device to handle pending user interface activity owing to the suspend/resume sequence.
    /// 
    /// We implement this idle handler as a singleton that starts a timer. The timer notifies
    /// the OS at regular intervals so that the suspend timeout doesn't occur.
    /// </summary>
    public class SystemIdleHandler
    {
        #region Private members
        private const uint defaultRefreshInterval = 0x3a98;//15 seconds        
        private const uint maxRefreshInterval = 0x1D4C0;//120 seconds
       
        /// <summary>
        /// Created lazily by Instance; the constructor is private, so this is the only instance.
        /// </summary>
        private static SystemIdleHandler instance;
        /// <summary>
        /// Milliseconds between idle resets, computed by Start and used as the timer period; it is
        /// also left holding the raw minimum timeout when Start returns early.
        /// </summary>
        private int idleResetIntervalMs;
        
        private Timer idleResetTimer;
        /// <summary>
        /// Holds the delegate passed to the timer, so it lives as long as the handler.
        /// </summary>
        private TimerCallback idleResetCallback;
        #endregion
        #region PInvoke
        /// <summary>
        /// The SystemParametersInfo function retrieves or sets the value of one of the system-wide 
        /// parameters. This function can also update the user profile while setting a parameter.
        /// </summary>
        /// <param name="uiAction"></param>
        /// <param name="uiParam"></param>
        /// <param name="vparam"></param>
        /// <param name="fWinIni"></param>
        /// <returns>If the function succeeds, the return value is nonzero. If the function fails, 
        /// the return value is zero. To get extended error information, call GetLastError.</returns>
        [DllImport("coredll.dll", EntryPoint = "SystemParametersInfo")]
        static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref uint vparam, uint fWinIni);

        /// <summary>
        /// This function notifies the operating system that some activity has occurred that should prevent
        /// the system from timing out or entering a low-power state.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint = "SystemIdleTimerReset")]
        static extern void SystemIdleTimerReset();

        /// <summary>
        /// The SHIdleTimerReset function occurs when the OS calls an application to notify it of idle time.
        /// </summary>
        [DllImport("aygshell.dll", EntryPoint = "SHIdleTimerReset")]
        static extern void SHIdleTimerReset();

        #endregion
       
        #region Singleton
        private SystemIdleHandler()
        {
            
            // OnResetIdleTimer is the only work the timer does; the state argument is null and
            // ignored.
            idleResetCallback = new TimerCallback(OnResetIdleTimer);
            // Infinite due time and period create the timer disarmed, so no reset happens before
            // Start calls Change.
            idleResetTimer = new Timer(idleResetCallback,null,Timeout.Infinite,Timeout.Infinite);
        }
        public static SystemIdleHandler Instance
        {
            get
            {
                // The first access builds the handler. Later calls return the same object, so
                // Start and Stop always act on one timer.
                if (instance == null)
                {
                    instance = new SystemIdleHandler();
                }
                return instance;
            }
        }
        /// <summary>
        /// Start the idle handler timer.
        /// Reads the system suspend timeout values for battery and external power.
        /// Sets the refresh interval to 1/2 of the minimum value read.
        /// </summary>
        public void Start()
        {
            try
            {
                // Zero is also the fallback when a registry value is absent, and is treated as "no
                // timeout" below.
                int batterySystemTimeout = 0;
                int externalSystemTimeout = 0;

                // Get the system time out value. The values must be multiplied by 1000
                // to be comparable to wake lock timeout values.
                Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Power\\Timeouts");
                // GetValue returns the boxed default 0 when the value is missing. If the key
                // itself is missing, OpenSubKey yields null and the call throws, which the catch
                // below logs. A value stored as a type other than a 32-bit integer makes the cast
                // throw and is logged the same way.
                batterySystemTimeout = (int)registryKey.GetValue("BattSuspendTimeout", 0);
                externalSystemTimeout = (int)registryKey.GetValue("ACSuspendTimeout", 0);
                registryKey.Close();

                // Mapping "no timeout" to int.MaxValue lets Math.Min choose the other source. For
                // example, battery 180 and AC 0 give a minimum of 180.
                if (batterySystemTimeout == 0)
                {
                    batterySystemTimeout = int.MaxValue;
                }

                if (externalSystemTimeout == 0)
                {
                    externalSystemTimeout = int.MaxValue;
                }

                // Minimum idle refresh interval.
                idleResetIntervalMs = Math.Min(batterySystemTimeout, externalSystemTimeout);

                // Both values were zero, so there is no suspend timeout to defeat and the timer is
                // not armed here.
                if (idleResetIntervalMs == int.MaxValue)
                {
                    // No timeout is configured, so we need not start the timer.
                    return;
                }

                // Convert system timeout from seconds to ms
                if (idleResetIntervalMs < 1000)
                {
                    // Only values below 1000 are treated as seconds and scaled. A value of 1000 or
                    // more is kept as milliseconds. Continuing the example, 180 becomes 180000.
                    idleResetIntervalMs *= 1000;
                }
                // Send notifications at an interval 1/2 of the minimum timeout.
                idleResetIntervalMs /= 2;

                // Due time 0 sends the first reset immediately, then one every interval. In the
                // example that is every 90000 ms, half the 180-second timeout. Calling Start again
                // reprograms the same timer with the newly read values.
                idleResetTimer.Change(0, idleResetIntervalMs);
                
            }
            catch (Exception e)
            {
                // Failures only get logged, so the caller continues without idle protection.
                MC_Logger.logException(e.ToString(), "Couldn't start system idle handler");
            }
        }

        /// <summary>
        /// Stops the idle handler timer.
        /// </summary>
        public void Stop()
        {
            try
            {
                // Disarms both the due time and the period. The timer object is kept, so a later
                // Start can rearm it.
                idleResetTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
            catch (Exception e)
            {
                MC_Logger.logException(e.ToString(), "Couldn't stop system idle handler");
            }
        }
        /// <summary>
        /// System Timeout settings are defined in a flag, whose values select actions that
        /// are performed when the system times out in a given 
        /// </summary>
        private enum SPIAction : int
        {
            /// <summary>
            /// According to the SDK for Windows Mobile 5.0, when this value is passed in the uiAction
            /// parameter of the SystemParametersInfo method, SystemParametersInfo returns the battery idle 
            /// system timeout value in 10ths of seconds.
            /// However, the timeout in either case appears to be set to 0.
            /// </summary>
            SPI_GETBATTERYIDLETIMEOUT = 0xFC,
            /// <summary>
            /// This value returns information about the state of the system (not the device),
            /// but this information is of questionable value.
            /// </summary>
            SPI_GETEXTERNALIDLETIMEOUT = 0xFE,

            /// <summary>
            /// According to the SDK for Windows Mobile 5.0, when this value is passed in the uiAction
            /// parameter of the SystemParametersInfo method, SystemParametersInfo returns the idle 
            /// system timeout value in 10ths of seconds since the wakeup state triggers less conservative 
            /// idle thresholds.
            /// </summary>
            SPI_GETWAKEUPIDLETIMEOUT = 0x100,
        }
        /// <summary>
        /// Reset the idle timer.
        /// </summary>
        /// <param name="stateInfo"></param>
        public void OnResetIdleTimer(Object stateInfo)
        {
            try
            {
                // Runs on the timer's thread at each tick. The CE platform type uses the core
                // SystemIdleTimerReset. Every other platform type uses the shell's
                // SHIdleTimerReset.
                if (MC_Cache.ConfigObj.PlatformType == WMPlatform.Compact)
                {
                    SystemIdleTimerReset();
                }
                else
                {
                    SHIdleTimerReset();
                }
            }
            catch (Exception e)
            {
                // Errors from the config lookup or the native call are logged and not rethrown out
                // of the timer callback. The timer stays armed for the next tick.
                MC_Logger.logException(e.ToString(), "Error reseting idle timer");
            }
        }
        #endregion
    }
}
