using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using log4net;

namespace FentaTo
{
	public partial class ReceivingQueueContainer
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(ReceivingQueueContainer).FullName);

		// define ranges for request queues
		// * beginning of ringbuffer 0..49 (includes queue after reset)
		// * main queue 50..4294967245
		// * end of ringbuffer: 4294967246..UInt32.MaxValue
		// first queue starts at zero, queues are shifted by maximum write frequency (currently 50)
		// to allow overlapping 20ms request frames in next queue
		private const uint BeginRangeLastElement = 49;
		/// <summary>
		/// Request IDs wrap around uint; the three ranges keep FIFO order across the wrap by
		/// draining End before Begin.
		/// </summary>
		private const uint MainRangeLastElement = uint.MaxValue - 50;

		private RequestQueueType _activeQueue;
		private RequestQueueType _nextQueue;

		private readonly Dictionary<uint, ReqIdLookup> _coReqIdLookup = new Dictionary<uint, ReqIdLookup>();
		private readonly SortedList<uint, ReqData> _queueDataBeginRange = new SortedList<uint, ReqData>();
		private readonly SortedList<uint, ReqData> _queueDataMainRange = new SortedList<uint, ReqData>();
		private readonly SortedList<uint, ReqData> _queueDataEndRange = new SortedList<uint, ReqData>();

		/// <summary>
		/// Adds a new request to the queue.
		/// This request added using given request ID to the queue.
		/// If a request for the same CO has been queued already, this request is updated instead: queue entry replaced by new value. Queue is no longer in ascending
		/// request ID order, but that's no problem.
		/// </summary>
		/// <param name="reqId">The request ID.</param>
		/// <param name="co">The CO.</param>
		/// <param name="value">The value.</param>
		/// <returns>Whether the request was added, updated, skipped or failed.</returns>
		public AddResult Add(uint reqId, uint co, object value)
		{
			// The same request ID twice is refused, even for a different CO.
			if (_queueDataMainRange.ContainsKey(reqId) ||
				_queueDataBeginRange.ContainsKey(reqId) ||
				_queueDataEndRange.ContainsKey(reqId))
			{
				return AddResult.Failed; // request ID in use
			}

			if (_coReqIdLookup.ContainsKey(co))
			{
				try
				{
					var reqIdLookup = _coReqIdLookup[co];

					if (reqIdLookup.IsOtherReqIdOlder(reqId))
					{
						Logger.Info($"CO{co} ({value}): New value (reqId {reqId}) is older than queued (reqId {reqIdLookup.ReqId}). Skip.");
						return AddResult.Skipped;
					}

					var queue = GetContainingQueue(reqIdLookup);
					// The lookup points at an entry already gone, so the stale lookup is dropped
					// and the request is added fresh.
					if (queue == null)
					{
						_coReqIdLookup.Remove(co);
						return Add(reqId, co, value); // try again with empty lookup queue
					}

					// The new value keeps the old request ID, so it is handled at the original
					// position in the queue.
					reqId = reqIdLookup.ReqId;
					Logger.Info($"Replace {reqId} (CO{co}: {queue[reqId]?.Value}) with newer value {value}");
					queue[reqId] = new ReqData(co, value);
					Logger.Debug($"CO lookup: {_coReqIdLookup.Count}, Queues: {_queueDataBeginRange.Count}/{_queueDataMainRange.Count}/{_queueDataEndRange.Count}");
					return AddResult.Updated; // Item has been replaced
				}
				catch (Exception)
				{
					Logger.Error($"Failed to update CO {co} with value {value}");
					return AddResult.Failed;
				}
			}
			var queueHint = GetQueueTypeFromReqId(reqId);
			SortedList<uint, ReqData> containingQueue;
			switch (queueHint)
			{
				case RequestQueueType.Begin:
					containingQueue = _queueDataBeginRange;
					break;
				case RequestQueueType.Main:
					containingQueue = _queueDataMainRange;
					break;
				case RequestQueueType.End:
					containingQueue = _queueDataEndRange;
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			try
			{
				// If the queue add fails after this, the lookup stays behind; the next Add for
				// this CO finds no entry and repairs it through the retry above.
				_coReqIdLookup.Add(co, new ReqIdLookup(reqId, queueHint));
				containingQueue.Add(reqId, new ReqData(co, value));
				Logger.Debug($"CO lookup: {_coReqIdLookup.Count}, Queues: {_queueDataBeginRange.Count}/{_queueDataMainRange.Count}/{_queueDataEndRange.Count}");

				// Only two ranges are tracked at once, active and next, which fits IDs that move
				// forward in one direction.
				if (_activeQueue == RequestQueueType.None)
				{
					Logger.Debug($"Active queue is now {queueHint}");
					_activeQueue = queueHint;
				}
				else if (_nextQueue == RequestQueueType.None && _activeQueue != queueHint)
				{
					if (IsAfterActiveQueue(queueHint))
					{
						Logger.Debug($"Next queue is now {queueHint}");
						_nextQueue = queueHint;
					}
					else
					{
						// A range that comes before the active one in wrap order, e.g. End while
						// Begin is active, takes over as active.
						Logger.Debug($"Active queue is now {queueHint}, next queue is now {_activeQueue}");
						_nextQueue = _activeQueue;
						_activeQueue = queueHint;
					}
				}

				return AddResult.Added;
			}
			catch (Exception)
			{
				Logger.Error($"Failed to add CO {co} with value {value}");
				return AddResult.Failed;
			}
		}

		[SuppressMessage("ReSharper", "RedundantIfElseBlock")]
		private static RequestQueueType GetQueueTypeFromReqId(uint reqId)
		{
			if (reqId <= BeginRangeLastElement)
			{
				return RequestQueueType.Begin;
			}

			if (reqId > MainRangeLastElement)
			{
				return RequestQueueType.End;
			}

			return RequestQueueType.Main;
		}

		/// <summary>
		/// Gets the next item from the queue.
		/// </summary>
		/// <returns>Null, if the queue is empty.</returns>
		public ReqData GetNext()
		{
			SortedList<uint, ReqData> data;
			switch (_activeQueue)
			{
				case RequestQueueType.None:
					return null;
				case RequestQueueType.Begin:
					data = _queueDataBeginRange;
					break;
				case RequestQueueType.Main:
					data = _queueDataMainRange;
					break;
				case RequestQueueType.End:
					data = _queueDataEndRange;
					break;
				default:
					return null;
			}

			if (data.Count == 0)
			{
				// queue empty -> should not happen, since active queue pointer shouldn't point to empty queue
				return null;
			}

			// SortedList returns the lowest request ID first, so requests run in ID order within a
			// range.
			var frame = data.First();
			data.Remove(frame.Key);
			_coReqIdLookup.Remove(frame.Value.CO);

			if (data.Count == 0)
			{
				// When a range is empty, handling moves to the next range or stops.
				_activeQueue = _nextQueue;
				_nextQueue = RequestQueueType.None;
			}

			Logger.Debug($"CO lookup: {_coReqIdLookup.Count}, Queue: {data.Count}");
			return frame.Value;
		}

		/// <summary>
		/// Searches the hinted range first, then the others, in case the entry sits elsewhere.
		/// </summary>
		private SortedList<uint, ReqData> GetContainingQueue(ReqIdLookup lookup)
		{
			var reqId = lookup.ReqId;
			switch (lookup.QueueHint)
			{
				case RequestQueueType.None:
					if (_queueDataBeginRange.ContainsKey(reqId)) { return _queueDataBeginRange; }
					if (_queueDataMainRange.ContainsKey(reqId)) {return _queueDataMainRange; }
					if (_queueDataEndRange.ContainsKey(reqId)) {return _queueDataEndRange; }
					return null;

				case RequestQueueType.Begin:
					if (_queueDataBeginRange.ContainsKey(reqId)) { return _queueDataBeginRange; }
					if (_queueDataMainRange.ContainsKey(reqId)) {return _queueDataMainRange; }
					if (_queueDataEndRange.ContainsKey(reqId)) {return _queueDataEndRange; }
					return null;

				case RequestQueueType.Main:
					if (_queueDataMainRange.ContainsKey(reqId)) { return _queueDataMainRange; }
					if (_queueDataBeginRange.ContainsKey(reqId)) {return _queueDataBeginRange; }
					if (_queueDataEndRange.ContainsKey(reqId)) {return _queueDataEndRange; }
					return null;

				case RequestQueueType.End:
					if (_queueDataEndRange.ContainsKey(reqId)) { return _queueDataEndRange; }
					if (_queueDataMainRange.ContainsKey(reqId)) {return _queueDataMainRange; }
					if (_queueDataBeginRange.ContainsKey(reqId)) {return _queueDataBeginRange; }
					return null;
			}

			return null;
		}

		/// <summary>
		/// Wrap order is Begin, Main, End, then back to Begin; each range is followed by the one
		/// after it.
		/// </summary>
		private bool IsAfterActiveQueue(RequestQueueType queue)
		{
			if (queue == RequestQueueType.None) return true;
			switch (_activeQueue)
			{
				case RequestQueueType.None: return false;
				case RequestQueueType.Begin: return queue != RequestQueueType.End;
				case RequestQueueType.Main: return queue != RequestQueueType.Begin;
				case RequestQueueType.End: return queue != RequestQueueType.Main;
			}
			throw new ArgumentOutOfRangeException();
		}

		public enum AddResult
		{
			Failed = 0,
			Added = 1,
			Updated = 2,
			Skipped = 3,
		}
	}
}
