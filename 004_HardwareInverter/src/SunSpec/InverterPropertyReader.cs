using log4net;
using UnitValues;
using HardwareComponentsShared;
using HardwareInverter.DataTypes;
using HardwareInverter.Interfaces;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.SunSpec;

/// <summary>
/// Represents a handler container for inverter property data handlers and their inverters.
/// </summary>
public class InverterPropertyReader : IInverterPropertyReader
{
    private readonly IInverterPropertyProvider _inverterPropertyProvider;
    private readonly SlotNumber _slotNumber;

    private readonly Func<ModbusIndividualAddress, ushort, ushort, bool, ushort?, ushort[]> _readRegistersFunc;

    /// <summary>
    /// Handlers are created lazily, so a factory runs on the first read, not when the property is
    /// added.
    /// </summary>
    private readonly Dictionary<PropertyName, Lazy<IInverterPropertyHandler>> _lazyPropertyDataHandlersDict = new();

    private readonly ISunSpec _sunSpec;

    private readonly ILog _logger;

    /// <summary>
    /// Initialize a new instance of this class.
    /// </summary>
    /// <param name="slotNumber">Indicates to which inverter position this instance belongs.</param>
    /// <param name="readRegistersFunc">Method to read from inverter.</param>
    /// <param name="sunSpec">SunSpec provider.</param>
    /// <param name="inverterPropertyProvider">Provider for data handlers of inverter property value.</param>
    /// <param name="logger">Logging.</param>
    public InverterPropertyReader(SlotNumber slotNumber, Func<ModbusIndividualAddress, ushort, ushort, bool, ushort?, ushort[]> readRegistersFunc, ISunSpec sunSpec, IInverterPropertyProvider inverterPropertyProvider = null, ILog logger = null)
    {
        _logger = logger ?? LogManager.GetLogger(GetType().FullName + "[" + slotNumber.Slot + "]:");
        _slotNumber = slotNumber;
        _readRegistersFunc = readRegistersFunc;
        _sunSpec = sunSpec;
        // Falls back to the shared provider instance when none is injected.
        _inverterPropertyProvider = inverterPropertyProvider ?? Provider.InverterPropertyProvider.Instance;
    }

    /// <summary>
    /// Remove a property connection.
    /// </summary>
    /// <param name="propertyName">Property in question.</param>
    public void Remove(PropertyName propertyName)
    {
        // Removing an unknown property is a no-op.
        if (_lazyPropertyDataHandlersDict.ContainsKey(propertyName))
        {
            _lazyPropertyDataHandlersDict.Remove(propertyName);
        }
    }

    /// <summary>
    /// Remove all connection between data handlers and inverter.
    /// </summary>
    public void RemoveAll()
    {
        _lazyPropertyDataHandlersDict.Clear();
    }

    /// <summary>
    /// Get the value of the property.
    /// </summary>
    /// <typeparam name="T">Property value type.</typeparam>
    /// <param name="propertyName">Property name in question.</param>
    /// <param name="data">The property value value.</param>
    /// <returns><see langword="true"/>: No error occured. <see langword="false"/>: A error occured while reading the property value.</returns>
    public bool TryReadProperty<T>(PropertyName propertyName, out T data)
    {
        // On every false return, data stays at the default of T.
        data = default;

        if (!_lazyPropertyDataHandlersDict.TryGetValue(propertyName, out var propertyHandlerLazy))
        {
            _logger.Error($"Property not exists: {propertyName:G}");
            return false;
        }

        // A factory that returns null gives false here on each read; Lazy caches the null, so the
        // factory is not retried.
        if (propertyHandlerLazy?.Value == null)
        {
            _logger.Error($"Property handler is not initialized: {propertyName:G}");
            return false;
        }

        // Errors thrown by the factory surface here on first access rather than in AddProperty.
        return propertyHandlerLazy.Value.TryGetPropertyValue(out data, true);
    }

    /// <inheritdoc cref="IInverterPropertyReader.AddProperty(PropertyName)" />
    public bool AddProperty(PropertyName propertyName)
    {
        // The register config is fetched inside the factory, so it reflects discovery state at
        // first read.
        return TryAddProperty(propertyName, () =>
            _inverterPropertyProvider.CreateInverterPropertyHandler(propertyName, _slotNumber, _readRegistersFunc,
                _sunSpec.GetSunSpecRegisterConfig(propertyName)));
    }

    /// <inheritdoc cref="IInverterPropertyReader.AddProperty(PropertyName, Func{IInverterPropertyHandler})" />
    public bool AddProperty(PropertyName propertyName, Func<IInverterPropertyHandler> propertyHandlerFactory)
    {
        // A null factory falls back to the same default as the single-argument overload.
        propertyHandlerFactory ??= () => _inverterPropertyProvider.CreateInverterPropertyHandler(propertyName, _slotNumber, _readRegistersFunc,
            _sunSpec.GetSunSpecRegisterConfig(propertyName));
        return TryAddProperty(propertyName, propertyHandlerFactory);
    }

    /// <inheritdoc cref="IInverterPropertyReader.AddProperty(PropertyName, List{SunSpecRegisterConfig})" />
    public bool AddProperty(PropertyName propertyName, List<SunSpecRegisterConfig> sunSpecRegisterConfigs)
    {
        return TryAddProperty(propertyName, () =>
            _inverterPropertyProvider.CreateInverterPropertyHandler(propertyName, _slotNumber, _readRegistersFunc,
                sunSpecRegisterConfigs));
    }

    /// <inheritdoc cref="IInverterPropertyReader.AddProperty(PropertyName, IInverterPropertyHandler)" />
    public bool AddProperty(PropertyName propertyName, IInverterPropertyHandler propertyHandler)
    {
        if (propertyHandler == null)
        {
            _logger.Error($"Property handler argument is null.");
            return false;
        }

        // The given handler is wrapped so all overloads share one Lazy-based path.
        return TryAddProperty(propertyName, () => propertyHandler);
    }

    /// <summary>
    /// Add one property to be monitored and connect it to its data source handler.
    /// </summary>
    /// <param name="propertyName">Property name in question.</param>
    /// <param name="propertyHandlerFactory">Property handler factory.</param>
    /// <returns><see langword="true"/>: Successful. <see langword="false"/>: Failed.</returns>
    private bool TryAddProperty(PropertyName propertyName, Func<IInverterPropertyHandler> propertyHandlerFactory)
    {
        // A property can be added only once; Remove it first to replace its handler.
        if (Exists(propertyName))
        {
            _logger.Error($"Property name already exists: {propertyName}");
            return false;
        }

        _lazyPropertyDataHandlersDict[propertyName] = new Lazy<IInverterPropertyHandler>(propertyHandlerFactory);
        return true;
    }

    /// <summary>
    /// Indicate whether a specific key exists in the container with inverter data handlers.
    /// </summary>
    /// <param name="propertyName">Property name in question.</param>
    /// <returns><see langword="true"/>: It exists. <see langword="false"/>: It doesn't exists.</returns>
    public bool Exists(PropertyName propertyName)
    {
        return _lazyPropertyDataHandlersDict.ContainsKey(propertyName);
    }
}
