/*
 * Builds and caches a table that maps each logical inverter property to one or more SunSpec
 * register locations, one per model that can supply it, and hands out the decoder that turns the
 * raw register words of each data point into a value. A single shared instance is created lazily.
 * The table itself is built on the first read of RegisterTemplateDefinition by
 * CreateSunSpecDefinitions, which asks GetValueDecoder for decoders once and reuses each instance
 * across every model entry that reads the same kind of point. Battery and meter entries describe
 * whole model blocks, whose inner points come either from literal lists here or from
 * SunSpecModelProvider, which is handed this provider. CheckModelLength is a separate static check
 * that a model's reported length reaches the minimum set for known model IDs.
 */
using HardwareInverter.DataTypes;
using HardwareInverter.Decoder;
using HardwareInverter.Interfaces;
using HardwareInverter.SunSpec.DataTypes;
using HardwareInverter.SunSpec.Definitions.Status;

namespace HardwareInverter.SunSpec.Provider;

/// <summary>
/// Implements ISunSpecRegisterProvider as a shared object reached through Instance. The constructor
/// is protected, so outside code can only create instances by deriving from the class.
/// </summary>
public class SunSpecRegisterProvider : ISunSpecRegisterProvider
{
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode runs the factory at most once, even when several threads
    /// read Value together, so Instance always returns the same object.
    /// </summary>
    private static readonly Lazy<SunSpecRegisterProvider> Lazy = new(() => new SunSpecRegisterProvider());

    /// <summary>
    /// Stays null until the first read of RegisterTemplateDefinition or an explicit set. The getter
    /// treats null as "not built yet" and builds the table then.
    /// </summary>
    private Dictionary<PropertyName, List<SunSpecRegisterConfig>>? _registerTemplates;

    /// <summary>
    /// The first access triggers creation of the shared object, and later accesses return the
    /// cached one.
    /// </summary>
    public static SunSpecRegisterProvider Instance => Lazy.Value;

    /// <summary>
    /// Protected rather than private, so a derived class can construct itself. Instance still
    /// yields only the object built by the Lazy factory above.
    /// </summary>
    protected SunSpecRegisterProvider()
    {
    }

    /// <summary>
    /// Returns the live dictionary held in the field, not a copy, so any change a caller makes to
    /// it is seen by every later reader of this instance.
    /// </summary>
    public Dictionary<PropertyName, List<SunSpecRegisterConfig>> RegisterTemplateDefinition
    {
        // The ??= builds the table on the first read and stores it, so later reads return that
        // same dictionary and its shared decoder instances. The field is assigned only after
        // CreateSunSpecDefinitions returns, so code called during the build must not read this
        // property, or a second build would start.
        get => _registerTemplates ??= CreateSunSpecDefinitions();
        // Replaces the whole table, and the default build is then skipped. If the field is set
        // back to null, the next get rebuilds the default table.
        set => _registerTemplates = value;
    }

