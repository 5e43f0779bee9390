using System;
using System.Collections.Generic;
using System.Threading;

namespace WelroFen.Targets
{
	/// <summary>
	/// This target wraps another target and passes its log entries on from a background thread.
	/// Decorator pattern here.  http://en.wikipedia.org/wiki/Decorator_pattern
	/// </summary>
	public class AsyncWrapper : BaseTarget, ICloseConnection
	{
		#region Fields

		private Thread _logThread;
		private Thread _parentThread;
		private readonly object _locker = new object();
		private readonly Queue<LogEntry> _events = new Queue<LogEntry>();
		private readonly BaseTarget _wrappedTarget;

		#endregion

		#region Properties

		/// <summary>
		/// Reads lock the same queue that the worker and callers lock, so the count is consistent
		/// with enqueue and dequeue.
		/// </summary>
		internal override int QueueLength
		{
			get
			{
				lock ( _events )
				{
					return _events.Count;
				}
			}
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="wrappedTarget"></param>
		public AsyncWrapper(BaseTarget wrappedTarget)
		{
			if ( wrappedTarget == null )
			{
				throw new ArgumentNullException( "wrappedTarget" );
			}

			_wrappedTarget = wrappedTarget;
			Setup();
		}

		#endregion

		#region Methods

		/// <summary>
		/// Setup
		/// </summary>
		private void Setup()
		{
			Name = "AsyncWrapped" + _wrappedTarget.Name;
		}

		/// <summary>
		/// Log a message
		/// </summary>
		/// <param name="entry">Log entry</param>
		/// <returns>True if queued</returns>
		public override bool LogMessage(LogEntry entry)
		{
			// Entries from a thread judged stopped are refused and false is returned, without
			// queueing.
			if ( IsThreadStopped( Thread.CurrentThread ) )
				return false;

			lock ( _events )
			{
				_events.Enqueue( entry );
			}

			StartProcessThread();

			return true;
		}

		/// <summary>
		/// Close connection
		/// </summary>
		public void CloseConnection()
		{
			var target = _wrappedTarget as ICloseConnection;
			if ( target != null )
			{
				target.CloseConnection();
			}
		}

		/// <summary>
		/// Clear the log queue
		/// </summary>
		public void ClearQueue()
		{
			lock ( _events )
			{
				_events.Clear();
			}
		}

		/// <summary>
		/// Clear the log
		/// </summary>
		public override void ClearLog()
		{
			base.ClearLog();

			lock ( _events )
			{
				_events.Clear();
			}
			_wrappedTarget.ClearLog();
		}

		/// <summary>
		/// Get queued event
		/// </summary>
		/// <returns>Log entry, or null</returns>
		private LogEntry GetQueuedEvent()
		{
			// An empty queue ends the worker. It lets go of the worker under the lock that
			// StartProcessThread takes, so an entry queued from then on starts a new one.
			lock ( _locker )
			{
				lock ( _events )
				{
					if ( _events.Count > 0 )
					{
						return _events.Peek();
					}
				}
				_logThread = null;
			}
			return null;
		}

		/// <summary>
		/// Dump the log entries
		/// </summary>
		private void DumpEntries()
		{
			LogEntry entry = GetQueuedEvent();

			while ( entry != null )
			{
				try
				{
					_wrappedTarget.LogMessage( entry );
				}
				catch ( Exception e )
				{
					_wrappedTarget.ParentLog.LoggingException = e;
					LogInternalFailureLogic.LogException( e );
				}

				lock ( _events )
				{
					if ( _events.Count > 0 )
					{
						_events.Dequeue();
					}
				}

				// When the thread that last started the worker has ended or is stopping, whatever
				// is still queued is thrown away rather than written.
				if ( IsThreadStopped( _parentThread ) )
				{
					lock ( _events )
					{
						_events.Clear();
					}
					break;
				}
				entry = GetQueuedEvent();
			}
			// The wrapped target's connection is closed each time the queue drains, so it reopens
			// on the next batch.
			CloseConnection();
		}

		/// <summary>
		/// Is the thread stopped.
		/// </summary>
		/// <param name="myThread">Thread</param>
		/// <returns>True if stopped or null</returns>
		private bool IsThreadStopped(Thread myThread)
		{
			if ( myThread == null )
			{
				return true;
			}

			// ThreadState is a set of flags, so each state is tested as a flag; a background thread
			// adds its own.
			if ( !myThread.IsAlive ||
				( myThread.ThreadState & ( ThreadState.AbortRequested | ThreadState.Suspended | ThreadState.SuspendRequested |
					ThreadState.Stopped | ThreadState.StopRequested | ThreadState.Aborted ) ) != 0 )
			{

				return true;
			}

			return false;
		}

		private void StartProcessThread()
		{
			lock ( _locker )
			{
				if ( _logThread == null ||
					 _logThread.ThreadState == ThreadState.Stopped ||
					 _logThread.ThreadState == ThreadState.Aborted ||
					 _logThread.ThreadState == ThreadState.Suspended )
				{
					// The thread that starts the worker becomes the one whose state can end
					// draining early.
					_parentThread = Thread.CurrentThread;
					_logThread = new Thread( DumpEntries ) { Name = Name, Priority = ThreadPriority.BelowNormal };
					_logThread.Start();
				}
			}
		}

		#endregion

	}

}
