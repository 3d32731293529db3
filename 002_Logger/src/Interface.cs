/*
 * Severity levels plus the sink interface receiving formatted log lines.
 */
namespace Logger {
	public enum LogLevel { No = -1, Trace, Debug, Info, Warn, Error, Fatal }

	public interface ILogConsumer {
		void WriteLog(LogLevel level, string message);
	}
}