    /// <summary>
    /// Maps a data point name to a decoder, creating a new object on each call for every branch
    /// built with new; the arrays are passed unchanged to the decoder constructors.
    /// convertResultValueFunc is forwarded only to the DCW, DCW_SF, SoC and SoC_SF decoders and is
    /// ignored for every other name. A value point and its scale factor get decoders built with the
    /// same key: DCW and DCW_SF both use DCW_SF, and SoC and SoC_SF both use SoC_SF. Names without
    /// a case fall to a RegisterValueDecoder built with no arguments.
    /// </summary>
    public IRegisterValueDecoder GetValueDecoder(SunSpecDataName sunSpecDataName,
        Func<object, object>? convertResultValueFunc = null)
        => sunSpecDataName switch
        {
            SunSpecDataName.FirmwareVersion => new StringDecoder([0]),

            SunSpecDataName.SerialNumber => new StringDecoder([0]),

            SunSpecDataName.OperatingState => new EnumDecoder<SunSpecOperatingState, InverterStatus>
                (new OperatingStateMapping(), [0xFFFF]),

            SunSpecDataName.DerInverterState => new EnumDecoder<SunSpecDerInverterState, InverterStatus>
                (new DerInverterStateMapping(), [0xFFFF]),

            SunSpecDataName.Event1 => new BitArrayDecoder([0xFFFF, 0xFFFF]),

            SunSpecDataName.DerAlarm => new BitArrayDecoder([0xFFFF, 0xFFFF]),

            SunSpecDataName.AcPowerIntSf => new IntScaleFactorDecoder<short>(),
            
            SunSpecDataName.AcPowerFloat => new RegisterValueDecoder([0x7FC0, 0]),

            SunSpecDataName.AcEnergyAccSf => Acc32ScaleFactorDecoder.CreateAcc32Decoder(),

            SunSpecDataName.AcEnergyFloat => new RegisterValueDecoder([0x7FC0, 0]),

            SunSpecDataName.BatteryState => new EnumDecoder<SunSpecBatteryState, InverterStatus>
                (new BatteryStateMapping(), [0xFFFF]),

            SunSpecDataName.StorageSta => new EnumDecoder<SunSpecStorageSta, InverterStatus>
                (new StorageStaMapping(), [0xFFFF]),

            SunSpecDataName.Grouping => new RegisterGroupDecoder(),

            SunSpecDataName.DCW_SF => new ScaleFactorPointDecoder(SunSpecDataName.DCW_SF,
                convertResultValueFunc: convertResultValueFunc),
            SunSpecDataName.DCW => new ScaleFactorPointDecoder(SunSpecDataName.DCW_SF,
                convertResultValueFunc: convertResultValueFunc),

            SunSpecDataName.SoC => new ScaleFactorPointDecoder(SunSpecDataName.SoC_SF,
                convertResultValueFunc: convertResultValueFunc),
            
            SunSpecDataName.SoC_SF => new ScaleFactorPointDecoder(SunSpecDataName.SoC_SF,
                convertResultValueFunc: convertResultValueFunc),

            SunSpecDataName.A_SF => new ScaleFactorPointDecoder(SunSpecDataName.A_SF),
            
            SunSpecDataName.ACW_SF => new ScaleFactorPointDecoder(SunSpecDataName.ACW_SF),
            
            SunSpecDataName.AphA => new RegisterValueDecoder([0x7FC0, 0]),
            
            SunSpecDataName.AphB => new RegisterValueDecoder([0x7FC0, 0]),
            
            SunSpecDataName.AphC => new RegisterValueDecoder([0x7FC0, 0]),
            
            SunSpecDataName.WphA => new RegisterValueDecoder([0x7FC0, 0]),
            
            SunSpecDataName.WphB => new RegisterValueDecoder([0x7FC0, 0]),
            
            SunSpecDataName.WphC => new RegisterValueDecoder([0x7FC0, 0]),

            _ => new RegisterValueDecoder()
        };

