/*
 * Takes LED codes for the gateway or for a slot's charge point, solar inverter or battery
 * inverter, and exposes changes through LedCodeChanged.
 */
namespace FentaTo
{
    using System;
    using ErrorHandler.Events;

    public interface ILedManager
    {
        event EventHandler<LedCodeEventArgs> LedCodeChanged;

        void LedCodeChangedGateway(int code);

        void LedCodeChangedChargePoint(uint slot, int code);

        void LedCodeChangedSolarInverter(uint slot, int code);

        void LedCodeChangedBatteryInverter(uint slot, int code);
    }
}
