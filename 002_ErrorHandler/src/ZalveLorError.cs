/*
 * Wraps one error value from one of four error enums and maps it to a display text, an LED code
 * and a severity. The three properties dispatch on the runtime type of the stored value to
 * per-enum switch tables. A value missing from a table throws ArgumentOutOfRangeException.
 * Comparison uses severity alone, so Max over instances picks the most severe error. ToErrorState
 * then turns that error into the state the error handlers signal.
 */
using System;
using ErrorHandler.Errors;

namespace ErrorHandler
{
    public class ZalveLorError : IComparable<ZalveLorError>
    {
        /// <summary>
        /// Held as object so that one class can carry any of the four enums; only the constructors
        /// assign it, so its type is always one of them.
        /// </summary>
        private readonly object _value;

        /// <summary>
        /// Each enum has its own constructor, and overload resolution chooses one by the argument's
        /// static type.
        /// </summary>
        public ZalveLorError(InitializationErrors value)
        {
            _value = value;
        }

        public ZalveLorError(DlmErrors value)
        {
            _value = value;
        }

        public ZalveLorError(ChargePointErrorsInternal value)
        {
            _value = value;
        }

        public ZalveLorError(InverterErrors value)
        {
            _value = value;
        }

        /// <summary>
        /// Different enums can yield the same text ("NotReachable", "Comm", "DLM InvCurrent"), and
        /// change detection compares text only, so switching between such errors raises no text
        /// event.
        /// </summary>
        public string KnxString
            => _value switch
            {
                InitializationErrors error => InitializationErrorToString(error),
                DlmErrors error => DlmErrorToString(error),
                ChargePointErrorsInternal error => ChargePointErrorToString(error),
                InverterErrors error => InverterErrorToString(error),
                _ => throw new InvalidOperationException($"Type not supported: {_value.GetType()}")
            };

        /// <summary>
        /// The tables below return only 5, 3 or -1, and the value is passed on unchanged into the
        /// error state.
        /// </summary>
        public int LedCode =>
            _value switch
            {
                InitializationErrors error => InitializationErrorToLedCode(error),
                DlmErrors error => DlmErrorToLedCode(error),
                ChargePointErrorsInternal error => ChargePointErrorToLedCode(error),
                InverterErrors error => InverterErrorToLedCode(error),
                _ => throw new InvalidOperationException($"Type not supported: {_value.GetType()}")
            };

        /// <summary>
        /// Higher means more severe; values run from 0 for NoError up to 130.
        /// </summary>
        public int Severity =>
            _value switch
            {
                InitializationErrors error => InitializationErrorToSeverity(error),
                DlmErrors error => DlmErrorToSeverity(error),
                ChargePointErrorsInternal error => ChargePointErrorToSeverity(error),
                InverterErrors error => InverterErrorToSeverity(error),
                _ => throw new InvalidOperationException($"Type not supported: {_value.GetType()}")
            };

        /// <summary>
        /// Orders by Severity only; other must not be null, because its Severity is read directly.
        /// Equal severities return 0, as for ValueOutOfRange and OperationCurrentlyNotPossible,
        /// both at 40.
        /// </summary>
        public int CompareTo(ZalveLorError other)
        {
            if (Severity < other.Severity)
            {
                return -1;
            }
            else if (Severity > other.Severity)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }

        public ErrorState ToErrorState()
        {
            // The state is active when the text differs from "No Error". Every NoError member maps
            // to exactly that text, so only those are inactive. Example: ChargePointSpecificError
            // gives active, "ChargerError", LED code -1.
            return new ErrorState(!KnxString.Equals(DlmErrorToString(DlmErrors.NoError)), KnxString, LedCode);
        }

        public override string ToString()
        {
            return $"{KnxString} ({LedCode}, severity {Severity})";
        }

