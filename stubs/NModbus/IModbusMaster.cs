// Stands in for the NModbus library (not served by the package registry): the master contract
// and the exception for Modbus exception replies, with the members that 009 calls.
namespace NModbus;

public interface IModbusTransport
{
    /// <summary>
    /// How often a request is sent again after a timeout or line error.
    /// </summary>
    int Retries { get; set; }

    /// <summary>
    /// When set, a "slave device busy" reply is retried within Retries instead of thrown.
    /// </summary>
    bool SlaveBusyUsesRetryCount { get; set; }
}

public interface IModbusMaster : IDisposable
{
    IModbusTransport Transport { get; }

    bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

    bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

    ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

    ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

    ushort[] ReadWriteMultipleRegisters(byte slaveAddress, ushort startReadAddress, ushort numberOfPointsToRead,
        ushort startWriteAddress, ushort[] writeData);

    void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data);

    void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);

    void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);

    void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
}

/// <summary>
/// The slave answered with a Modbus exception reply.
/// </summary>
public class SlaveException : Exception
{
    public SlaveException(byte functionCode, byte exceptionCode)
        : base($"Modbus exception reply: function code {functionCode & 0x7F}, exception code {exceptionCode}")
    {
    }
}
