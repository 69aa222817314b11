/*
 * Routes application log text to up to two files and an optional on-screen sink. The sink is an
 * IOutLog set by Initialize and reached through AppendLine and Show. A main log file is opened by
 * OPEN_LOG and read through c_logStream. A trace file is opened by OPEN_TRACE or OPEN_WORK and
 * read through c_traceStream. The LOG, LOG_TIME and TRACE methods pass the target stream to
 * writeToFile, which also decides screen output from the LOG_TYPE. Errors inside the logger itself
 * are not rethrown: they are reported through processOwnException or an inline catch, and
 * processOwnException also keeps the message in LastError.
 */
using BRIVANIX;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;


namespace SyraRa
{
	/// <summary>
	/// Outputs logging to a textbox, or if the log file is open, to the filestream
	/// </summary>
	[SupportedOSPlatform("windows")]
	public static class OutputLog
	{

		/// <summary>
		/// LOG and LOG_TIME compare these values as integers against INFO, so the numbers, not the
		/// declaration order, decide what reaches the screen; 2 is unused and DEBUG is numbered
		/// below DETAIL.
		/// </summary>
		public enum LOG_TYPE
		{
			TEST = 0,
			LOG = 1,
			INFO = 3,
			WARNING = 4,
			ERROR = 5,
			CRITICAL = 6,
			FATAL_ERROR = 7,
			RESULT_FILE_ONLY = 8,
			APPEND = 9,
			DETAIL = 11,
			DEBUG = 10
		}

		/// <summary>
		/// Null while no log file is open; LOG, LOG_TIME and LOG_CONTEXT then write to the screen
		/// only.
		/// </summary>
		private static StreamWriter c_logStream = null;

		/// <summary>
		/// Empty exactly when no log is open: openLogOrTrace sets it only after the writer exists,
		/// and its catch and CLOSE_LOG reset it.
		/// </summary>
		private static string c_logPath = "";

		private static bool c_mute = false;

		private static bool c_allowMessageBox = false;

		/// <summary>
		/// Only DEBUG messages are gated by this flag; they are dropped before any output while it
		/// is false.
		/// </summary>
		private static bool c_debugging = false;


		/// <summary>
		/// Cleared at the start of most operations and filled only by processOwnException, so it
		/// holds the latest internal failure of the current call.
		/// </summary>
		private static string c_lastError = "";

		private static StreamWriter c_traceStream = null;

		private static string c_tracePath = "";

		/// <summary>
		/// A single saved slot, so OPEN_WORK can be undone by CLOSE_WORK only one level deep; a
		/// second OPEN_WORK overwrites what the first one saved.
		/// </summary>
		private static StreamWriter c_savedTraceStream = null;

		private static string c_savedTracePath = "";

		public static bool Mute { get => c_mute; set => c_mute = value; }

		public static bool AllowMessageBox { get => c_allowMessageBox; set => c_allowMessageBox = value; }

		public static string? LogDirectoryPath => c_logFileDir;

		public static string? LogFileName => c_logPath;

		public static string? LastError => c_lastError;

		/// <summary>
		/// Default folder used by OPEN_TRACE, DUMP_TEXT, DUMP_JSON and OPEN_LOG when no directory
		/// is passed.
		/// </summary>
		private static string c_logFileDir = @"c:\Temp";

		private static IOutLog? c_textBoxOutput = null;

		/// <summary>
		/// Until this is called, every screen notification in the class is skipped and only file
		/// output happens.
		/// </summary>
		public static void Initialize(IOutLog textBoxOutput)
		{
			c_textBoxOutput = textBoxOutput;
		}

		/// <summary>
		/// Does nothing when Initialize has not supplied a sink.
		/// </summary>
		public static void SET_TEXTBOX(object textBox)
		{
			if (c_textBoxOutput == null) return;
			c_textBoxOutput.SetTextBox(textBox);
		}

		public static void SET_DEBUGGING(bool debugging)
		{
			c_debugging = debugging;
		}

		public static void SetLogDirectoryPath(string logFileDir)
		{
			c_logFileDir = logFileDir;
		}

