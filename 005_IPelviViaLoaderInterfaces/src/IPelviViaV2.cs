/*
 * Same members as IPelviVia, except that value reads and received values also carry a uint
 * reqCounter.
 */
namespace IPelviViaLoaderInterfaces
{
    public interface IPelviViaV2
    {
        void Init(IPelviViaConnector pelviViaConn);

        void Run();

        void Exit();

        object GetValue(uint coId, uint reqCounter);

        void OnValueReceived(uint coId, object value, uint reqCounter);
    }
}
