using System;
using System.Collections.Generic;
using FentaTo.Tools;
using FentaTo.Values;

namespace FentaTo
{
	/// <summary>
	/// Holds one registered value per CO and writes it out through the callback whenever the value
	/// reports a change.
	/// </summary>
	public class KnxValueSender : IKnxValueSender
	{
		private readonly IValueLogger _valueLogger;
		private readonly Action<uint, object> _writeValueCallback;
		private readonly Dictionary<uint, IValue> _values = new Dictionary<uint, IValue>();

		/// <summary>
		/// Creates a new instance of KnxValueSender with value logging disabled.
		/// </summary>
		/// <param name="writeValueCallback">The function to write out a KNX data value.</param>
		public KnxValueSender(Action<uint, object> writeValueCallback) : this(writeValueCallback, new ValueLogger()) { }
		
		/// <summary>
		/// Creates a new instance of KnxValueSender.
		/// </summary>
		/// <param name="writeValueCallback">The function to write out a KNX data value.</param>
		/// <param name="valueLogger">The IValueLogger used for logging.</param>
		public KnxValueSender(Action<uint, object> writeValueCallback, IValueLogger valueLogger)
		{
			_writeValueCallback = writeValueCallback;
			_valueLogger = valueLogger;
		}

		/// <summary>
		/// Registers a value with logging disabled.
		/// </summary>
		/// <param name="coNumber">The KNX CO to register the value for.</param>
		/// <param name="initialValue">The initial value to register.</param>
		public void SetupValue(uint coNumber, IValue initialValue)
		{
			SetupValue(coNumber, initialValue, new ValueLogSettings());
		}

		/// <summary>
		/// Registers a value.
		/// </summary>
		/// <param name="coNumber">The KNX CO to register the value for.</param>
		/// <param name="initialValue">The initial value to register.</param>
		/// <param name="valueLogSettings">The settings to configure the value logging.</param>
		public void SetupValue(uint coNumber, IValue initialValue, ValueLogSettings valueLogSettings)
		{
			SetupValue(coNumber, initialValue, valueLogSettings, NotifyDependentCaller.Disabled);
		}
		
		/// <summary>
		/// Registers a value.
		/// </summary>
		/// <param name="coNumber">The KNX CO to register the value for.</param>
		/// <param name="initialValue">The initial value to register.</param>
		/// <param name="valueLogSettings">The settings to configure the value logging.</param>
		public void SetupValue(uint coNumber, IValue initialValue, ValueLogSettings valueLogSettings, NotifyDependentCaller notifyDependentCaller)
		{
			// Only values registered with notification raise RaiseKnxValueSentEvent after being
			// written, which dependent COs rely on to resend.
			if (notifyDependentCaller == NotifyDependentCaller.Disabled)
			{
				initialValue.AddCallback(val => { SendValueToKnx(coNumber, val); });
			}
			else
			{
				initialValue.AddCallback(val => { SendValueToKnxAndNotify(coNumber, val); });
			}

			// Registering the same CO again replaces the stored value, but the old value keeps its
			// callback and can still write to that CO.
			if (!_values.ContainsKey(coNumber))
			{
				_values.Add(coNumber, initialValue);
			}
			else
			{
				_values[coNumber] = initialValue;
			}

			// ReSharper disable once ConstantNullCoalescingCondition
			_valueLogger?.SetupLogSettings(coNumber, valueLogSettings);
		}

		/// <summary>
		/// Returns Undefined for an unregistered CO; the attempt is still passed to the value
		/// logger.
		/// </summary>
		public ValueSetState SetValue(uint coNumber, object value)
		{
			var state = ValueSetState.Undefined;

			if (_values.ContainsKey(coNumber))
			{
				state = _values[coNumber].SetValue(value);
			}

			_valueLogger?.ExecuteLog(coNumber, value, state);

			return state;
		}


		public virtual event EventHandler<KnxValueSentEventArgs> RaiseKnxValueSentEvent;


		private void SendValueToKnx(uint coNumber, object value)
		{
			_writeValueCallback(coNumber, value);
		}
		
		private void SendValueToKnxAndNotify(uint coNumber, object value)
		{
			_writeValueCallback(coNumber, value);
			RaiseKnxValueSentEvent?.Invoke(this, new KnxValueSentEventArgs(coNumber, value));
		}
	}
}