		/// <summary>
		/// Opens a file to capture (work) output for debugging
		/// </summary>
		/// <param name="destPath"></param>
		/// <returns></returns>
		public static bool OPEN_WORK(string destPath, bool mute = false)
		{
			try
			{
				// CreateText creates or overwrites the file at exactly destPath; the file name
				// gets no unique suffix here.
				FileInfo t = new FileInfo(destPath);
				StreamWriter writer = t.CreateText();
				// The current trace target is saved before it is replaced, so CLOSE_WORK can close
				// the work file and put the previous trace stream back.
				c_savedTraceStream = c_traceStream;
				c_savedTracePath = c_tracePath;
				c_tracePath = destPath;
				c_traceStream = writer;
				if (c_textBoxOutput != null && !mute) c_textBoxOutput.Show("Output file opened: " + destPath, null, 0);
				return true;
			}
			catch (Exception ex)
			{
				processOwnException(ex, destPath, "Could not create the work file!");
				return false;
			}
		}

		/// <summary>
		/// Opens a file to capture (debug) output for debugging
		/// </summary>
		/// <param name="tracefilePrefix"></param>
		/// <returns></returns>
		public static bool OPEN_TRACE(string tracefilePrefix)
		{
			// Always uses the default directory and the trace branch of openLogOrTrace, so the
			// stream goes to TRACE rather than LOG.
			return openLogOrTrace(tracefilePrefix, new DirectoryInfo(c_logFileDir), true);
		}

		/// <summary>
		/// Dump the text to a new file
		/// </summary>
		/// <param name="filePrefix"></param>
		/// <param name="toDump"></param>
		/// <returns></returns>
		public static bool DUMP_TEXT(string filePrefix, string toDump)
		{
			c_lastError = "";
			// Exceptions thrown while creating the file occur outside the try, so they reach the
			// caller instead of processOwnException.
			FileInfo fi = new FileInfo(GetDestinationPath(new DirectoryInfo(c_logFileDir), filePrefix));
			StreamWriter sw = fi.CreateText(); // creates the file and a textwriter

			using (sw)
			{
				try
				{
					sw.WriteLine(toDump);
					sw.Flush();
					sw.Close();
					return true;
				}
				catch (Exception e)
				{
					processOwnException(e, c_logPath, "Could not DUMP");
					return false;
				}
			} // "using" for StreamWriter sw

		}

		/// <summary>
		/// Dumps the object to a json output file.
		/// </summary>
		/// <param name="filePrefix"></param>
		/// <param name="toJSON"></param>
		/// <returns></returns>
		public static bool DUMP_JSON(string filePrefix, object toJSON)
		{
			c_lastError = "";
			FileStream fs = new FileStream(GetDestinationPath(new DirectoryInfo(c_logFileDir), filePrefix), FileMode.OpenOrCreate);

			using (fs)
			{
				try
				{
					// Serializes by the object's runtime type, so data-contract attributes on the
					// actual subclass apply.
					DataContractJsonSerializer serJson = new DataContractJsonSerializer(toJSON.GetType());
					serJson.WriteObject(fs, toJSON);

					fs.Flush();
					fs.Close();
					return true;
				}
				catch (Exception e)
				{
					processOwnException(e, c_logPath, "Could not DUMP");
					return false;
				}
			} // "using" for FileStream fs
		}

		/// <summary>
		/// Opens the log file in the specified directory
		/// </summary>
		/// <param name="logfilePrefix"></param>
		/// <param name="logDir"></param>
		/// <returns></returns>
		public static bool OPEN_LOG(string logfilePrefix, DirectoryInfo logDir)
		{
			return openLogOrTrace(logfilePrefix, logDir);
		}

		/// <summary>
		/// Opens a new log file in the given directory, or in the default one
		/// </summary>
		/// <param name="logfilePrefix"></param>
		/// <param name="logFileDir"></param>
		/// <param name="firstOutput"></param>
		/// <returns></returns>
		public static bool OPEN_LOG(string logfilePrefix, string? logFileDir = null, string? firstOutput = null)
		{
			c_lastError = "";

			DirectoryInfo? logDir;
			try
			{
				// The DirectoryInfo constructor can throw for an invalid path, which is why it
				// sits in its own try.
				if (logFileDir == null)
				{
					logDir = new DirectoryInfo(c_logFileDir);
				}
				else
				{
					logDir = new DirectoryInfo(logFileDir);
				}

			}
			catch (Exception ex)
			{
				processOwnException(ex, c_logPath, "Could not create the log file!");
				return false;
			}


			bool result = openLogOrTrace(logfilePrefix, logDir);

			// The first line is written as INFO, which is not above INFO, so it goes to the file
			// and not to the screen.
			if (result && firstOutput != null) LOG(firstOutput, LOG_TYPE.INFO);

			return result;
		}

