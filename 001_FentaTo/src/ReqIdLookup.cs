/*
 * Records where a CO's queued request sits: its request ID and the range queue it was filed under.
 * IsOtherReqIdOlder decides whether an incoming ID is older than the queued one, allowing for IDs
 * that wrap around.
 */
using System;

namespace FentaTo
{
	public partial class ReceivingQueueContainer
	{
		private readonly struct ReqIdLookup
		{
			public ReqIdLookup(uint reqId, RequestQueueType queueHint)
			{
				ReqId = reqId;
				QueueHint = queueHint;
			}

			public uint ReqId { get; }

			public RequestQueueType QueueHint { get; }

			public bool IsOtherReqIdOlder(uint reqId)
			{
				var otherHint = GetQueueTypeFromReqId(reqId);
				if (otherHint == QueueHint)
				{
					return reqId < ReqId;
				}

				// Across ranges the order wraps: Begin follows End, Main follows Begin, and End
				// follows Main. Example: a queued ID of 10 (Begin) and an incoming ID of
				// uint.MaxValue (End) means the incoming request is older.
				switch (QueueHint)
				{
					case RequestQueueType.None: return false;
					case RequestQueueType.Begin: return otherHint == RequestQueueType.End;
					case RequestQueueType.Main: return otherHint == RequestQueueType.Begin;
					case RequestQueueType.End: return otherHint == RequestQueueType.Main;
				}

				throw new ArgumentOutOfRangeException();
			}
		}
        
        private enum RequestQueueType
        {
            None = 0,
            Begin = 1,
            Main = 2,
            End = 3
        }
	}
}
