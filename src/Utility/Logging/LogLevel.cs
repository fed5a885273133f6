/*
 * Defines log severities from Trace to Off and a delegate that takes a level and a message.
 */
namespace DALRORO.Utility.Logging
{
	delegate void LogEventHandler(LogLevel level, string message);

	enum LogLevel
	{
		Trace, Info, Warning, Error, Off
	}
}
