/*
 * Keeps property handlers keyed by PropertyName and reads values through them. AddProperty
 * registers a handler from the name alone, a factory, register configs or an instance, returning
 * bool, and TryReadProperty reads a registered property.
 */
using System;
using System.Collections.Generic;
using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.Interfaces;

public interface IInverterPropertyReader
{
    void RemoveAll();

    void Remove(
        PropertyName propertyName);

    bool Exists(
        PropertyName propertyName);

    bool AddProperty(
        PropertyName propertyName);

    bool AddProperty(
        PropertyName propertyName,
        Func<IInverterPropertyHandler> propertyHandlerFactory);

    bool AddProperty(
        PropertyName propertyName,
        List<SunSpecRegisterConfig> sunSpecRegisterConfigs);

    bool AddProperty(
        PropertyName propertyName,
        IInverterPropertyHandler propertyHandler);

    bool TryReadProperty<T>(
        PropertyName propertyName,
        out T? value);
}
