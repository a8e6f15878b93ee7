namespace ModbusCommunicationManager.Settings;

public class ModbusIpSettings
{
    /// <summary>
    /// Only stores the values; the endpoint is not checked or connected here.
    /// </summary>
    public ModbusIpSettings(System.Net.IPEndPoint ipEndPoint, bool slaveBusyRetryCount)
    {
        ModbusEndPoint = ipEndPoint;
        SlaveBusyRetryCount = slaveBusyRetryCount;
    }

    public System.Net.IPEndPoint ModbusEndPoint { get; }

    /// <summary>
    /// When slave acknowledge is used Slave busy error can occur
    /// Slave needs time to process commands -> master retries f.e. 3 times
    /// </summary>
    public bool SlaveBusyRetryCount { get; }
}
