/*
 * Queue of incoming requests, each a request id, co number and value, that is handed to a handler
 * between Start and Stop.
 */
namespace FentaTo
{
    using System;

    public interface IReceivingQueue
    {
        int? ManagedThreadId { get; }

        bool Add(uint reqId, uint co, object value);

        void Start(IReceivingQueueHandler handler);

        bool Stop(TimeSpan timeout);
    }
}
