/*
 * Twelve layer kinds: Eco, Power and Boost, each in Normal and Prio form and in a Min variant of
 * each.
 */
namespace LoadManagementPv.Enums;

public enum LayerType
{
    EcoNormal,
    EcoPrio,
    EcoNormalMin,
    EcoPrioMin,
    PowerNormal,
    PowerPrio,
    PowerNormalMin,
    PowerPrioMin,
    BoostNormal,
    BoostPrio,
    BoostNormalMin,
    BoostPrioMin,
}