		public static string GetDestinationPath(DirectoryInfo logDir, string filePrefix)
		{
			//Make unique name for file
			string countId = (DateTime.Now.ToFileTime() - new DateTime(2014, 4, 8, 0, 0, 0, 0).ToFileTime()) / 100000L + "";

			return Path.Combine(logDir.FullName, filePrefix + countId + ".txt");
		}

		private static bool openLogOrTrace(string filePrefix, DirectoryInfo logDir, bool trace = false)
		{
			c_lastError = "";

			try
			{
				string file = GetDestinationPath(logDir, filePrefix);
				FileInfo fi = new FileInfo(file); // doesn't create the file
				StreamWriter sw = fi.CreateText(); // creates the file and a textwriter

				if (trace)
				{
					c_tracePath = file;
					c_traceStream = sw;
					// Only the trace branch announces itself through Show; the log branch below
					// instead writes a header line to both the file and the screen.
					if (c_textBoxOutput != null) c_textBoxOutput.Show("Output file opened: " + file, null, 0);
				}
				else
				{
					c_logPath = file; // done after the writer has been created so c_logPath != "" marks file ready for use
					c_logStream = sw;

					String line = "Log open " + DateTime.Now.ToLongTimeString() + "  >>" + file;
					c_logStream.WriteLine(line);
					if (c_textBoxOutput != null) c_textBoxOutput.AppendLine(line);
				}

				return true;
			}
			catch (Exception e)
			{
				// The catch clears the log fields when opening a log, so a failed log open leaves no
				// log file active.
				processOwnException(e, c_logPath, "Could not create the log file!");
				if (!trace)
				{
					c_logStream = null;
					c_logPath = "";
				}
				return false;
			}
		}

		/// <summary>
		/// Output the text to the output log
		/// </summary>
		/// <param name="toLog"></param>
		/// <returns></returns>
		public static void LOG(string toLog, LOG_TYPE type = LOG_TYPE.ERROR)
		{
			// DEBUG messages are discarded entirely unless SET_DEBUGGING(true) was called.
			if (type == LOG_TYPE.DEBUG && !c_debugging) return;

			// Types above INFO (3) also go to the screen, which includes WARNING through DETAIL;
			// TEST, LOG and INFO go to the file only.
			writeToFile((int)type > (int)LOG_TYPE.INFO, c_logStream, toLog);
		}

		public static void LOG_TIME(string toLog, LOG_TYPE type = LOG_TYPE.ERROR)
		{
			if (type == LOG_TYPE.DEBUG && !c_debugging) return;

			// The timestamp uses DateTime.ToString with the current culture, so its format varies
			// by machine setting.
			writeToFile((int)type > (int)LOG_TYPE.INFO, c_logStream, DateTime.Now.ToString() + ": " + toLog);
		}

		public static void LOG_NOTIFY(string toLog, LOG_TYPE type = LOG_TYPE.ERROR, object? owner = null)
		{
			if (type == LOG_TYPE.DEBUG && !c_debugging) return;

			// LOG applies its own screen rule, so a type above INFO is shown both as an appended
			// line and in the Show call below.
			OutputLog.LOG(toLog, type);

			if (c_textBoxOutput != null)
			{
				c_textBoxOutput.Show(toLog, owner, getSeverity(type));
			}
		}

		/// <summary>
		/// Maps a LOG_TYPE to the Show severity argument: 0 for LOG, INFO and DEBUG, and 1 for
		/// every other type, TEST included.
		/// </summary>
		private static int getSeverity(LOG_TYPE type)
		{
			switch (type)
			{
				case LOG_TYPE.LOG:
				case LOG_TYPE.INFO:
				case LOG_TYPE.DEBUG:
					return 0;
				default:
					return 1;
			}
		}

