using System.CodeDom.Compiler;

namespace FentaTo.DataTypes.Enums
{
    /// <summary>
    /// Enumeration of supported <see cref="InverterType"/>.
    /// </summary>
    [GeneratedCode("AppGenerator.GetETSConfiguration", "1.0")]
    public enum InverterType
    {
        Unknown = 0,

        // VENDOR: Fronius
        Fronius_PrimoGEN24_SunSpec = 65537,
        Fronius_PrimoGEN24Plus_SunSpec = 65538,
        Fronius_SymoGEN24_SunSpec = 65539,
        Fronius_SymoGEN24Plus_SunSpec = 65540,
        Fronius_Primo_SunSpec = 65541,
        Fronius_Symo_SunSpec = 65542,

        // VENDOR: Kostal
        Kostal_PlenticorePlusG2_SunSpec = 131073,
        Kostal_PikoMpPlus_SunSpec = 131074,
        Kostal_Piko12_20_SunSpec = 131075,

        // VENDOR: SMA
        Sma_SunnyBoy_SunSpec = 196609,
        Sma_SunnyBoySmartEnergy_SunSpec = 196610,
        Sma_SunnyTripower_SunSpec = 196611,
        Sma_SunnyTripowerSmartEnergy_SunSpec = 196612,

        // VENDOR: SolarEdge
        SolarEdge_SExxxxH_SunSpec = 262145,
        SolarEdge_SExxxxK_SunSpec = 262146,
    }
}
