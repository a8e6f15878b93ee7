/*
 * Keeps a replaceable list of allowed charging modes and changes the active mode only to one that
 * list contains; until a list is assigned, every mode is rejected.
 */
using LoadManagementPv.Enums;
using LoadManagementPv.Interfaces;

namespace LoadManagementPv;

public class ChargingModeFilter: IChargingModeFilter
{
    public IList<ChargingMode> AllowedChargingModes
    {
        set => _allowedChargingModes = value ?? throw new ArgumentNullException(nameof(value));
    }

    public ChargingMode ActiveChargingMode { get; private set; }

    public bool SetActiveChargingMode(ChargingMode chargingMode)
    {
        if (_allowedChargingModes.Contains(chargingMode))
        {
            ActiveChargingMode = chargingMode;
            return true;
        }

        // A rejected mode leaves the previous active mode in place.
        return false;
    }

    private IList<ChargingMode> _allowedChargingModes = new List<ChargingMode>();
}
