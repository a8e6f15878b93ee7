/*
 * Delegate that builds a serial port adapter from serial settings.
 */
using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.Settings;

namespace ModbusCommunicationManager;

public delegate ISerialPortAdapter SerialPortCreator(ModbusSerialSettings serialSettings);
