using System;
using ModbusCommunicationManager.Interfaces;
using UnitValues;

namespace HardwareComponents.Interfaces.ElectricMeters
{
    /// <summary>A meter that measures what a charge point draws, in place of the station's own values.</summary>
    public interface IElectricMeter : IDisposable
    {
        void InitModbusConnection(IModbusCommunicationManager modbusCommunicationManager);

        /// <summary>Whether the meter gives this measurand (phase 0..2; ignored for energy).</summary>
        bool Gives(Measurand measurand, int phase = 0);

        /// <summary>Overwrites what the meter measures; throws when the meter cannot be read.</summary>
        void Read(Measurements into);

        /// <summary>True while the meter's error register reaches its threshold.</summary>
        bool HasDeviceError { get; }
    }

    public enum Measurand
    {
        Current,
        Power,
        Energy
    }

    /// <summary>What one poll measured; null where nothing was measured.</summary>
    public class Measurements
    {
        public CurrentValue?[] Currents { get; } = new CurrentValue?[3];

        public PowerValue?[] Powers { get; } = new PowerValue?[3];

        public PowerValue? PowerSum { get; set; }

        public EnergyValue? EnergyTotal { get; set; }
    }
}
