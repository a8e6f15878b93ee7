using FentaTo.DataTypes.Enums;                  //needed for CoSolarInverter, CoBatteryInverter
using FentaTo.ETSConfiguration;
using HardwareComponents.Interfaces;


namespace FentaTo
{
    // NOTE: FentaTo classes shall _not_ be declared partial. All Partial classes would be compiled to a single, huge class file(ZalveLorApp class)
    //       by Visual Studio during buildtime. At least in Visual Studio the Solution Explorer does not present files sub-structured under this class.    
    // Unfortunately this convertx class is neccessary, because we can't be sure of any channelowner's class used()/definition at any time
    internal static class CoConversions
    {
        #region SolarInverter conversion

        /// <summary>
        /// This CoConversions method returns a class enumerator derived from a specific co and a zero based index.
        /// It is required to use class specific co enumerators as parameters for methods. 
        /// </summary>
        /// <param Name="absCo">zero based class specfic co value (absolute co)</param>
        /// <param Name="zeroBasedIndex">zero based inverter index</param>
        /// <returns>relative co (CoSolarInverter) value derived from absCo and zeroBasedIndex</returns>
        public static CoSolarInverter ToCoSolarInverterEnum(uint absCo, uint zeroBasedIndex)
        {
            // Each solar inverter takes a block of 20 objects, e.g. absCo 45 with index 2 gives
            // relative object 5; an absCo below index*20 wraps around in unsigned arithmetic.
            return (CoSolarInverter)(absCo - (zeroBasedIndex * EtsConfiguration.SolarInverterCommunicationObjectOffset));
        }

        /// <summary>
        /// This method calculates the zero based absolute communication object (co) number from the given relative co and inverter index. 
        /// </summary>
        /// <param Name="relCo">relative communication object (CoSolarInverter) of solar inverter</param>
        /// <param Name="zeroBasedIndex">zero based inverter index</param>
        /// <returns>zero based absolute co value</returns>
        public static uint RelCoToAbsCo(CoSolarInverter relCo, uint zeroBasedIndex)
        {
            // Inverse of ToCoSolarInverterEnum: relative object 5 at index 2 gives 45, as long as
            // the relative value stays below 20.
            return (zeroBasedIndex * EtsConfiguration.SolarInverterCommunicationObjectOffset) + (uint)relCo;
        }

        #endregion

        #region BatteryInverter conversion

        /// <summary>
        /// This CoConversions method returns a class enumerator derived from a specific co and a zero based index.
        /// It is required to use class specific co enumerators as parameters for methods. 
        /// </summary>
        /// <param Name="absCo">zero based class specfic co value (absolute co)</param>
        /// <param Name="zeroBasedIndex">zero based battery inverter index</param>
        /// <returns>relative co (CoBatteryInverter) value derived from absCo and zeroBasedIndex</returns>
        public static CoBatteryInverter ToCoBatteryInverterEnum(uint absCo, uint zeroBasedIndex)
        {
            // Battery inverters use the same block of 20 objects as solar inverters, e.g. absCo 23
            // with index 1 gives relative object 3.
            return (CoBatteryInverter)(absCo - (zeroBasedIndex * EtsConfiguration.BatteryInverterCommunicationObjectOffset));
        }

        /// <summary>
        /// This method calculates the zero based absolute communication object (co) number from the given relative co and inverter index. 
        /// </summary>
        /// <param Name="relCo">relative communication object (CoBatteryInverter) of battery inverter</param>
        /// <param Name="zeroBasedIndex">zero based battery inverter index</param>
        /// <returns>zero based absolute co value</returns>
        public static uint RelCoToAbsCo(CoBatteryInverter relCo, uint zeroBasedIndex)
        {
            // The result only maps back to the same index while the relative value is below 20.
            return (zeroBasedIndex * EtsConfiguration.BatteryInverterCommunicationObjectOffset) + (uint)relCo;
        }

        #endregion

        #region ChargePoint conversion

        /// <summary>
        /// This CoConversions method returns a class enumerator derived from a specific co and a zero based index.
        /// It is required to use class specific co enumerators as parameters for methods. 
        /// </summary>
        /// <param Name="absCo">zero based class specfic co value (absolute co)</param>
        /// <param Name="zeroBasedIndex">zero based ChargePoint index</param>
        /// <returns>relative co (CoChargePoint) value derived from absCo and zeroBasedIndex</returns>
        public static CoChargePoint ToCoChargePointEnum(uint absCo, uint zeroBasedIndex)
        {
            // Charge points take blocks of 50 objects, e.g. absCo 112 with index 2 gives relative
            // object 12; an absCo below index*50 wraps around.
            return (CoChargePoint)(absCo - (zeroBasedIndex * EtsConfiguration.ChargePointCommunicationObjectOffset));
        }

        /// <summary>
        /// This method calculates the zero based absolute communication object (co) number from the given relative co and charge point index. 
        /// </summary>
        /// <param Name="relCo">relative communication object (CoChargePoint) of charge point</param>
        /// <param Name="zeroBasedIndex">zero based ChargePoint index</param>
        /// <returns>zero based absolute co value</returns>
        public static uint RelCoToAbsCo(CoChargePoint relCo, uint zeroBasedIndex)
        {
            // Relative object 12 at index 2 gives 112, and values of 50 or more overlap the next
            // charge point's block.
            return (zeroBasedIndex * EtsConfiguration.ChargePointCommunicationObjectOffset) + (uint)relCo;
        }

        #endregion
    }
}
