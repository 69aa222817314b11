/*
 * Keeps one process-wide log file, one trace file and an optional on-screen TextBox in static
 * fields, and routes messages to them, with optional message boxes. Log calls go through
 * writeToFile or LOG_CONTEXT, which write to the log StreamWriter and, for severities above INFO,
 * also append to the TextBox, running the append on the owning form's thread when needed. TRACE
 * writes only to the trace stream, which OPEN_WORK replaces with a work file until CLOSE_WORK
 * restores it; SaveSettings uses that pair. Files are named from a prefix plus a time key and are
 * created through openLogOrTrace, and CLOSE_LOG or CLOSE_TRACE must be called to flush buffered
 * text. Most failures of its own file operations are caught and recorded in LastError.
 */
using System;
using System.Net;
using System.Text;
using System.Linq;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Text.Json;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;

using System.Runtime.Versioning;

namespace SelroRel
{
    /// <summary>
    /// This class creates a text file and appends it with log lines adding the current timestamp.
    /// If a TextBox object is supplied, it will we continuously updated with its content
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class OutputLog
    {

        /// <summary>
        /// Severity order matters: LOG and its siblings show a message on screen only when its
        /// numeric value is above INFO (3). So WARNING through FATAL_ERROR, and DEBUG, are shown,
        /// while TEST, LOG and INFO go only to the file. DEBUG messages are dropped entirely unless
        /// SET_DEBUGGING(true) was called.
        /// </summary>
        public enum LOG_TYPE { TEST=0, LOG=1, INFO = 3, WARNING = 4, ERROR = 5, CRITICAL = 6, FATAL_ERROR = 7, DEBUG = 10 };

        /// <summary>
        /// Current log writer. It is null when no log is open or the last open failed, and log
        /// writes then skip the file silently. Output is buffered until CLOSE_LOG flushes it.
        /// </summary>
        private static StreamWriter c_logStream = null;
        private static string c_logPath = "";

        /// <summary>
        /// Both are set together by SET_TEXTBOX; the form is needed to invoke appends that come
        /// from other threads.
        /// </summary>
        private static TextBox c_textBox = null;
        private static Form c_owningForm = null;

        private static bool c_mute = false;
        /// <summary>
        /// Gates most message boxes here; when false, PROMPT and PROMPT_WARNING return default
        /// answers without showing anything.
        /// </summary>
        private static bool c_allowMessageBox = false;
        private static bool c_debugging = false;

        /// <summary>
        /// Set only by processOwnException, and cleared at the start of opens, dumps and every
        /// writeToFile call, so it shows a failure only until the next log write.
        /// </summary>
        private static string c_lastError = "";

        /// <summary>
        /// Target of TRACE: either a trace file from OPEN_TRACE or a work file from OPEN_WORK.
        /// </summary>
        private static StreamWriter c_traceStream = null;
        private static string c_tracePath = "";
        /// <summary>
        /// Hold the trace displaced by OPEN_WORK. Only one level is kept, so a second OPEN_WORK
        /// before CLOSE_WORK saves the first work stream here instead.
        /// </summary>
        private static StreamWriter c_savedTraceStream = null;
        private static string c_savedTracePath = "";

        /// <summary>
        /// Default folder for OPEN_TRACE, DUMP_TEXT, DUMP_JSON and OPEN_LOG when no folder is
        /// given; SetLogDirectoryPath replaces it.
        /// </summary>
        private static string c_logFileDir = @"c:\Temp";

        public static bool Mute { get => c_mute; set => c_mute = value; }
        
        public static bool AllowMessageBox { get => c_allowMessageBox; set => c_allowMessageBox = value; }
        
        public static string LogDirectoryPath => c_logFileDir; 

        public static string LogFileName { get => c_logPath; }
        
        public static TextBox TextBox { get => c_textBox; }
        public static string LastError { get => c_lastError; }

        /// <summary>
        /// A TextBox is accepted only if its top-level control is a Form, because appends from
        /// other threads invoke through that form. A null box, or one not yet placed on a form,
        /// leaves the previous pair unchanged.
        /// </summary>
        public static void SET_TEXTBOX(TextBox textBox)
        {
            if (textBox == null)
                return;

            Control top = textBox.TopLevelControl;
            if (top != null && top.GetType().IsAssignableTo(typeof(Form)))
            {
                c_owningForm = (Form)top;
                c_textBox = textBox;
            }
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
        /// Opens a log in the given folder instead of the default one; see openLogOrTrace.
        /// </summary>
        public static bool OPEN_LOG(string logfilePrefix, DirectoryInfo logDir)
        {
            return openLogOrTrace(logfilePrefix, logDir, false);
        }

        /// <summary>
        /// Creates or overwrites the file at exactly destPath, without the time-stamped naming, and
        /// makes it the TRACE target. The mute flag suppresses only the confirmation box. If the
        /// create fails, the current trace stays in place and false is returned.
        /// </summary>
        public static bool OPEN_WORK(string destPath, bool mute = false)
        {
            try
            {
                FileInfo textFile = new FileInfo(destPath);
                StreamWriter traceStream = textFile.CreateText();

                // Opening work output keeps the open trace aside, so TRACE writes go to this file
                // until CLOSE_WORK puts the trace back.
                c_savedTraceStream = c_traceStream;
                c_savedTracePath = c_tracePath;
                c_tracePath = destPath;
                c_traceStream = traceStream;

                if (c_allowMessageBox && !mute)
                    MessageBox.Show("Output file opened: " + destPath);

                return true;
            }
            catch (Exception ex)
            {
                processOwnException(ex, destPath, "Could not create the work file!");
                return false;
            }
        }

        /// <summary>
        /// Opens a time-stamped trace file in the default folder; TRACE output goes nowhere until
        /// this or OPEN_WORK succeeds.
        /// </summary>
        public static bool OPEN_TRACE(string tracefilePrefix)
        {
            return openLogOrTrace(tracefilePrefix, new DirectoryInfo(c_logFileDir), true);
        }
        
        /// <summary>
        /// Writes the text to a new time-stamped file in the default folder and closes it at once.
        /// Exceptions from creating the file happen before the try block and reach the caller; only
        /// write failures are reported through LastError.
        /// </summary>
        public static bool DUMP_TEXT(string filePrefix, string toDump)
        {
            c_lastError = "";
            FileInfo textFile = new FileInfo(OutputLog.GetDestinationPath(new DirectoryInfo(c_logFileDir), filePrefix));
            StreamWriter textStream = textFile.CreateText();

            using (textStream)
            {
                try
                {
                    textStream.WriteLine(toDump);

                    textStream.Flush();
                    textStream.Close();

                    return true;
                }
                catch (Exception ex)
                {
                    processOwnException(ex, c_logPath, "Could not DUMP");
                    return false;
                }
            }
        }

        /// <summary>
        /// Serializes the object with DataContractJsonSerializer into a time-stamped file in the
        /// default folder. A null object, or a type the serializer rejects, fails inside the try
        /// and returns false with LastError set. Opening the file happens outside the try.
        /// </summary>
        public static bool DUMP_JSON(string filePrefix, Object toJSON)
        {
            c_lastError = "";
            FileStream textFile = new FileStream(OutputLog.GetDestinationPath(new DirectoryInfo(c_logFileDir), filePrefix), FileMode.OpenOrCreate);

            using (textFile)
            {
                try
                {
                    var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(toJSON.GetType());
                    serializer.WriteObject(textFile, toJSON);

                    textFile.Flush();
                    textFile.Close();

                    return true;
                }
                catch (Exception ex)
                {
                    processOwnException(ex, c_logPath, "Could not DUMP");
                    return false;
                }

            }
        }

        /// <summary>
        /// Opens a log in logFileDir, or in the default folder when it is null. An invalid folder
        /// string makes the DirectoryInfo constructor throw, which is reported and returns false.
        /// </summary>
        public static bool OPEN_LOG(string logfilePrefix, string? logFileDir = null)
        {
            c_lastError = "";
            DirectoryInfo logFolder;

            try
            {
                if (logFileDir == null)
                    logFolder = new DirectoryInfo(c_logFileDir);
                else
                    logFolder = new DirectoryInfo(logFileDir);
            }
            catch (Exception ex)
            {
                processOwnException(ex, c_logPath, "Could not create the log file!");
                return false;
            }

            return openLogOrTrace(logfilePrefix, logFolder);
        }

        //----------------------------
        public static string GetDestinationPath(DirectoryInfo logDir, string filePrefix)
        {
            // Builds prefix + key + ".txt", where the key counts 10 ms units since a fixed
            // reference moment: ToFileTime counts 100 ns ticks, so dividing by 100000 gives 10 ms.
            // Ten seconds after the reference the key is 100,000,000 / 100,000 = 1000. Two calls
            // with the same prefix and folder within one 10 ms unit give the same path, and
            // CreateText then overwrites the earlier file.
            long logKey = (DateTime.Now.ToFileTime() - (new DateTime(2014, 4, 8)).ToFileTime()) / 100000;
            string currentFile = filePrefix + logKey.ToString() + ".txt";

            return Path.Combine(logDir.FullName, currentFile);
        }

        //------------------
        private static bool openLogOrTrace(string filePrefix, DirectoryInfo logDir, bool trace = false)
        {
            // Shared by OPEN_LOG and OPEN_TRACE. The new file is created before any field changes,
            // so a failed trace open leaves the current trace in place.
            c_lastError = "";

            try
            {
                string filePath = GetDestinationPath(logDir, filePrefix);

                FileInfo textFile = new FileInfo(filePath);
                StreamWriter newStream = textFile.CreateText();

                if (trace)
                {
                    c_tracePath = filePath;
                    c_traceStream = newStream;

                    if (c_allowMessageBox)
                        MessageBox.Show("Output file opened: " + filePath);
                }

                else
                {
                    c_logPath = filePath;
                    c_logStream = newStream;

                    // The header goes to the file with the version details appended. The TextBox
                    // gets only the header, whatever the severity rules say.
                    string logStart = "Log open " + DateTime.Now.ToLongTimeString() + "  >>" + filePath;
                    c_logStream.WriteLine(logStart + " " + GetVersionStrings());

                    if (c_textBox != null)
                    {
                        appendToTextBox(logStart);
                        appendToTextBox(Environment.NewLine);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                processOwnException(ex, c_logPath, "Could not create the log file!");
                // After a failed log open, log writes are no-ops until a new log is opened
                // successfully, because writeToFile skips a null stream.
                if (!trace)
                {
                    c_logStream = null;
                    c_logPath = "";
                }
                return false;
            }
        }

        /// <summary>
        /// Reads the database-stored version, and the deployed version from an environment
        /// variable; if the variable is unset, it adds nothing to the text. Any exception is
        /// reported through processOwnException, and the string built so far is returned, possibly
        /// empty.
        /// </summary>
        public static string GetVersionStrings()
        {
            string html = "";
            try
            {
                string productVersion = Housekeeping.ProductVersionDB;

                html +=
                   "Database last saved with Reconciler version: " + productVersion;

                string deployedVersion = Environment.GetEnvironmentVariable("ClickOnce_CurrentVersion");      //v 1.0.0.0

                html += " using " + Application.ProductName + " version: " + deployedVersion;
            }
            catch (Exception ex)
            {
                processOwnException(ex, "Failed getting versions", "INTERNAL ERROR");
            }

            return html;
        }

        /// <summary>
        /// Callers check that c_textBox is set first. From a non-UI thread the append runs on the
        /// owning form's thread through Invoke, which blocks until it finishes; appendByDelegate
        /// skips a TextBox that was disposed in the meantime.
        /// </summary>
        private static void appendToTextBox(string text)
        {
            if (c_textBox.InvokeRequired)
                c_owningForm.Invoke(new Action(() => appendByDelegate(text)));
            else
                c_textBox.AppendText(text);
        }

        private static void appendByDelegate(string text)
        {
            if (!c_textBox.IsDisposed)
                c_textBox.AppendText(text);
        }

        /// <summary>
        /// Writes the text as it is, with no timestamp; because the default type is ERROR, calls
        /// without a type also appear on screen. Example: LOG("x", LOG_TYPE.INFO) writes only to
        /// the file, since 3 is not above 3.
        /// </summary>
        public static void LOG(string toLog, LOG_TYPE type = OutputLog.LOG_TYPE.ERROR)
        {
            if (type == LOG_TYPE.DEBUG && !c_debugging)
                return;

            writeToFile((int)type > (int)LOG_TYPE.INFO, c_logStream, toLog);
        }

        /// <summary>
        /// Same as LOG, but puts the local time in the current culture's default format, followed
        /// by ': ', in front of the text.
        /// </summary>
        public static void LOG_TIME(string toLog, LOG_TYPE type = OutputLog.LOG_TYPE.ERROR)
        {
            if (type == LOG_TYPE.DEBUG && !c_debugging)
                return;

            writeToFile((int)type > (int)LOG_TYPE.INFO, c_logStream, DateTime.Now.ToString() + ": " + toLog);
        }

        /// <summary>
        /// Logs first, then shows the text in a box whose icon comes from getProperIcon. The box
        /// depends only on AllowMessageBox, and an owner form makes it modal to that form.
        /// </summary>
        public static void LOG_NOTIFY(string toLog, LOG_TYPE type = OutputLog.LOG_TYPE.ERROR, Form owner = null)
        {
            if (type == LOG_TYPE.DEBUG && !c_debugging)
                return;

            LOG(toLog, type);
                if (c_allowMessageBox)
                {

                    if (owner == null)
                        MessageBox.Show(toLog, "Notification", MessageBoxButtons.OK, getProperIcon(type));
                    else
                        MessageBox.Show(owner, toLog, "Notification", MessageBoxButtons.OK, getProperIcon(type));
                }
        }

        /// <summary>
        /// WARNING maps to the Error icon like the more severe types; every other type, including
        /// DEBUG, gets Information.
        /// </summary>
        private static MessageBoxIcon getProperIcon(LOG_TYPE type)
        {
            switch (type)
            {
                case LOG_TYPE.WARNING:
                case LOG_TYPE.ERROR:
                case LOG_TYPE.CRITICAL:
                case LOG_TYPE.FATAL_ERROR:
                    return MessageBoxIcon.Error;
            }

            return MessageBoxIcon.Information;
        }

        /// <summary>
        /// Writes the context line and then each item, indented with '  &gt;&gt;   ', to the log,
        /// and echoes them without indent to the TextBox for types above INFO. Unlike writeToFile
        /// it does not split multi-line items, and its own write failures show a warning box but do
        /// not set LastError.
        /// </summary>
        public static void LOG_CONTEXT(string context, List<string> toLog, LOG_TYPE type = OutputLog.LOG_TYPE.ERROR)
        {
            if (type == LOG_TYPE.DEBUG && !c_debugging)
                return;

            c_lastError = "";

            try
            {
                if (c_logStream != null && c_logStream.BaseStream != null)
                {
                    c_logStream.WriteLine(context);

                    foreach (string str in toLog)
                    {
                        c_logStream.WriteLine("  >>   " + str);
                    }
                }

                if ((int)type > (int)LOG_TYPE.INFO && c_textBox != null)
                {
                    appendToTextBox(context);
                    appendToTextBox(Environment.NewLine);

                    foreach (string str in toLog)
                    {
                        appendToTextBox(str);
                        appendToTextBox(Environment.NewLine);
                    }
                }
            }
            catch (Exception ex)
            {
                string xmsg = ">>INTERNAL LOGGING ERROR:  \r\n " + ex.Message;
                if (ex.InnerException != null) xmsg += " >> " + ex.InnerException.Message;

                if (c_allowMessageBox)
                {
                    MessageBox.Show(xmsg, "Cannot write to the logfile!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Open message box prompt and return result
        /// </summary>
        public static DialogResult PROMPT(string message, MessageBoxButtons buttons, string? caption = null, Form? parent = null)
        {
            return messageBoxPrompt(message, buttons, MessageBoxIcon.Question, caption, parent);
        }

        public static DialogResult PROMPT_WARNING(string message, MessageBoxButtons buttons, string? caption = null, Form? parent = null)
        {
            return messageBoxPrompt(message, buttons, MessageBoxIcon.Warning, caption, parent);
        }

        /// <summary>
        /// When boxes are not allowed, it returns a cautious default without showing anything:
        /// Cancel for any button set with Cancel, No for YesNo, and OK for the rest, including
        /// AbortRetryIgnore. The owner is the given parent, or else the application's active form;
        /// with neither, the unowned overload is shown with the Information icon.
        /// </summary>
        private static DialogResult messageBoxPrompt(string message, MessageBoxButtons buttons, MessageBoxIcon icon, string? caption = null, Form? parent = null)
        {
            if (!c_allowMessageBox)
            {
                //return default
                if (buttons == MessageBoxButtons.OKCancel || buttons == MessageBoxButtons.YesNoCancel || buttons == MessageBoxButtons.RetryCancel)
                    return DialogResult.Cancel;
                else if (buttons == MessageBoxButtons.YesNo)
                    return DialogResult.No;
                return DialogResult.OK;
            }

            string head = caption == null ? "SoaScape" : caption;

            Form ownerForm = parent;
            if (ownerForm == null)
                ownerForm = Form.ActiveForm;

            //need a non null to refer to another Form in the process, cannot just use null as in overload
            if (ownerForm == null)
                return MessageBox.Show(message, head , buttons, MessageBoxIcon.Information);

            return MessageBox.Show(ownerForm, message, head, buttons, icon);    
        }

        /// <summary>
        /// Never echoes to the screen, and does nothing while no trace or work file is open.
        /// </summary>
        public static void TRACE(string toTrace)
        {            
            writeToFile(false, c_traceStream, toTrace);
        }

        //-----------------------
        public static void SaveSettings(string path, Dictionary<string, ApplicationSettingsBase> settingGroups)
        {
            // Writes every settings group to the work file at path: a '>' name line, then one line
            // per property. The finally block always runs CLOSE_WORK and the log line, also after
            // the early return or an exception.
            try
            {
                if (!OPEN_WORK(path, true))
                {
                    MessageBox.Show("Unable to open " + path, "Cannot save settings");
                    return;
                }

                foreach (KeyValuePair<string, ApplicationSettingsBase> pair in settingGroups)
                    saveSettingsGroup(pair.Value, pair.Key);
            }
            catch (Exception ex)
            {
                OutputLog.PROCESS_EXCEPTION_NOTIFY("Error while saving settings", ex);
            }
            finally
            {
                CLOSE_WORK();
                LOG("Setting written to: " + path, LOG_TYPE.ERROR);
            }
        }

        /// <summary>
        /// Only non-indexed, writable properties are written, as 'name ; type ; value'. For
        /// example, an int property Width holding 42 becomes 'Width ; System.Int32 ; 42'. Values
        /// are serialized with System.Text.Json when the property type is marked serializable, and
        /// written as '?' otherwise.
        /// </summary>
        private static void saveSettingsGroup(ApplicationSettingsBase currentSettings, string groupName)
        {
            TRACE(">" + groupName);

            foreach (var prop in getProperties(currentSettings).Where(p => p.GetIndexParameters().Length == 0 && p.CanWrite))
            {
                if (prop.Name.Equals("SettingsKey"))  //this is a parameter that XmlSerializer does not have
                    continue;

                string line = "";

                Type type = prop.PropertyType;
                string pname = prop.Name;
                line = pname + " ; " + type.ToString() + " ; ";

                object pval = prop.GetValue(currentSettings, null);

                if (type.IsSerializable && !pname.Equals("SettingsKey"))
                {
                    string jsonString = JsonSerializer.Serialize(pval);
                    line += jsonString;
                }
                else
                    line += "?";


                TRACE(line);
            }
        }

        private static PropertyInfo[] getProperties(object obj)
        {
            return obj.GetType().GetProperties();
        }

        //--------------
        private static void writeToFile(bool showOnScreen, StreamWriter logStream, string toLog, string? context = null)
        {
            // Core writer for LOG, LOG_TIME, TRACE and the async net status methods. The screen
            // echo comes first and is not split. Text with a newline is split on CRLF: 'a\r\nb'
            // writes 'a' and then '  >>   b', while text with only bare LF breaks stays one piece,
            // because no CRLF is found. Exceptions, including those from Invoke, show a box only
            // when allowed and are otherwise swallowed.
            c_lastError = "";

            try
            {
                if (showOnScreen && c_textBox != null)
                {
                    appendToTextBox(toLog);
                    appendToTextBox(Environment.NewLine);
                }

                if (logStream != null && logStream.BaseStream != null)
                {
                    if (context != null)
                        logStream.WriteLine(context);

                    if (toLog.Contains('\n'))
                    {
                        string[] split = toLog.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                        logStream.WriteLine(split[0]);  //first one is in addition to indentation

                        for (int i = 1; i<split.Length; i++)
                            logStream.WriteLine("  >>   " + split[i]);
                    }
                    else
                    {
                        logStream.WriteLine(toLog);
                    }
                }
            }
            catch (Exception ex)
            {
                string xmsg = "#INTERNAL LOGGING ERROR:  \r\n " + ex.Message;
                if (ex.InnerException != null)
                    xmsg += " >> " + ex.InnerException.Message;

                if (c_allowMessageBox)
                    MessageBox.Show(xmsg, "Cannot write to the logfile!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // used when throwin another exception and get to know that a new one will appear
        private static void processOwnException(Exception ex, string message, string title = "INTERNAL ERROR")
        {
            // Records the exception message, plus one level of inner message, in LastError and, if
            // boxes are allowed, shows it after the given message; nothing is written to the log.
            string fullMess = "#INTERNAL LOGGING ERROR:  \r\n " + ex.Message;
            if (ex.InnerException != null)
                fullMess += " >> " + ex.InnerException.Message;

            c_lastError = fullMess;

            if (c_allowMessageBox)
                MessageBox.Show(message + " " + fullMess, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        //------------------
        public static string PROCESS_EXCEPTION(string context, Exception ex, bool addTime = false)
        {
            //unroll description
            string expMess = " EXCEPTION: " + ex.Message;
            if (ex.InnerException != null)
                expMess += " -> " + ex.InnerException.Message;

            // With addTime, the context is preceded by '-- ' and the local time, with no separator
            // before the context. All lines use ERROR, so they also reach the TextBox.
            LOG((addTime ? "-- " + DateTime.Now.ToString() : "") + context, LOG_TYPE.ERROR);

            string prefix = ">>   ";
            LOG(prefix + expMess, LOG_TYPE.ERROR);

            // unroll the trace
            StackTrace stackTrace = new StackTrace(ex, true);

            // Each frame is logged with two more spaces of indent than the one before. File and
            // line come from debugging symbols, so without them the file is empty and the line is
            // 0. Only the message line is returned, not the frames.
            for (int i = 0; i < stackTrace.FrameCount; i++)
            {
                StackFrame frame = stackTrace.GetFrame(i);
                LOG(prefix + $" Method: {frame.GetMethod()} File: {frame.GetFileName()} at: {frame.GetFileLineNumber()}", LOG_TYPE.ERROR);
                prefix += "  ";
            }

            return expMess; //for the log view
        }

        /// <summary>
        /// Builds the same exception report as PROCESS_EXCEPTION as one string but writes nothing,
        /// so the caller decides where it goes; the header carries the local time and the context.
        /// </summary>
        public static string ASYNC_EXCEPTION_VERBOSE(string context, Exception ex)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(DateTime.Now.ToString() + "  " + context + " EXCEPTION: " + ex.Message);

            if (ex.InnerException != null)
                sb.AppendLine(" -> " + ex.InnerException.Message);

            string prefix = ">>   ";
            StackTrace stackTrace = new StackTrace(ex, true);

            for (int i = 0; i < stackTrace.FrameCount; i++)
            {
                StackFrame frame = stackTrace.GetFrame(i);
                sb.AppendLine(prefix + $" Method: {frame.GetMethod()} File: {frame.GetFileName()} at: {frame.GetFileLineNumber()}");
                prefix += "  ";
            }

            return sb.ToString();
        }

        /// <summary>
        /// Logs each part of the status only when it is present, treating HttpStatusCode.Unused as
        /// no status. The response goes through UpTo with 50 here.
        /// </summary>
        public static void LOG_NET_STATUS(string context, AsyncStatus status)
        {
            LOG((DateTime.Now.ToString() + "  " + context + " FAILED "), LOG_TYPE.ERROR);

            if (!String.IsNullOrWhiteSpace(status.Response))
                LOG("     Response: " + status.Response.UpTo(50), LOG_TYPE.ERROR);

            if (status.StatusCode != HttpStatusCode.Unused)
                LOG("     HTTP status: " + status.StatusCode.ToString(), LOG_TYPE.ERROR);

            if (!String.IsNullOrWhiteSpace(status.Error))
                LOG("     Error: " + status.Error, LOG_TYPE.ERROR);

            if (!String.IsNullOrWhiteSpace(status.Exception))
                LOG("     Exception: " + status.Exception, LOG_TYPE.ERROR);
        }

        //----------
        public static void LOG_NET_STATUS_NOTIFY(string context, AsyncStatus status, LOG_TYPE type = LOG_TYPE.ERROR, Form owner = null)
        {
            LOG_NET_STATUS(context, status);

                // A CRITICAL type shows the box even when AllowMessageBox is false. The box shows
                // only the context, always with the Information icon.
                if (type == LOG_TYPE.CRITICAL || c_allowMessageBox)
                {
                    if (owner == null)
                        MessageBox.Show(context, "Notification", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else
                        MessageBox.Show(owner, context, "Notification", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
        }

        /// <summary>
        /// Writes through writeToFile with the screen echo off, so it never touches the TextBox or
        /// the UI thread, and it ignores the debugging switch. The response gets 5000 here, where
        /// LOG_NET_STATUS uses 50.
        /// </summary>
        public static void LOG_NET_STATUS_ASYNC(string context, AsyncStatus status)
        {
            writeToFile(false, c_logStream, DateTime.Now.ToString() + "  " + context + " FAILED ");

            if (!String.IsNullOrWhiteSpace(status.Response))
                writeToFile(false, c_logStream, "     Response: " + status.Response.UpTo(5000));

            if (status.StatusCode != HttpStatusCode.Unused)
                writeToFile(false, c_logStream, "     HTTP status: " + status.StatusCode.ToString());

            if (!String.IsNullOrWhiteSpace(status.Error))
                writeToFile(false, c_logStream, "     Error: " + status.Error);

            if (!String.IsNullOrWhiteSpace(status.Exception))
                writeToFile(false, c_logStream, "     Exception: " + status.Exception);
        }

        public static void LOG_NET_STATUS_A_NOTIFY(string context, AsyncStatus status, LOG_TYPE type = LOG_TYPE.ERROR, Form owner = null)
        {
            LOG_NET_STATUS_ASYNC(context, status);

                // Unlike LOG_NET_STATUS_NOTIFY, the box here depends only on AllowMessageBox.
                if (c_allowMessageBox)
                {
                    if (owner == null)
                        MessageBox.Show(context, "Notification", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else
                        MessageBox.Show(owner, context, "Notification", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
        }

        //------------------
        public static string PROCESS_NET_EXCEPTION(string context, Exception ex)
        {
            // Matches WebException and its subclasses. Only when the exception carries an
            // HttpWebResponse does it log the status code, description and message, with no stack
            // trace. Every other case falls back to PROCESS_EXCEPTION with the time added.
            if (ex.GetType() == typeof(System.Net.WebException) ||
                    ex.GetType().IsSubclassOf(typeof(System.Net.WebException)))
            {
                string expMess;
                WebException wex = ex as WebException;
                if (wex == null)
                    return PROCESS_EXCEPTION(context, ex, true); //in case due to something, cannot cast
                else if (wex.Response == null)
                    return PROCESS_EXCEPTION(context, ex, true); //in case due to something, still null

                HttpWebResponse response = wex.Response as HttpWebResponse;

                if (response == null)
                    return PROCESS_EXCEPTION(context, ex, true); //in case due to something, still null

                expMess = " EXCEPTION: " + ex.GetType().Name + " HTTP status: " + response.StatusCode.ToString()
                                + " Description: " + response.StatusDescription + "\r\n    " + ex.Message;

                if (ex.InnerException != null)
                    expMess += " -> " + ex.InnerException.Message;

                LOG("-- " + DateTime.Now.ToString() + context, LOG_TYPE.ERROR);

                LOG(expMess, LOG_TYPE.ERROR);

                return expMess; //for the log view
            }

           return PROCESS_EXCEPTION(context, ex, true);
        }

        public static string PROCESS_EXCEPTION_NOTIFY(string context, Exception ex)
        {
            // Logs without a timestamp and shows only the returned message line in an error box.
            string exMess = PROCESS_EXCEPTION(context, ex);

            if (c_allowMessageBox)
                MessageBox.Show(exMess, "Notification", MessageBoxButtons.OK, MessageBoxIcon.Error);

            return exMess;
        }

        //------------
        public static void CLOSE_LOG()
        {
            // The fields are cleared even when no stream was open. 'Log closed' is echoed whenever
            // a TextBox is set, even if no log was ever opened.
            if (c_logStream != null && c_logStream.BaseStream != null)
            {
                c_logStream.Flush();
                c_logStream.Close();
            }

            c_logStream = null;
            c_logPath = "";

            if (c_textBox != null)
            {
                appendToTextBox("Log closed");
                appendToTextBox(Environment.NewLine);
            }
        }

        //-------------
        public static void CLOSE_WORK()
        {
            // Work output shares the trace stream: closing work closes it and puts the trace
            // kept aside by OPEN_WORK back.
            CLOSE_TRACE();
            // After this the saved fields are empty, so a second CLOSE_WORK closes the restored
            // trace and leaves no trace open.
            c_traceStream = c_savedTraceStream;
            c_tracePath = c_savedTracePath;
            c_savedTraceStream = null;
            c_savedTracePath = "";
        }

        //-------------
        public static void CLOSE_TRACE()
        {
            // Flushing before Close writes out buffered lines. CLOSE_WORK also uses this method to
            // close the work file before putting the saved trace back.
            if (c_traceStream != null && c_traceStream.BaseStream != null)
            {
                c_traceStream.Flush();
                c_traceStream.Close();
            }

            c_traceStream = null;
            c_tracePath = "";
        }
    }
}
