/*
 * Module contract: Init passes in the connector, and values are read and received by coId.
 */
namespace IPelviViaLoaderInterfaces
{
    public interface IPelviVia
    {
        void Init(IPelviViaConnector pelviViaConn);

        void Run();

        void Exit();

        object GetValue(uint coId);

        void OnValueReceived(uint coId, object value);
    }
}
