/*
 * Callback that processes one ReqData request taken from the receiving queue.
 */
namespace FentaTo
{
    public interface IReceivingQueueHandler
    {
        void HandleRequest(ReqData reqData);
    }
}
