using System;
using System.Diagnostics;
namespace WelroFen.Targets
{
	/// <summary>
	/// Counts log calls by incrementing one Windows performance counter per entry; the entry
	/// content is not used.
	/// </summary>
	[Serializable]
	public class PerfCounterTarget : BaseTarget, ICloseConnection
	{
		private PerformanceCounter _counter;

		/// <summary>
		/// Initializes a new instance of type PerfCounterTarget
		/// </summary>
		public PerfCounterTarget()
		{
			Name = "PerfCounterTarget";
		}

		/// <summary>
		/// Gets and sets the performance counter name
		/// </summary>
		public string CounterName { get; set; }

		/// <summary>
		/// Gets and sets the performance counter instance name
		/// </summary>
		public string Instance { get; set; }

		/// <summary>
		/// Gets and sets the performance counter category name
		/// </summary>
		public string Category { get; set; }

		/// <summary>
		/// Gets and sets the performance counter type
		/// </summary>
		public PerformanceCounterType Type { get; set; }

		#region Overrides of BaseTarget

		/// <summary>
		/// Logs a message to the specified target
		/// </summary>
		/// <param name="entry">The entry to log</param>
		/// <returns>True if successful, false if not</returns>
		public override bool LogMessage(LogEntry entry)
		{
			// A category created here holds the counter CounterName, of the given Type.
			if (!PerformanceCounterCategory.Exists(Category))
			{
				CounterCreationDataCollection counters = new CounterCreationDataCollection();
				counters.Add(new CounterCreationData(CounterName, "", Type));
				PerformanceCounterCategory.Create(Category, "", PerformanceCounterCategoryType.MultiInstance, counters);
			}
			OpenConnection();
			_counter.Increment();
			return true;
		}

		#endregion

		#region ICloseConnection members

		/// <summary>
		/// Closes the counter
		/// </summary>
		public void CloseConnection()
		{
			if (_counter != null)
			{
				_counter.Close();
				_counter = null;
			}
		}

		#endregion

		#region Overrides of BaseTarget

		/// <summary>
		/// Clears a log of all entries, if supported
		/// </summary>
		public override void ClearLog()
		{
			// Dropping the counter makes the next entry open a new one.
			base.ClearLog();
			if (_counter != null)
			{
				_counter.Close();
			}
			_counter = null;
		}

		#endregion
		#region private methods
		private void OpenConnection()
		{
			if (_counter == null)
			{
				// The counter is writable and created once; Category, CounterName or Instance set
				// afterwards take effect only after CloseConnection or ClearLog.
				_counter = new PerformanceCounter(Category, CounterName, Instance, false);
			}
		}

		#endregion
	}
}