		public static void LOG_CONTEXT(string context, List<string> toLog, LOG_TYPE type = LOG_TYPE.ERROR)
		{
			if (type == LOG_TYPE.DEBUG && !c_debugging) return;

			c_lastError = "";

			try
			{
				if (c_logStream != null && c_logStream.BaseStream != null)
				{
					// In the file, the context is the head line and each entry is indented with "
					// >>   ".
					c_logStream.WriteLine(context);
					foreach (string toLogLine in toLog)
					{
						c_logStream.WriteLine("  >>   " + toLogLine);
					}
				}

				// On screen the entries are appended without the indent, and only for types above
				// INFO.
				if ((int)type > (int)LOG_TYPE.INFO && c_textBoxOutput != null)
				{

					c_textBoxOutput.AppendLine(context);
					foreach (string toLogLine in toLog)
					{
						c_textBoxOutput.AppendLine(toLogLine);
					}
				}

			}
			catch (Exception ex)
			{
				String msg = ">>INTERNAL LOGGING ERROR:  \r\n " + ex.Message;
				if (ex.InnerException != null)
				{
					msg += " >> " + ex.InnerException.Message;
				}

				if (c_textBoxOutput != null) c_textBoxOutput.Show(msg, "Cannot write to the logfile!", null, 1);
			}
		}

		/// <summary>
		/// Output to the trace file, if it is open
		/// </summary>
		/// <param name="toTrace"></param>
		/// <returns></returns>
		public static void TRACE(string toTrace)
		{
			// Passes false, so trace text never reaches the screen, and nothing is written when no
			// trace or work file is open.
			writeToFile(false, c_traceStream, toTrace);
		}

		public static void SaveSettings(string path, Dictionary<string, ApplicationSettingsBase> settingGroups)
		{
			try
			{
				// The work file becomes the trace target, so saveSettingsGroup writes through
				// TRACE into it; mute suppresses the "opened" notice.
				if (!OutputLog.OPEN_WORK(path, true))
				{
					c_textBoxOutput.Show("Unable to open " + path, "Cannot save settings", null, 0);
					return;
				}

				foreach (var kvp in settingGroups)
				{
					saveSettingsGroup(kvp.Value, kvp.Key);
				}
			}
			catch (Exception ex)
			{
				OutputLog.PROCESS_EXCEPTION_NOTIFY("Error while saving settings", ex);
			}
			finally
			{
				// This runs on the early return as well, so the trace target is always put back
				// after this method.
				OutputLog.CLOSE_WORK();
				OutputLog.LOG("Setting written to: " + path, LOG_TYPE.ERROR);
			}
		}

		/// <summary>
		/// Writes one header line "&gt;group" followed by one line per writable, non-indexed
		/// property except SettingsKey, as "name ; type ; json"; for example, an int Width of 300
		/// gives "Width ; System.Int32 ; 300".
		/// </summary>
		private static void saveSettingsGroup(ApplicationSettingsBase currentSettings, string groupName)
		{

			OutputLog.TRACE(">" + groupName);

			foreach (var prop in getProperties(currentSettings)
				.Where(p => (p.GetIndexParameters().Length == 0) && p.CanWrite))
			{
				if (prop.Name.Equals("SettingsKey") == false)
				{
					// initial separator
					string output = "";

					Type prType = prop.PropertyType;
					string name = prop.Name;
					output = name + " ; " + prType.ToString() + " ; ";


					var propValue = prop.GetValue(currentSettings, null);


					if (name.Equals("SettingsKey") == false)
					{
						// System.Text.Json serializes the boxed value by its runtime type, so
						// strings come out quoted and null comes out as null.
						string jsonString = System.Text.Json.JsonSerializer.Serialize(propValue);
						output += jsonString;
					}
					else
					{
						output += '?';
					}

					OutputLog.TRACE(output);
				}
			}
		}
		private static PropertyInfo[] getProperties(object obj)
		{
			return obj.GetType().GetProperties();
		}
		private static void writeToFile(bool showOnScreen, StreamWriter? logStream, string toLog, string? context = null)
		{
			c_lastError = "";

			try
			{
				// Screen output happens before the stream check, so it still occurs when no file
				// is open.
				if (showOnScreen && c_textBoxOutput != null)
				{
					c_textBoxOutput.AppendLine(toLog);
				}

				if (logStream == null || logStream.BaseStream == null) return; // no where to write to

				if (context != null)
				{
					logStream.WriteLine(context);
				}

				// Only "\r\n" is used as the separator, so text with bare "\n" breaks is written
				// as one unsplit line; "a\r\nb" becomes "a" and "  >>   b".
				if (toLog.Contains('\n'))
				{
					string[] lines = toLog.Split(new string[] { "\r\n" }, StringSplitOptions.None);

					logStream.WriteLine(lines[0]);
					for (int i = 1; i < lines.Length; i++)
					{
						logStream.WriteLine("  >>   " + lines[i]);
					}

				} // multiline string
				else
				{
					logStream.WriteLine(toLog);
				}
			}
			catch (Exception ex)
			{
				String msg = "#INTERNAL LOGGING ERROR:  \r\n " + ex.Message;
				if (ex.InnerException != null)
				{
					msg += " >> " + ex.InnerException.Message;
				}

				if (c_textBoxOutput != null) c_textBoxOutput.Show(msg, "Cannot write to the logfile!", null, 1);
			}
		}

