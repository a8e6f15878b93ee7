using System;
using System.Net;
using ErrorHandler.Interfaces;
using HardwareComponentsShared;
using UnitValues;

namespace HardwareComponents.ChargePoints
{
    /// <summary>What the app configures for one charge point slot.</summary>
    public class ChargePointParameters
    {
        public SlotNumber Slot { get; set; }

        public ModbusIndividualAddress ClientId { get; set; }

        public CurrentLimits CurrentLimits { get; set; }

        public IChargePointCoreErrorDelegate ErrorCallbacks { get; set; }

        public bool PhaseSwitchingPossible { get; set; }

        public TimeSpan PhaseSwitchDelay { get; set; }

        /// <summary>Set for Modbus TCP stations only; port 0 stands for 502.</summary>
        public IPEndPoint EndPoint { get; set; }

        public TemperatureWarningLimits TempLimits { get; set; }
    }
}
