using System;
using System.Collections.Generic;
using System.Threading;
using Web.Util;
using Obnevio.WebAccessMobileConfig.Configurations;

namespace Obnevio.WebAccessMobileCommon.Util
{
	/// <summary>
	/// wrapper for a timer that decorates the call log which is useful for debugging
	/// </summary>
	public class TimerWrapper : IDisposable
	{
		#region Member variables

		/// <summary>
		/// underlying timer
		/// </summary>
		private Timer m_timer = null;

		/// <summary>
		/// underlying callback
		/// </summary>
		private TimerCallback m_callback;

		/// <summary>
		/// Name of the timer
		/// </summary>
		private String m_timerName;

		/// <summary>
		/// unique id of the timer
		/// </summary>
		private String m_timerGuid;


		#endregion // Member variables


		#region Data structures

		/// <summary>
		/// keep track of all the current time objects
		/// </summary>
		private static List<TimerWrapper> s_timers = new List<TimerWrapper>();
		#endregion // Data structures

		#region Locks

		private static object s_timerLock = new object();

		#endregion // Locks


		#region Constructor
		/// <summary>
		/// constructor
		/// </summary>
		public TimerWrapper(TimerCallback callback, object state, TimeSpan dueTime, TimeSpan period, string timerName)
            : this(callback, state, (long)dueTime.TotalMilliseconds, (long)period.TotalMilliseconds, timerName)
		{
		}

        /// <summary>
        /// constructor
        /// </summary>
        public TimerWrapper(TimerCallback callback, object state, long dueTime, long period, string timerName) 
		{
			// Set before the Timer is built because a zero due time can fire the callback
			// immediately on another thread.
			m_callback = callback;
			m_timerName = timerName;
			m_timerGuid = Guid.NewGuid().ToString();

			// setup state object for timer
			TimerWrapperState tws = new TimerWrapperState();
			tws.state = state;
			tws.timer = this;
			tws.timerName = timerName;
			tws.timerGuid = m_timerGuid;

			AppServerLogger.TraceMethod("Timer " + tws.timerName + " initializing (" + tws.timerGuid + "), dueTime: " + dueTime + ", period: " + period, AppServerLogger.MethodProgress.None);

			// construct the underlying timer.  m_callback must be set before invoking this.
			m_timer = new Timer(timerCallbackWrapper, tws, dueTime, period);

			// Registration happens only after construction succeeds; Dispose removes the entry
			// again.
			using (new LockWrapper(s_timerLock))
			{
				// keep of track all time objects for debugging
				s_timers.Add(this);
			}
		}

		public Timer Timer
		{
			get
			{
				return m_timer;
			}
		}
		#endregion // Constructor
		#region Implementation

		/// <summary>
		/// Decorates the call of the timer callback in the sense that it will
		/// ease debugging by logging when the timer runs and when it completes.
		/// </summary>
		/// <param name="state"></param>
		private static void timerCallbackWrapper(object state)
		{
			try
			{
				// The state is always the TimerWrapperState built in the constructor, so this cast
				// holds.
				TimerWrapperState tws = (TimerWrapperState)state;

				// log the timer running/completing
				AppServerLogger.TraceMethod("Timer " + tws.timerName + " running (" + tws.timerGuid + ")",
					AppServerLogger.MethodProgress.Start);
				// The user's state is passed on, not the wrapper state.
				tws.timer.m_callback(tws.state);
				AppServerLogger.TraceMethod("Timer " + tws.timerName + " running (" + tws.timerGuid + ")",
					AppServerLogger.MethodProgress.End);
			}
			catch (Exception e)
			{
                // Exceptions are logged here, not rethrown on the timer thread.
                AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical);
			}
		}
		#endregion // Implementation

		#region IDisposable Members

		/// <summary>
		/// dispose of the timer
		/// </summary>
		public void Dispose()
		{
			// The null check makes repeated Dispose calls, including one from DisposeAll, do
			// nothing.
			if (m_timer != null)
			{
				AppServerLogger.TraceMethod("Timer " + m_timerName + " disposing (" + m_timerGuid + ")", AppServerLogger.MethodProgress.None);

				m_timer.Dispose();
				m_timer = null;

				using (new LockWrapper(s_timerLock))
				{
					s_timers.Remove(this);
				}
			}
		}

		/// <summary>
		/// used by classes that don't know which timers are currently active but
		/// need to ensure they are no longer active.
		/// </summary>
		public static void DisposeAll()
		{
			AppServerLogger.TraceMethod("Disposing all timers", AppServerLogger.MethodProgress.None);
			try
			{
				// The list is copied under the lock so constructors and Dispose cannot change
				// what is enumerated.
				TimerWrapper[] timers;
				using (new LockWrapper(s_timerLock))
				{
					timers = s_timers.ToArray();
				}
				foreach (TimerWrapper timerWrapper in timers)
				{
					try
					{
						timerWrapper.Dispose();
					}
					catch (Exception e)
					{
                            AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical);
					}

				}
			}
			catch (Exception e)
			{
                AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical);
			}
		}

		#endregion
	}
}
