using System;

namespace FentaTo.Events
{
    /// <summary>
    /// Event arguments holding the state of a boost.
    /// </summary>
    public class BoostStateEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BoostStateEventArgs"/> class.
        /// </summary>
        /// <param name="value">Contains info about the state of a boost.</param>
        public BoostStateEventArgs(BoostState value)
        {
            // The value is fixed at construction, so handlers see a stable snapshot.
            Value = value;
        }

        /// <summary>
        /// The value.
        /// </summary>
        public BoostState Value { get; }
    }
}
