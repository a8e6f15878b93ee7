/*
 * Reads one inverter property from SunSpec registers through an injected register-read delegate.
 * It holds an ordered list of register configs. TryGetPropertyValue tries each config in turn: it
 * reads it with ReadRegister, which splits long ranges into chunks, checks it with
 * ValidateRegisterValue, and decodes it with the config's value decoder, stopping once
 * CheckModelContinuation says no further model is needed. Subclasses override the decode, the
 * continuation test and the walk itself. A OneTimeLog reports which model was chosen and is reset
 * after a walk that found nothing.
 */
using HardwareComponentsShared;
using HardwareComponentsShared.Helpers;
using HardwareInverter.DataTypes;
using HardwareInverter.Interfaces;
using HardwareInverter.SunSpec.DataTypes;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using UnitValues;

namespace HardwareInverter.SunSpec.Handlers
{
    public class InverterPropertyHandler : IInverterPropertyHandler
    {
        /// <summary>
        /// Holds the address of the first register this handler ever read; it is passed as the last
        /// argument of every read call for the handler's lifetime.
        /// </summary>
        private ushort? _specificErrorIdentifier;

        protected readonly OneTimeLog ModelRegisterLog;
        protected readonly string CurrentPropertyName;

        protected ILog Logger { get; }

        /// <summary>
        /// Called with client id, start address, register count, handleCommError and the error
        /// identifier; a null result, or a null delegate, is treated as a failed read.
        /// </summary>
        public Func<HardwareComponentsShared.ModbusIndividualAddress, ushort, ushort, bool, ushort?, ushort[]> ReadRegistersFunc { protected get; init; }

        public List<SunSpecRegisterConfig> SunSpecRegisterConfigList { protected get; init; }

        public InverterPropertyHandler(
            SlotNumber slotNumber,
            Func<HardwareComponentsShared.ModbusIndividualAddress, ushort, ushort, bool, ushort?, ushort[]> readRegisters,
            List<SunSpecRegisterConfig> sunSpecRegisterConfigList,
            string? propertyName = default)
        {
            // The logger name carries the runtime type and slot number, so each handler instance
            // logs under its own slot.
            Logger = LogManager.GetLogger(GetType().FullName + "[" + slotNumber.ToString() + "]: ");
            ReadRegistersFunc = readRegisters;
            // A null config list becomes empty, so the walk simply finds nothing.
            SunSpecRegisterConfigList = sunSpecRegisterConfigList ?? new List<SunSpecRegisterConfig>();
            // The property name used in log messages defaults to the runtime type name.
            CurrentPropertyName = propertyName ?? GetType().Name;
            ModelRegisterLog = new OneTimeLog(Logger);
        }

        /// <summary>
        /// Turns a failed TryGetPropertyValue into null.
        /// </summary>
        public virtual T? GetPropertyValue<T>(bool handleCommError = true)
            where T : struct
        {
            if (TryGetPropertyValue(out T retValue, handleCommError))
            {
                return retValue;
            }

            return null;
        }

        /// <summary>
        /// Later configs overwrite retValue. So when an earlier config decodes a value but
        /// CheckModelContinuation asks to go on, the last decoded value is what a walk that runs to
        /// the end returns. The chosen model is logged only when the walk stops early.
        /// </summary>
        public virtual bool TryGetPropertyValue<T>(out T retValue, bool handleCommError = true)
        {
            var error = false;
            retValue = default;

            try
            {
                foreach (var sunSpecRegConfig in SunSpecRegisterConfigList)
                {
                    var registerValue = ReadRegister(sunSpecRegConfig, handleCommError);
                    if (ValidateRegisterValue(registerValue, sunSpecRegConfig.RegisterConfig) != true
                        || TryGetDecodedObjectValue(registerValue, sunSpecRegConfig, out T? currentValue) != true)
                    {
                        continue;
                    }

                    if (currentValue is not null)
                    {
                        retValue = currentValue;
                        error = true;
                    }

                    if (CheckModelContinuation(sunSpecRegConfig, currentValue) != true
                        && retValue is not null)
                    {
                        ModelRegisterLog.Log(() =>
                        {
                            return $"Property {CurrentPropertyName} use model {sunSpecRegConfig.ModelId} from data name {sunSpecRegConfig.DataName} with register {sunSpecRegConfig.RegisterConfig.Address}";
                        });

                        return true;
                    }
                }

                // error is the returned result and stays false when no config decoded a value; the
                // one-time log is then reset, so the next success logs its model again.
                if (error != true)
                {
                    ModelRegisterLog.Reset();
                }
            }
            catch (Exception ex)
            {
                // An exception from the read delegate or elsewhere ends the walk and returns
                // false.
                error = false;
                Logger.Error("Get property value failed: ", ex);
            }

            return error;
        }

