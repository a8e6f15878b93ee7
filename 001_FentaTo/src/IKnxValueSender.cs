/*
 * Registers values per co number, with optional log settings and dependent notification. It then
 * sets them, returning a ValueSetState, and exposes an event for sent KNX values.
 */
using System;
using FentaTo.Values;

namespace FentaTo
{
    public interface IKnxValueSender
    {
        void SetupValue(uint coNumber, IValue initialValue);
        void SetupValue(uint coNumber, IValue initialValue, Tools.ValueLogSettings valueLogSettings);
        void SetupValue(uint coNumber, IValue initialValue, Tools.ValueLogSettings valueLogSettings,
            NotifyDependentCaller notifyDependentCaller);
        ValueSetState SetValue(uint coNumber, object value);

        event EventHandler<KnxValueSentEventArgs> RaiseKnxValueSentEvent;

    }
}
