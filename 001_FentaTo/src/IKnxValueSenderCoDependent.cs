using FentaTo.DataTypes.Structs;
using FentaTo.Values;

namespace FentaTo
{
    public interface IKnxValueSenderCoDependent
    {
        /// <summary>
        /// Registers which dependent object and which value-set states control sending for this
        /// object.
        /// </summary>
        void SetupDependencies(uint coNumber, KnxValueSetCoFilter knxValueSetCoFilter);
        ValueSetState SetValue(uint coNumber, object value);

        /// <summary>
        ///  This method should be used for a debouced KNX output.
        ///  For shorter output intevall than 5 seconds, use RaiseKnxValueSentEvent.
        /// </summary>
        /// <param name="e">debounced event</param>
        void OnRaiseKnxValueSentEvent(KnxValueSentEventArgs e);
    }
}
