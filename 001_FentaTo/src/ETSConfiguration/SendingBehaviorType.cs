/*
 * Lists the value categories a sending behavior can apply to: readings, temperature and errors.
 */
namespace FentaTo.ETSConfiguration
{
    using System.CodeDom.Compiler;

    public enum SendingBehaviorType
    {
        CurrentPowerEnergy,
        Temperature,
        Error,
    }
}
