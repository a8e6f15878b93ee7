/*
 * Grants the named test assemblies access to internal members, such as the ErrorHash constructor.
 * Also declares the error calls a charge point component makes: a per-operation SetError, plus set
 * and unset of public fixed errors.
 */
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleToAttribute("NodeRed.UnitTest")]
[assembly: InternalsVisibleToAttribute("ModbusTest")]
[assembly: InternalsVisibleToAttribute("ModbusV2Test")]

namespace ErrorHandler.Interfaces
{
    public interface IChargePointCoreErrorDelegate
    {
        void SetError(ErrorToOperationRelationship relation, Errors.FunctionSpecificErrors error, ushort specificIdentifier);
        void SetError(Errors.ChargePointCore.FunctionUnspecificErrors error);
        void UnsetError(Errors.ChargePointCore.FunctionUnspecificErrors error);
    }
}