    /// <summary>
    /// Builds the default table, with one dictionary entry per PropertyName, each holding the
    /// candidate register locations in every model that can supply that property. Decoders are
    /// created up front, and the same instance is assigned to every entry that reads the same kind
    /// of point, so any state a decoder keeps is shared across those models. The model 160 block
    /// and all meter blocks take their inner configs from SunSpecModelProvider, passing this
    /// provider. Because those calls are null-conditional, a model definition the provider lacks
    /// leaves null arguments in the RegisterBlockDecoder rather than throwing at this point.
    /// </summary>
    private Dictionary<PropertyName, List<SunSpecRegisterConfig>> CreateSunSpecDefinitions()
    {
        // Each GetValueDecoder call returns its own decoder. Holding them in locals is what lets
        // the entries below share one instance instead of each building a new one.
        var firmwareValueDecoder = GetValueDecoder(SunSpecDataName.FirmwareVersion);
        var serialNumberDecoder = GetValueDecoder(SunSpecDataName.SerialNumber);
        var operatingStateValueDecoder = GetValueDecoder(SunSpecDataName.OperatingState);
        var derInverterStateValueDecoder = GetValueDecoder(SunSpecDataName.DerInverterState);
        // This one instance serves every Event1 entry, in models 101 to 103, 111 to 113 and 802.
        var event1ValueDecoder = GetValueDecoder(SunSpecDataName.Event1);
        // DerAlarm entries reuse the Event1 instance instead of calling GetValueDecoder(DerAlarm).
        // Both switch cases build a BitArrayDecoder with the same two-word array, so the decoder
        // kind is identical, but this single object now also serves model 701.
        var derAlarmValueDecoder = event1ValueDecoder;
        // A Float32 decoder shared by the model 111, 112 and 113 power entries. AC energy gets its
        // own instance from the same switch case two lines below.
        var acPowerValueDecoder = GetValueDecoder(SunSpecDataName.AcPowerFloat);
        // Serves the two-register Complex power entries of models 101, 102 and 103.
        var acPowerIntScaleFactorValueDecoder = GetValueDecoder(SunSpecDataName.AcPowerIntSf);
        var acEnergyValueDecoder = GetValueDecoder(SunSpecDataName.AcEnergyFloat);
        // Serves the three-register Complex energy span of models 101 to 103.
        var acEnergyScaleFactorValueDecoder = GetValueDecoder(SunSpecDataName.AcEnergyAccSf);
        // Used only by the model 802 battery state entry. StorageSta on the next line serves the
        // model 713 entry with its own mapping.
        var batteryStateValueDecoder = GetValueDecoder(SunSpecDataName.BatteryState);
        var storageStaValueDecoder = GetValueDecoder(SunSpecDataName.StorageSta);
        // One instance serves both the DCW_SF and DCW points of the model 802 block. It is built
        // under the DCW_SF name, which is the same key GetValueDecoder would use for DCW.
        var dcwSfValueDecoder = GetValueDecoder(SunSpecDataName.DCW_SF);
        // Serves the SoC_SF and SoC points of the model 802 block only.
        var socSfValueDecoder = GetValueDecoder(SunSpecDataName.SoC_SF);

        // A second instance from the same switch case, so the SoC pair in the model 124 block does
        // not share a decoder object with the pair in the model 802 block.
        var storageControlSocSfValueDecoder = GetValueDecoder(SunSpecDataName.SoC_SF);
        
        
        // Keys are PropertyName values, and each list holds alternatives, one per model. Within a
        // family the higher model number is written first: 103, 102, 101, then 113, 112, 111. For
        // point entries, Size counts 16-bit registers, since the Enum16 and Int16 entries use 1
        // and the 32-bit types use 2.
        var registerTemplate = new Dictionary<PropertyName, List<SunSpecRegisterConfig>>
        {
            {
                PropertyName.FirmwareVersion,
                new List<SunSpecRegisterConfig>
                {
                    new SunSpecRegisterConfig
                    {
                        // Firmware version and serial number come from model 1 only, so these
                        // lists have a single candidate. Both use a StringDecoder built with the
                        // same argument and differ only in address and length (8 versus 16
                        // registers).
                        ModelId = 1,
                        DataName = SunSpecDataName.FirmwareVersion,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 42,
                            Size = 8,
                            DataType = RegisterDataType.String,
                            ValueDecoder = firmwareValueDecoder
                        }
                    }
                }
            },
            {
                PropertyName.SerialNumber,
                new List<SunSpecRegisterConfig>{
                    new SunSpecRegisterConfig
                    {
                        // The serial number starts at 50, right after the firmware field's 42 + 8
                        // = 50, so the two fields are adjacent and a larger firmware Size would
                        // overlap this one.
                        ModelId = 1,
                        DataName = SunSpecDataName.SerialNumber,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 50,
                            Size = 16,
                            DataType = RegisterDataType.String,
                            ValueDecoder = serialNumberDecoder
                        }
                    }
                }
            },
            {
                PropertyName.Event,
                new List<SunSpecRegisterConfig>
                {
                    new SunSpecRegisterConfig
                    {
                        // The Event list mixes three layouts: Event1 at 40 in models 101 to 103,
                        // Event1 at 50 in models 111 to 113 (ten registers later), and DerAlarm at
                        // 6 in model 701. Each reads two registers as a 32-bit bitfield through
                        // the one shared BitArrayDecoder.
                        ModelId = 103,
                        DataName = SunSpecDataName.Event1,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 40,
                            Size = 2,
                            DataType = RegisterDataType.Bitfield32,
                            ValueDecoder = event1ValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 102,
                        DataName = SunSpecDataName.Event1,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 40,
                            Size = 2,
                            DataType = RegisterDataType.Bitfield32,
                            ValueDecoder = event1ValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 101,
                        DataName = SunSpecDataName.Event1,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 40,
                            Size = 2,
                            DataType = RegisterDataType.Bitfield32,
                            ValueDecoder = event1ValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 113,
                        DataName = SunSpecDataName.Event1,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 50,
                            Size = 2,
                            DataType = RegisterDataType.Bitfield32,
                            ValueDecoder = event1ValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 112,
                        DataName = SunSpecDataName.Event1,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 50,
                            Size = 2,
                            DataType = RegisterDataType.Bitfield32,
                            ValueDecoder = event1ValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 111,
                        DataName = SunSpecDataName.Event1,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 50,
                            Size = 2,
                            DataType = RegisterDataType.Bitfield32,
                            ValueDecoder = event1ValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 701,
                        DataName = SunSpecDataName.DerAlarm,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 6,
                            Size = 2,
                            DataType = RegisterDataType.Bitfield32,
                            ValueDecoder = derAlarmValueDecoder
                        }
                    }
                }
            },
            {
                PropertyName.InverterStatus,
                new List<SunSpecRegisterConfig>
                {
                    new SunSpecRegisterConfig
                    {
                        // Operating state follows the same family split as Event, at 38 in models
                        // 101 to 103 and at 48 in models 111 to 113. Model 701 supplies a
                        // different enum at 4 with its own mapping to InverterStatus. Each source
                        // is a single Enum16 register.
                        ModelId = 103,
                        DataName = SunSpecDataName.OperatingState,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 38,
                            Size = 1,
                            DataType = RegisterDataType.Enum16,
                            ValueDecoder = operatingStateValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 102,
                        DataName = SunSpecDataName.OperatingState,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 38,
                            Size = 1,
                            DataType = RegisterDataType.Enum16,
                            ValueDecoder = operatingStateValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 101,
                        DataName = SunSpecDataName.OperatingState,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 38,
                            Size = 1,
                            DataType = RegisterDataType.Enum16,
                            ValueDecoder = operatingStateValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 113,
                        DataName = SunSpecDataName.OperatingState,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 48,
                            Size = 1,
                            DataType = RegisterDataType.Enum16,
                            ValueDecoder = operatingStateValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 112,
                        DataName = SunSpecDataName.OperatingState,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 48,
                            Size = 1,
                            DataType = RegisterDataType.Enum16,
                            ValueDecoder = operatingStateValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 111,
                        DataName = SunSpecDataName.OperatingState,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 48,
                            Size = 1,
                            DataType = RegisterDataType.Enum16,
                            ValueDecoder = operatingStateValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 701,
                        DataName = SunSpecDataName.DerInverterState,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 4,
                            Size = 1,
                            DataType = RegisterDataType.Enum16,
                            ValueDecoder = derInverterStateValueDecoder
                        }
                    }
                }
            },
            {
                PropertyName.AcPower,
                new List<SunSpecRegisterConfig>
                {
                    new SunSpecRegisterConfig
                    {
                        // Models 101 to 103 give power as a two-register Complex span from 14 for
                        // the int/scale-factor decoder, while models 111 to 113 give a Float32 at
                        // 22. Both layouts sit under the one AcPower key.
                        ModelId = 103,
                        DataName = SunSpecDataName.AcPowerIntSf,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 14,
                            Size = 2,
                            DataType = RegisterDataType.Complex,
                            ValueDecoder = acPowerIntScaleFactorValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 102,
                        DataName = SunSpecDataName.AcPowerIntSf,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 14,
                            Size = 2,
                            DataType = RegisterDataType.Complex,
                            ValueDecoder = acPowerIntScaleFactorValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 101,
                        DataName = SunSpecDataName.AcPowerIntSf,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 14,
                            Size = 2,
                            DataType = RegisterDataType.Complex,
                            ValueDecoder = acPowerIntScaleFactorValueDecoder
                        }
                    },
                    // Float
                    new SunSpecRegisterConfig
                    {
                        ModelId = 113,
                        DataName = SunSpecDataName.AcPowerFloat,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 22,
                            Size = 2,
                            DataType = RegisterDataType.Float32,
                            ValueDecoder = acPowerValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 112,
                        DataName = SunSpecDataName.AcPowerFloat,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 22,
                            Size = 2,
                            DataType = RegisterDataType.Float32,
                            ValueDecoder = acPowerValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 111,
                        DataName = SunSpecDataName.AcPowerFloat,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 22,
                            Size = 2,
                            DataType = RegisterDataType.Float32,
                            ValueDecoder = acPowerValueDecoder
                        }
                    }
                }
            },
            {
                PropertyName.AcEnergy,
                new List<SunSpecRegisterConfig>
                {
                    new SunSpecRegisterConfig
                    {
                        // Energy for models 101 to 103 is a three-register Complex span from 24,
                        // read by the Acc32 scale-factor decoder, while models 111 to 113 hold a
                        // Float32 at 32. The end points, 24 + 3 = 27 and 32 + 2 = 34, stay under
                        // the minimum lengths of 42 and 52 that CheckModelLength demands for those
                        // families.
                        ModelId = 103,
                        DataName = SunSpecDataName.AcEnergyAccSf,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 24,
                            Size = 3,
                            DataType = RegisterDataType.Complex,
                            ValueDecoder = acEnergyScaleFactorValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 102,
                        DataName = SunSpecDataName.AcEnergyAccSf,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 24,
                            Size = 3,
                            DataType = RegisterDataType.Complex,
                            ValueDecoder = acEnergyScaleFactorValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 101,
                        DataName = SunSpecDataName.AcEnergyAccSf,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 24,
                            Size = 3,
                            DataType = RegisterDataType.Complex,
                            ValueDecoder = acEnergyScaleFactorValueDecoder
                        }
                    },
                    // Float
                    new SunSpecRegisterConfig
                    {
                        ModelId = 113,
                        DataName = SunSpecDataName.AcEnergyFloat,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 32,
                            Size = 2,
                            DataType = RegisterDataType.Float32,
                            ValueDecoder = acEnergyValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 112,
                        DataName = SunSpecDataName.AcEnergyFloat,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 32,
                            Size = 2,
                            DataType = RegisterDataType.Float32,
                            ValueDecoder = acEnergyValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 111,
                        DataName = SunSpecDataName.AcEnergyFloat,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 32,
                            Size = 2,
                            DataType = RegisterDataType.Float32,
                            ValueDecoder = acEnergyValueDecoder
                        }
                    }
                }
            },
            {
                PropertyName.BatteryEvent,
                new List<SunSpecRegisterConfig>
                {
                    new SunSpecRegisterConfig
                    {
                        // Battery events come from Event1 at 26 in model 802 or from DerAlarm at 6
                        // in model 701. The 701 entry matches the one in the Event list and uses
                        // the same decoder instance.
                        ModelId = 802,
                        DataName = SunSpecDataName.Event1,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 26,
                            Size = 2,
                            DataType = RegisterDataType.Bitfield32,
                            ValueDecoder = event1ValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 701,
                        DataName = SunSpecDataName.DerAlarm,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 6,
                            Size = 2,
                            DataType = RegisterDataType.Bitfield32,
                            ValueDecoder = derAlarmValueDecoder
                        }
                    }
                }
            },
            {
                PropertyName.BatteryStatus,
                new List<SunSpecRegisterConfig>
                {
                    new SunSpecRegisterConfig
                    {
                        // Battery status has two sources, each with its own enum mapping to
                        // InverterStatus: the state at 22 in model 802 and the status at 6 in
                        // model 713.
                        ModelId = 802,
                        DataName = SunSpecDataName.BatteryState,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 22,
                            Size = 1,
                            DataType = RegisterDataType.Enum16,
                            ValueDecoder = batteryStateValueDecoder
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 713,
                        DataName = SunSpecDataName.StorageSta,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 6,
                            Size = 1,
                            DataType = RegisterDataType.Enum16,
                            ValueDecoder = storageStaValueDecoder
                        }
                    }
                }
            },
            {
                PropertyName.BatteryData,
                new List<SunSpecRegisterConfig>
                {
                    new SunSpecRegisterConfig
                    {
                        // BatteryData entries describe whole model blocks, each with DataType
                        // Block, Size 0 and a RegisterBlockDecoder holding an inner map from
                        // PropertyName to RegisterConfig. For model 802 that map is literal:
                        // DcPower from DCW_SF at 61 and DCW at 45, and StateOfCharge from SoC_SF
                        // at 54 and SoC at 9. Model 124 repeats the SoC pair at 20 and 6. Model
                        // 160 takes its DcPower configs and a grouping parser from
                        // SunSpecModelProvider, calling GetModelDefinition(160) twice and passing
                        // null for the two middle arguments. In each literal pair the scale-factor
                        // config comes first and both configs share one decoder, so edit the pair
                        // together.
                        ModelId = 802,
                        DataName = SunSpecDataName.Model,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 2,
                            Size = 0,
                            DataType = RegisterDataType.Block,
                            ValueDecoder = new RegisterBlockDecoder(new Dictionary<PropertyName, List<RegisterConfig>>
                            {
                                {
                                    PropertyName.DcPower,
                                    new List<RegisterConfig>
                                    {
                                        new RegisterConfig
                                        {
                                            // DCW_SF
                                            Address = 61,
                                            DataType = RegisterDataType.Int16,
                                            Size = 1,
                                            DataName = SunSpecDataName.DCW_SF,
                                            ValueDecoder = dcwSfValueDecoder
                                        },
                                        new RegisterConfig
                                        {
                                            // DCW (充放電の実際の電力)
                                            Address = 45,
                                            DataType = RegisterDataType.Int16,
                                            Size = 1,
                                            DataName = SunSpecDataName.DCW,
                                            ValueDecoder = dcwSfValueDecoder
                                        }
                                    }
                                },
                                {
                                    PropertyName.StateOfCharge,
                                    new List<RegisterConfig>
                                    {
                                        new RegisterConfig
                                        {
                                            // SoC_SF
                                            Address = 54,
                                            DataType = RegisterDataType.Int16,
                                            Size = 1,
                                            DataName = SunSpecDataName.SoC_SF,
                                            ValueDecoder = socSfValueDecoder
                                        },
                                        new RegisterConfig
                                        {
                                            // SoC (実際のstate of charge)
                                            Address = 9,
                                            DataType = RegisterDataType.Uint16,
                                            Size = 1,
                                            DataName = SunSpecDataName.SoC,
                                            ValueDecoder = socSfValueDecoder
                                        }
                                    }
                                }
                            })
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 124,
                        DataName = SunSpecDataName.Model,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 2,
                            Size = 0,
                            DataType = RegisterDataType.Block,
                            ValueDecoder = new RegisterBlockDecoder(new Dictionary<PropertyName, List<RegisterConfig>>
                            {
                                {
                                    PropertyName.StateOfCharge,
                                    new List<RegisterConfig>
                                    {
                                        new RegisterConfig
                                        {
                                            // SoC_SF
                                            Address = 20,
                                            DataType = RegisterDataType.Int16,
                                            Size = 1,
                                            DataName = SunSpecDataName.SoC_SF,
                                            ValueDecoder = storageControlSocSfValueDecoder
                                        },
                                        new RegisterConfig
                                        {
                                            // SoC (実際のstate of charge)
                                            Address = 6,
                                            DataType = RegisterDataType.Uint16,
                                            Size = 1,
                                            DataName = SunSpecDataName.SoC,
                                            ValueDecoder = storageControlSocSfValueDecoder
                                        }
                                    }
                                }
                            })
                        }
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 160,
                        DataName = SunSpecDataName.Model,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 2,
                            Size = 0,
                            DataType = RegisterDataType.Block,
                            ValueDecoder = new RegisterBlockDecoder(
                                SunSpecModelProvider.Instance.GetModelDefinition(160)
                                    ?.GetRegisterPropertyConfigs(
                                        this,
                                        PropertyName.DcPower),
                                null,
                                null,
                                SunSpecModelProvider.Instance.GetModelDefinition(160)
                                    ?.RegisterGroupingDataParser)
                        }
                    }
                }
            },
            {
                PropertyName.MeterData,
                new List<SunSpecRegisterConfig>
                {
                    new SunSpecRegisterConfig
                    {
                        // Meter entries cover models 201 to 204 with a 21-register block and
                        // models 211 to 214 with a 34-register block, listed as 203, 204, 202,
                        // 201, then 213, 214, 212, 211. Every entry's inner configs come from
                        // SunSpecModelProvider for PropertyName.MeterData, so the points decoded
                        // depend on that provider's definitions. Both block sizes are below the
                        // minimum of 37 that CheckModelLength requires for these models.
                        ModelId = 203,
                        DataName = SunSpecDataName.Model,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 2,
                            Size = 21,
                            DataType = RegisterDataType.Block,
                            ValueDecoder = new RegisterBlockDecoder(
                                SunSpecModelProvider.Instance.GetModelDefinition(203)
                                    ?.GetRegisterPropertyConfigs(this, PropertyName.MeterData))
                        },
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 204,
                        DataName = SunSpecDataName.Model,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 2,
                            Size = 21,
                            DataType = RegisterDataType.Block,
                            ValueDecoder = new RegisterBlockDecoder(
                                SunSpecModelProvider.Instance.GetModelDefinition(204)
                                    ?.GetRegisterPropertyConfigs(this, PropertyName.MeterData))
                        },
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 202,
                        DataName = SunSpecDataName.Model,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 2,
                            Size = 21,
                            DataType = RegisterDataType.Block,
                            ValueDecoder = new RegisterBlockDecoder(
                                SunSpecModelProvider.Instance.GetModelDefinition(202)
                                    ?.GetRegisterPropertyConfigs(this, PropertyName.MeterData))
                        },
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 201,
                        DataName = SunSpecDataName.Model,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 2,
                            Size = 21,
                            DataType = RegisterDataType.Block,
                            ValueDecoder = new RegisterBlockDecoder(
                                SunSpecModelProvider.Instance.GetModelDefinition(201)
                                    ?.GetRegisterPropertyConfigs(this, PropertyName.MeterData))
                        },
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 213,
                        DataName = SunSpecDataName.Model,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 2,
                            Size = 34,
                            DataType = RegisterDataType.Block,
                            ValueDecoder = new RegisterBlockDecoder(
                                SunSpecModelProvider.Instance.GetModelDefinition(213)
                                    ?.GetRegisterPropertyConfigs(this, PropertyName.MeterData))
                        },
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 214,
                        DataName = SunSpecDataName.Model,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 2,
                            Size = 34,
                            DataType = RegisterDataType.Block,
                            ValueDecoder = new RegisterBlockDecoder(
                                SunSpecModelProvider.Instance.GetModelDefinition(214)
                                    ?.GetRegisterPropertyConfigs(this, PropertyName.MeterData))
                        },
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 212,
                        DataName = SunSpecDataName.Model,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 2,
                            Size = 34,
                            DataType = RegisterDataType.Block,
                            ValueDecoder = new RegisterBlockDecoder(
                                SunSpecModelProvider.Instance.GetModelDefinition(212)
                                    ?.GetRegisterPropertyConfigs(this, PropertyName.MeterData))
                        },
                    },
                    new SunSpecRegisterConfig
                    {
                        ModelId = 211,
                        DataName = SunSpecDataName.Model,
                        RegisterConfig = new RegisterConfig
                        {
                            Address = 2,
                            Size = 34,
                            DataType = RegisterDataType.Block,
                            ValueDecoder = new RegisterBlockDecoder(
                                SunSpecModelProvider.Instance.GetModelDefinition(211)
                                    ?.GetRegisterPropertyConfigs(this, PropertyName.MeterData))
                        },
                    }
                }
            }
        };
        // The dictionary is only returned here; the RegisterTemplateDefinition getter is what
        // stores it in _registerTemplates.
        return registerTemplate;
    }

    /// <summary>
    /// Returns false when the given length is below the minimum listed for a known model ID, and
    /// true for any ID without a case, so this check never rejects an unknown model. For example,
    /// model 103 with length 42 passes and with length 41 fails, while model 999 passes with any
    /// length.
    /// </summary>
    public static bool CheckModelLength(ushort modelId, ushort length)
    {
        switch (modelId)
        {
            // MODEL_ID_COMMON and MODEL_ID_END are constants, so the compiler rejects the switch
            // if either equals one of the literal IDs below.
            case SunSpecConstants.MODEL_ID_COMMON:
                return length >= 65;
            case 101:
            case 102:
            case 103:
                // The whole family shares one threshold, just as the table above uses the same
                // offsets for models 101, 102 and 103.
                return length >= 42;
            case 111:
            case 112:
            case 113:
                // Models 111 to 113 need ten more registers than models 101 to 103, the same shift
                // of ten seen in their Event and operating-state addresses (40 to 50, 38 to 48).
                return length >= 52;
            case 122:
                // Model 122 has a minimum here but no entry in the register table.
                return length >= 3;
            case 124:
                return length >= 19;
            case 160:
                return length >= 8;
            case 201:
            case 202:
            case 203:
            case 204:
            case 211:
            case 212:
            case 213:
            case 214:
                // All eight meter models share 37, although their table entries use block sizes of
                // 21 and 34.
                return length >= 37;

            case 701:
                // This is a strict greater-than, so a length of 2 or more passes while 0 and 1
                // fail. Model 713 below uses the same rule.
                return length > 1;

            case 713:
                return length > 1;

            case 802:
                // Model 802 needs 62. The highest offset in its inner block map is DCW_SF at 61,
                // which lies inside that length.
                return length >= 62;

            case SunSpecConstants.MODEL_ID_END:
                // The end marker is the only case that needs an exact value, so any non-zero
                // length returns false.
                return length == 0;
        }

        // Reached only by IDs without a case. Returning true lets callers go on with models that
        // have no minimum set here.
        return true;
    }
}
