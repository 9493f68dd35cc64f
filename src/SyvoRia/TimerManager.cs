using System.Collections.Generic;
using System.Windows.Forms;

namespace SyvoRia
{
	/// <summary>
	/// Creates the UI timers that must all stop when the main form closes.
	/// </summary>
	public class TimerManager
	{
		private static List<Timer> timers = new List<Timer>();

		public static Timer CreateTimer()
		{
			Timer timer = new Timer();
			lock (timers)
			{
				timers.Add(timer);
			}
			return timer;
		}

		public static void StopAllTimers()
		{
			lock (timers)
			{
				foreach (Timer timer in timers)
				{
					timer.Enabled = false;
				}
			}
		}
	}
}
