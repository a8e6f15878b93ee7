/*
 * Carries the CO number and value that were just written out.
 */
using System;

namespace FentaTo
{
	public class KnxValueSentEventArgs : EventArgs
	{
		public KnxValueSentEventArgs(uint coNumber, object value)
		{
			CoNumber = coNumber;
			Value = value;
		}
		public uint CoNumber { get; }
		public object Value { get; }
	}
}
