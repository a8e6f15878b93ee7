/*
 * Tests two rules directly. KnxCyclicTimers gives no timer to the OnChange sending type but gives
 * timers to the cyclic types, and BoostResetManager leaves boost Active until charging completes.
 */
using FentaTo.ETSConfiguration;
using FentaTo.Events;
using HardwareComponents.ChargePoints;
using HardwareComponents.Events.ChargePoints;
using UnitValues;

namespace FentaTo.Tests;

/// <summary>Rules the jobs rest on that were mended: cyclic sending types and the boost reset.</summary>
public class SlipTests
{
    [Fact]
    public void OnlyOnChangeSendsWithoutTimer()
    {
        var timers = new KnxCyclicTimers(_ => new global::Timers.Timer());
        var behaviors = new SendingBehaviors();
        behaviors.Type[SendingBehaviorType.Error] = new SendingBehavior { SendingType = EtsConfiguration.CoSendingType.OnChange, Interval = 60 };
        behaviors.Type[SendingBehaviorType.CurrentPowerEnergy] = new SendingBehavior { SendingType = EtsConfiguration.CoSendingType.OnChangeAndCyclic, Interval = 60 };
        behaviors.Type[SendingBehaviorType.Temperature] = new SendingBehavior { SendingType = EtsConfiguration.CoSendingType.Cyclic, Interval = 30 };

        timers.SetupCyclicTimers(behaviors);

        Assert.Null(timers.FaultTimer);
        // Intervals are configured in seconds and come out in milliseconds: 60 becomes 60000 and
        // 30 becomes 30000.
        Assert.Equal(60000, timers.CurrentPowerTimer.Interval);
        Assert.Equal(30000, timers.TemperatureTimer.Interval);
        timers.ResetAllTimers();
    }

    [Fact]
    public void BoostEndsWhenChargingCompletes()
    {
        var boostResetManager = new BoostResetManager(SlotNumber.FromSlotId(1));
        BoostState? sent = null;
        // The action records the last state the manager sends, so each assertion sees what the
        // preceding event produced.
        boostResetManager.SetBoostStateAction((state, _) => sent = state);
        boostResetManager.SwitchBoostState(BoostState.Active);

        // NotChargingCompleted leaves boost Active, and the ChargingCompleted event that follows
        // turns it Inactive.
        boostResetManager.OnChargingCompletedState(null, new ChargingCompletedStateEventArgs(ChargingCompletedState.NotChargingCompleted));
        Assert.Equal(BoostState.Active, sent);
        boostResetManager.OnChargingCompletedState(null, new ChargingCompletedStateEventArgs(ChargingCompletedState.ChargingCompleted));
        Assert.Equal(BoostState.Inactive, sent);
    }
}