		/// <summary>
		/// The message parameter is put in front of the error text on screen, while LastError keeps
		/// only the error text.
		/// </summary>
		private static void processOwnException(Exception ex, string message, string title = "INTERNAL ERROR")
		{
			String msg = "#INTERNAL LOGGING ERROR:  \r\n " + ex.Message;
			if (ex.InnerException != null)
			{
				msg += " >> " + ex.InnerException.Message;
			}

			c_lastError = msg;

			if (c_textBoxOutput != null) c_textBoxOutput.Show(message + " " + msg, title, null, 1);
		}

		/// <summary>
		/// Creates an exception entry in the log and alerts
		/// </summary>
		/// <param name="context"></param>
		/// <param name="ex"></param>
		public static string? PROCESS_EXCEPTION(string context, Exception ex, bool addTime = false)
		{
			String exceptionText = " EXCEPTION: " + ex.Message;
			if (ex.InnerException != null)
			{
				exceptionText += " -> " + ex.InnerException.Message;
			}

			// With no type given this is logged as ERROR, so the context, the exception line and
			// every frame line also reach the screen.
			OutputLog.LOG((addTime ? "-- " + DateTime.Now.ToString() + context : context));

			String gap = ">>   ";
			OutputLog.LOG(gap + exceptionText, LOG_TYPE.ERROR);
			StackTrace stacktrace = new StackTrace(ex, true);

			for (int i = 0; i < stacktrace.FrameCount; i++)
			{
				StackFrame frame = stacktrace.GetFrame(i);
				OutputLog.LOG(gap + string.Format(" Method: {0} File: {1} at: {2}", frame.GetMethod(), frame.GetFileName(), frame.GetFileLineNumber()));

				// Each deeper frame is indented two more spaces, so the frame lines form a
				// staircase from the throwing frame outward.
				gap += "  ";
			}

			// The returned text holds only the messages and not the stack frames.
			return exceptionText;
		}

		/// <summary>
		/// For printing to an async context,
		/// </summary>
		/// <param name="context"></param>
		/// <param name="ex"></param>
		/// <returns></returns>
		public static void LOG_NET_STATUS(string context, AsyncStatus status)
		{
			LOG((DateTime.Now.ToString() + "  " + context + " FAILED "), LOG_TYPE.ERROR);

			if (!String.IsNullOrWhiteSpace(status.Response))
				LOG("     Response: " + (status.Response.Length < 55 ? status.Response : status.Response.Substring(0, 50) + "..."), LOG_TYPE.ERROR);

			if (status.StatusCode != HttpStatusCode.Unused)
				LOG("     HTTP status: " + status.StatusCode.ToString(), LOG_TYPE.ERROR);

			if (!String.IsNullOrWhiteSpace(status.Error))
				LOG("     Error: " + status.Error, LOG_TYPE.ERROR);

			if (!String.IsNullOrWhiteSpace(status.Exception))
				LOG("     Exception: " + status.Exception, LOG_TYPE.ERROR);
		}

		public static void LOG_NET_STATUS_NOTIFY(string context, AsyncStatus status, LOG_TYPE type = LOG_TYPE.ERROR, object? owner = null)
		{
			LOG_NET_STATUS(context, status);

			// A CRITICAL status is shown even when message boxes are disabled. Other levels need
			// AllowMessageBox.
			if (c_textBoxOutput != null && (type == LOG_TYPE.CRITICAL || c_allowMessageBox))
				c_textBoxOutput.Show(context, "Notification", owner, 0);
		}

		/// <summary>
		/// Asks the user; with message boxes disabled, the most cautious answer is returned
		/// without asking: Cancel where offered, else No, else OK.
		/// </summary>
		public static DialogResult PROMPT(string message, MessageBoxButtons buttons, string? caption = null, Form? parent = null)
		{
			if (!c_allowMessageBox)
			{
				if (buttons == MessageBoxButtons.OKCancel || buttons == MessageBoxButtons.YesNoCancel || buttons == MessageBoxButtons.RetryCancel)
					return DialogResult.Cancel;
				else if (buttons == MessageBoxButtons.YesNo)
					return DialogResult.No;
				return DialogResult.OK;
			}

			string head = caption == null ? "SoaScape" : caption;
			Form? ownerForm = parent ?? Form.ActiveForm;
			if (ownerForm == null)
				return MessageBox.Show(message, head, buttons, MessageBoxIcon.Information);

			return MessageBox.Show(ownerForm, message, head, buttons, MessageBoxIcon.Question);
		}

