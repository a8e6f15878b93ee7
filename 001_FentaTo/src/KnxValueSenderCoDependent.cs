using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using FentaTo.DataTypes.Structs;
using FentaTo.Values;
using log4net;

namespace FentaTo
{
	/// <summary>
	/// Holds back writes to a CO until the CO it depends on is in an accepted set state, then
	/// replays the last held value.
	/// </summary>
	public class KnxValueSenderCoDependent : IKnxValueSenderCoDependent
	{
		private readonly Func<uint, object, ValueSetState> _setValueCallback;

		private readonly Dictionary<uint, KnxValueSetCoFilter> _coFilters = new Dictionary<uint, KnxValueSetCoFilter>();
		private readonly Dictionary<uint, object> _coLastValues = new Dictionary<uint, object>();
		private readonly Dictionary<uint, ValueSetState> _dependentCoValueSetState = new Dictionary<uint, ValueSetState>();

		private ILog Logger { get; }
		
		public KnxValueSenderCoDependent(Func<uint, object, ValueSetState> setValueCallback)
		{
			Logger = LogManager.GetLogger(GetType().FullName + ": ");
			_setValueCallback = setValueCallback;
		}

		public void SetupDependencies(uint coNumber, KnxValueSetCoFilter knxValueSetCoFilter)
		{
			// The dependent CO starts as Undefined, so writes to this CO are held until the
			// dependent CO has been set once, unless the filter accepts Undefined.
			_coFilters[coNumber] = knxValueSetCoFilter;
			lock (_dependentCoValueSetState)
			{
				_dependentCoValueSetState[knxValueSetCoFilter.DependentAbsoluteCo] = ValueSetState.Undefined;
			}
		}

		/// <summary>
		/// Set new value for a CO and set the CO states dependent to this CO accordingly.
		/// </summary>
		/// <param name="coNumber">The CO number.</param>
		/// <param name="value">The new value for the given CO number.</param>
		public ValueSetState SetValue(uint coNumber, object value)
		{
			if (_setValueCallback == null)
			{
				Logger.Error("Missing delegate to set value.");
				return ValueSetState.Undefined;
			}

			// A blocked write keeps only the latest value; earlier held values for the same CO are
			// dropped.
			if (!CheckDependentValueSetState(coNumber))
			{
				lock (_coLastValues)
				{
					_coLastValues[coNumber] = value;
				}
				return ValueSetState.Undefined;
			}
			
			// A write that goes through clears any held value so an older one is not replayed
			// later.
			lock (_coLastValues)
			{
				if (_coLastValues.ContainsKey(coNumber))
				{
					_coLastValues[coNumber] = null;
				}
			}
			
			var valueSetState = _setValueCallback(coNumber, value);
			UpdateDependentCoState(coNumber, valueSetState);
			return valueSetState;
		}

		/// <summary>
		/// Only sent events for a CO that others depend on trigger a replay.
		/// </summary>
		public void OnRaiseKnxValueSentEvent(KnxValueSentEventArgs e)
		{
			lock (_dependentCoValueSetState)
			{
				if (_dependentCoValueSetState.ContainsKey(e.CoNumber))
				{
					OnDependentValueSentToKnx(e.CoNumber);
				}
			}
		}


		/// <summary>
		/// Checks if the current CO number is dependent on other CO and if the dependent
		/// values represents a valid SetState for this dependency.
		/// </summary>
		private bool CheckDependentValueSetState(uint coNumber)
		{
			// A CO without a filter, or whose dependent CO is unknown, is never blocked.
			if (_coFilters.ContainsKey(coNumber))
			{
				var knxValueSetCoFilter = _coFilters[coNumber];
				var dependentCo = knxValueSetCoFilter.DependentAbsoluteCo;
				lock (_dependentCoValueSetState)
				{
					if (_dependentCoValueSetState.ContainsKey(dependentCo))
					{
						return knxValueSetCoFilter.ValueSetStates.Contains(_dependentCoValueSetState[dependentCo]);
					}
				}
			}
			return true;
		}
		
		/// <summary>
		/// Updates only a dependent CO.
		/// </summary>
		/// <param name="coNumber">The dependent CO.</param>
		/// <param name="valueSetState">The ValueSetState of the given dependent CO.</param>
		private void UpdateDependentCoState(uint coNumber, ValueSetState valueSetState)
		{
			lock (_dependentCoValueSetState)
			{
				if (_dependentCoValueSetState.ContainsKey(coNumber))
				{
					_dependentCoValueSetState[coNumber] = valueSetState;
				}
			}
		}

		/// <summary>
		/// Determine the CO number to retrigger and set the last depending values.
		/// </summary>
		private void OnDependentValueSentToKnx(uint dependentCo)
		{
			foreach (var item in _coFilters)
			{
				if (item.Value.DependentAbsoluteCo == dependentCo)
				{
					object lastValue = null;
					lock (_coLastValues)
					{
						if (_coLastValues.ContainsKey(item.Key) && _coLastValues[item.Key] != null)
						{
							lastValue = _coLastValues[item.Key];
							_coLastValues[item.Key] = null;
						}
					}
					if (lastValue != null)
					{
						// Goes straight to the setter, so the replayed value is not checked
						// against the filter again.
						_setValueCallback(item.Key, lastValue);
					}
				}
			}
		}
	}
}
