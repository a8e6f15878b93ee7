/*
 * Describes one configured solar or battery inverter: its index, hardware type, driver instance
 * and the list of active communication object numbers.
 */
using System.Collections.Generic;
using FentaTo.DataTypes.Enums;
using HardwareInverter.Interfaces;
using UnitValues;

namespace FentaTo
{
    public struct SolarInverterEntry
    {
        public uint Index { get; set; }
        public InverterType HardwareInverterType { get; set; }
        public ISolarInverter SolarInverter { get; set; }
        public List<uint> ActiveCommunicationObjectList { get; set; }
        /// <summary>
        /// Null when the solar inverter has no linked battery slot. HybridSolarSlot plays the
        /// matching role for battery entries.
        /// </summary>
        public SlotNumber? HybridBatterySlot { get; set; }
    }

    public struct BatteryInverterEntry
    {
        public uint Index { get; set; }
        public InverterType HardwareInverterType { get; set; }
        public IBatteryInverter BatteryInverter { get; set; }
        public List<uint> ActiveCommunicationObjectList { get; set; }
        public SlotNumber? HybridSolarSlot { get; set; }
    }
}