		/// <summary>
		/// Builds the same message and indented stack listing as PROCESS_EXCEPTION, but returns it
		/// as a string and writes nothing to the log.
		/// </summary>
		public static string ASYNC_EXCEPTION_VERBOSE(string context, Exception ex)
		{
			StringBuilder sb = new StringBuilder();

			sb.Append(DateTime.Now.ToString() + "  " + context + " EXCEPTION: " + ex.Message);
			if (ex.InnerException != null)
			{
				sb.AppendLine(" -> " + ex.InnerException.Message);
			}

			string gap = ">>   ";

			StackTrace stacktrace = new StackTrace(ex, true);

			for (int i = 0; i < stacktrace.FrameCount; i++)
			{
				StackFrame frame = stacktrace.GetFrame(i);
				sb.AppendLine(gap + string.Format(" Method: {0} File: {1} at: {2}", frame.GetMethod(), frame.GetFileName(), frame.GetFileLineNumber()));

				gap += "  ";
			}

			return sb.ToString();
		}

		public static string? PROCESS_NET_EXCEPTION(string context, Exception ex)
		{
			// Anything other than a WebException that has an HttpWebResponse falls back to
			// PROCESS_EXCEPTION with a timestamp, including its stack listing.
			if (ex.GetType() != typeof(WebException) && !ex.GetType().IsSubclassOf(typeof(WebException)))
			{
				return PROCESS_EXCEPTION(context, ex, true);
			}

			WebException? webEx = ex as WebException;

			if (webEx == null)
			{
				return PROCESS_EXCEPTION(context, ex, true);
			}

			if (webEx.Response == null)
			{
				return PROCESS_EXCEPTION(context, ex, true);
			}

			HttpWebResponse? rsp = webEx.Response as HttpWebResponse;
			if (rsp == null)
			{
				return PROCESS_EXCEPTION(context, ex, true);
			}

			// The HTTP path logs the status code and description in place of a stack trace.
			String exceptionText = " EXCEPTION: " + ex.GetType().Name + " HTTP status: " + rsp.StatusCode.ToString() + " Description: " + rsp.StatusDescription +
				"\r\n    " + ex.Message;

			if (ex.InnerException != null)
			{
				exceptionText += " -> " + ex.InnerException.Message;
			}

			OutputLog.LOG("-- " + DateTime.Now.ToString() + context, LOG_TYPE.ERROR);
			OutputLog.LOG(exceptionText);

			return exceptionText;

		}

		public static string? PROCESS_EXCEPTION_NOTIFY(string context, Exception ex)
		{
			string? exceptionText = PROCESS_EXCEPTION(context, ex);

			// Shown with severity 1, the same as an error level in getSeverity.
			if (c_textBoxOutput != null)
				c_textBoxOutput.Show(exceptionText, null, 1);

			return exceptionText;

		}

		public static void CLOSE_LOG()
		{
			// The fields are reset whether or not a stream was open, so calling this twice is
			// harmless and leaves LogFileName empty.
			if (c_logStream != null && c_logStream.BaseStream != null)
			{
				c_logStream.Flush();
				c_logStream.Close();
			}

			c_logStream = null;
			c_logPath = "";
			if (c_textBoxOutput != null) c_textBoxOutput.AppendLine("Log closed");
		}

		/// <summary>
		/// Closes the work file opened by OPEN_WORK and makes the saved trace stream current again,
		/// clearing the saved slot.
		/// </summary>
		public static void CLOSE_WORK()
		{
			CLOSE_TRACE();
			c_traceStream = c_savedTraceStream;
			c_tracePath = c_savedTracePath;
			c_savedTraceStream = null;
			c_savedTracePath = "";
		}

		public static void CLOSE_TRACE()
		{
			// Flush and Close run only while a stream is set; the fields are reset either way.
			if (c_traceStream != null && c_traceStream.BaseStream != null)
			{
				c_traceStream.Flush();
				c_traceStream.Close();
			}

			c_traceStream = null;
			c_tracePath = "";
		}


	} // class
} // namespace
