using System;

namespace BugsHandler
{
	public enum LogInfoLevel { INFO }

	/// <summary>
	/// Logs faults and information, one line each on standard error.
	/// </summary>
	public class BugsHandler
	{
		public void Log(Exception fault, string assembly)
		{
			Console.Error.WriteLine(assembly + " ERROR: " + fault.GetType().Name + ": " + fault.Message);
		}

		public void Log(LogInfoLevel level, string message, string assembly)
		{
			Console.Error.WriteLine(assembly + " " + level + ": " + message);
		}
	}
}
