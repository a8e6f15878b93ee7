/*
 * Builds up to three one-shot timers (fault, current power and energy, temperature) from
 * sending-behavior configuration, then starts or tears them down. SetupCyclicTimers must run
 * before Start. A behavior whose sending type is OnChange leaves its property null, and Start and
 * ResetAllTimers skip null timers.
 */
using System;
using FentaTo.ETSConfiguration;
using log4net;
using Timers;

namespace FentaTo
{
	public class KnxCyclicTimers
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(KnxCyclicTimers).FullName);
		/// <summary>
		/// Called once for each behavior that needs cyclic sending, with that behavior's type.
		/// </summary>
		private readonly Func<SendingBehaviorType, ITimer> _createTimer;

		/// <summary>
		/// Creates a new instance of KnxCyclicTimers.
		/// </summary>
		/// <param name="createTimer">The function to create timer objects for the type provided.</param>
		public KnxCyclicTimers(Func<SendingBehaviorType, ITimer> createTimer)
		{
			_createTimer = createTimer;
		}

		public ITimer FaultTimer { get; private set; }
		public ITimer CurrentPowerTimer { get; private set; }
		public ITimer TemperatureTimer { get; private set; }

		/// <summary>
		/// Overwrites all three properties; timers from an earlier call are not stopped here, only
		/// by ResetAllTimers.
		/// </summary>
		public void SetupCyclicTimers(SendingBehaviors sendingBehaviors)
		{
			Logger.Info("Configure cyclic eventing");
			FaultTimer = SetupTimerFromConfig(SendingBehaviorType.Error,
				sendingBehaviors.Type[SendingBehaviorType.Error]);
			CurrentPowerTimer = SetupTimerFromConfig(SendingBehaviorType.CurrentPowerEnergy,
				sendingBehaviors.Type[SendingBehaviorType.CurrentPowerEnergy]);
			TemperatureTimer = SetupTimerFromConfig(SendingBehaviorType.Temperature,
				sendingBehaviors.Type[SendingBehaviorType.Temperature]);
		}

		public void Start()
		{
			CurrentPowerTimer?.Start();
			TemperatureTimer?.Start();
			FaultTimer?.Start();
		}

		/// <summary>
		/// After this, Start does nothing until SetupCyclicTimers runs again, because every
		/// property is null.
		/// </summary>
		public void ResetAllTimers()
		{
			if (CurrentPowerTimer != null)
			{
				CurrentPowerTimer.Stop();
				CurrentPowerTimer.Dispose();
				CurrentPowerTimer = null;
			}
			if (TemperatureTimer != null)
			{
				TemperatureTimer.Stop();
				TemperatureTimer.Dispose();
				TemperatureTimer = null;
			}
			if (FaultTimer != null)
			{
				FaultTimer.Stop();
				FaultTimer.Dispose();
				FaultTimer = null;
			}
		}
		
		/// <summary>
		/// Creates a timer according to the given sending behavior if active.
		/// </summary>
		private ITimer SetupTimerFromConfig(SendingBehaviorType sendingType, SendingBehavior sendingBehavior)
		{
			switch (sendingBehavior.SendingType)
			{
				case EtsConfiguration.CoSendingType.OnChange:
					Logger.Info($"   {sendingType}: cyclic sending disabled");
					return null;

				case EtsConfiguration.CoSendingType.OnChangeAndCyclic:
				case EtsConfiguration.CoSendingType.Cyclic:
					var timer = _createTimer.Invoke(sendingType);
					// Interval is configured in seconds and the timer takes milliseconds, so 60
					// becomes 60000.
					timer.Interval = Convert.ToDouble(sendingBehavior.Interval * 1000);
					// The timer fires once after each Start, so repeated sending needs it to be
					// started again.
					timer.AutoReset = false;
					timer.SynchronizingObject = new SyncInvoke(Logger);
					Logger.Info($"   {sendingType}: cyclic sending with {sendingBehavior.Interval} s interval");
					return timer;

				// Any sending type other than the three handled values throws.
				default: throw new ArgumentOutOfRangeException();
			}
		}
	}
}
