/*
 * Builds the handler that reads one inverter property, given the slot, a register-read callback
 * and the SunSpec register configs found for that property. Only one provider exists: Instance
 * creates it on first use through Lazy, whose default mode lets only one thread run the
 * constructor. Each call returns a new handler, and the handler also receives the property name as
 * a string.
 */
namespace HardwareInverter.SunSpec.Provider
{
    using HardwareComponentsShared;
    using System;
    using System.Collections.Generic;
    using HardwareInverter.DataTypes;
    using HardwareInverter.Interfaces;
    using HardwareInverter.SunSpec.Definitions.Models;
    using HardwareInverter.SunSpec.DataTypes;
    using HardwareInverter.SunSpec.Handlers;
    using UnitValues;

    /// <summary>
    /// Singleton Property creator.
    /// </summary>
    public sealed class InverterPropertyProvider : IInverterPropertyProvider
    {
        public static InverterPropertyProvider Instance => Lazy.Value;

        /// <summary>
        /// Private so that Instance is the only way to obtain the provider.
        /// </summary>
        private InverterPropertyProvider()
        {
        }

        private static readonly Lazy<InverterPropertyProvider> Lazy =
            new(() => new InverterPropertyProvider());

        /// <summary>
        /// InverterStatus and BatteryStatus share InverterStatusHandler. BatteryData and MeterData
        /// get their own handlers, each paired with a new mapping object on every call. Every other
        /// name, listed or not, falls through to the generic InverterPropertyHandler, so the
        /// explicit generic arms give the same result as the default arm.
        /// </summary>
        public IInverterPropertyHandler CreateInverterPropertyHandler(PropertyName propertyName, SlotNumber slotNumber, Func<ModbusIndividualAddress, ushort, ushort, bool, ushort?, ushort[]> readRegistersFunc, List<SunSpecRegisterConfig> sunSpecRegisterConfigs)
        {
            return propertyName switch
            {
                PropertyName.InverterStatus => new InverterStatusHandler(slotNumber, readRegistersFunc, sunSpecRegisterConfigs, propertyName.ToString()),
                PropertyName.FirmwareVersion => new InverterPropertyHandler(slotNumber, readRegistersFunc, sunSpecRegisterConfigs, propertyName.ToString()),
                PropertyName.SerialNumber => new InverterPropertyHandler(slotNumber, readRegistersFunc, sunSpecRegisterConfigs, propertyName.ToString()),
                PropertyName.Event => new InverterPropertyHandler(slotNumber, readRegistersFunc, sunSpecRegisterConfigs, propertyName.ToString()),
                PropertyName.AcPower => new InverterPropertyHandler(slotNumber, readRegistersFunc, sunSpecRegisterConfigs, propertyName.ToString()),
                PropertyName.AcEnergy => new InverterPropertyHandler(slotNumber, readRegistersFunc, sunSpecRegisterConfigs, propertyName.ToString()),
                PropertyName.BatteryEvent => new InverterPropertyHandler(slotNumber, readRegistersFunc, sunSpecRegisterConfigs, propertyName.ToString()),
                PropertyName.BatteryStatus => new InverterStatusHandler(slotNumber, readRegistersFunc, sunSpecRegisterConfigs, propertyName.ToString()),
                PropertyName.BatteryData => new InverterBatteryDataHandler(slotNumber, readRegistersFunc, sunSpecRegisterConfigs, 
                    new BatteryDataMapping(), propertyName.ToString()),
                PropertyName.MeterData => new InverterMeterDataHandler(slotNumber, readRegistersFunc, sunSpecRegisterConfigs,
                    new MeterDataMapping(), propertyName.ToString()),
                _ => new InverterPropertyHandler(slotNumber, readRegistersFunc, sunSpecRegisterConfigs, propertyName.ToString())
            };
        }
    }
}
