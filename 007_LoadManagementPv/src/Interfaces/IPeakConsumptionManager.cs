/*
 * Takes peak consumer and meter reading signals; the evaluation returns a bool and gives, through
 * out, whether a peak consumer is active.
 */
namespace LoadManagementPv.Interfaces;


public interface IPeakConsumptionManager
{
    bool EvaluatePeakConsumerActivity(out bool peakConsumerActive);

    void SignalPeakConsumerActivity();

    void SignalSmartMeterReading();
}
