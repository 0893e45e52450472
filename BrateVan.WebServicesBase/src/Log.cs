/*
 * Writes the service's diagnostic output to daily text files in one shared folder. Errors are
 * stored as indented XML records, and info and warning lines as timestamped text. When an error
 * record cannot be built or written, the Windows event log is the last resort. Apart from
 * saveToFile, the public write methods funnel into one private writer per kind, which derives the
 * file name from the log kind and today's date, so each day starts a new file. A timer, started
 * once, purges old log files at most daily under its own mutex. The 8-argument writeInfo also
 * queues each call in LogManager's buffer, and LogRecord and MyException give the XmlSerializer
 * shape of an error record.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Collections;
using System.Data;
using System.Web.Services;

using System.Diagnostics;
using System.Threading;
using System.Reflection;
using System.Web;
using System.Timers;
using BrateVan.Utils;
using BrateVan.Public;

namespace BrateVan.WebServicesBase
{
    public static class Log
    {
        /// <summary>
        /// Name prefixes of the three daily files. RemoveOldFiles deletes only files whose names
        /// start with one of these followed by a dash, so other files in the folder survive a
        /// purge.
        /// </summary>
        private const string ERRORLOG_FILENAME = "ErrorLog";
        private const string INFOLOG_FILENAME = "InfoLog";
        private const string WARNING_FILENAME = "WarningLog";

        /// <summary>
        /// Event log source that writeError falls back to when an error cannot be turned into XML
        /// or written to disk.
        /// </summary>
        private const string eventLogSource = "BrateVan";

        /// <summary>
        /// Target folder for every log file. The static constructor replaces it with the LogFolder
        /// app setting when that names an existing directory. Because it is public and read on each
        /// write, assigning it later redirects all following files.
        /// </summary>
        public static string folder = @"C:\temp";

        // this mutex cares about Log.Errors
        private static Mutex errorMutex;
        // this mutex cares about Log.Error.Remove old errors
        private static Mutex deleteFilesMutex;

        // timer for automatic removing
        private static System.Timers.Timer timerRemoving;
        /// <summary>
        /// Time of the last purge pass. Its default DateTime.MinValue makes the first timer tick
        /// purge at once, and comparing only its date limits purges to one per calendar day.
        /// </summary>
        private static DateTime lastDateTimeRemoved;
        /// <summary>
        /// Age threshold handed to RemoveOldFiles. It stays 0 until StartAutomaticRemoving sets it,
        /// and RemoveOldFiles deletes nothing for 0 or less.
        /// </summary>
        private static int logsDaysToLive = 0;

        /// <summary>
        /// Builds folder + kind + "-" + yyyy-MM-dd + "." + extension, adding a separator only when
        /// the folder has no trailing one. For example, C:\temp with InfoLog and txt gives
        /// C:\temp\InfoLog-&lt;today&gt;.txt, which is the prefix pattern RemoveOldFiles matches.
        /// </summary>
        private static string GetFileName(string fileName, string extention)
        {
            string dateTimeSuffix;
            DateTime now = DateTime.Now;
            dateTimeSuffix = now.ToString("yyyy-MM-dd");

            string separator = folder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? "" : Path.DirectorySeparatorChar.ToString();

            return folder + separator + fileName + "-" + dateTimeSuffix + "." + extention;
        }

        /// <summary>
        /// Creates the two unnamed, process-local mutexes before any write can run, then picks the
        /// log folder. This runs once, before the first use of Log.
        /// </summary>
        static Log()
        {
            if (errorMutex == null)
                errorMutex = new Mutex();

            if (deleteFilesMutex == null)
                deleteFilesMutex = new Mutex();

            SetupLogFolder();
        }

        /// <summary>
        /// A missing or empty setting, or one naming a directory that does not exist, leaves the
        /// default folder in place. Nothing is created from configuration here.
        /// </summary>
        private static void SetupLogFolder()
        {
            string logFolder = System.Configuration.ConfigurationManager.AppSettings.Get("LogFolder");
            if (!String.IsNullOrEmpty(logFolder))
                if (Directory.Exists(logFolder))
                    folder = logFolder;
        }

        /// <summary>
        /// Kept so existing callers still compile; it returns at once.
        /// </summary>
        [Obsolete("Errors are logged one by one from now. No Flush is needed anymore!")]
        public static void FlushTempFiles()
        {
            // Obsolete
            // Errors are logged one by one from now. No Flush is needed anymore!
            return;
        }

        [Obsolete("Errors are logged one by one from now. No Flush is needed anymore!")]
        public static void StartAutomaticFlushing(int miliseconds)
        {
            // Obsolete
            // Errors are logged one by one from now. No Flush is needed anymore!
            return;
        }

        /// <summary>
        /// Starts a repeating System.Timers.Timer that checks for purge work every given interval.
        /// Only the first call has an effect, so a later call with another interval or daysToLive
        /// is ignored. The interval only sets how often the day check runs; the purge itself
        /// happens at most once per calendar day.
        /// </summary>
        public static void StartAutomaticRemoving(int miliseconds, int daysToLive)
        {
            if (timerRemoving == null)
            {
                logsDaysToLive = daysToLive;

                timerRemoving = new System.Timers.Timer(miliseconds);
                timerRemoving.Elapsed += new ElapsedEventHandler(timerRemoving_Elapsed);
                timerRemoving.Start();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread at each interval and purges only when the last purge date
        /// is earlier than today.
        /// </summary>
        private static void timerRemoving_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (lastDateTimeRemoved.Date < DateTime.Now.Date)
            {
                try
                {
                    if (!String.IsNullOrEmpty(folder))
                        if (lastDateTimeRemoved.Date < DateTime.Now.Date)
                        {
                            try
                            {
                                RemoveOldFiles(logsDaysToLive); // remove files older than "x" days
                            }
                            catch (Exception)
                            {
                            }

                            // The date is set here and again after the outer try, so a failed
                            // purge still counts as done for today and is retried tomorrow rather
                            // than on every tick.
                            lastDateTimeRemoved = DateTime.Now;  // set the last remove date
                        }
                }
                catch (Exception)
                {
                    // in case of errors must be save active
                }

                lastDateTimeRemoved = DateTime.Now;  // set the last remove date
            }
        }

        #region Automatic removing
        /// <summary>
        /// Deletes this logger's dated files whose last write time is at least daysOld days back.
        /// It holds deleteFilesMutex so two purges never overlap, and it may also be called
        /// directly. A daysOld of 0 or less deletes nothing but still logs the pass.
        /// </summary>
        public static void RemoveOldFiles(int daysOld)
        {
            deleteFilesMutex.WaitOne();
            try
            {
                // give a list of all files in the directory
                string[] files;

                try
                {
                    files = Directory.GetFiles(folder);
                    if (daysOld > 0)
                        if (files != null && files.Length > 0)
                        {
                            foreach (string item in files)
                            {
                                string name = Path.GetFileName(item); // only the log files written here
                                if (!name.StartsWith(ERRORLOG_FILENAME + "-") && !name.StartsWith(INFOLOG_FILENAME + "-") && !name.StartsWith(WARNING_FILENAME + "-"))
                                    continue;
                                DateTime modify = File.GetLastWriteTime(item);
                                // Age is measured from the last write time, not from the date in
                                // the name. With daysOld 7, a file last written 7.5 days ago gives
                                // 7.5 >= 7 and is deleted, while one written 6.9 days ago is kept.
                                if ((DateTime.Now - modify).TotalDays >= daysOld)
                                {
                                    File.Delete(item);
                                }
                            }
                        }

                    // Reached only when listing and deleting succeed. Any exception goes to the
                    // error log instead, and the first failing file ends the loop for the rest.
                    writeInfo("logs optimized");
                }
                catch (Exception ex)
                {
                    string failText = "old logs can not be removed";
                    writeError(failText, ex);
                }
            }
            finally
            {
                deleteFilesMutex.ReleaseMutex();
            }
        }
        #endregion

        #region Error logging

        #region WriteError overloaded methods

        public static void writeError(Exception ex)
        {
            writeError(null, ex);
        }

        public static void writeError(string text)
        {
            writeError(text, null);
        }

        /// <summary>
        /// Error writer for free text, an exception or both. It serializes a LogRecord to XML,
        /// reloads it as an XmlNode and hands it to the node writer. fileLogText collects a
        /// plain-text copy (text, exception.ToString(), then the XML if serialization got that far)
        /// that is used only when something fails. In that case the whole message goes to the event
        /// log, and a failure there is dropped. With both arguments null the record holds only a
        /// timestamp.
        /// </summary>
        public static void writeError(string text, Exception exception)
        {
            string fileLogText = String.Empty;
            try
            {
                if (text != null)
                    fileLogText += text + ";" + System.Environment.NewLine;

                if (exception != null)
                    fileLogText += exception.ToString() + ";" + System.Environment.NewLine + System.Environment.NewLine;

                XmlNode nodeToImport = null;
                XmlSerializer serializer = new XmlSerializer(typeof(LogRecord));
                using (MemoryStream ms = new MemoryStream())
                {
                    // Mapping the empty prefix to the empty namespace stops XmlSerializer from
                    // adding xsi and xsd namespace declarations to the root element.
                    XmlSerializerNamespaces emptyNamespace = new XmlSerializerNamespaces();
                    emptyNamespace.Add("", "");

                    serializer.Serialize(ms, new LogRecord(text, exception), emptyNamespace);
                    // Rewinds so the reader starts at the serialized bytes instead of at the end
                    // of the stream.
                    ms.Position = 0;

                    TextReader tr = new StreamReader(ms);
                    string XmlSnippet = tr.ReadToEnd();
                    XmlDocument xdOut = new XmlDocument();
                    xdOut.LoadXml(XmlSnippet);

                    nodeToImport = xdOut.DocumentElement;
                    fileLogText += nodeToImport.OuterXml;

                    ms.Close();
                }

                // File errors thrown by this write also land in the catch below and so reach the
                // event log.
                writeError(nodeToImport);
            }
            catch (Exception ex)
            {
                try
                {
                    string errorText = ex.ToString() + ";" + System.Environment.NewLine + System.Environment.NewLine + fileLogText;
                    EventLog.WriteEntry(eventLogSource, errorText, EventLogEntryType.Error);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Error writer for a web method call. It builds the XML record with BuildXML and writes
        /// it. If that throws, it retries as a plain-text error made of the BuildString line plus
        /// the exception. If that also throws, it makes three minimal writes so the method name and
        /// description still get recorded. Every failure ends here silently.
        /// </summary>
        public static void writeError(string methodName, string clientId, string ip, string atlasName, int resultCode, string errorDescription, int timeTaken, NameValue[] optionalParameters)
        {
            try
            {
                XmlNode nodeToImport = BuildXML(methodName, clientId, atlasName, resultCode, errorDescription, timeTaken, optionalParameters);
                writeError(nodeToImport);
            }
            catch (Exception ex)
            {
                try
                {
                    writeError("can not build xml from: " + System.Environment.NewLine + System.Environment.NewLine + BuildString(methodName, clientId, atlasName, resultCode, errorDescription, timeTaken, optionalParameters), ex);
                }
                catch (Exception ex2)
                {
                    try
                    {
                        writeError("can not build xml from an exception", ex);
                        writeError("can not build string from an exception", ex2);
                        writeError(methodName + "; " + errorDescription);
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// A null node writes nothing. Otherwise the node is appended as indented XML plus a
        /// newline to today's error file.
        /// </summary>
        private static void writeError(XmlNode nodeToImport)
        {
            if (nodeToImport != null)
            {
                // log to file
                String message = XmlToFormattedString(nodeToImport) + System.Environment.NewLine;
                string filename = GetFileName(ERRORLOG_FILENAME, "txt");
                writeErrorToFile(filename, message);
            }
        }
        #endregion

        /// <summary>
        /// node.WriteTo writes just this element and its children, so both the detached node from
        /// BuildXML and a loaded document element work. Disposing the writers flushes them before
        /// the builder is read.
        /// </summary>
        private static string XmlToFormattedString(XmlNode node)
        {
            StringBuilder stringBuild = new StringBuilder();
            using (StringWriter stringWrite = new StringWriter(stringBuild))
            {
                using (XmlTextWriter xmlWrite = new XmlTextWriter(stringWrite))
                {
                    xmlWrite.Formatting = System.Xml.Formatting.Indented;
                    node.WriteTo(xmlWrite);
                }
            }
            return stringBuild.ToString();
        }

        /// <summary>
        /// errorMutex is process-local, so it serializes error writes only among threads of this
        /// process. The folder is created first so the write does not fail on a missing directory.
        /// </summary>
        private static void writeErrorToFile(string fileName, string message)
        {
            errorMutex.WaitOne();
            try
            {
                PrepareXMLLog();
                CommonUtils.writeString2File(message, fileName);
            }
            finally
            {
                errorMutex.ReleaseMutex();
            }
        }
        #endregion

        #region Info Logging

        #region WriteInfo overloaded methods
        public static void writeInfo(string text)
        {
            writeInfo(String.Empty, text);
        }

        /// <summary>
        /// Debug writes the long text and Release the short one. Any other value writes nothing.
        /// </summary>
        public static void writeInfo(string shortText, string longText, Log.TalkingMode mode)
        {
            switch (mode)
            {
                case Log.TalkingMode.Debug:
                    writeInfo(longText);
                    break;
                case Log.TalkingMode.Release:
                    writeInfo(shortText);
                    break;
            }
        }

        /// <summary>
        /// Writes only in Debug mode; Release or any other value drops the line.
        /// </summary>
        public static void writeInfo(string text, Log.TalkingMode mode)
        {
            switch (mode)
            {
                case Log.TalkingMode.Debug:
                    writeInfo(text);
                    break;
            }
        }

        /// <summary>
        /// Prefixes the line with the module's scope name and the method name, joined by a dot,
        /// both taken from the MethodBase.
        /// </summary>
        public static void writeInfo(MethodBase method, string text)
        {
            string methodName = String.Format("{0}.{1}", method.Module.ScopeName, method.Name);
            writeInfo(methodName, text);
        }

        #region EnterMethod, LeaveMethod methods
        /// <summary>
        /// Logs an Entering line and returns a running Stopwatch. The caller passes it to
        /// LeaveMethod with the same method and requestId so the two lines pair up in the file.
        /// </summary>
        public static Stopwatch EnterMethod(MethodBase method, uint requestId)
        {
            return EnterMethod(method, requestId, String.Empty);
        }

        public static Stopwatch EnterMethod(MethodBase method, uint requestId, string regionName)
        {
            writeInfo(method, requestId, String.Format("{0} Entering", regionName));
            return Stopwatch.StartNew();
        }

        public static void LeaveMethod(MethodBase method, uint requestId, Stopwatch timer)
        {
            LeaveMethod(method, requestId, timer, String.Empty);
        }

        /// <summary>
        /// Stops the caller's stopwatch and logs its elapsed milliseconds. For example, after 120
        /// ms the text is "&lt;region&gt; Leaving duration:120".
        /// </summary>
        public static void LeaveMethod(MethodBase method, uint requestId, Stopwatch timer, string regionName)
        {
            timer.Stop();
            writeInfo(method, requestId, String.Format("{0} Leaving duration:{1}", regionName, timer.ElapsedMilliseconds));
        }

        /// <summary>
        /// Pads requestId to ten digits so lines align; for example, 42 becomes 0000000042. The
        /// largest uint has ten digits, so the width always fits.
        /// </summary>
        private static void writeInfo(MethodBase method, uint requestId, string identificator)
        {
            writeInfo(method, String.Format(" {0} {1} ", requestId.ToString("0000000000"), identificator));
        }
        #endregion

        public static void writeInfo(MethodBase method, NameValue[] parameters)
        {
            writeInfo(method, NameValue.GetString(parameters));
        }

        /// <summary>
        /// Logs the client address from the HTTP context (empty when context is null) followed by
        /// the parameters as rendered by NameValue.GetString.
        /// </summary>
        public static void writeInfo(MethodBase method, HttpContext context, NameValue[] parameters)
        {
            string logMessageResult = String.Format(" {0} {1} ", CreateLogMessage(context), NameValue.GetString(parameters));
            writeInfo(method, logMessageResult);
        }

        public static void writeInfo(MethodBase method, HttpContext context, long elapsedMiliseconds, object toReturn)
        {
            string atlasName = GetStringFromObject(toReturn);
            string logMessageResult = String.Format(" {0} {1}ms {2} ", CreateLogMessage(context), elapsedMiliseconds, atlasName);
            writeInfo(method, logMessageResult);
        }

        /// <summary>
        /// Returns "null" for null, otherwise ToString(). For arrays, whose ToString() gives only
        /// the type name, "..." and the element count are appended.
        /// </summary>
        private static string GetStringFromObject(object item)
        {
            string typeName = string.Empty;

            if (item == null)
                return "null";

            typeName = item.ToString();
            
            Type objType = item.GetType();

            if (objType.IsArray)
            {
                Array arrayType = item as Array;
                if (arrayType != null)
                    typeName += "..." + arrayType.Length.ToString();
            }

            return typeName;
        }

        private static string CreateLogMessage(HttpContext context)
        {
            if (context == null)
                return String.Empty;
            return context.Request.UserHostAddress;
        }

        /// <summary>
        /// Shared sink for every writeInfo overload. It appends "timestamp methodName text" with
        /// millisecond precision to today's InfoLog file. A failed write is recorded through
        /// writeError with the original text, and a failure there is swallowed, so this method
        /// never throws.
        /// </summary>
        private static void writeInfo(string methodName, string text)
        {
            try
            {
                string filename = GetFileName(INFOLOG_FILENAME, "txt");

                string message = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}",DateTime.Now, methodName, text, Environment.NewLine);
                
                CommonUtils.writeString2File(message, filename);
            }
            catch (Exception ex)
            {
                try
                {
                    writeError(text, ex);
                }
                catch (Exception) { }
            }
        }
        #endregion

        /// <summary>
        /// Records a finished web method call twice. It is queued as a LogRequest in LogManager's
        /// buffer for a later flushRequests into the database, and it is written as a tab-separated
        /// line to today's info file.
        /// </summary>
        public static void writeInfo(string methodName, string clientId, string ip, string atlasName, int resultCode, string errorDescription, int timeTaken, NameValue[] optionalParameters)
        {
            // add the request to log database
            LogManager.addRequest(new LogRequest(clientId, ip, methodName, resultCode, errorDescription, timeTaken, DateTime.Now, optionalParameters, atlasName));

            // save the request as csv
            string text = BuildString(methodName, clientId, atlasName, resultCode, errorDescription, timeTaken, optionalParameters);
            writeInfo(text);
        }

        #endregion

        #region Common stuff
        /// <summary>
        /// Creates the log folder when it is missing; only the error path calls this.
        /// </summary>
        private static void PrepareXMLLog()
        {
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);
        }

        /// <summary>
        /// Builds one tab-separated line: timestamp, resultCode, timeTaken, methodName, clientId
        /// and atlasName, then one field per optional parameter, then errorDescription when not
        /// null. A null atlasName still adds an empty field so later fields keep their position.
        /// For example, code 0, 15 ms, method Get, client c1, no atlas, parameter x=5 and no error
        /// gives "&lt;time&gt;\t0\t15\tGet\tc1\t\tx:5".
        /// </summary>
        private static String BuildString(string methodName, string clientId, string atlasName, int resultCode, string errorDescription, int timeTaken, NameValue[] optionalParameters)
        {
            string result = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            result += "\t" + resultCode.ToString();
            result += "\t" + timeTaken.ToString();
            result += "\t" + methodName;
            result += "\t" + clientId;
            if (atlasName != null)
                result += "\t" + atlasName;
            else
                result += "\t"; // in case of missing atlasName

            if (optionalParameters != null && optionalParameters.Length > 0)
            {
                foreach (NameValue nameValue in optionalParameters)
                {
                    // List values, arrays included, become one field with every element followed
                    // by ";", so {1,2} gives "1;2;". Other values become "Name:Value" and are left
                    // out when the name or value is null. A string is not an IList, so it takes
                    // the second path.
                    IList collection = nameValue.Value as System.Collections.IList;
                    if (collection != null)
                    {
                        result += "\t";
                        for (int i = 0; i < collection.Count; i++)
                            result += collection[i].ToString() + ";";
                    }
                    else
                        if (nameValue.Name != null && nameValue.Value != null)
                            result += "\t" + nameValue.Name + ":" + nameValue.Value.ToString();
                }
            }
            if (errorDescription != null)
                result += "\t" + errorDescription;

            return result;
        }

        /// <summary>
        /// Builds a LogRecord element with DateTime and Method attributes and one child per call
        /// field. The element is created by a throwaway XmlDocument and never appended to it, which
        /// is enough for XmlToFormattedString.
        /// </summary>
        private static XmlNode BuildXML(string methodName, string clientId, string atlasName, int resultCode, string errorDescription, int timeTaken, NameValue[] optionalParameters)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode lr = doc.CreateElement("LogRecord");
            // attributes
            XmlAttribute attr = doc.CreateAttribute("DateTime");
            attr.Value = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            lr.Attributes.Append(attr);

            attr = doc.CreateAttribute("Method");
            attr.Value = methodName;
            lr.Attributes.Append(attr);

            // child nodes
            XmlNode clientNode = doc.CreateElement("clientId");
            clientNode.InnerText = clientId;
            lr.AppendChild(clientNode);

            XmlNode atlasNode = doc.CreateElement("atlasName");
            atlasNode.InnerText = atlasName;
            lr.AppendChild(atlasNode);

            XmlNode resultCodeNode = doc.CreateElement("resultCode");
            resultCodeNode.InnerText = resultCode.ToString();
            lr.AppendChild(resultCodeNode);

            XmlNode errorDescriptionNode = doc.CreateElement("errorDescription");
            errorDescriptionNode.InnerText = errorDescription;
            lr.AppendChild(errorDescriptionNode);

            XmlNode timeTakenNode = doc.CreateElement("timeTaken");
            timeTakenNode.InnerText = timeTaken.ToString();
            lr.AppendChild(timeTakenNode);

            // The optionalParameters child appears only when at least one parameter is given, and
            // a null value is written as the text NULL.
            if (optionalParameters != null && optionalParameters.Length > 0)
            {
                XmlNode optionalParametersNode = doc.CreateElement("optionalParameters");
                foreach (NameValue nameValue in optionalParameters)
                {
                    XmlNode optionalParameterNode = doc.CreateElement("optionalParameter");

                    attr = doc.CreateAttribute("Name");
                    attr.Value = nameValue.Name;
                    optionalParameterNode.Attributes.Append(attr);

                    attr = doc.CreateAttribute("Value");
                    if (nameValue.Value != null)
                        attr.Value = nameValue.Value.ToString();
                    else
                        attr.Value = "NULL";
                    optionalParameterNode.Attributes.Append(attr);

                    optionalParametersNode.AppendChild(optionalParameterNode);
                }

                lr.AppendChild(optionalParametersNode);
            }
            return lr;
        }
        #endregion

        /// <summary>
        /// Writes text to the given file name directly in the log folder, with no date suffix and
        /// no mutex. RemoveOldFiles leaves such a file alone unless its name starts with one of the
        /// three log prefixes.
        /// </summary>
        public static void saveToFile(string fileName, string text)
        {
            string separator = folder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? "" : Path.DirectorySeparatorChar.ToString();
            string target = folder + separator + fileName;
            CommonUtils.writeString2File(text, target);
        }

        #region Warning logging

        #region WriteWarning overloaded methods
        public static void writeWarning(string text)
        {
            writeWarning(String.Empty, text);
        }

        /// <summary>
        /// Same line format and failure handling as the private writeInfo, but into today's
        /// WarningLog file.
        /// </summary>
        private static void writeWarning(string methodName, string text)
        {
            try
            {
                string filename = GetFileName(WARNING_FILENAME, "txt");

                string message = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, methodName, text, Environment.NewLine);

                CommonUtils.writeString2File(message, filename);
            }
            catch (Exception ex)
            {
                try
                {
                    writeError(text, ex);
                }
                catch (Exception) { }
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Selects which text the mode-taking writeInfo overloads write.
        /// </summary>
        public enum TalkingMode
        {
            Debug,
            Release
        }
    }

    /// <summary>
    /// XmlSerializer shape of a free-text error record: a LogRecord root with DateTime and Text
    /// attributes and an optional Exception element.
    /// </summary>
    [XmlRoot("LogRecord")]
    public class LogRecord
    {
        private DateTime dateTime;
        private string text;
        private MyException exception;

        /// <summary>
        /// Serialized as yyyy-MM-dd HH:mm:ss, so sub-second precision is lost. The setter parses
        /// that text back when deserializing.
        /// </summary>
        [XmlAttribute("DateTime")]
        public string DateTime
        {
            get
            {
                return dateTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            set
            {
                dateTime = System.DateTime.Parse(value);
            }
        }

        [XmlAttribute("Text")]
        public string Text
        {
            get
            {
                return text;
            }
            set
            {
                text = value;
            }
        }

        /// <summary>
        /// Null when the record has no exception, in which case XmlSerializer writes no Exception
        /// element.
        /// </summary>
        [XmlElement("Exception")]
        public MyException Exception
        {
            get
            {
                return exception;
            }
            set
            {
                exception = value;
            }
        }

        public LogRecord(string text, Exception ex)
        {
            this.text = text;
            dateTime = System.DateTime.Now;

            if (ex != null)
                exception = new MyException(ex);
            else
                exception = null;
        }

        /// <summary>
        /// XmlSerializer needs a parameterless constructor. This one stamps the current time with
        /// no text and no exception.
        /// </summary>
        public LogRecord()
            : this(null, null)
        {
        }
    }

    /// <summary>
    /// Copies an Exception into plain properties that XmlSerializer can write: type name, message,
    /// stack trace, Data entries and the nested inner exception chain.
    /// </summary>
    [XmlRoot("MyException")]
    public class MyException
    {
        private string message;
        private MyException innerException;
        private string stackTrace;
        private string name;
        private List<string> dataDictionary;

        [XmlAttribute("Type")]
        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        [XmlElement("Message")]
        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
            }
        }

        [XmlElement("InnerException")]
        public MyException InnerException
        {
            get
            {
                return innerException;
            }
            set
            {
                innerException = value;
            }
        }

        [XmlElement("StackTrace")]
        public string StackTrace
        {
            get
            {
                return stackTrace;
            }
            set
            {
                stackTrace = value;
            }
        }

        [XmlElement("DataDictionary")]
        public List<string> DataDictionary
        {
            get
            {
                return dataDictionary;
            }
            set
            {
                dataDictionary = value;
            }
        }

        /// <summary>
        /// Recurses on InnerException so the whole chain nests as InnerException elements. A null
        /// argument leaves every field null.
        /// </summary>
        public MyException(Exception ex)
        {
            if (ex != null)
            {
                this.message = ex.Message;
                if (ex.InnerException != null)
                    innerException = new MyException(ex.InnerException);
                else
                    innerException = null;
                stackTrace = ex.StackTrace;
                this.name = ex.GetType().FullName;
                // Each Data entry becomes "key - value". When Data is empty the list stays null
                // and no DataDictionary element is written.
                if (ex.Data != null && ex.Data.Count > 0)
                {
                    List<string> dataDict = new List<string>();

                    foreach (var key in ex.Data.Keys)
                    {
                        var value = ex.Data[key];
                        dataDict.Add(key + " - " + value);
                    }
                    dataDictionary = dataDict;
                }
            }
        }

        /// <summary>
        /// Parameterless constructor required by XmlSerializer.
        /// </summary>
        public MyException()
        {
        }
    }

    /// <summary>
    /// Plain holder pairing a client name with its call parameters.
    /// </summary>
    public class WebMethodParameters
    {
        private string client;
        private NameValue[] parameters;

        public string Client
        {
            get
            {
                return this.client;
            }
            set
            {
                this.client = value;
            }
        }

        public NameValue[] Parameters
        {
            get
            {
                return this.parameters;
            }
            set
            {
                this.parameters = value;
            }
        }

        public WebMethodParameters(string client, NameValue[] parameters)
        {
            this.client = client;
            this.parameters = parameters;
        }
    }

    /// <summary>
    /// Extends the client and parameters with a key and a DataManager action.
    /// </summary>
    public class WebMethodParametersWithKey : WebMethodParameters
    {
        private string key;
        private DataManager.UpdatableAction action;

        public string Key
        {
            get
            {
                return key;
            }
            set
            {
                key = value;
            }
        }

        public DataManager.UpdatableAction Action
        {
            get
            {
                return action;
            }
            set
            {
                action = value;
            }
        }

        public WebMethodParametersWithKey(string client, NameValue[] parameters, string key, DataManager.UpdatableAction action)
            : base(client, parameters)
        {
            this.key = key;
            this.action = action;
        }
    }

}
