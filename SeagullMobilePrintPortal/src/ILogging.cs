/*
 * Contract for writing info, warning, error and exception entries, each tagged with a log name.
 */
using System;

namespace Seagull.Mobile.PrintPortal
{
	public interface ILogging
	{
		void Info(string logName, string message);
		void Warning(string logName, string warning);
		void Error(string logName, string error);

		void Exception(string logName, Exception ex);
	}
}
