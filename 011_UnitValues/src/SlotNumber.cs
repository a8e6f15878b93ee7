using System;

namespace UnitValues
{
    /// <remarks>
    /// This class is a kind of value type.
    /// It enables type safety by replacing primitive type by a specialized type.
    /// </remarks>
    public readonly struct SlotNumber : IEquatable<SlotNumber>, IComparable<SlotNumber>
    {
        /// <summary>
        /// Holds the 1-based slot id. The default struct holds 0, so its index wraps to
        /// uint.MaxValue.
        /// </summary>
        private readonly uint _slot;

        /// <summary>
        ///  Id of slot, starting from 1 to N.
        /// </summary>
        /// <param name="id">Id of slot.</param>
        /// <returns>Slot number.</returns>
        public static SlotNumber FromSlotId(uint id)
        {
            return new SlotNumber(id);
        }

        /// <summary>
        ///  Based 0 index of slot, starting from 0 to N-1.
        /// </summary>
        /// <param name="index">Index of slot.</param>
        /// <returns>Slot number.</returns>
        public static SlotNumber FromIndex(uint index)
        {
            // In an unchecked context, index uint.MaxValue wraps to slot 0.
            return new SlotNumber(index + 1);
        }

        private SlotNumber(UInt32 value)
        {
            _slot = value;
        }

        /// <summary>
        /// Slot id.
        /// </summary>
        public uint Slot => _slot;

        /// <summary>
        /// Get Index of slot.
        /// </summary>
        public uint ToIndex => _slot - 1;

        public override bool Equals(object obj)
        {
            if (obj is not SlotNumber) return false;
            var key = (SlotNumber)obj;
            return _slot == key._slot;
        }

        public override int GetHashCode()
        {
            // Ids above int.MaxValue become negative hashes. Equal slots still give equal hashes.
            return (int)_slot;
        }

        public static bool operator ==(SlotNumber left, SlotNumber right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(SlotNumber left, SlotNumber right)
        {
            return !(left == right);
        }

        public bool Equals(SlotNumber other)
        {
            return _slot == other.Slot;
        }

        public override string ToString()
        {
            return _slot.ToString();
        }

        public int CompareTo(SlotNumber slot)
        {
            // Ordering by id matches ordering by index, because every index is the id minus one.
            return _slot.CompareTo(slot.Slot);
        }
    }
}
