/*
 * Supplies per-property SunSpec register templates and decoders by data name, with an optional
 * function to convert each decoded result.
 */
using System;
using System.Collections.Generic;
using HardwareInverter.DataTypes;
using HardwareInverter.SunSpec.DataTypes;

namespace HardwareInverter.Interfaces;

public interface ISunSpecRegisterProvider
{
    Dictionary<PropertyName, List<SunSpecRegisterConfig>>? RegisterTemplateDefinition { get; set; }

    IRegisterValueDecoder? GetValueDecoder(
        SunSpecDataName sunSpecDataName,
        Func<object?, object?>? convertResultValueFunc = null);
}
