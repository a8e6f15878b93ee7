using System;
using System.Diagnostics;
using System.Reflection;
using CyvaBex.Properties;
using log4net;

namespace CyvaBex.InformationProvider
{
    internal static class SdCardInformationProvider
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string SdCardDevice = "/opt/card";
        
        /// <summary>
        /// Determines the state of the SD card
        /// </summary>
        /// <returns>true if there is a SD card in the device</returns>
        public static bool IsSdCardPresent => CheckSdCard();

        /// <summary>
        /// Retrieving the path of the SD card in the device.
        /// </summary>
        /// <returns>String with the path to the SD card on the device</returns>
        public static string GetSdCardPath()
        {
            if (Helper.IsRunningOnLinux())
            {
                return SdCardDevice;
            }

            return Settings.Default.ConfigSDCardPathDevelopment;
        }

        private static bool CheckSdCard()
        {
            if (Helper.IsRunningOnLinux())
            {
                return IsSdCardPresentOnDevice();
            }

            return IsSdCardPresentOnWindows();
        }

        private static bool IsSdCardPresentOnWindows()
        {
            try
            {
                return Settings.Default.ConfigSDCardPresentDevelopment;
            }
            catch (Exception e)
            {
                Log.Error(
                    $"No value, or a wrong value, is given to the variable ConfigSDCardPresentDevelopment in the CyvaBex.exe.config! {e.Message}");
            }

            return false;
        }

        private static bool IsSdCardPresentOnDevice()
        {
            try
            {
                var output = string.Empty;
                using (var sdCardCheck = new Process())
                {
                    var processStart = new ProcessStartInfo
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = "mount"
                    };
                    sdCardCheck.StartInfo = processStart;
                    if (!sdCardCheck.Start())
                    {
                        Log.Info("failed to start process to indicate the presence of the SD card");
                        return false;
                    }

                    output = sdCardCheck.StandardOutput.ReadToEnd();

                    sdCardCheck.WaitForExit();
                }

                return output.Contains(SdCardDevice);
            }
            catch (Exception e)
            {
                Log.Error($"Could not indicate SD card state! {e}");
                throw;
            }
        }
    }
}
