/*
 * Services a host offers a module: requesting, writing and describing values by coId, reading
 * numbered IP, number and text parameters, and controlling LEDs, DNS, serial port, SD card, USB
 * and RS-485 termination.
 */
using System.Net;

namespace IPelviViaLoaderInterfaces
{
    public interface IPelviViaConnector
    {
        void SendValueReadRequest(uint coId);

        void WriteValue(uint coId, object value);

        /// <summary>
        /// Gives the data point type of a coId as a Main.Sub pair.
        /// </summary>
        DataPointType GetCoDpt(uint coId);

        bool IsCoActive(uint coId);

        IPAddress GetIpParameter(uint num);

        int GetNumberParameter(uint num);

        string GetTextParameter(uint num);        

        string ConfigRootPath { get; }

        void SetRunLedCode(int count);

        void TriggerTrafficLed();

        void SetDnsServer(IPAddress ipAddress);

        string SerialPortName { get; }

        bool IsSerialPortPresent { get; }

        bool IsRunningOnPelrivikSmartConnect { get; }

        bool IsSdCardPresent { get; }

        string SdCardPath { get; }

        bool ResetUsbConfiguration();

        void SetRS485Termination(bool terminationActive);
    }
}
