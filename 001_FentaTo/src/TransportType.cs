/*
 * Internal list of transport kinds: serial, IP, cloud or unknown.
 */
namespace FentaTo
{
    internal enum TransportType
    {
        Serial,
        IP,
        Cloud,
        Unknown
    }
}
