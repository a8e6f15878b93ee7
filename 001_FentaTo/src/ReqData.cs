/*
 * Immutable CO-value pair held in the receiving queues. Two instances are equal when their CO
 * matches and object.Equals holds for their values.
 */
namespace FentaTo
{
	public class ReqData
	{
		public ReqData(uint co, object value)
		{
			CO = co;
			Value = value;
		}

		public uint CO { get; }

		public object Value { get; }

		public override bool Equals(object obj)
		{
			if (obj == null) { return false; }
			// The exact type check means subclass instances never compare equal.
			if (obj.GetType() != typeof(ReqData)) { return false; }
			return Equals((ReqData) obj);
		}

		protected bool Equals(ReqData other)
		{
			return CO == other.CO && Equals(Value, other.Value);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				return ((int)CO * 397) ^ (Value != null ? Value.GetHashCode() : 0);
			}
		}
	}
}
