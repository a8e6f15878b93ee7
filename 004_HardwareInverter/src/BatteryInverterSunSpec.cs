/*
 * Adapts the SunSpec-based generic inverter to the battery inverter interface, with all
 * construction and register handling left to the base class. The four battery events and status
 * evaluation throw NotSupportedException instead of working.
 */
using ErrorHandler.Interfaces;
using HardwareComponentsShared.Events;
using HardwareInverter.DataTypes;
using HardwareInverter.Events;
using HardwareInverter.Interfaces;
using System;

namespace HardwareInverter
{
    public class BatteryInverterSunSpec : GenericInverterSunSpec, IBatteryInverter
    {
        /// <summary>
        /// Every argument goes to the base constructor unchanged, so the optional SunSpec
        /// collaborators may arrive there as null.
        /// </summary>
        public BatteryInverterSunSpec(InverterInitData inverterInitData, InverterInitSunSpecData inverterInitSunSpecData, IInverterErrorDelegate errorCallbackDelegates, ISunSpec sunSpec = null, ISunSpecRegisterProvider sunSpecRegisterProvider = null, IInverterPropertyProvider inverterPropertyProvider = null, IInverterPropertyReader inverterPropertyReader = null) : base(inverterInitData, inverterInitSunSpecData, errorCallbackDelegates, sunSpec, sunSpecRegisterProvider, inverterPropertyProvider, inverterPropertyReader)
        {
        }

        /// <summary>
        /// Adding or removing a handler throws NotSupportedException, so code subscribing to any of
        /// these four events fails at subscription time.
        /// </summary>
        public event EventHandler<InverterStatusEventArgs> BatteryStatusChanged { add => throw new NotSupportedException(); remove => throw new NotSupportedException(); }
        public event EventHandler<PercentageEventArgs> StateOfChargeChanged { add => throw new NotSupportedException(); remove => throw new NotSupportedException(); }
        public event EventHandler<PowerEventArgs> BatteryAcPowerChanged { add => throw new NotSupportedException(); remove => throw new NotSupportedException(); }
        public event EventHandler<EnergyEventArgs> BatteryAcEnergyChanged { add => throw new NotSupportedException(); remove => throw new NotSupportedException(); }

        /// <summary>
        /// Registers no property handlers beyond what the base class sets up.
        /// </summary>
        protected override void ChildInitPropertyHandlers(PropertyName propertyName)
        {

        }


        protected override void ChildInitRequiredProperties()
        {
            
        }

        

        /// <summary>
        /// Throws on every call, whatever the error flag or current status.
        /// </summary>
        protected override InverterStatus EvaluateInverterStatusCondition(bool? internalError, InverterStatus currentStatus)
        {
            throw new NotSupportedException();
        }
    }
}
