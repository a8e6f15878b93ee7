/*
 * Holds the settings for one charge point as a plain value type with no behaviour: its type and
 * Modbus endpoint, load-current limits, end-of-charging thresholds, an optional external electric
 * meter, cloud credentials, phase-switching options, and ordering and priority. The nested enums
 * fix the byte codes used for these settings. ExternalElectricMeterConfig groups the connection,
 * decoder, register-width, scaling and address values for reading the current, power, energy and
 * error registers.
 */
using System;
using System.IO.Ports;
using System.Net;
using FentaTo.DataTypes;
using FentaTo.DataTypes.Enums;

namespace FentaTo.ETSConfiguration {
    /// <summary>
    /// Copying this struct copies its fields, but both copies still share the same IPEndPoint
    /// instances, because IPEndPoint is a reference type.
    /// </summary>
    public struct EtsChargePoint {
        /// <summary>
        /// L1L2L3 is value 0, so it is the rotation a default-initialised struct holds.
        /// </summary>
        public enum ChargePointPhaseRotation : byte {
            L1L2L3,
            L2L3L1,
            L3L1L2,
        }

        public enum ChargePointNumberOfPhases : byte {
            OnePhase    = 1,
            ThreePhases = 3,
        }

        /// <summary>
        /// A default-initialised EtsChargePoint leaves MaxNumberOfPhases at 0, which is neither
        /// OnePhase nor ThreePhases, so this value has to be assigned explicitly to get three
        /// phases.
        /// </summary>
        public static readonly ChargePointNumberOfPhases DefaultMaxNumberOfPhases = ChargePointNumberOfPhases.ThreePhases;

        public enum ModbusConnectionType : byte {
            None,
            Tcp,
            Rtu
        }

        public enum EnergyConfigurationType : byte {
            NotUsed,
            UsePhases,
            UseSum
        }
        
    
        public enum CurrentPowerConfigType : byte {
            CurrentAndPower,
            CurrentOnly,
            PowerOnly,
        }

        public enum DecoderType : byte {
            Int,
            UInt,
            Float,
            Iskra
        }
      
        /// <summary>
        /// Each member's number equals the count of 16-bit registers it names, so the value is 1, 2
        /// or 4 rather than a sequential index.
        /// </summary>
        public enum RegisterWidthType : byte {
            OneRegister_16Bits  = 1,
            TwoRegisters_32Bits = 2,
            FourRegisters_64Bits = 4
        }
        
        /// <summary>
        /// The numbers are fixed codes, not an ordering: 0 to 3 for unity and the multipliers, 11
        /// to 13 for the divisors, so casting a raw byte from 4 to 10 gives an unnamed value.
        /// </summary>
        public enum ScalingType : byte {
            Div1000 = 13,
            Div100  = 12,
            Div10   = 11,
            Unity   = 0,
            Mult10  = 1,
            Mult100 = 2,
            Mult1000= 3
        }

        /// <summary>
        /// The members carry fixed codes with gaps at 14 and 17, so the underlying byte holds a
        /// code rather than the baud rate itself.
        /// </summary>
        public enum BaudRatePDB : byte {
            B2400 = 10,
            B4800 = 11,
            B9600 = 12,
            B19200 = 13,
            B38400 = 15,
            B57600 = 16,
            B115200 = 18
        }

        public struct ExternalElectricMeterConfig {
            public bool IsEightDataBits;
            public bool IsBigEndian;
            public bool IsCurrentInputRegister;
            public bool IsPowerInputRegister;
            public bool IsEnergyInputRegister;
            public bool IsErrorInputRegister;
            public bool HasErrorRegister;
            public bool IsThreePhasesConnection;
            
            public EnergyConfigurationType EnergyConfiguration;

            public ModbusConnectionType ConnectionType;

            // Modbus connection parameters
            public byte ModbusClientId;
            public BaudRatePDB SerialBaudRate;
            public Parity      SerialParity;
            public byte StopBits;
            public IPEndPoint ExternalElectricMeterModbusIpEndPoint;
            public UInt16 RegAddrError;
            public UInt16 ErrorThreshold;
            public CurrentPowerConfigType CurrentPowerConfig;
            public RegisterWidthType RegWidthError;
            public DecoderType DecoderCurrent;
            public RegisterWidthType RegWidthCurrent;
            public DecoderType DecoderPower;
            public RegisterWidthType RegWidthPower;
            public DecoderType DecoderEnergy;
            public RegisterWidthType RegWidthEnergy;
            public ScalingType ScalingCurrent;
            public ScalingType ScalingPower;
            public ScalingType ScalingEnergy;
            /// <summary>
            /// Addresses are 16-bit, which spans the whole 0 to 65535 Modbus register range.
            /// </summary>
            public UInt16 RegAddrCurrentL1;
            public UInt16 RegAddrCurrentL2;
            public UInt16 RegAddrCurrentL3;
            public UInt16 RegAddrPowerL1;
            public UInt16 RegAddrPowerL2;
            public UInt16 RegAddrPowerL3;
            public UInt16 RegAddrEnergyL1;
            public UInt16 RegAddrEnergyL2;
            public UInt16 RegAddrEnergyL3;
            public UInt16 RegAddrEnergySum; 
            
        }
        
        public ChargePointType        ChargePointType ;
        public IPEndPoint             ChargePointModbusIpEndPoint ;
        public byte                   ModbusClientId;
        public byte                   LoadCurrentMinAmpere ;
        public byte                   LoadCurrentMaxAmpere;
        public byte                   TemperatureWarning;
        // The maximum of the average current during 1/2 second specifically to identify end of charging (in mA):
        public int                    ChargingCompletedThresholdMilliAmpere;

        // The maximum continuous time (in minutes) for end of charging:
        public byte ChargingCompletedTimeMinutes;
        /// <summary>
        /// Nullable, so a charge point can have no meter configuration at all, and HasValue must be
        /// checked before reading any of its fields.
        /// </summary>
        public ExternalElectricMeterConfig ? ExternalElectricMeter;

        public struct CloudCredentialsConfig {
            public string User;
            public string Password;
            public string SerialNumber;
        }

        /// <summary>
        /// As a struct field this is never null, but in a default instance its User, Password and
        /// SerialNumber strings are null.
        /// </summary>
        public CloudCredentialsConfig CloudCredentials;

        
        public bool IsPhaseSwitchingPossible;
        public TimeSpan PhaseSwitchingDelay;
        
        // Default three, if phases switching is not possible:
        public ChargePointNumberOfPhases MaxNumberOfPhases;
        
        public byte                   Order;

        public bool IsPrioritized;

        // Note that this is used only for charging point type that charges on
        // more than one phase, otherwise this field is ignored:
        public ChargePointPhaseRotation PhaseRotation;
    }
}
