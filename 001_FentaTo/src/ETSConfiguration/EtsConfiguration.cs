/*
 * Decodes a packed parameter set into configuration objects for load management, charge points,
 * solar inverters and a battery inverter. ReadConfig is the entry point and takes three reader
 * delegates that map a parameter number to a number, an IP address or a text value. It calls
 * ReadCommonParameter first, then ReadLoadManagementParameter, then ReadChargePointParameter once
 * per configured slot, then the solar inverter slots when PV is enabled, and last the battery
 * inverter. Later steps read the EtsCommon and EtsLoadManagement values that earlier steps wrote,
 * so this order matters. Most fields are cut out of 32-bit integers by helpers that count bits
 * from the most significant end, so bit 0 is 0x80000000.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO.Ports;
using FentaTo.ETSConfiguration.Extensions;
using FentaTo.DataTypes.Enums;
using log4net;
using HardwareComponents.ChargePoints;
using LoadManagementPv.Enums;
using LoadManagementPv.Extensions;

namespace FentaTo.ETSConfiguration
{
    public class EtsConfiguration
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(EtsConfiguration).FullName);

        /// <summary>
        /// ReadCommonParameter reads this from the 4-bit field at bits 20–23 of parameter I4. The
        /// cast has no range check, so a nibble outside 0–2 becomes an unnamed enum value.
        /// </summary>
        public enum MeasuringPointType
        {
            None = 0,
            Knx = 1,
            SolarInverter = 2,
        }

        /// <summary>
        /// ReadLoadManagementParameter decodes this from mask 0xF00 of parameter 1. Static stops
        /// reading after the fuse and load reserve, and it turns off phase switching for each
        /// charge point read afterwards.
        /// </summary>
        public enum LoadManagementType
        {
            Dynamic = 0,
            Static = 1
        }

        /// <summary>
        /// Comes from bit 3 of parameter 1 (mask 0x10000000). Dlm1Phase forces every charge point
        /// to one phase with L1L2L3 rotation and no phase switching, and it skips the load
        /// imbalance settings.
        /// </summary>
        public enum DlmConnectionPhase
        {
            Dlm1Phase = 0,
            Dlm3Phase = 1,
        }

        public enum LoadManagementCurrentDptCode
        {
            Dpt7_012 = 0,
            Dpt9_021 = 1,
            Dpt14_019 = 2,
        }

        public enum LoadManagementPowerDptCode
        {
            Dpt9_024 = 0,
            Dpt14_056 = 1,
        }

        /// <summary>
        /// The lowest bit of parameter 14 selects the type: 0 means Power and 1 means Current.
        /// </summary>
        public enum ExternalKnxSmartMeterType
        {
            Power = 0,
            Current = 1,
        }
        /// <summary>
        /// ReadCommonParameter masks the sending type differently for each object group.
        /// Current/power/energy keeps four bits, error keeps one bit (so only OnChange or
        /// OnChangeAndCyclic) and temperature keeps two bits.
        /// </summary>
        public enum CoSendingType
        {
            OnChange = 0,
            OnChangeAndCyclic = 1,
            Cyclic = 2,
        }

        /// <summary>
        /// ReadLoadManagementParameter fills this object. Fields that an early return skips (load
        /// management disabled, or static mode) keep whatever values they already held.
        /// </summary>
        public EtsLoadManagement EtsLoadManagement = new EtsLoadManagement();
        /// <summary>
        /// All three arrays are sized by the MAX_COUNT constants and indexed by a zero-based slot.
        /// The configured counts are clamped to these sizes before any slot is read.
        /// </summary>
        public EtsChargePoint[] EtsChargePoints = new EtsChargePoint[MAX_COUNT_CHARGEPOINT];
        public EtsSolarInverter[] EtsSolarInverters = new EtsSolarInverter[MAX_COUNT_SOLAR_INVERTER];
        public EtsBatteryInverter[] EtsBatteryInverters = new EtsBatteryInverter[MAX_COUNT_BATTERY_INVERTER];
        /// <summary>
        /// ReadCommonParameter writes this field by field, and the later steps of ReadConfig read
        /// it. Its values must therefore be set before load management and the device slots are
        /// decoded.
        /// </summary>
        public EtsCommon EtsCommon;

        public const int PdbVersionWithPv = 2;

        /// <summary>
        /// ReadCommonParameter sets this from bits 16–23 of parameter I7.
        /// </summary>
        public int PdbVersion;

        public const uint ChargePointCommunicationObjectOffset = 50;

        public const uint SolarInverterCommunicationObjectFirst = 300;
        public const uint SolarInverterCommunicationObjectOffset = 20;
        public const uint BatteryInverterCommunicationObjectFirst = 400;
        public const uint BatteryInverterCommunicationObjectOffset = 20;

        /// <summary>
        /// BitNumber and StartBitNumber constants count from the most significant bit. Bit 0 is
        /// 0x80000000 and bit 31 is 0x1, so BitNumber_RTU_TERMINATION (1) tests 0x40000000.
        /// </summary>
        public const byte BitNumber_Use_Battery_Inverter = 0;
        public const byte BitNumber_RTU_TERMINATION = 1; // one

        public const byte BitNumber_LM_ENABLE = 2; // two

        /// <summary>
        /// The trailing comment counts from the top. Counted from the least significant bit, the
        /// 4-bit type sits in bits 8–11 (mask 0xF00), so a parameter value of 0x100 decodes as
        /// Static.
        /// </summary>
        public const byte StartBitNumber_LM_TYPE = 20; // 4 bits 20..23
        public const byte NumBits_LM_TYPE = 4;

        public const byte BitNumber_DLM_CONNECTION_PHASE = 3; // three
        public const byte BitNumber_DLM_METER_MONITOR_OBJECT = 4;

        public const byte BitNumber_LOADIMBALANCE_MANAGEMENT_ON = 7;
        /// <summary>
        /// Parameter 1 holds three DPT code nibbles: current at mask 0x00F00000, power at
        /// 0x000F0000 and energy at 0x0000F000.
        /// </summary>
        public const byte StartBitNumber_COMMON_CURRENT_DPT_CODE = 8;
        public const byte StartBitNumber_COMMON_POWER_DPT_CODE = 12;
        public const byte StartBitNumber_COMMON_ENERGY_DPT_CODE = 16;
        public const byte NumBits_COMMON_DPT_CODE = 4;

        /// <summary>
        /// Parameter 1 is a shared flag word that both ReadCommonParameter and
        /// ReadLoadManagementParameter read.
        /// </summary>
        public const uint NumParam_BITFIELD_PARAMETER = 1;

        /// <summary>
        /// Parameter 2 packs several byte fields: the charge point count in the low byte, the solar
        /// inverter count in bits 8–15 and the load imbalance limit in bits 16–23. For example,
        /// 0x00140302 means limit 20, three inverters and two charge points.
        /// </summary>
        public const uint NumParam_COMMON_NUMBER_OF_CHARGEPOINTS = 2;
        public const uint NumParam_COMMON_THRESHOLD_FOR_CURRENT = 3;
        public const uint NumParam_COMMON_THRESHOLD_FOR_POWER = 4;
        public const uint NumParam_COMMON_THRESHOLD_FOR_ENERGY = 5;
        public const uint NumParam_COMMON_SENDING_TYPE_CPE = 7;
        public const uint NumParam_COMMON_SENDING_INTERVAL_CPE = 8;
        public const uint NumParam_COMMON_SENDING_TYPE_TEMP = 9;
        public const uint NumParam_COMMON_SENDING_INTERVAL_TEMP = 10;
        public const uint NumParam_COMMON_THRESHOLD_FOR_TEMP_DEPRECATED = 11;
        public const uint NumParam_COMMON_SENDING_TYPE_ERROR = 12;
        public const uint NumParam_COMMON_SENDING_INTERVAL_ERROR = 13;
        public const uint NumParam_COMMON_CURRENT_DURING_GRID_INTERRUPTION = 19;
        public const uint NumParam_COMMON_THRESHOLD_FOR_TEMP = 20;

        public const uint NumParam_LM_NH1_TYPE = 15;
        public const uint NumParam_LM_LOADRESERVE = 16;

        public const uint NumParam_DLM_ELECTRICITY_METER_MEASUREMENT_TYPE = 14;
        /// <summary>
        /// Parameter 6 holds the meter's current DPT code in its low nibble and the power DPT code
        /// in bits 20–23.
        /// </summary>
        public const uint NumParam_DLM_ELECTRICITY_METER_MEASUREMENT_DPT_CODE = 6;
        public const uint NumParam_DLM_METER_HEARTBEAT_INTERVAL = 18;
        public const uint NumParam_DLM_MODE_PARAMS_I22 = 22;

        public const byte StartBitNumber_COMMON_COUNT_OF_CHARGEPOINTS = 24;
        public const byte NumBits_COMMON_COUNT_OF_CHARGEPOINTS = 8;
        public const byte StartBitNumber_COMMON_COUNT_OF_SOLAR_INVERTER = 16;
        public const byte NumBits_COMMON_COUNT_OF_SOLAR_INVERTER = 8;

        public const byte StartBitNumber_LOADIMBALANCE_LIMIT = 8;
        public const byte NumBits_LOADIMBALANCE_LIMIT = 8;

        /// <summary>
        /// These are the upper bounds for the configured counts and the sizes of the slot arrays. A
        /// larger configured count is logged and clamped, not rejected.
        /// </summary>
        public const uint MAX_COUNT_CHARGEPOINT = 5;
        public const uint MAX_COUNT_SOLAR_INVERTER = 5;
        public const uint MAX_COUNT_BATTERY_INVERTER = 1;

        /// <summary>
        /// Stride between consecutive slots in the number parameter space. Charge point slot i
        /// reads base + 30*i, and solar inverter slot i reads base + 5*i.
        /// </summary>
        public const uint Offset_NUMPARAM_CHARGEPOINT = 30;
        public const uint Offset_NUMPARAM_SOLAR_INVERTER = 5;

        /// <summary>
        /// These charge point parameter numbers belong to the first slot. For example, the
        /// manufacturer of the third slot (index 2) is parameter 27 + 2*30 = 87.
        /// </summary>
        public const uint NumParam_CP_EEM_BITFIELD = 26;
        public const uint NumParam_CP_MANUFACTURER = 27;
        public const uint NumParam_CP_MODEL = 28;
        public const uint NumParam_CP_THRESHOLD_FOR_CHARGING_COMPLETED = 29;
        public const uint NumParam_CP_TIME_UNTIL_CHARGING_COMPLETED = 30;
        public const uint NumParam_CP_TCP_PORT = 31;
        public const uint NumParam_CP_EEM_CONNECTION_TYPE_MODBUSID = 33;
        public const uint NumParam_CP_EEM_BAUDRATE_PARITY_STOPBITS_IPPORT = 34;
        public const uint NumParam_CP_EEM_ERROR_REG_ERROR_THRESHOLD = 35;
        public const uint NumParam_CP_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES = 36;
        public const uint NumParam_CP_EEM_SCALING_FACTORS_AND_ORDER_OF_CP = 37;
        public const uint NumParam_CP_I38_BITFIELD = 38;
        public const uint NumParam_CP_LOADCURRENT_MIN = 39;
        public const uint NumParam_CP_LOADCURRENT_MAX = 40;
        public const uint NumParam_CP_TEMPWARNING_TEMP = 41;
        public const uint NumParam_CP_EEM_CURRENT_REG_L1_L2 = 43;
        public const uint NumParam_CP_EEM_CURRENT_REG_L3_POWER_REG_L1 = 44;
        public const uint NumParam_CP_EEM_POWER_REG_L2_L3 = 45;
        public const uint NumParam_CP_EEM_ENERGY_REG_L1_L2 = 46;
        public const uint NumParam_CP_EEM_ENERGY_REG_L3_SUM = 47;
        public const uint NumParam_CP_PHASESWITCH_DELAY = 48;

        /// <summary>
        /// A charge point's IP parameters are addressed as base + slot index. Slot index 1
        /// therefore reads IP parameter 2 and its meter IP parameter 12.
        /// </summary>
        public const uint Offset_IPPARAM_CHARGEPOINT = 1;
        public const uint IpParam_CHARGEPOINT_IP_ADDRESS = 1;
        public const uint IpParam_CHARGEPOINT_EEM_IP_ADDRESS = 11;

        /// <summary>
        /// Text parameters use a stride of three per slot. Index 1 reads the user name from 34, the
        /// password from 35 and the serial number from 36.
        /// </summary>
        public const uint Offset_TXTPARAM_CHARGEPOINT = 3;
        public const uint TxtParam_CP_USER_NAME = 31;
        public const uint TxtParam_CP_USER_PWD = 32;
        public const uint TxtParam_CP_SERIALNUMBER = 33;

        /// <summary>
        /// I38 layout: the Modbus id is in the low byte (start 24, 8 bits) and the phase rotation
        /// is in the top nibble (start 0, 4 bits, mask 0xF0000000).
        /// </summary>
        public const int I38_BITFIELD_BIT_MODBUS_ID = 24;
        public const int I38_BITFIELD_BIT_MODBUS_ID_LEN = 8;
        public const int I38_BITFIELD_BIT_PHASE_ROTATION = 0;
        public const int I38_BITFIELD_BIT_PHASE_ROTATION_LEN = 4;

        /// <summary>
        /// EEM bitfield flags, numbered from the top. For example, USAGE (9) tests 0x00400000 and
        /// USE_ENERGY (20) tests 0x00000800.
        /// </summary>
        public const int EEM_BITFIELD_BIT_USAGE = 9;
        public const int EEM_BITFIELD_BIT_USE_ENERGY_SUM = 10;
        public const int EEM_BITFIELD_BIT_SERIAL_8DATABITS = 11;
        public const int EEM_BITFIELD_BIT_BYTEORDER_BIGENDIAN = 12;

        public const int EEM_BITFIELD_BIT_CURRENT_INPUTREGISTER = 14;
        public const int EEM_BITFIELD_BIT_POWER_INPUTREGISTER = 15;
        public const int EEM_BITFIELD_BIT_ENERGY_INPUTREGISTER = 16;
        public const int EEM_BITFIELD_BIT_ERROR_INPUTREGISTER = 17;

        public const int EEM_BITFIELD_BIT_THREE_PHASES = 18;
        public const int EEM_BITFIELD_BIT_USE_ERROR = 19;
        public const int EEM_BITFIELD_BIT_USE_ENERGY = 20;

        /// <summary>
        /// The two-bit phase count at start 24 lands on bits 6–7 (mask 0xC0), so a bitfield ending
        /// in 0x80 yields 2. Phase switching is mask 0x200 and prioritization is mask 0x100.
        /// </summary>
        public const int EEM_BITFIELD_BIT_CP_USE_PHASE_SWITCHING = 22;
        public const int EEM_BITFIELD_BIT_CP_IS_PRIORITIZED = 23;
        public const int EEM_BITFIELD_BIT_CP_PHASE_STARTBITNUMBER = 24;
        public const int EEM_BITFIELD_BIT_CP_PHASE_STARTBITNUMBER_LEN = 2;

        // configuration of external electricity meter (EEM) = part of charge point configuration
        public const int StartBitNumber_EEM_MODBUSID = 24;

        /// <summary>
        /// In the connection parameter, the connection type is in bits 8–15 and the Modbus id is in
        /// the low byte. The communication parameter holds the baud rate in the top byte, parity in
        /// bits 20–23, stop bits in bits 16–19 and the IP port in the low 16 bits.
        /// </summary>
        public const int StartBitNumber_EEM_CONNECTION_TYPE = 16;
        public const uint NumBits_EEM_CONNECTION_TYPE_MODBUSID = 8;
        public const int StartBitNumber_EEM_BAUDRATE = 0;
        public const uint NumBits_EEM_BAUDRATE = 8;
        public const int StartBitNumber_EEM_PARITY = 8;
        public const uint NumBits_EEM_PARITY = 4;
        public const int StartBitNumber_EEM_STOPBITS = 12;
        public const uint NumBits_EEM_STOPBITS = 4;
        public const int StartBitNumber_EEM_IPPORT = 16;
        public const uint NumBits_EEM_IPPORT = 16;

        /// <summary>
        /// Each register parameter carries two 16-bit addresses. Start 0 selects the upper half and
        /// start 16 selects the lower half.
        /// </summary>
        public const int StartBitNumber_ERROR_REG = 0;
        public const int StartBitNumber_CURRENT_L1_REG = 0;
        public const int StartBitNumber_CURRENT_L2_REG = 16;
        public const int StartBitNumber_CURRENT_L3_REG = 0;
        public const int StartBitNumber_POWER_L1_REG = 16;
        public const int StartBitNumber_POWER_L2_REG = 0;
        public const int StartBitNumber_POWER_L3_REG = 16;
        public const int StartBitNumber_ENERGY_L1_REG = 0;
        public const int StartBitNumber_ENERGY_L2_REG = 16;
        public const int StartBitNumber_ENERGY_L3_REG = 0;
        public const int StartBitNumber_ENERGY_SUM_REG = 16;
        public const uint NumBits_EEM_REGISTER = 16;

        /// <summary>
        /// The error parameter keeps the error register address in its upper 16 bits and the
        /// threshold in its lower 16 bits.
        /// </summary>
        public const int StartBitNumber_ERROR_THRESHOLD = 16;
        public const uint NumBits_EEM_ERROR_THRESHOLD = 16;

        /// <summary>
        /// Eight nibbles, highest first: the usage config is in bits 28–31, and the energy register
        /// width is in bits 0–3.
        /// </summary>
        public const int StartBitNumber_CURRENT_POWER_USAGE = 0; // 0
        public const int StartBitNumber_REGWIDTH_ERROR = 4; // 4
        public const int StartBitNumber_DECODER_CURRENT = 8; // 8
        public const int StartBitNumber_REGWIDTH_CURRENT = 12; // 12
        public const int StartBitNumber_DECODER_POWER = 16; // 16
        public const int StartBitNumber_REGWIDTH_POWER = 20; // 20
        public const int StartBitNumber_DECODER_ENERGY = 24; // 24
        public const int StartBitNumber_REGWIDTH_ENERGY = 28; // 28
        public const uint NumBits_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES = 4;

        /// <summary>
        /// Scaling parameter: current scaling is in the top byte, power in bits 16–23, energy in
        /// bits 8–15 and the charge point order in the low byte. NumBits_SCALING is also the width
        /// used for the order.
        /// </summary>
        public const int StartBitNumber_SCALING_CURRENT = 0;
        public const int StartBitNumber_SCALING_POWER = 8;
        public const int StartBitNumber_SCALING_ENERGY = 16;
        public const int StartBitNumber_ORDER_OF_CP = 24;
        public const uint NumBits_SCALING = 8;

        public const uint Offset_IPPARAM_INVERTER = 1;
        public const uint IpParam_SOLAR_INVERTER_IP_ADDRESS = 16; // 16

        /// <summary>
        /// Solar inverter slot i reads parameter 177 + 5*i: the manufacturer is in the top byte,
        /// the model in bits 16–23 and the Modbus id in bits 8–15.
        /// </summary>
        public const uint NumParam_SI_MANUFACTURER = 177;
        public const int StartBitNumber_SI_MANUFACTURER = 0;
        public const int StartBitNumber_SI_MODEL = 8;
        public const int StartBitNumber_SI_MODBUSID = 16; // 16

        /// <summary>
        /// The port parameter is 179 + 5*i, and the port is taken from its upper 16 bits.
        /// </summary>
        public const uint NumParam_SI_IP_PORT = 179;
        public const int StartBitNumber_SI_IP_PORT = 0; // 0

        /// <summary>
        /// The battery inverter IP parameter is 21 + slot index, right after the solar inverter
        /// addresses at 16 to 20.
        /// </summary>
        public const uint IpParam_BATTERY_INVERTER_IP_ADDRESS = 21;

        /// <summary>
        /// I3 holds the battery inverter manufacturer in its top byte and the model in bits 16–23,
        /// the same layout as the solar inverter parameter.
        /// </summary>
        public const uint NumParam_I3 = 3;
        public const byte StartBitNumber_BI_MANUFACTURER = 0;
        public const byte StartBitNumber_BI_MODEL = 8;

        /// <summary>
        /// I4 carries the battery inverter Modbus id in its top byte and the measuring point type
        /// in bits 20–23.
        /// </summary>
        public const uint NumParam_I4 = 4;
        public const byte StartBitNumber_BI_MODBUSID = 0;
        public const byte NumParam_I4_StartBitNumber_MeasuringPointType = 8;

        /// <summary>
        /// The I22 fields use a 1-based byte number plus an offset within that byte, turned into a
        /// start bit by (byte-1)*8+offset. The charging mode starts at bit 0 (5 bits), the battery
        /// mode at bit 5 (3 bits) and the eco grid time at bit 8 (8 bits, value bits 16–23).
        /// </summary>
        public const byte ChargingMode_ByteNumber = 1;
        public const byte ChargingMode_BitOffset = 0;
        public const uint ChargingMode_BitSize = 5;

        public const byte BatteryMode_ByteNumber = 1;
        public const byte BatteryMode_BitOffset = 5;
        public const byte BatteryMode_BitSize = 3;

        public const byte MaxTimeGridOnEco_ByteNumber = 2;
        public const byte MaxTimeGridOnEco_BitOffset = 0;
        public const byte MaxTimeGridOnEco_BitSize = 8;

        public const uint NumParam_I5 = 5; // 5
        public const byte StartBitNumber_BI_IP_PORT = 0; // 0

        /// <summary>
        /// I6 packs the measuring point device slot in its top byte and the solar inverter slot of
        /// a hybrid battery inverter in bits 8–15. The PV enabled flag is at byte 4, offset 2,
        /// which is mask 0x20.
        /// </summary>
        public const uint NumParam_I6 = 6;
        public const byte NumParam_I6_StartBitNumber_BI2SI = 16;
        public const byte NumParam_I6_PV_Enabled_ByteNumber = 4;
        public const byte NumParam_I6_PV_Enabled_Bit_Offset = 2;
        public const byte NumParam_I6_StartBitNumber_MeasuringPointDeviceSlot = 0;

        /// <summary>
        /// I7 flags, counted from the top: the hybrid battery inverter flag is 0x40000000 and the
        /// measuring point to KNX flag is 0x01000000. Bits 16–23 hold the PDB version.
        /// </summary>
        public const uint NumParam_I7 = 7;
        public const byte NumParam_I7_BitNumber_BI_Hybrid = 1;
        public const byte NumParam_I7_BitNumber_MeasuringPointToKnx = 7;

        /// <summary>
        /// The KNX power flags sit in the low byte of I7: extra feed-in is 0x20 and inverted is
        /// 0x10.
        /// </summary>
        public const byte NumParam_I7_BitNumber_KnxPowerWithExtraFeedIn = 26;
        public const byte NumParam_I7_BitNumber_KnxPowerInverted = 27;

        public const uint NumParam_I14 = 14;
        public const uint NumParam_I21 = 21;
        public const uint NumParam_I22 = 22;

        /// <summary>
        /// Runs the whole decode in a fixed order, calling the delegates many times, once per field
        /// group. An exception from a delegate or from a validation step stops the read partway,
        /// and fields written before that point keep their new values.
        /// </summary>
        public void ReadConfig(Func<uint, int> funcReadNumberParameter,
                               Func<uint, IPAddress> funcReadIpParameter,
                               Func<uint, string> funcReadTextParameter)
        {
            Logger.Info("Reading ETS configuration...");

            // This must come first because it sets the counts, PvEnabled and UseBatteryInverter
            // that every later step reads.
            ReadCommonParameter(funcReadNumberParameter);
            Logger.Info("   common parameters done");

            // This needs EtsCommon already filled. Its connection phase, enabled flag and mode are
            // then passed to each charge point read.
            ReadLoadManagementParameter(funcReadNumberParameter);
            Logger.Info("   load management parameters done");

            // read from our parameter space in order from ETS param CHARGE POINT COUNT
            for (uint i = 0; i < EtsCommon.CountOfChargePoints; i++)
            {
                // Reads slots from 0 up to the clamped count. Slots beyond the count are not
                // touched by this call and keep their previous contents.
                ReadChargePointParameter(funcReadNumberParameter, funcReadIpParameter, funcReadTextParameter, i, 
                    EtsLoadManagement.ConnectionPhase, EtsLoadManagement.IsEnabled, EtsLoadManagement.LoadManagementMode);
                Logger.Info($"   charge point slot {i + 1} parameters done");
            }

            // Without PV, the solar inverter count is forced to zero and all five slots are reset,
            // even when the parameters held a nonzero count.
            if (EtsCommon.PvEnabled)
            {
                // read from our parameter space in order from ETS param COUNT_OF_SOLAR_INVERTER
                for (uint i = 0; i < EtsCommon.CountOfSolarInverter; i++)
                {
                    ReadSolarInverterParameter(funcReadNumberParameter, funcReadIpParameter, funcReadTextParameter, i);
                    Logger.Info($"   inverter slot {i + 1} parameters done");
                }
            }
            else
            {
                EtsCommon.CountOfSolarInverter = 0;
                // Resets every one of the MAX_COUNT_SOLAR_INVERTER slots, not only the configured
                // ones. Each gets an unknown type, no battery link, Modbus id 0 and an endpoint of
                // any address on port 0.
                Enumerable.Range(0, (int)MAX_COUNT_SOLAR_INVERTER).ToArray().ForEach(index =>
                {
                    EtsSolarInverters[index].SolarInverterType = InverterType.Unknown;
                    EtsSolarInverters[index].BatteryInverterSlot = 0;
                    EtsSolarInverters[index].ModbusClientId = 0;
                    EtsSolarInverters[index].InverterModbusIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
                });
                Logger.Info("No Pv enabled, use defaults.");
            }

            // A battery inverter is read only when PV is enabled. This runs after the solar
            // inverter loop because a hybrid battery inverter writes BatteryInverterSlot into a
            // solar inverter slot, which ReadSolarInverterParameter resets to 0.
            if (EtsCommon.UseBatteryInverter && EtsCommon.PvEnabled)
            {
                // Only slot 0 is read, which matches MAX_COUNT_BATTERY_INVERTER of 1.
                ReadBatteryInverterParameter(funcReadNumberParameter, funcReadIpParameter, funcReadTextParameter, 0);
                Logger.Info($"   battery inverter slot {0 + 1} parameters done");
            }
        }

        /// <summary>
        /// Tests one bit counted from the most significant end. bitNumber 0 builds 1 &lt;&lt; 31
        /// (the sign bit, 0x80000000), and bitNumber 3 builds 0x10000000.
        /// </summary>
        private static bool GetBitValueFromBitField(int parameterValue, byte bitNumber)
        {
            int shiftCount = 31 - bitNumber;
            int value = parameterValue & (1 << shiftCount);

            return (value != 0);
        }

        /// <summary>
        /// Extracts numBits bits (1–8) that start startBitNumber places below the most significant
        /// bit and returns them right-aligned. For example, start 8 with 4 bits gives shift 20 and
        /// mask 0x00F00000, so 0x00500000 yields 5.
        /// </summary>
        private static byte GetByteValueFromBitField(int parameterValue, byte startBitNumber, uint numBits)
        {
            // A field wider than 8 bits cannot fit in the byte result, so zero or more than 8 bits
            // throws before any shifting.
            if (numBits == 0 || numBits > 8)
                throw new ArgumentOutOfRangeException(nameof(numBits), numBits, "Invalid length");
            // Rejects fields that run past the low end. For example, start 30 with 4 bits (30 >
            // 28) throws OverflowException.
            if (startBitNumber > 32 - numBits)
                throw new OverflowException($"{startBitNumber} + {numBits} exceeds 32 bits");

            // This is the distance from the field's lowest bit to bit 0 of the int. The mask of
            // numBits ones (2^numBits - 1, e.g. 255 for 8) is shifted there, applied, and the
            // result is shifted back down.
            int shiftCount = (int)(32 - startBitNumber - numBits);
            var decimalMask = ((int)Math.Pow(2, numBits) - 1) << shiftCount;
            return (byte)((parameterValue & decimalMask) >> shiftCount);
        }

        /// <summary>
        /// Does the same extraction as the byte version but for fields of up to 16 bits, used for
        /// register addresses, thresholds and ports. Start 16 with 16 bits selects the lower half,
        /// and start 0 selects the upper half.
        /// </summary>
        private static ushort GetUShortValueFromBitField(int parameterValue, byte startBitNumber, uint numBits)
        {
            if (numBits == 0 || numBits > 16)
                throw new ArgumentOutOfRangeException(nameof(numBits), numBits, "Invalid length");
            if (startBitNumber > 32 - numBits)
                throw new OverflowException($"{startBitNumber} + {numBits} exceeds 32 bits");

            int shiftCount = (int)(32 - startBitNumber - numBits);
            var decimalMask = ((int)Math.Pow(2, numBits) - 1) << shiftCount;
            return (ushort)((parameterValue & decimalMask) >> shiftCount);
        }

        /// <summary>
        /// Converts a 1-based byte number plus an in-byte offset into the top-counted start bit.
        /// Byte 1 offset 5 gives start 5, byte 2 offset 0 gives start 8, and byte 4 offset 2 gives
        /// start 26.
        /// </summary>
        private static byte GetByteValueFromBitField(int parameterValue, byte byteNumber, byte bitOffset, uint numBits)
        {
            // bitfield of size divisible through hex is made of some bytes
            // each byte is 8 bits long and beginns at byte 0
            // a byte number will result in reading the second byte because of the zero based system
            // bit number normal counting
            return GetByteValueFromBitField(parameterValue, (byte)(((byteNumber - 1) * 8) + bitOffset), numBits);
        }

        /// <summary>
        /// Reads the field and looks only at its lowest bit, so the default width of 1 tests a
        /// single flag. Byte 4 offset 2 tests mask 0x20.
        /// </summary>
        private static bool GetBoolFromBitField(int parameterValue, byte byteNumber, byte bitOffset, uint numBits = 1)
        {
            return (GetByteValueFromBitField(parameterValue, byteNumber, bitOffset, numBits) & 1) != 0;
        }

        /// <summary>
        /// Reads the load management settings in stages and returns early when a stage ends the
        /// configuration. A disabled setup stops after the phase and enable flags, and Static stops
        /// after the fuse and load reserve. It reads EtsCommon.PvEnabled and UseBatteryInverter, so
        /// ReadCommonParameter must have run first.
        /// </summary>
        public void ReadLoadManagementParameter(Func<uint, int> funcReadNumberParameter)
        {
            var functionCode = funcReadNumberParameter(NumParam_BITFIELD_PARAMETER);
            // The phase and enable flags are decoded even when load management is off, because
            // ReadConfig passes both to each charge point.
            EtsLoadManagement.ConnectionPhase = GetBitValueFromBitField(functionCode, BitNumber_DLM_CONNECTION_PHASE) ? DlmConnectionPhase.Dlm3Phase : DlmConnectionPhase.Dlm1Phase;
            EtsLoadManagement.IsEnabled = GetBitValueFromBitField(functionCode, BitNumber_LM_ENABLE);

            // When load management is disabled, the mode, fuse, reserve, imbalance and meter
            // settings stay at their previous values.
            if (!EtsLoadManagement.IsEnabled)
                return;

            EtsLoadManagement.LoadManagementMode = (LoadManagementType)(GetByteValueFromBitField(functionCode, StartBitNumber_LM_TYPE, NumBits_LM_TYPE));

            // Only the low byte of each parameter is kept, so a raw value of 0x1F4 would become
            // 0xF4 (244).
            EtsLoadManagement.Nh1Fuse = (byte)(funcReadNumberParameter(NumParam_LM_NH1_TYPE) & byte.MaxValue);
            EtsLoadManagement.LoadReserve = (byte)(funcReadNumberParameter(NumParam_LM_LOADRESERVE) & byte.MaxValue);

            // This is cleared before the Static return, so static mode never reports imbalance
            // management as active from an earlier read.
            EtsLoadManagement.LoadImbalanceManagementActive = false;

            // Static mode ends here and skips the imbalance, meter and charging mode settings.
            if (EtsLoadManagement.LoadManagementMode == LoadManagementType.Static)
                return;

            // Load imbalance applies only to a three-phase connection. In single-phase mode the
            // flag stays false and the limit is not read.
            if (EtsLoadManagement.ConnectionPhase != DlmConnectionPhase.Dlm1Phase)
            {
                EtsLoadManagement.LoadImbalanceManagementActive = GetBitValueFromBitField(functionCode, BitNumber_LOADIMBALANCE_MANAGEMENT_ON);
                if (EtsLoadManagement.LoadImbalanceManagementActive)
                {
                    // Parameter 2 is the same word that holds the device counts, and the limit is
                    // its bits 16–23.
                    var imbalanceValue = funcReadNumberParameter(2);
                    EtsLoadManagement.LoadImbalanceManagementLimit = GetByteValueFromBitField(imbalanceValue, StartBitNumber_LOADIMBALANCE_LIMIT, NumBits_LOADIMBALANCE_LIMIT);
                }
            }

            // This is reached only in dynamic mode. The lowest bit of parameter 14 selects the
            // meter type.
            EtsLoadManagement.MeterType = (ExternalKnxSmartMeterType)(funcReadNumberParameter(NumParam_DLM_ELECTRICITY_METER_MEASUREMENT_TYPE) & 1);
            var metersettings = funcReadNumberParameter(NumParam_DLM_ELECTRICITY_METER_MEASUREMENT_DPT_CODE);
            EtsLoadManagement.MeterTypeCurrentDptCode = (byte)(metersettings & 0x0F);
            // The power DPT code is the nibble at bits 20–23, located through the common current
            // DPT start constant. The current code is the low nibble.
            EtsLoadManagement.MeterTypePowerDptCode = GetByteValueFromBitField(metersettings, StartBitNumber_COMMON_CURRENT_DPT_CODE, NumBits_COMMON_DPT_CODE);
            // The heartbeat interval keeps only the low 16 bits of parameter 18.
            EtsLoadManagement.MeterHeartbeatInterval = funcReadNumberParameter(NumParam_DLM_METER_HEARTBEAT_INTERVAL) & UInt16.MaxValue;
            EtsLoadManagement.MeterMonitorObject = GetBitValueFromBitField(functionCode, BitNumber_DLM_METER_MONITOR_OBJECT);

            var settings = funcReadNumberParameter(NumParam_I7);
            // I7 is read again here for its low-byte KNX power flags. The same word also supplies
            // PdbVersion and the hybrid flag elsewhere.
            EtsLoadManagement.PowerWithExtraFeedIn = GetBitValueFromBitField(settings, NumParam_I7_BitNumber_KnxPowerWithExtraFeedIn);
            EtsLoadManagement.PowerInverted = GetBitValueFromBitField(settings, NumParam_I7_BitNumber_KnxPowerInverted);

            // I22 holds the charging mode, battery mode and eco grid time. It is read whether or
            // not PV is enabled, so the grid time below is always taken from it.
            var modeSettings = funcReadNumberParameter(NumParam_I22);
            if (EtsCommon.PvEnabled)
            {
                // The 5-bit charging mode is an exponent: a stored 3 becomes 1 << 3 = 8. A stored
                // 0 leaves DefaultChargingMode unchanged, and so does disabled PV.
                var modeReadValue = GetByteValueFromBitField(modeSettings, ChargingMode_ByteNumber, ChargingMode_BitOffset, ChargingMode_BitSize);
                if (modeReadValue > 0)
                {
                    EtsLoadManagement.DefaultChargingMode = (ChargingMode)(1 << modeReadValue);
                }
            }

            // I21 is passed through BitMagicExtensions.ReverseBits before matching, and a
            // ChargingMode is allowed when all of its bits are set in the result. A result of 0
            // falls back to a one-element list holding DefaultChargingMode, so that value must be
            // set first.
            var allowedChargingModeBits = BitMagicExtensions.ReverseBits((uint)funcReadNumberParameter(NumParam_I21));
            EtsLoadManagement.AllowedChargingModes = allowedChargingModeBits != 0 ? Enum.GetValues<ChargingMode>().Where(val => ((uint)val & allowedChargingModeBits) == (uint)val).ToList() : new List<ChargingMode> { EtsLoadManagement.DefaultChargingMode };

            // The minutes come from bits 16–23 of I22, giving 0–255 minutes. For example, a value
            // of 90 gives a 1.5-hour TimeSpan.
            var maxTimeOnGridMinutes = GetByteValueFromBitField(modeSettings, MaxTimeGridOnEco_ByteNumber, MaxTimeGridOnEco_BitOffset, MaxTimeGridOnEco_BitSize);
            EtsLoadManagement.MaxTimeGridConsumptionDuringEco = TimeSpan.FromMinutes(maxTimeOnGridMinutes);

            // Battery mode 1 selects UsePvAndBattery and 2 selects UseOnlyPv. Any other 3-bit
            // value keeps the previously configured mode.
            if (EtsCommon.UseBatteryInverter)
            {
                var batteryModeValue = GetByteValueFromBitField(modeSettings, BatteryMode_ByteNumber, BatteryMode_BitOffset, BatteryMode_BitSize);
                EtsLoadManagement.ConfiguredBatteryMode = batteryModeValue switch
                {
                    1 => BatteryMode.UsePvAndBattery,
                    2 => BatteryMode.UseOnlyPv,
                    _ => EtsLoadManagement.ConfiguredBatteryMode
                };
            }
        }

        /// <summary>
        /// Decodes one charge point slot. Parameters are addressed from the first slot plus a
        /// per-slot stride, and the phase settings depend on the load management values passed in.
        /// The external meter block is read only when the EEM usage flag is set. Without that flag
        /// the method returns, and ExternalElectricMeter keeps its previous value.
        /// </summary>
        public void ReadChargePointParameter(Func<uint, int> funcReadNumberParameter,
                                             Func<uint, IPAddress> funcReadIpParameter,
                                             Func<uint, string> funcReadTextParameter,
                                             uint indexOfCP,
                                             DlmConnectionPhase maxPhases,
                                             bool lmIsEnabled,
                                             LoadManagementType lmMode)
        {
            // Energy use is controlled by two flags. With USE_ENERGY (0x800) off the result is
            // NotUsed; with it on and USE_ENERGY_SUM (0x200000) off the result is UsePhases; with
            // both on it is UseSum.
            EtsChargePoint.EnergyConfigurationType GetEnergyConfigurationFromBitField(int bitfield)
            {
                if (!GetBitValueFromBitField(bitfield, EEM_BITFIELD_BIT_USE_ENERGY))
                    return EtsChargePoint.EnergyConfigurationType.NotUsed;
                if (!GetBitValueFromBitField(bitfield, EEM_BITFIELD_BIT_USE_ENERGY_SUM))
                    return EtsChargePoint.EnergyConfigurationType.UsePhases;
                return EtsChargePoint.EnergyConfigurationType.UseSum;
            }

            uint offset = NumParam_CP_MANUFACTURER + Offset_NUMPARAM_CHARGEPOINT * indexOfCP;
            var val1 = funcReadNumberParameter(offset);
            var val2 = funcReadNumberParameter(NumParam_CP_MODEL + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
            // Manufacturer and model are combined into one 32-bit type code, with the manufacturer
            // in the upper half. Manufacturer 3 and model 7 give 0x00030007.
            EtsChargePoints[indexOfCP].ChargePointType = (ChargePointType)(((val1 & 0xFFFF) << 16) + (val2 & 0xFFFF));

            // read IP port and address
            var port = funcReadNumberParameter(NumParam_CP_TCP_PORT + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
            // A zero port falls back to the Modbus TCP port 502 for every type except the one
            // charge point type compared here, which keeps 0.
            if (EtsChargePoints[indexOfCP].ChargePointType != ChargePointType.mennekesAmedioProfessional_V_5_12)
            {
                port = port == 0 ? 502 : port;
            }
            // The IP parameter number is 1 + slot index, without a stride multiplication.
            EtsChargePoints[indexOfCP].ChargePointModbusIpEndPoint = new IPEndPoint(funcReadIpParameter(IpParam_CHARGEPOINT_IP_ADDRESS + indexOfCP), port);

            // read authorization
            EtsChargePoints[indexOfCP].CloudCredentials = new EtsChargePoint.CloudCredentialsConfig
            {
                User = funcReadTextParameter(TxtParam_CP_USER_NAME + (Offset_TXTPARAM_CHARGEPOINT * indexOfCP)),
                Password = funcReadTextParameter(TxtParam_CP_USER_PWD + (Offset_TXTPARAM_CHARGEPOINT * indexOfCP)),
                SerialNumber = funcReadTextParameter(TxtParam_CP_SERIALNUMBER + (Offset_TXTPARAM_CHARGEPOINT * indexOfCP)),
            };
            
            var settings = funcReadNumberParameter(NumParam_CP_I38_BITFIELD + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
            var configSettings = funcReadNumberParameter(NumParam_CP_EEM_BITFIELD + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
            // The Modbus client id is the low byte of I38.
            EtsChargePoints[indexOfCP].ModbusClientId = GetByteValueFromBitField(settings, I38_BITFIELD_BIT_MODBUS_ID, I38_BITFIELD_BIT_MODBUS_ID_LEN);
            var isPhaseSwitchingOn = funcReadNumberParameter(NumParam_CP_PHASESWITCH_DELAY + (Offset_NUMPARAM_CHARGEPOINT * indexOfCP));
            // The phase switching delay in seconds sits in the upper 16 bits of parameter 48, so
            // 0x003C0000 gives 60 seconds. The delay is used only if phase switching turns out to
            // be possible.
            int phaseSwitchingDelaySeconds = isPhaseSwitchingOn >> 16;

            if (maxPhases != DlmConnectionPhase.Dlm1Phase)
            {
                // The top nibble of I38 is used only if it names a defined rotation; otherwise the
                // rotation falls back to L1L2L3.
                byte readPhaseRotation = GetByteValueFromBitField(settings, I38_BITFIELD_BIT_PHASE_ROTATION, I38_BITFIELD_BIT_PHASE_ROTATION_LEN);
                EtsChargePoints[indexOfCP].PhaseRotation =
                    Enum.IsDefined(typeof(EtsChargePoint.ChargePointPhaseRotation), readPhaseRotation)
                    ? (EtsChargePoint.ChargePointPhaseRotation)readPhaseRotation
                    : EtsChargePoint.ChargePointPhaseRotation.L1L2L3;

                // The phase count comes from bits 6–7 of the EEM bitfield. An undefined value
                // falls back to EtsChargePoint.DefaultMaxNumberOfPhases.
                byte readNumberOfPhases = GetByteValueFromBitField(configSettings, EEM_BITFIELD_BIT_CP_PHASE_STARTBITNUMBER, EEM_BITFIELD_BIT_CP_PHASE_STARTBITNUMBER_LEN);
                EtsChargePoints[indexOfCP].MaxNumberOfPhases =
                    Enum.IsDefined(typeof(EtsChargePoint.ChargePointNumberOfPhases), readNumberOfPhases)
                    ? (EtsChargePoint.ChargePointNumberOfPhases)readNumberOfPhases
                    : EtsChargePoint.DefaultMaxNumberOfPhases;

                var isPhaseSwitchingActive = GetBitValueFromBitField(configSettings, EEM_BITFIELD_BIT_CP_USE_PHASE_SWITCHING);
                // Phase switching needs both a phase count other than OnePhase and the switching
                // flag (0x200). When switching is not possible, the delay is zero.
                EtsChargePoints[indexOfCP].IsPhaseSwitchingPossible = !(EtsChargePoints[indexOfCP].MaxNumberOfPhases == EtsChargePoint.ChargePointNumberOfPhases.OnePhase) && isPhaseSwitchingActive;
                EtsChargePoints[indexOfCP].PhaseSwitchingDelay = EtsChargePoints[indexOfCP].IsPhaseSwitchingPossible ? TimeSpan.FromSeconds(phaseSwitchingDelaySeconds) : TimeSpan.Zero;
            }
            else
            {
                // A single-phase connection overrides the stored settings with one phase, standard
                // rotation and no switching.
                EtsChargePoints[indexOfCP].PhaseRotation = EtsChargePoint.ChargePointPhaseRotation.L1L2L3;
                EtsChargePoints[indexOfCP].IsPhaseSwitchingPossible = false;
                EtsChargePoints[indexOfCP].PhaseSwitchingDelay = TimeSpan.Zero;
                EtsChargePoints[indexOfCP].MaxNumberOfPhases = EtsChargePoint.ChargePointNumberOfPhases.OnePhase;
            }
            // Static load management then disables phase switching, overriding the three-phase
            // result.
            if (lmIsEnabled && lmMode == LoadManagementType.Static)
            {
                EtsChargePoints[indexOfCP].IsPhaseSwitchingPossible = false;
                EtsChargePoints[indexOfCP].PhaseSwitchingDelay = TimeSpan.Zero;
            }
            // The casts truncate these values to their low byte. The charging completed threshold
            // keeps the full integer.
            EtsChargePoints[indexOfCP].LoadCurrentMaxAmpere = (byte)(funcReadNumberParameter(NumParam_CP_LOADCURRENT_MAX + (Offset_NUMPARAM_CHARGEPOINT * indexOfCP)));
            EtsChargePoints[indexOfCP].LoadCurrentMinAmpere = (byte)(funcReadNumberParameter(NumParam_CP_LOADCURRENT_MIN + (Offset_NUMPARAM_CHARGEPOINT * indexOfCP)));
            EtsChargePoints[indexOfCP].TemperatureWarning = (byte)(funcReadNumberParameter(NumParam_CP_TEMPWARNING_TEMP + (Offset_NUMPARAM_CHARGEPOINT * indexOfCP)));
            EtsChargePoints[indexOfCP].ChargingCompletedThresholdMilliAmpere = funcReadNumberParameter(NumParam_CP_THRESHOLD_FOR_CHARGING_COMPLETED + (Offset_NUMPARAM_CHARGEPOINT * indexOfCP));
            EtsChargePoints[indexOfCP].ChargingCompletedTimeMinutes = (byte)(funcReadNumberParameter(NumParam_CP_TIME_UNTIL_CHARGING_COMPLETED + (Offset_NUMPARAM_CHARGEPOINT * indexOfCP)));

            // Parameter 37 is read before the EEM check because its low byte also supplies the
            // charge point order, which is needed with or without a meter.
            var scalingFactors = funcReadNumberParameter(NumParam_CP_EEM_SCALING_FACTORS_AND_ORDER_OF_CP + (Offset_NUMPARAM_CHARGEPOINT * indexOfCP));
            EtsChargePoints[indexOfCP].Order = GetByteValueFromBitField(scalingFactors, StartBitNumber_ORDER_OF_CP, NumBits_SCALING);
            // The priority flag is mask 0x100 of the EEM bitfield.
            EtsChargePoints[indexOfCP].IsPrioritized = GetBitValueFromBitField(configSettings, EEM_BITFIELD_BIT_CP_IS_PRIORITIZED);

            // The EEM usage flag is mask 0x00400000 of the EEM bitfield.
            if (!GetBitValueFromBitField(configSettings, EEM_BITFIELD_BIT_USAGE))
            {
                // no EEM -> general settings valid
                return;
            }

            // read CP external electricity meter config
            // read connection type, modbusId, baudrate, stopbits, parity, IP port, IP address
            var connectiontype_modbusid = funcReadNumberParameter(NumParam_CP_EEM_CONNECTION_TYPE_MODBUSID + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
            // The meter Modbus id is the low byte. The connection type in bits 8–15 is decoded
            // later, in the initializer.
            var modbusid = GetByteValueFromBitField(connectiontype_modbusid, StartBitNumber_EEM_MODBUSID, NumBits_EEM_CONNECTION_TYPE_MODBUSID);

            var commparams = funcReadNumberParameter(NumParam_CP_EEM_BAUDRATE_PARITY_STOPBITS_IPPORT + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
            // The meter IP port is the low 16 bits of the communication parameter, whose upper
            // bytes carry the baud rate, parity and stop bits.
            UInt16 modbusIpPort = GetUShortValueFromBitField(commparams, StartBitNumber_EEM_IPPORT, NumBits_EEM_IPPORT);

            // read error register,  error threshold
            var errReg_threshold = funcReadNumberParameter(NumParam_CP_EEM_ERROR_REG_ERROR_THRESHOLD + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
            // The error register address comes from the upper 16 bits and the threshold from the
            // lower 16 bits.
            var regAddrError = GetUShortValueFromBitField(errReg_threshold, StartBitNumber_ERROR_REG, NumBits_EEM_REGISTER);
            var errorThreshold = GetUShortValueFromBitField(errReg_threshold, StartBitNumber_ERROR_THRESHOLD, NumBits_EEM_ERROR_THRESHOLD);

            // read current + power usage config (combined bit field), regwidths and data types
            var usageConfig = funcReadNumberParameter(NumParam_CP_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
            // Eight 4-bit codes come from one word, top nibble first. Each is cast without a range
            // check, so unnamed values pass through to the meter config.
            EtsChargePoint.CurrentPowerConfigType curpwrUse = (EtsChargePoint.CurrentPowerConfigType)GetByteValueFromBitField(usageConfig, StartBitNumber_CURRENT_POWER_USAGE, NumBits_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES);
            var regWidthError = (EtsChargePoint.RegisterWidthType)GetByteValueFromBitField(usageConfig, StartBitNumber_REGWIDTH_ERROR, NumBits_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES);
            var decoderCurrent = (EtsChargePoint.DecoderType)GetByteValueFromBitField(usageConfig, StartBitNumber_DECODER_CURRENT, NumBits_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES);
            var regWidthCurrent = (EtsChargePoint.RegisterWidthType)GetByteValueFromBitField(usageConfig, StartBitNumber_REGWIDTH_CURRENT, NumBits_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES);
            var decoderPower = (EtsChargePoint.DecoderType)GetByteValueFromBitField(usageConfig, StartBitNumber_DECODER_POWER, NumBits_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES);
            var regWidthPower = (EtsChargePoint.RegisterWidthType)GetByteValueFromBitField(usageConfig, StartBitNumber_REGWIDTH_POWER, NumBits_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES);
            var decoderEnergy = (EtsChargePoint.DecoderType)GetByteValueFromBitField(usageConfig, StartBitNumber_DECODER_ENERGY, NumBits_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES);
            var regWidthEnergy = (EtsChargePoint.RegisterWidthType)GetByteValueFromBitField(usageConfig, StartBitNumber_REGWIDTH_ENERGY, NumBits_EEM_CURRENT_POWER_USAGE_REGWIDTHS_TYPES);

            // read scaling factors
            EtsChargePoint.ScalingType scalingCurrent = (EtsChargePoint.ScalingType)GetByteValueFromBitField(scalingFactors, StartBitNumber_SCALING_CURRENT, NumBits_SCALING);
            // The scaling codes come from the word already read for the order: current from the
            // top byte, power from bits 16–23 and energy from bits 8–15.
            EtsChargePoint.ScalingType scalingPower = (EtsChargePoint.ScalingType)GetByteValueFromBitField(scalingFactors, StartBitNumber_SCALING_POWER, NumBits_SCALING);
            EtsChargePoint.ScalingType scalingEnergy = (EtsChargePoint.ScalingType)GetByteValueFromBitField(scalingFactors, StartBitNumber_SCALING_ENERGY, NumBits_SCALING);

            // read register addresses
            var registers_L1_L2 = funcReadNumberParameter(NumParam_CP_EEM_CURRENT_REG_L1_L2 + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
            // Five parameters hold eleven 16-bit register addresses in pairs, with the first
            // address of each pair in the upper half.
            var regAddrCurrentL1 = GetUShortValueFromBitField(registers_L1_L2, StartBitNumber_CURRENT_L1_REG, NumBits_EEM_REGISTER);
            var regAddrCurrentL2 = GetUShortValueFromBitField(registers_L1_L2, StartBitNumber_CURRENT_L2_REG, NumBits_EEM_REGISTER);

            var registers_L3_CurrentP1 = funcReadNumberParameter(NumParam_CP_EEM_CURRENT_REG_L3_POWER_REG_L1 + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
            var regAddrCurrentL3 = GetUShortValueFromBitField(registers_L3_CurrentP1, StartBitNumber_CURRENT_L3_REG, NumBits_EEM_REGISTER);
            var regAddrPowerL1 = GetUShortValueFromBitField(registers_L3_CurrentP1, StartBitNumber_POWER_L1_REG, NumBits_EEM_REGISTER);

            var registers_P2_regP3 = funcReadNumberParameter(NumParam_CP_EEM_POWER_REG_L2_L3 + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
            var regAddrPowerL2 = GetUShortValueFromBitField(registers_P2_regP3, StartBitNumber_POWER_L2_REG, NumBits_EEM_REGISTER);
            var regAddrPowerL3 = GetUShortValueFromBitField(registers_P2_regP3, StartBitNumber_POWER_L3_REG, NumBits_EEM_REGISTER);

            var registers_E1_regE2 = funcReadNumberParameter(NumParam_CP_EEM_ENERGY_REG_L1_L2 + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
            var regAddrEnergyL1 = GetUShortValueFromBitField(registers_E1_regE2, StartBitNumber_ENERGY_L1_REG, NumBits_EEM_REGISTER);
            var regAddrEnergyL2 = GetUShortValueFromBitField(registers_E1_regE2, StartBitNumber_ENERGY_L2_REG, NumBits_EEM_REGISTER);

            var registers_E3_Esum = funcReadNumberParameter(NumParam_CP_EEM_ENERGY_REG_L3_SUM + Offset_NUMPARAM_CHARGEPOINT * indexOfCP);
            var regAddrEnergyL3 = GetUShortValueFromBitField(registers_E3_Esum, StartBitNumber_ENERGY_L3_REG, NumBits_EEM_REGISTER);
            var regAddrEnergySum = GetUShortValueFromBitField(registers_E3_Esum, StartBitNumber_ENERGY_SUM_REG, NumBits_EEM_REGISTER);

            // A new meter config replaces any previous one. Its flags come from the EEM bitfield,
            // and the parity nibble is cast to System.IO.Ports.Parity (0 None, 1 Odd, 2 Even, 3
            // Mark, 4 Space).
            EtsChargePoints[indexOfCP].ExternalElectricMeter = new EtsChargePoint.ExternalElectricMeterConfig
            {
                // config settings
                IsEightDataBits = GetBitValueFromBitField(configSettings, EEM_BITFIELD_BIT_SERIAL_8DATABITS),
                IsBigEndian = GetBitValueFromBitField(configSettings, EEM_BITFIELD_BIT_BYTEORDER_BIGENDIAN),
                IsCurrentInputRegister = GetBitValueFromBitField(configSettings, EEM_BITFIELD_BIT_CURRENT_INPUTREGISTER),
                IsPowerInputRegister = GetBitValueFromBitField(configSettings, EEM_BITFIELD_BIT_POWER_INPUTREGISTER),
                IsEnergyInputRegister = GetBitValueFromBitField(configSettings, EEM_BITFIELD_BIT_ENERGY_INPUTREGISTER),
                IsErrorInputRegister = GetBitValueFromBitField(configSettings, EEM_BITFIELD_BIT_ERROR_INPUTREGISTER),
                HasErrorRegister = GetBitValueFromBitField(configSettings, EEM_BITFIELD_BIT_USE_ERROR),
                IsThreePhasesConnection = GetBitValueFromBitField(configSettings, EEM_BITFIELD_BIT_THREE_PHASES),
                EnergyConfiguration = GetEnergyConfigurationFromBitField(configSettings),

                // connection settings
                ConnectionType = (EtsChargePoint.ModbusConnectionType)GetByteValueFromBitField(connectiontype_modbusid, StartBitNumber_EEM_CONNECTION_TYPE, NumBits_EEM_CONNECTION_TYPE_MODBUSID),
                ModbusClientId = modbusid,
                SerialBaudRate = (EtsChargePoint.BaudRatePDB)GetByteValueFromBitField(commparams, StartBitNumber_EEM_BAUDRATE, NumBits_EEM_BAUDRATE),
                SerialParity = (Parity)GetByteValueFromBitField(commparams, StartBitNumber_EEM_PARITY, NumBits_EEM_PARITY),
                StopBits = GetByteValueFromBitField(commparams, StartBitNumber_EEM_STOPBITS, NumBits_EEM_STOPBITS),
                ExternalElectricMeterModbusIpEndPoint = new IPEndPoint(funcReadIpParameter(IpParam_CHARGEPOINT_EEM_IP_ADDRESS + indexOfCP), modbusIpPort),

                // register settings

                // error register
                RegAddrError = regAddrError,
                ErrorThreshold = errorThreshold,

                // value + register settings
                CurrentPowerConfig = curpwrUse,
                RegWidthError = regWidthError,
                DecoderCurrent = decoderCurrent,
                RegWidthCurrent = regWidthCurrent,
                DecoderPower = decoderPower,
                RegWidthPower = regWidthPower,
                DecoderEnergy = decoderEnergy,
                RegWidthEnergy = regWidthEnergy,
                ScalingCurrent = scalingCurrent,
                ScalingPower = scalingPower,
                ScalingEnergy = scalingEnergy,
                RegAddrCurrentL1 = regAddrCurrentL1,
                RegAddrCurrentL2 = regAddrCurrentL2,
                RegAddrCurrentL3 = regAddrCurrentL3,
                RegAddrPowerL1 = regAddrPowerL1,
                RegAddrPowerL2 = regAddrPowerL2,
                RegAddrPowerL3 = regAddrPowerL3,
                RegAddrEnergyL1 = regAddrEnergyL1,
                RegAddrEnergyL2 = regAddrEnergyL2,
                RegAddrEnergyL3 = regAddrEnergyL3,
                RegAddrEnergySum = regAddrEnergySum,
            };
        }

        /// <summary>
        /// Decodes one solar inverter slot from parameters 177 + 5*i and 179 + 5*i and IP parameter
        /// 16 + i, and clears its battery inverter link.
        /// </summary>
        public void ReadSolarInverterParameter(Func<uint, int> funcReadNumberParameter,
                                              Func<uint, IPAddress> funcReadIpParameter,
                                              Func<uint, string> funcReadTextParameter,
                                              uint indexOfInverter)
        {
            // read manufacturer + model
            uint offset = NumParam_SI_MANUFACTURER + (Offset_NUMPARAM_SOLAR_INVERTER * indexOfInverter);
            var val1 = funcReadNumberParameter(offset);
            // The manufacturer is the top byte and the model is bits 16–23 of the same word. The
            // type code then puts the manufacturer in the upper 16 bits, so manufacturer 2 and
            // model 1 give 0x00020001.
            var manufacturer = GetByteValueFromBitField(val1, StartBitNumber_SI_MANUFACTURER, 8);
            var model = GetByteValueFromBitField(val1, StartBitNumber_SI_MODEL, 8);
            EtsSolarInverters[indexOfInverter].SolarInverterType = (InverterType)(((manufacturer & 0xFFFF) << 16) + (model & 0xFFFF));

            // read IP port
            var offsetPort = NumParam_SI_IP_PORT + (Offset_NUMPARAM_SOLAR_INVERTER * indexOfInverter);
            var port = funcReadNumberParameter(offsetPort);
            // The port is the upper 16 bits of the port parameter; for example, 0x01F60000 gives
            // 502.
            ushort ipPort = GetUShortValueFromBitField(port, StartBitNumber_SI_IP_PORT, NumBits_EEM_REGISTER);

            // read IP address string
            var ipAdress = funcReadIpParameter(IpParam_SOLAR_INVERTER_IP_ADDRESS + indexOfInverter);
            EtsSolarInverters[indexOfInverter].InverterModbusIpEndPoint = new IPEndPoint(ipAdress, ipPort);

            // The Modbus id is bits 8–15 of the manufacturer word.
            EtsSolarInverters[indexOfInverter].ModbusClientId = GetByteValueFromBitField(val1, StartBitNumber_SI_MODBUSID, 8);
            // This is cleared so that only a later ReadBatteryInverterParameter call can link a
            // hybrid battery inverter to this slot.
            EtsSolarInverters[indexOfInverter].BatteryInverterSlot = 0;
        }

        /// <summary>
        /// Handles two cases. When the I7 hybrid flag is set, the battery inverter is a solar
        /// inverter that has already been read, so only the link is stored in that solar inverter
        /// slot and EtsBatteryInverters is left unchanged. Otherwise, the battery inverter's own
        /// type, port, address and Modbus id are decoded from I3, I5, I4 and IP parameter 21 +
        /// index.
        /// </summary>
        public void ReadBatteryInverterParameter(Func<uint, int> funcReadNumberParameter,
                                              Func<uint, IPAddress> funcReadIpParameter,
                                              Func<uint, string> funcReadTextParameter,
                                              uint indexOfInverter)
        {
            // a hybrid battery inverter is assigned to the solar inverter slot configured for it
            if (GetBitValueFromBitField(funcReadNumberParameter(NumParam_I7), NumParam_I7_BitNumber_BI_Hybrid))
            {
                // The hybrid target slot is 1-based and sits in bits 8–15 of I6. A value of 0 or
                // more than five logs an error and stores nothing.
                var solarInverterSlot = GetByteValueFromBitField(funcReadNumberParameter(NumParam_I6), NumParam_I6_StartBitNumber_BI2SI, NumBits_COMMON_COUNT_OF_SOLAR_INVERTER);
                if (solarInverterSlot == 0 || solarInverterSlot > MAX_COUNT_SOLAR_INVERTER)
                {
                    Logger.Error($"Invalid assigned hybrid device slot was found {solarInverterSlot}");
                    return;
                }
                // Stores the battery inverter as a 1-based slot so that 0 still means no link. For
                // example, target slot 2 with index 0 sets
                // EtsSolarInverters[1].BatteryInverterSlot to 1.
                EtsSolarInverters[solarInverterSlot - 1].BatteryInverterSlot = indexOfInverter + 1;
                return;
            }

            // read manufacturer + model
            var val1 = funcReadNumberParameter(NumParam_I3);
            var manufacturer = GetByteValueFromBitField(val1, StartBitNumber_BI_MANUFACTURER, 8);
            var model = GetByteValueFromBitField(val1, StartBitNumber_BI_MODEL, 8);
            // The type code is built the same way as for solar inverters, with the manufacturer in
            // the upper 16 bits.
            EtsBatteryInverters[indexOfInverter].BatteryInverterType = (InverterType)(((manufacturer & 0xFFFF) << 16) + (model & 0xFFFF));

            // read IP port
            var port = funcReadNumberParameter(NumParam_I5);
            // The port is the upper 16 bits of I5.
            var ipPort = GetUShortValueFromBitField(port, StartBitNumber_BI_IP_PORT, NumBits_EEM_REGISTER);

            // read IP address string
            var ipAdress = funcReadIpParameter(IpParam_BATTERY_INVERTER_IP_ADDRESS + indexOfInverter);
            EtsBatteryInverters[indexOfInverter].InverterModbusIpEndPoint = new IPEndPoint(ipAdress, ipPort);

            var bitfield = funcReadNumberParameter(NumParam_I4);
            // The Modbus id is the top byte of I4, which also carries the measuring point type.
            EtsBatteryInverters[indexOfInverter].ModbusClientId = GetByteValueFromBitField(bitfield, StartBitNumber_BI_MODBUSID, 8);
        }

        /// <summary>
        /// Reads the general settings that the rest of ReadConfig depends on. These are the
        /// version, feature flags and DPT codes; the device counts clamped to the array sizes; the
        /// sending behaviors and thresholds; grid interruption handling; and the PV and measuring
        /// point settings. It throws for an out-of-range solar inverter measuring point slot, which
        /// stops ReadConfig before load management is read.
        /// </summary>
        public void ReadCommonParameter(Func<uint, int> funcReadNumberParameter)
        {
            // PdbVersion is bits 16–23 of I7.
            PdbVersion = GetByteValueFromBitField(funcReadNumberParameter(NumParam_I7), 8, 8);

            // read functional codes
            int functionCode = funcReadNumberParameter(NumParam_BITFIELD_PARAMETER);
            // The battery flag is the sign bit 0x80000000 of parameter 1, and RTU termination is
            // 0x40000000.
            EtsCommon.UseBatteryInverter = GetBitValueFromBitField(functionCode, BitNumber_Use_Battery_Inverter);
            EtsCommon.ActivateRtuTermination = GetBitValueFromBitField(functionCode, BitNumber_RTU_TERMINATION);
            // DPT codes: current is in bits 20–23, power in bits 16–19 and energy in bits 12–15.
            EtsCommon.CurrentDptCode = GetByteValueFromBitField(functionCode, StartBitNumber_COMMON_CURRENT_DPT_CODE, NumBits_COMMON_DPT_CODE);
            EtsCommon.PowerDptCode = GetByteValueFromBitField(functionCode, StartBitNumber_COMMON_POWER_DPT_CODE, NumBits_COMMON_DPT_CODE);
            EtsCommon.EnergyDptCode = GetByteValueFromBitField(functionCode, StartBitNumber_COMMON_ENERGY_DPT_CODE, NumBits_COMMON_DPT_CODE);

            // read COMMON_COUNT_OF_CHARGEPOINTS
            var count = funcReadNumberParameter(NumParam_COMMON_NUMBER_OF_CHARGEPOINTS);
            // The charge point count is the low byte of parameter 2, so values up to 255 can be
            // stored. Anything above five is logged and clamped.
            EtsCommon.CountOfChargePoints = GetByteValueFromBitField(count, StartBitNumber_COMMON_COUNT_OF_CHARGEPOINTS, NumBits_COMMON_COUNT_OF_CHARGEPOINTS);
            if (EtsCommon.CountOfChargePoints > MAX_COUNT_CHARGEPOINT)
            {
                Logger.Warn($"Configured number of charge points ({EtsCommon.CountOfChargePoints}) larger than supported. Limiting to the first {MAX_COUNT_CHARGEPOINT}.");
                EtsCommon.CountOfChargePoints = (int)MAX_COUNT_CHARGEPOINT;
            }

            // read _COMMON_COUNT_OF_SOLAR_INVERTER
            EtsCommon.CountOfSolarInverter = GetByteValueFromBitField(count, StartBitNumber_COMMON_COUNT_OF_SOLAR_INVERTER, NumBits_COMMON_COUNT_OF_SOLAR_INVERTER);
            // The solar inverter count comes from bits 8–15 and is clamped the same way.
            // ReadConfig later forces it to zero when PV is disabled.
            if (EtsCommon.CountOfSolarInverter > MAX_COUNT_SOLAR_INVERTER)
            {
                Logger.Warn($"Configured number of solar inverter ({EtsCommon.CountOfSolarInverter}) larger than supported. Limiting to the first {MAX_COUNT_SOLAR_INVERTER}.");
                EtsCommon.CountOfSolarInverter = (int)MAX_COUNT_SOLAR_INVERTER;
            }

            // A new instance is created on each call, so each group key is added once and a second
            // call does not see old entries.
            EtsCommon.SendingBehaviors = new SendingBehaviors();

            // Intervals keep the low 16 bits. The current/power/energy sending type keeps four
            // bits, so codes 3–15 become unnamed CoSendingType values.
            EtsCommon.SendingBehaviors.Type.Add(SendingBehaviorType.CurrentPowerEnergy, new SendingBehavior()
            {
                Interval = (uint)(funcReadNumberParameter(NumParam_COMMON_SENDING_INTERVAL_CPE) & 0xFFFF),
                SendingType = (CoSendingType)(funcReadNumberParameter(NumParam_COMMON_SENDING_TYPE_CPE) & 0x0F)
            });

            // The error sending type keeps one bit: 0 is OnChange and 1 is OnChangeAndCyclic, so
            // Cyclic cannot be selected here.
            EtsCommon.SendingBehaviors.Type.Add(SendingBehaviorType.Error, new SendingBehavior()
            {
                Interval = (uint)(funcReadNumberParameter(NumParam_COMMON_SENDING_INTERVAL_ERROR) & 0xFFFF),
                SendingType = (CoSendingType)(funcReadNumberParameter(NumParam_COMMON_SENDING_TYPE_ERROR) & 0x01)
            });

            // The temperature sending type keeps two bits, so a value of 3 becomes an unnamed
            // value.
            EtsCommon.SendingBehaviors.Type.Add(SendingBehaviorType.Temperature, new SendingBehavior()
            {
                Interval = (uint)(funcReadNumberParameter(NumParam_COMMON_SENDING_INTERVAL_TEMP) & 0xFFFF),
                SendingType = (CoSendingType)(funcReadNumberParameter(NumParam_COMMON_SENDING_TYPE_TEMP) & 0x03)
            });

            // read current, power, energy thresholds
            var thresholdCurrent = funcReadNumberParameter(NumParam_COMMON_THRESHOLD_FOR_CURRENT);
            // Each threshold keeps its low 16 bits: milliamperes, watts and watt hours.
            var thresholdPower = funcReadNumberParameter(NumParam_COMMON_THRESHOLD_FOR_POWER);
            var thresholdEnergy = funcReadNumberParameter(NumParam_COMMON_THRESHOLD_FOR_ENERGY);
            EtsCommon.Thresholds.CurrentMilliAmpere = thresholdCurrent & 0xFFFF;
            EtsCommon.Thresholds.PowerWatt = thresholdPower & 0xFFFF;
            EtsCommon.Thresholds.EnergyWattHour = thresholdEnergy & 0xFFFF;
            // If the deprecated temperature parameter reads as all ones (0xFFFFFFFF), the newer
            // layout is in use. Any other value is used directly as the threshold.
            var thresholdTemp = (uint)funcReadNumberParameter(NumParam_COMMON_THRESHOLD_FOR_TEMP_DEPRECATED);
            if (thresholdTemp == uint.MaxValue)
            {
                var scaledTemp = funcReadNumberParameter(NumParam_COMMON_THRESHOLD_FOR_TEMP);
                // The newer layout stores tenths in the low byte: 35 gives 3.5, so the range is 0
                // to 25.5.
                EtsCommon.Thresholds.TemperatureKelvin = (scaledTemp & byte.MaxValue) / 10f;
            }
            else
            {
                Logger.Info("KNX download prior v1.2 detected.");
                // In the older layout, the raw value becomes the threshold without scaling.
                EtsCommon.Thresholds.TemperatureKelvin = (int)thresholdTemp;
            }

            // This needs both the sending behaviors and the thresholds set above.
            LogThresholds();
            // Only 0 and 6 are recognised. Any other low-byte value is logged and treated as no
            // charging.
            var gridInterruption = funcReadNumberParameter(NumParam_COMMON_CURRENT_DURING_GRID_INTERRUPTION) & byte.MaxValue;
            switch (gridInterruption)
            {
                case 0:
                    EtsCommon.GridInterruption = GridInterruptionType.NoCharging;
                    break;
                case 6:
                    EtsCommon.GridInterruption = GridInterruptionType._6A_ContinueCharging;
                    break;
                default:
                    Logger.Error($"Unknown interruption current configured: {gridInterruption}; Using 0A.");
                    EtsCommon.GridInterruption = GridInterruptionType.NoCharging;
                    break;
            }
            // PV enabled is mask 0x20 of I6, read through the byte/offset form (byte 4, offset 2).
            EtsCommon.PvEnabled = GetBoolFromBitField(funcReadNumberParameter(NumParam_I6), NumParam_I6_PV_Enabled_ByteNumber, NumParam_I6_PV_Enabled_Bit_Offset);
            var measuringPoint = funcReadNumberParameter(NumParam_I4);
            // The measuring point type is the nibble at bits 20–23 of I4; the width constant
            // reused here is 4 bits.
            EtsCommon.MeasuringPointType = (MeasuringPointType)GetByteValueFromBitField(measuringPoint, NumParam_I4_StartBitNumber_MeasuringPointType, NumBits_COMMON_DPT_CODE);
            var measuringPointDeviceSlot = funcReadNumberParameter(NumParam_I6);
            // The device slot is the top byte of I6. The range check applies only when the type is
            // SolarInverter, and slot 0 passes it.
            EtsCommon.MeasuringPointDeviceSlot = GetByteValueFromBitField(measuringPointDeviceSlot, NumParam_I6_StartBitNumber_MeasuringPointDeviceSlot, NumBits_COMMON_COUNT_OF_SOLAR_INVERTER);
            if (EtsCommon.MeasuringPointType == MeasuringPointType.SolarInverter && EtsCommon.MeasuringPointDeviceSlot > MAX_COUNT_SOLAR_INVERTER)
            {
                throw new ArgumentOutOfRangeException(nameof(EtsCommon.MeasuringPointDeviceSlot), EtsCommon.MeasuringPointDeviceSlot, "Invalid measuring point slot.");
            }

            var settings = funcReadNumberParameter(NumParam_I7);
            // The measuring point to KNX flag is mask 0x01000000 of I7.
            EtsCommon.MeasuringPointToKnx = GetBitValueFromBitField(settings, NumParam_I7_BitNumber_MeasuringPointToKnx);
        }

        /// <summary>
        /// Logs the thresholds only for groups whose sending type is not Cyclic. It looks up the
        /// CurrentPowerEnergy and Temperature entries, so both must already exist.
        /// </summary>
        private void LogThresholds()
        {
            if (EtsCommon.SendingBehaviors.Type[SendingBehaviorType.CurrentPowerEnergy].SendingType != CoSendingType.Cyclic)
            {
                Logger.Info($"Current threshold: {EtsCommon.Thresholds.CurrentMilliAmpere} mA");
                Logger.Info($"Power threshold: {EtsCommon.Thresholds.PowerWatt} W");
                Logger.Info($"Energy threshold: {EtsCommon.Thresholds.EnergyWattHour} Wh");
            }
            if (EtsCommon.SendingBehaviors.Type[SendingBehaviorType.Temperature].SendingType != CoSendingType.Cyclic)
            {
                Logger.Info($"Temperature threshold: {EtsCommon.Thresholds.TemperatureKelvin} K");
            }
        }
    }
}
