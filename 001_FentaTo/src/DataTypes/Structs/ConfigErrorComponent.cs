namespace FentaTo.DataTypes.Structs
{
    using UnitValues;

    /// <summary>
    /// Container for extracted informations from the ETS configuration file elements <![CDATA[<errorComponent>]]>.
    /// </summary>
    public struct ConfigErrorComponent
    {
        /// <summary>
        /// Slot identifies which configured device the error entry belongs to, and
        /// ErrorHardwareComponent gives its kind.
        /// </summary>
        public SlotNumber Slot;
        public Enums.HardwareComponent ErrorHardwareComponent;

        /// <summary>
        /// The G format specifier prints the enum member name, so the output looks like
        /// "[slot,ChargePoint]".
        /// </summary>
        public override string ToString() => $"[{Slot},{ErrorHardwareComponent:G}]";
    }
}
