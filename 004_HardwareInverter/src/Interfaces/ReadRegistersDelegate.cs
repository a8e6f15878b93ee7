/*
 * Reads size registers from an address on one Modbus client.
 */
using HardwareComponentsShared;

namespace HardwareInverter.Interfaces;

public delegate ushort[] ReadRegistersDelegate(
    ModbusIndividualAddress clientId,
    ushort address,
    ushort size);
