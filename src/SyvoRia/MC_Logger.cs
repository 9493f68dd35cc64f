using System;
using System.IO;

namespace SyvoRia
{
	/// <summary>
	/// Writes the program's log file in the config's LogDir. Errors are always written; the
	/// other lines only while Additional Logging (DebugLoggingEnabled) is on.
	/// </summary>
	public class MC_Logger
	{
		private const string LOG_FILE_NAME = "SyvoFen.log";
		private static object logMonitor = new object();

		public static void logException(string exceptionInfo, string message)
		{
			write("ERROR " + message + ": " + exceptionInfo);
		}

		public static void logit(string message)
		{
			if (MC_Cache.ConfigObj != null && MC_Cache.ConfigObj.DebugLoggingEnabled)
			{
				write(message);
			}
		}

		private static void write(string line)
		{
			try
			{
				if (MC_Cache.ConfigObj == null || !Directory.Exists(MC_Cache.ConfigObj.LogDir))
					return;
				lock (logMonitor)
				{
					File.AppendAllText(Path.Combine(MC_Cache.ConfigObj.LogDir, LOG_FILE_NAME),
						DateTime.Now.ToString("s") + " " + line + Environment.NewLine);
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