        /// <summary>
        /// Every initialization value is treated as an error with LED code 5; this enum has no
        /// NoError case here.
        /// </summary>
        private static int InitializationErrorToLedCode(InitializationErrors error)
        {
            switch (error)
            {
                case InitializationErrors.NoChargerConfigured:
                case InitializationErrors.ChargerConfigInvalid:
                case InitializationErrors.ExternalElectricMeterConfigInvalid:
                case InitializationErrors.DynamicLoadManagementMissingAssociation:
                case InitializationErrors.InverterConfigInvalid:
                case InitializationErrors.ContactSupport:
                    return 5;
                default:
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        /// <summary>
        /// Every DLM error except NoError shares LED code 3.
        /// </summary>
        private static int DlmErrorToLedCode(DlmErrors error)
        {
            switch (error)
            {
                case DlmErrors.NoError:
                    return -1;
                case DlmErrors.InvalidCurrent:
                case DlmErrors.OverCurrent:
                case DlmErrors.SmartMeterTimeout:
                case DlmErrors.LoadImbalance:
                case DlmErrors.SmartMeterValuesMissing:
                    return 3;
                default:
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        /// <summary>
        /// Configuration errors get 5, and reachability, communication, cloud and load-management
        /// errors get 3. One-shot, charger-specific and the remaining meter errors share -1 with
        /// NoError.
        /// </summary>
        private static int ChargePointErrorToLedCode(ChargePointErrorsInternal error)
        {
            switch (error)
            {
                case ChargePointErrorsInternal.Configuration:
                case ChargePointErrorsInternal.ConfigurationExternalElectricMeter:
                    return 5;
                case ChargePointErrorsInternal.WrongChargerFound:
                case ChargePointErrorsInternal.NotReachable:
                case ChargePointErrorsInternal.Communication:
                case ChargePointErrorsInternal.CloudError:
                case ChargePointErrorsInternal.LoadManagementInvalidCurrent:
                    return 3;
                case ChargePointErrorsInternal.NoError:
                case ChargePointErrorsInternal.ValueOutOfRange:
                case ChargePointErrorsInternal.OperationCurrentlyNotPossible:
                case ChargePointErrorsInternal.ChargePointSpecificError:
                case ChargePointErrorsInternal.NotReachableExternalElectricMeter:
                case ChargePointErrorsInternal.CommunicationExternalElectricMeter:
                case ChargePointErrorsInternal.ExternalElectricMeterSpecificError:
                    return -1;
                default:
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        /// <summary>
        /// Solar and battery specific errors get -1, the same as NoError; configuration gets 5 and
        /// the rest get 3.
        /// </summary>
        private static int InverterErrorToLedCode(InverterErrors error)
        {
            switch (error)
            {
                case InverterErrors.NoError:
                    return -1;
                case InverterErrors.Configuration:
                    return 5;
                case InverterErrors.NotReachable:
                case InverterErrors.WrongComponentFound:
                case InverterErrors.Communication:
                    return 3;
                case InverterErrors.SolarInverterSpecificError:
                case InverterErrors.BatteryInverterSpecificError:
                    return -1;
                default:
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        private static string InitializationErrorToString(InitializationErrors error)
        {
            switch (error)
            {
                case InitializationErrors.NoChargerConfigured:
                    return "Conf NoCharger";
                case InitializationErrors.ChargerConfigInvalid:
                    return "Conf Charger";
                case InitializationErrors.ExternalElectricMeterConfigInvalid:
                    return "Conf EMeter";
                case InitializationErrors.InverterConfigInvalid:
                    return "Conf Inverter";
                case InitializationErrors.DynamicLoadManagementMissingAssociation:
                    return "DLMAssociation";
                case InitializationErrors.ContactSupport:
                    return "ContactSupport";
                default:
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        private static string DlmErrorToString(DlmErrors error)
        {
            switch (error)
            {
                case DlmErrors.NoError:
                    return "No Error";
                case DlmErrors.SmartMeterTimeout:
                    return "SmartMeterTOut";
                case DlmErrors.OverCurrent:
                    return "OverCurrent";
                case DlmErrors.LoadImbalance:
                    return "ImbalCurrent";
                case DlmErrors.InvalidCurrent:
                    return "DLM InvCurrent";
                case DlmErrors.SmartMeterValuesMissing:
                    return "SmartM ValMiss";
            }

            // Placed after the switch instead of as a default case; unlisted values throw the same
            // way.
            throw new ArgumentOutOfRangeException(nameof(error), error, null);
        }

        /// <summary>
        /// "Conf Charger" and "Conf EMeter" also come from
        /// InitializationErrors.ChargerConfigInvalid and ExternalElectricMeterConfigInvalid, so
        /// these pairs look identical to text-change detection.
        /// </summary>
        private static string ChargePointErrorToString(ChargePointErrorsInternal error)
        {
            switch (error)
            {
                case ChargePointErrorsInternal.NoError:
                    return "No Error";
                case ChargePointErrorsInternal.Configuration:
                    return "Conf Charger";
                case ChargePointErrorsInternal.WrongChargerFound:
                    return "WrongCharger";
                case ChargePointErrorsInternal.NotReachable:
                    return "NotReachable";
                case ChargePointErrorsInternal.CloudError:
                    return "CloudError";
                case ChargePointErrorsInternal.Communication:
                    return "Comm";
                case ChargePointErrorsInternal.OperationCurrentlyNotPossible:
                    return "OpNotPossible";
                case ChargePointErrorsInternal.ValueOutOfRange:
                    return "ValOutOfRange";
                case ChargePointErrorsInternal.LoadManagementInvalidCurrent:
                    return "DLM InvCurrent";
                case ChargePointErrorsInternal.ChargePointSpecificError:
                    return "ChargerError";
                case ChargePointErrorsInternal.ConfigurationExternalElectricMeter:
                    return "Conf EMeter";
                case ChargePointErrorsInternal.NotReachableExternalElectricMeter:
                    return "EMeterNotReach";
                case ChargePointErrorsInternal.CommunicationExternalElectricMeter:
                    return "EMeter Comm";
                case ChargePointErrorsInternal.ExternalElectricMeterSpecificError:
                    return "EMeter Error";
                default:
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        /// <summary>
        /// Solar and battery specific errors share the text "InverterError".
        /// </summary>
        private static string InverterErrorToString(InverterErrors error)
        {
            switch (error)
            {
                case InverterErrors.NoError:
                    return "No Error";
                case InverterErrors.WrongComponentFound:
                    return "WrongInverter";
                case InverterErrors.NotReachable:
                    return "NotReachable";
                case InverterErrors.SolarInverterSpecificError:
                case InverterErrors.BatteryInverterSpecificError:
                    return "InverterError";
                case InverterErrors.Communication:
                    return "Comm";
                case InverterErrors.Configuration:
                    return "Conf Inverter";
                default:
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        /// <summary>
        /// Initialization errors rank highest, at 120, and ContactSupport at 130 outranks every
        /// value in all four enums.
        /// </summary>
        private static int InitializationErrorToSeverity(InitializationErrors error)
        {
            switch (error)
            {
                case InitializationErrors.NoChargerConfigured:
                case InitializationErrors.ChargerConfigInvalid:
                case InitializationErrors.ExternalElectricMeterConfigInvalid:
                case InitializationErrors.InverterConfigInvalid:
                case InitializationErrors.DynamicLoadManagementMissingAssociation:
                    return 120;
                case InitializationErrors.ContactSupport:
                    return 130;
                default:
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        /// <summary>
        /// SmartMeterTimeout is the most severe DLM error at 90; LoadImbalance at 79 sits between
        /// InvalidCurrent (70) and OverCurrent (80).
        /// </summary>
        private static int DlmErrorToSeverity(DlmErrors error)
        {
            switch (error)
            {
                case DlmErrors.NoError:
                    return 0;
                case DlmErrors.SmartMeterTimeout:
                    return 90;
                case DlmErrors.InvalidCurrent:
                    return 70;
                case DlmErrors.LoadImbalance:
                    return 79;
                case DlmErrors.OverCurrent:
                    return 80;
                case DlmErrors.SmartMeterValuesMissing:
                    return 85;
                default:
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        /// <summary>
        /// Example: with NotReachable (80) and ChargePointSpecificError (50) both active,
        /// NotReachable wins and the state shows "NotReachable" with LED code 3. CloudError at 81
        /// ranks just above NotReachable.
        /// </summary>
        private static int ChargePointErrorToSeverity(ChargePointErrorsInternal error)
        {
            switch (error)
            {
                case ChargePointErrorsInternal.NoError:
                    return 0;
                case ChargePointErrorsInternal.Configuration:
                case ChargePointErrorsInternal.ConfigurationExternalElectricMeter:
                    return 120;
                // At 5, this is the least severe real error, so any other active error takes its
                // place in the state; the separate load-management event still reports it.
                case ChargePointErrorsInternal.LoadManagementInvalidCurrent:
                    return 5;
                case ChargePointErrorsInternal.ExternalElectricMeterSpecificError:
                    return 10;
                case ChargePointErrorsInternal.CommunicationExternalElectricMeter:
                    return 20;
                case ChargePointErrorsInternal.NotReachableExternalElectricMeter:
                    return 30;
                case ChargePointErrorsInternal.OperationCurrentlyNotPossible:
                case ChargePointErrorsInternal.ValueOutOfRange:
                    return 40;
                case ChargePointErrorsInternal.ChargePointSpecificError:
                    return 50;
                case ChargePointErrorsInternal.Communication:
                    return 60;
                case ChargePointErrorsInternal.WrongChargerFound:
                    return 70;
                case ChargePointErrorsInternal.CloudError:
                    return 81;
                case ChargePointErrorsInternal.NotReachable:
                    return 80;
                default:
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        /// <summary>
        /// Inverter severities use the same steps as the charge point table: configuration 120, not
        /// reachable 80, wrong component 70, communication 60, specific errors 50.
        /// </summary>
        private static int InverterErrorToSeverity(InverterErrors error)
        {
            switch (error)
            {
                case InverterErrors.NoError:
                    return 0;
                case InverterErrors.WrongComponentFound:
                    return 70;
                case InverterErrors.NotReachable:
                    return 80;
                case InverterErrors.SolarInverterSpecificError:
                case InverterErrors.BatteryInverterSpecificError:
                    return 50;
                case InverterErrors.Communication:
                    return 60;
                case InverterErrors.Configuration:
                    return 120;
                default:
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }
    }
}
