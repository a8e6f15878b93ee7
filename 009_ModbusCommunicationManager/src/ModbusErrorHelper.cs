/*
 * Maps an exception to a ModbusError: timeouts to Timeout, slave and IO exceptions to
 * ModbusException, anything else to null.
 */
using NModbus;

using System.IO;

namespace ModbusCommunicationManager
{
    public class ModbusErrorHelper
    {
        public static ModbusError? GetModbusErrorFromException(Exception ex) => ex switch
        {
            TimeoutException _ => ModbusError.Timeout,
            SlaveException _ or IOException _ => ModbusError.ModbusException,
            _ => null
        };
    }
}
