/*
 * Static logging front end that stamps each message with time, level, calling member, file and
 * line, then hands the text to one registered consumer. Until SetLogConsumer is called, messages
 * are formatted and discarded. LogFile is such a consumer: it appends lines to a file and, when
 * constructed, trims a file of 20,000,000 bytes or more.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;


namespace Logger {
	public static class Log {
		private static ILogConsumer? _logConsumer;

		/// <summary>
		/// A second registration logs an error through the existing consumer, then throws.
		/// </summary>
		public static void SetLogConsumer(ILogConsumer logConsumer) {
			if (_logConsumer != null) {
				Error("Failed to register log consumer, one is already registered");
				throw new Exception("Failed to register LogConsumer");
			}
			_logConsumer = logConsumer;
		}

		/// <summary>
		/// The compiler fills file, line and function at each call site, so callers pass only the
		/// message and an optional exception.
		/// </summary>
		public static void Trace(string str, Exception? ex=null, [CallerFilePath] string file="", [CallerLineNumber] int line=0, [CallerMemberName] string function="") => WriteLog(LogLevel.Trace, str, file, function, line, ex);
		public static void Debug(string str, Exception? ex=null, [CallerFilePath] string file="", [CallerLineNumber] int line=0, [CallerMemberName] string function="") => WriteLog(LogLevel.Debug, str, file, function, line, ex);
		public static void Info(string str, Exception? ex=null, [CallerFilePath] string file="", [CallerLineNumber] int line=0, [CallerMemberName] string function="") => WriteLog(LogLevel.Info, str, file, function, line, ex);
		public static void Warn(string str, Exception? ex=null, [CallerFilePath] string file="", [CallerLineNumber] int line=0, [CallerMemberName] string function="") => WriteLog(LogLevel.Warn, str, file, function, line, ex);
		public static void Error(string str, Exception? ex=null, [CallerFilePath] string file="", [CallerLineNumber] int line=0, [CallerMemberName] string function="") => WriteLog(LogLevel.Error, str, file, function, line, ex);
		public static void Fatal(string str, Exception? ex=null, [CallerFilePath] string file="", [CallerLineNumber] int line=0, [CallerMemberName] string function="") => WriteLog(LogLevel.Fatal, str, file, function, line, ex);
		private static void WriteLog(LogLevel level, string msg, string file, string member, int line, Exception? ex) {
			var date = DateTime.Now;
			var filename = Path.GetFileName(file);
			// Level names are padded to five characters, so Info appears as "Info "; milliseconds
			// always take three digits.
			var backupMsg = $"{date:yyyy-MM-dd} {date:HH:mm:ss}:{date.Millisecond:D3}|{level,-5}|{member}|{filename}:{line}|{msg}";
			if(ex != null) {
				backupMsg += Environment.NewLine + ex.ToString();
			}
			_logConsumer?.WriteLog(level, backupMsg);
		}
		
	}

	public class LogFile : ILogConsumer {
		public string Path { get; }
		private readonly object _fileLock = new();
		public LogFile(string path) {
			Path = path;
			CheckSizeAndShrinkFile(path);
		}

		private static void CheckSizeAndShrinkFile(string logFile) {
			if(!File.Exists(logFile)) {
				return;
			}
			using var fs = new FileStream(logFile, FileMode.Open, FileAccess.ReadWrite);
			if(fs.Length < 20000000) {
				return;
			}
			// Keeps the last 15,000,000 bytes, then empties the file and writes them back.
			fs.Seek(-15000000, SeekOrigin.End);
			var buf = new byte[15000000];
			fs.Read(buf, 0, 15000000);
			fs.SetLength(0);
			int jump = 0;
			// Only the first 1000 bytes are searched for a line break, so a cut-off first line is
			// dropped; if none is found, jump stays 0.
			for(int i = 0; i < 15000000 && i < 1000; ++i) {
				if(buf[i] == 10) {
					jump = i + 1;
					break;
				}
				if(buf[i] == 13 && buf[i + 1] == 10) {
					jump = i + 2;
					break;
				}
			}
			fs.Write(buf, jump, 15000000 - jump);
		}
		
		public void WriteLog(LogLevel level, string message) {
			// Serializes writes sharing this instance; any I/O failure is swallowed and that
			// message is lost.
			lock(_fileLock) {
				try {
					using var fs = new FileStream(Path, FileMode.Append, FileAccess.Write);
					using var sw = new StreamWriter(fs);
					sw.WriteLine(message);
				} catch { }
			}
		}
	}
}
