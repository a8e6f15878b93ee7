/*
 * Maps a SunSpec model id to the definition object that describes that model's registers, caching
 * one definition per id for the life of the process in a concurrent dictionary. Ids 201–204 share
 * SunSpecModel20X and ids 211–214 share SunSpecModel21X; within each group the instances differ
 * only by the id passed in.
 */
namespace HardwareInverter.SunSpec.Provider
{
    using HardwareInverter.SunSpec.Definitions.Models;
    using System;
    using System.Collections.Concurrent;

    /// <summary>
    /// SunSpec model provider singleton.
    /// </summary>
    public sealed class SunSpecModelProvider
    {
        public static SunSpecModelProvider Instance => Lazy.Value;

        /// <summary>
        /// Keyed by model id; every id not listed in GetModelDefinition is cached under key 0, so
        /// all of them share one SunSpecModelBase.
        /// </summary>
        private readonly ConcurrentDictionary<ushort, ISunSpecModelDefinition> _modelDefinitionLazies = new();

        private SunSpecModelProvider()
        {
        }

        public ISunSpecModelDefinition GetModelDefinition(ushort modelId)
        {
            // GetOrAdd with a value argument builds a new definition on every call even when one
            // is cached, but it returns the cached instance, so callers always get the first
            // object stored for that key.
            return modelId switch
            {
                ModelDefinitions.MODEL_ID_160 => _modelDefinitionLazies.GetOrAdd(modelId, new SunSpecModel160()),
                ModelDefinitions.MODEL_ID_201 => _modelDefinitionLazies.GetOrAdd(modelId, new SunSpecModel20X(modelId)),
                ModelDefinitions.MODEL_ID_202 => _modelDefinitionLazies.GetOrAdd(modelId, new SunSpecModel20X(modelId)),
                ModelDefinitions.MODEL_ID_203 => _modelDefinitionLazies.GetOrAdd(modelId, new SunSpecModel20X(modelId)),
                ModelDefinitions.MODEL_ID_204 => _modelDefinitionLazies.GetOrAdd(modelId, new SunSpecModel20X(modelId)),
                ModelDefinitions.MODEL_ID_211 => _modelDefinitionLazies.GetOrAdd(modelId, new SunSpecModel21X(modelId)),
                ModelDefinitions.MODEL_ID_212 => _modelDefinitionLazies.GetOrAdd(modelId, new SunSpecModel21X(modelId)),
                ModelDefinitions.MODEL_ID_213 => _modelDefinitionLazies.GetOrAdd(modelId, new SunSpecModel21X(modelId)),
                ModelDefinitions.MODEL_ID_214 => _modelDefinitionLazies.GetOrAdd(modelId, new SunSpecModel21X(modelId)),
                _ => _modelDefinitionLazies.GetOrAdd(0, new SunSpecModelBase()) // Return the generic implementation
            };
        }

        private static readonly Lazy<SunSpecModelProvider> Lazy =
            new(() => new SunSpecModelProvider());
    }
}
