namespace FentaTo.DataTypes.Structs
{
    using Values;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Container for extracted informations from the ETS configuration file elements <![CDATA[<sendOnValueChanged>]]>.
    /// </summary>
    public struct KnxValueSetCoFilter
    {
        /// <summary>
        /// The list is stored by reference, so changes the caller makes to it later are visible
        /// through ValueSetStates.
        /// </summary>
        public KnxValueSetCoFilter(uint dependentAbsoluteCo, List<ValueSetState> valueSetStates)
        {
            DependentAbsoluteCo = dependentAbsoluteCo;
            ValueSetStates = valueSetStates;
        }

        /// <summary>
        /// The object number that this filter's sending depends on; it is read-only once the filter
        /// is built.
        /// </summary>
        public uint DependentAbsoluteCo { get; }
        public List<ValueSetState> ValueSetStates { get; set; }
    }
}
