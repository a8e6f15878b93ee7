using System.IO;
using System.Linq;
using System.Reflection;
using CyvaBex.Properties;
using log4net;

namespace CyvaBex.InformationProvider;

internal static class SerialInterfaceInfoProvider {

    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private const int MinTtyUsbInterface = 0;
    private const int MaxTtyUsbInterface = 50;
    private const string SerialDeviceDirectory = "/dev";
    public static bool IsSerialPortPresent => SerialPortPresent();

    public static string GetSerialPortName()
    {
        if (Helper.IsRunningOnLinux())
        {
            return GetDeviceSerialPortName();
        }

        return Settings.Default.SerialInterfaceDevelopment;
    }

    private static string GetDeviceSerialPortName()
    {
        for(var i = MinTtyUsbInterface; i <= MaxTtyUsbInterface; i++)
        {
            var deviceName = $"/dev/ttyUSB{i}";
            if (File.Exists(deviceName))
            {
                Log.Info($"Serial device name: {deviceName}");
                return deviceName;
            }    
        }
        
        Log.Info($"No /dev/ttyUSB is found");
        return string.Empty;
    }
    
    private static bool SerialPortPresent()
    {
        if (Helper.IsRunningOnLinux())
        {
            return IsSerialPortPresentOnDevice();
        }

        return !string.IsNullOrEmpty(Settings.Default.SerialInterfaceDevelopment);
    }

    private static bool IsSerialPortPresentOnDevice()
    {
        return Directory.Exists(SerialDeviceDirectory) && Directory.GetFiles($@"{SerialDeviceDirectory}", "ttyUSB*", SearchOption.AllDirectories).Any();
    }
}
