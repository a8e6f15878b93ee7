/*
 * Keeps the latest LED code for each source in a 12-slot array and raises LedCodeChanged with the
 * highest code across all slots. The event is raised only when that maximum differs from the last
 * one raised. Slots that were never set stay at int.MinValue, so they never win.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ErrorHandler.Events;

namespace FentaTo
{
	[SuppressMessage("ReSharper", "ClassNeverInstantiated.Global")]
	public sealed class LedManager : ILedManager
	{
		/// <summary>
		/// Index 0 is the gateway, then the charge points, solar inverters and battery inverters
		/// follow. The setter offsets assume that 1 plus the three DevicesNumberDefaults counts
		/// fits in 12.
		/// </summary>
		private readonly int[] _ledCodes = new int[12];
		private int _lastEvent = int.MinValue;

		public LedManager()
		{
			for (uint i = 0; i < _ledCodes.Length; i++) { _ledCodes[i] = int.MinValue; }
		}
		public event EventHandler<LedCodeEventArgs> LedCodeChanged;

		public void LedCodeChangedGateway(int code)
		{
			_ledCodes[0] = code;
			EventOnChange();
		}
		public void LedCodeChangedChargePoint(uint slot, int code)
		{
			if (slot == 0 || slot > DevicesNumberDefaults.ChargePoints)
			{
				throw new ArgumentOutOfRangeException($"slot must be in range [1..{DevicesNumberDefaults.ChargePoints}");
			}

			_ledCodes[slot] = code;
			EventOnChange();
		}
		/// <param name="slot">Physical location where the inverter is connected to</param>
		public void LedCodeChangedSolarInverter(uint slot, int code)
		{
			const uint offset = DevicesNumberDefaults.ChargePoints;

			if (slot == 0 || slot > DevicesNumberDefaults.SolarInverter)
			{
				throw new ArgumentOutOfRangeException($"slot must be in range [1..{DevicesNumberDefaults.SolarInverter}");
			}

			// Slots are 1-based, so solar slot 1 lands on the index right after the last charge
			// point.
			_ledCodes[offset + slot] = code;
			EventOnChange();
		}
		public void LedCodeChangedBatteryInverter(uint slot, int code)
		{
			const uint offset = DevicesNumberDefaults.ChargePoints + DevicesNumberDefaults.SolarInverter;

			if (slot == 0 || slot > DevicesNumberDefaults.BatteryInverter)
			{
				throw new ArgumentOutOfRangeException($"slot must be in range [1..{DevicesNumberDefaults.BatteryInverter}");
			}

			_ledCodes[offset + slot] = code;
			EventOnChange();
		}

		private void EventOnChange()
		{
			// Example: slots holding MinValue, 3 and 7 give 7, which is raised only if the last
			// event was not 7.
			var worstCode = _ledCodes.Max();
			if (worstCode == _lastEvent)
			{
				return;
			}
			OnLedCodeChanged(new LedCodeEventArgs(worstCode));
			// The last code is stored after the handlers run, so a throwing handler causes the
			// same code to be raised again next time.
			_lastEvent = worstCode;
		}

		private void OnLedCodeChanged(LedCodeEventArgs args)
		{
			LedCodeChanged?.Invoke(this, args);
		}
	}
}
