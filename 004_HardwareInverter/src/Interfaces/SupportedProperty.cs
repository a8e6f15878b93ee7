/*
 * A property identity with an optional flag, whose equality compares Name only, so two instances
 * that differ only in Flag are equal. The public constructor leaves Flag at its default.
 */
using System;
using HardwareInverter.DataTypes;

namespace HardwareInverter.Interfaces
{
    public class SupportedProperty : IEquatable<SupportedProperty>
    {
        public readonly PropertyName Name;
        public readonly SupportedPropertyFlag Flag;

        public SupportedProperty(PropertyName name)
        {
            Name = name;
        }

        protected SupportedProperty(PropertyName name, SupportedPropertyFlag flag)
        {
            Name = name;
            Flag = flag;
        }

        public virtual bool Equals(SupportedProperty other) => Name == other?.Name;
    }
}
