/*
 * Runs a worker thread that drains a ReceivingQueueContainer and passes each request to a handler.
 * Add goes through a swappable delegate: before Start and after Stop it drops the request and
 * returns false. Between Start and Stop it stores the request under a lock and pulses the worker.
 * The worker loops only while that delegate is AddToStore, so Stop ends it by swapping the
 * delegate back and joining with a timeout.
 */
using System;
using System.Threading;
using log4net;

namespace FentaTo
{
	public class ReceivingQueue : IReceivingQueue
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(ReceivingQueue).FullName);
		private delegate bool DoAdd(uint reqId, uint co, object value);

		private readonly ReceivingQueueContainer _store = new ReceivingQueueContainer();

		private IReceivingQueueHandler _handler;
		private readonly string _threadName;
		private readonly bool _isBackgroundThread;
		/// <summary>
		/// Also serves as the run flag that DoWork checks on each loop.
		/// </summary>
		private DoAdd _doAdd;

		private Thread _workerThread;

		public ReceivingQueue(string threadName, bool isBackground = true)
		{
			_doAdd = SkipAdd;

			_threadName = threadName;
			_isBackgroundThread = isBackground;
		}

		public bool Add(uint reqId, uint co, object value)
		{
			return _doAdd(reqId, co, value);
		}

		public void Start(IReceivingQueueHandler handler)
		{
			if (_workerThread != null)
			{
				throw new InvalidOperationException("Already started");
			}

			_handler = handler;
			_doAdd = AddToStore;
			_workerThread = new Thread(DoWork)
			{
				Name = _threadName,
				IsBackground = _isBackgroundThread
			};
			_workerThread.Start();
		}

		public bool Stop(TimeSpan timeout)
		{
			if (_workerThread == null)
			{
				throw new InvalidOperationException("Not started yet");
			}

			_doAdd = SkipAdd;
			_handler = null;
			// Returns whether the worker ended within the timeout. The thread field is cleared
			// either way, so Start can run again.
			var success = _workerThread.Join(timeout);
			_workerThread = null;
			return success;
		}

		private static bool SkipAdd(uint reqId, uint co, object value)
		{
			return false; // frame skipped
		}

		private bool AddToStore(uint reqId, uint co, object value)
		{
			lock (_store)
			{
				switch (_store.Add(reqId, co, value))
				{
					case ReceivingQueueContainer.AddResult.Failed:
						Logger.Error($"Failed to add request {reqId} (CO{co}: {value})");
						return false;

					case ReceivingQueueContainer.AddResult.Added:
						Logger.Debug($"Added request {reqId} (CO{co}: {value})");
						// Added falls through to the pulse; Skipped also returns true. Only Failed
						// returns false.
						goto case ReceivingQueueContainer.AddResult.Updated;

					case ReceivingQueueContainer.AddResult.Updated:
					case ReceivingQueueContainer.AddResult.Skipped:
						Monitor.Pulse(_store);
						break;

					default:
						throw new ArgumentOutOfRangeException();
				}
			}

			return true;
		}

		private void DoWork()
		{
			Logger.Info("Receiver thread starting");
			while (_doAdd == AddToStore)
			{
				ReqData frame;
				lock (_store)
				{
					if ((frame = _store.GetNext()) == null)
					{
						// The 250 ms timeout lets the loop notice Stop, because Stop never pulses.
						Monitor.Wait(_store, TimeSpan.FromMilliseconds(250));
						continue;
					}
				}

				try
				{
					// Runs outside the lock so Add is not blocked while a request is handled. The
					// handler is null after Stop.
					_handler?.HandleRequest(frame);
				}
				catch (NullReferenceException e)
				{
					Logger.Error($"Processing request failed for co {frame.CO} with value {frame.Value}: {e.Message}");
				}
				catch (Exception e) // NOSONAR
				{
					Logger.Error($"Processing request failed for co {frame.CO} with value {frame.Value}", e);
				}
			}
			Logger.Info("Receiver thread terminated");
		}

		/// <summary>
		/// Null before Start and after Stop.
		/// </summary>
		public int? ManagedThreadId => _workerThread?.ManagedThreadId;
	}
}
