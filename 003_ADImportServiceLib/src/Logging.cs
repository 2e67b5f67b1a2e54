using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ADImportServiceLib
{
	/// <summary>
	/// Static state is shared by every Logging instance, so one SetTraceLevel or SetLogFileName
	/// call changes the output of all loggers in the process.
	/// </summary>
	public class Logging
    {
		/// <summary>
		/// Logging level
		/// </summary>
		private static TraceLevel _loggingLevel;
		/// <summary>
		/// Log file listener
		/// </summary>
		private static BufferedTextWriterTraceListener _listener;

		/// <summary>
		/// Sets the trace level for the service.
		/// </summary>
		/// <param name="level">The trace level. Valid values are Off, Error, Warning, Info, and Verbose.</param>
		public static void SetTraceLevel(TraceLevel level)
		{
			// Until this is called the level stays at its default of Off, so every leveled method
			// writes nothing.
			_loggingLevel = level;
		}

		/// <summary>
		/// Constructor
		/// setup the default log listener
		/// </summary>
		static Logging()
		{
			// A type initializer that throws would make every later use of Logging fail, so a
			// setup failure is written to the remaining trace listeners instead.
			try
			{
				SetLogFileName("Adimport.log");
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Failed to initialize logging. " + ex);
			}
		}

		/// <summary>
		/// Sets the file name for the current log file.
		/// </summary>
		/// <param name="fileName"></param>
		public static void SetLogFileName(string fileName)
		{
			// The name is always placed under the common application data folder; a name with a
			// subfolder puts the log there, and the directory is created below.
			string logDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\SolarWinds\" + fileName;
			// The concatenation above is never empty, so this check always passes.
			if (!string.IsNullOrEmpty(logDir))
			{
				logDir = Environment.ExpandEnvironmentVariables(logDir);
				string path = Path.GetDirectoryName(logDir);
				if (!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}
				// The old listener is closed, writing what it holds, and removed before the new one
				// is added so that no line is written to two files.
				if (_listener != null)
				{
				    _listener.Close();
				    Trace.Listeners.Remove(_listener);
				}
			    _listener = new BufferedTextWriterTraceListener(logDir);
				Trace.Listeners.Add(_listener);
			}
		}

		/// <summary>
		/// Flush the log file to disk
		/// </summary>
		public static void Flush()
		{
			// Flushes every trace listener, not just the log file listener.
			if (Trace.Listeners == null)
				return;
			foreach (TraceListener l in Trace.Listeners)
			{
				l.Flush();
			}
		}

		/// <summary>
		/// Create a trace entry of trace level info with a format string and args
		/// </summary>
		/// <param name="format">the format string</param>
		/// <param name="args">the args for the format string</param>
		[Conditional("TRACE")]
		public void Info(string context, string format, params object[] args)
		{
			try
			{
			    // With no args the format string is written as it is, so literal braces in a plain
			    // message don't break it; a null args array throws and the entry is dropped.
			    if (args.Length > 0)
					Info(context, (object)string.Format(CultureInfo.InvariantCulture, format, args));
				else
					Info(context, (object)format);
			}
			catch
			{
				// no need to kill the app b/c the format string or args are bad 
			}
		}

		/// <summary>
		/// Create a trace entry of trace level error with a format string and args
		/// </summary>
		/// <param name="format">the format string</param>
		/// <param name="args">the args for the format string</param>
		[Conditional("TRACE")]
		public void Error(string context, string format, params object[] args)
		{
			try
			{
				if (args.Length > 0)
					Error(context, (object)string.Format(CultureInfo.InvariantCulture, format, args));
				else
					Error(context, (object)format);
			}
			catch
			{
				// no need to kill the app b/c the format string or args are bad 
			}
		}

		/// <summary>
		/// Create a trace entry of trace level warning with a format string and args
		/// </summary>
		/// <param name="format">the format string</param>
		/// <param name="args">the args for the format string</param>
		[Conditional("TRACE")]
		public void Warning(string context, string format, params object[] args)
		{
			try
			{
				if (args.Length > 0)
					Warning(context, (object)string.Format(CultureInfo.InvariantCulture, format, args));
				else
					Warning(context, (object)format);
			}
			catch
			{
				// no need to kill the app b/c the format string or args are bad 
			}
		}

		/// <summary>
		/// Create a trace entry of trace level debug with a format string and args
		/// </summary>
		/// <param name="format">the format string</param>
		/// <param name="args">the args for the format string</param>
		[Conditional("TRACE")]
		public void Debug(string context, string format, params object[] args)
		{
			try
			{
				if (args.Length > 0)
					Debug(context, (object)string.Format(CultureInfo.InvariantCulture, format, args));
				else
					Debug(context, (object)format);
			}
			catch
			{
				// no need to kill the app b/c the format string or args are bad 
			}
		}

		/// <summary>
		/// Create a trace entry with a trace level of info using an object.
		/// </summary>
		/// <param name="message">the object containing the message to display</param>
		[Conditional("TRACE")]
		public void Info(string context, object message)
		{
            var msg = message == null ? string.Empty : message.ToString();
			
            // TraceLevel rises from Off to Verbose, so a level lets through its own entries and
            // every more severe one.
            if (_loggingLevel >= TraceLevel.Info)
				Write(TraceLevel.Info, context, msg);
		}

		/// <summary>
		/// Create a trace entry with a trace level of error using an object.
		/// </summary>
		/// <param name="message">the object containing the message to display</param>
		[Conditional("TRACE")]
		public void Error(string context, object message)
		{
			var msg = message == null ? string.Empty : message.ToString();
			if (_loggingLevel >= TraceLevel.Error)
				Write(TraceLevel.Error, context, msg);
		}

		/// <summary>
		/// Create a trace entry with a trace level of warning using an object.
		/// </summary>
		/// <param name="message">the object containing the message to display</param>
		[Conditional("TRACE")]
		public void Warning(string context, object message)
		{
			var msg = message == null ? string.Empty : message.ToString();
			if (_loggingLevel >= TraceLevel.Warning)
				Write(TraceLevel.Warning, context, msg);
		}

		/// <summary>
		/// Create a trace entry with a trace level of verbose using an object.
		/// </summary>
		/// <param name="message">the object containing the message to display</param>
		[Conditional("TRACE")]
		public void Debug(string context, object message)
		{
			var msg = message == null ? string.Empty : message.ToString();
			if (_loggingLevel >= TraceLevel.Verbose)
				Write(TraceLevel.Verbose, context, msg);
		}

		/// <summary>
		/// Write the trace entry to the log file
		/// with the level and class context info added.
		/// </summary>
		/// <param name="level">the trace level</param>
		/// <param name="message">the trace message</param>
		private void Write(TraceLevel level, string context, string message)
		{
			// Each label is five characters wide, so the columns after it line up.
			string levelStr;
			switch (level)
			{
				case TraceLevel.Error:
					levelStr = "ERROR";
					break;
				case TraceLevel.Warning:
					levelStr = "WARN ";
					break;
				case TraceLevel.Info:
					levelStr = "INFO ";
					break;
				case TraceLevel.Verbose:
					levelStr = "DEBUG";
					break;
				default:
					levelStr = "     ";
					break;
			}

			// The thread id is padded to at least two digits, for example thread 7 shows as [07]
			// and thread 123 as [123]; the timestamp uses local time in invariant format.
			string msg = string.Format(CultureInfo.InvariantCulture, "{0} [{1,2:0#}] {2} {3} {4}",
				DateTime.Now, System.Threading.Thread.CurrentThread.ManagedThreadId, levelStr, context, message);
			
			Trace.WriteLine(msg);
		}
	}
}
