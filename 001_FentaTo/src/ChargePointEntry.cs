/*
 * Groups a charge point's index, type, hardware interface and active communication object numbers
 * into one mutable value-type record.
 */
using FentaTo.DataTypes.Enums;
using HardwareComponents.ChargePoints;
using HardwareComponents.Interfaces.ChargePoints;
using System;
using System.Collections.Generic;

namespace FentaTo
{
    public struct ChargePointEntry
    {
        public UInt32 Index { get; set; }

        public ChargePointType ChargePointType { get; set; }

        public IGridInterruptableChargePoint ChargePoint { get; set; }

        /// <summary>
        /// The list is a reference, so copies of this struct share it.
        /// </summary>
        public List<UInt32> ActiveCommunicationObjectList { get; set; }
    }
}
