/*
 * Callback type that runs a charge point operation on an untyped argument.
 */
namespace FentaTo
{
    public delegate void ChargePointOperation(object o);
}