        protected virtual ushort[]? ReadRegister(SunSpecRegisterConfig registerConfig, bool handleCommError)
        {
            // Set the specific error log identifier only for the first time
            _specificErrorIdentifier ??= registerConfig.RegisterConfig.Address;

            // For example, with Size 250, chunks of 100 at Address, 100 at Address+100 and 50 at
            // Address+200 are read and joined. At each loop test, readSize minus readLength is the
            // count already read.
            const ushort maxReadLength = 100;
            if (registerConfig.RegisterConfig.Size > maxReadLength)
            {
                // Reading size is too long, read maximum 100 registers per reading
                ushort[]? registerValue = default;

                var readLength = maxReadLength;
                var address = registerConfig.RegisterConfig.Address;
                for (ushort readSize = maxReadLength; readSize - readLength < registerConfig.RegisterConfig?.Size; readSize += readLength)
                {
                    var readValue = ReadRegistersFunc?.Invoke(
                        registerConfig.ClientId,
                        address,
                        readLength,
                        handleCommError,
                        _specificErrorIdentifier);

                    // One failed chunk discards every chunk read so far and fails the whole read.
                    if (readValue is null)
                    {
                        Logger.Error("Read partial register failed.");
                        return default;
                    }

                    registerValue = registerValue is null
                        ? readValue
                        : registerValue.Concat(readValue).ToArray();

                    address += readLength;
                    // After the final chunk, readSize equals Size, so readLength becomes zero and
                    // the loop condition turns false.
                    readLength = (ushort)Math.Min(registerConfig.RegisterConfig.Size - readSize, maxReadLength);
                }

                return registerValue;
            }

            // Ranges of up to 100 registers are read in a single call.
            return ReadRegistersFunc?.Invoke(
                    registerConfig.ClientId,
                    registerConfig.RegisterConfig.Address,
                    registerConfig.RegisterConfig.Size,
                    handleCommError,
                    _specificErrorIdentifier);
        }

        /// <summary>
        /// A missing decoder, a failed parse or a thrown exception each give false, with
        /// parsedValue left at default.
        /// </summary>
        protected virtual bool TryGetDecodedObjectValue<T>([DisallowNull] ushort[] registerValue, SunSpecRegisterConfig registerConfig, [NotNullWhen(true)] out T? parsedValue)
        {
            parsedValue = default;

            try
            {
                var valueDecoder = registerConfig.RegisterConfig.ValueDecoder;
                if (valueDecoder is not null && valueDecoder.TryParseValue(registerValue, out parsedValue))
                {
                    return true;
                }

                Logger.Debug($"Decode register value failed: invalid type {typeof(T)}");

                return false;
            }
            catch (Exception ex)
            {
                Logger.Error("Parse value failed: ", ex);
            }

            return false;
        }

        /// <summary>
        /// The checks run in order: the value is non-empty, its length equals the configured Size,
        /// its length fits the data type, and it is not equal to the decoder's invalid-value
        /// pattern. The last case returns false without logging.
        /// </summary>
        protected virtual bool ValidateRegisterValue([NotNullWhen(true)] ushort[]? registerValue, RegisterConfig registerConfig)
        {
            if (registerValue is null || registerValue.Length == 0)
            {
                Logger.Error("Invalid register value.");
                return false;
            }

            if (registerConfig.Size != registerValue.Length)
            {
                Logger.Error($"Expect register value size = {registerConfig.Size} but is {registerValue.Length}");
                return false;
            }

            if (!ValidateRegisterValueDataType(registerValue, registerConfig))
            {
                Logger.Error($"Expect register value size = {registerValue.Length} but data type is {registerConfig.DataType:G}");
                return false;
            }

            var invalidRegValue = registerConfig.ValueDecoder?.InvalidRegisterValue;
            if (invalidRegValue is not null
                && Enumerable.SequenceEqual(invalidRegValue, registerValue))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fixed-width types need one or two registers; String, Complex, Block, Group and None
        /// accept any length, and any other data type fails.
        /// </summary>
        private static bool ValidateRegisterValueDataType(ushort[] registerValue, RegisterConfig registerConfig)
        {
            return registerConfig.DataType switch
            {
                RegisterDataType.Int16 => registerValue.Length == 1,
                RegisterDataType.Uint16 => registerValue.Length == 1,
                RegisterDataType.Float32 => registerValue.Length == 2,
                RegisterDataType.String => true,
                RegisterDataType.Bitfield16 => registerValue.Length == 1,
                RegisterDataType.Bitfield32 => registerValue.Length == 2,
                RegisterDataType.Enum16 => registerValue.Length == 1,
                RegisterDataType.Complex => true,
                RegisterDataType.Block => true,
                RegisterDataType.Group => true,
                RegisterDataType.None => true,
                _ => false,
            };
        }

        /// <summary>
        /// Keeps searching while the decoded value is null; any non-null value ends the walk.
        /// </summary>
        protected virtual bool CheckModelContinuation<T>(SunSpecRegisterConfig registerConfig, T? currentValue)
        {
            return currentValue is null;
        }
    }
}
