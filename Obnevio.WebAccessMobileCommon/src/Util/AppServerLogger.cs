/*
 * Sends the web API's diagnostics to two outputs: ETW events written through this EventSource on
 * its Operational, Admin and Debug channels, and NLog. The static entry points first gather the
 * request's session id and sanitized URL from HttpContext, or from the worker-thread info, and
 * build a message text. They then hand that text to the Internal* helpers, which compare the
 * message level with EventLogLevel for the Admin channel and with TraceLogLevel for NLog and the
 * Debug channel. A static table of per-session trace settings adds repository and user names to
 * trace lines for traced sessions. The class also manages a log directory on disk: it deletes .log
 * files past a configured age and copies recent ones to S3 under a pair of static locks.
 */
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileConfig;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web;
using System.Web.SessionState;
using Web.Util;
using static Obnevio.WebAccessMobileConfig.Configurations.WAMLoggingOptions;
using LogLevel = Obnevio.WebAccessMobileConfig.Configurations.WAMLoggingOptions.LogLevel;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// Encapsulates Operational and Debug ETW events.
    /// Operational - Lifecycle and status events intended to be viewed in Event Logs for proper running of the Service
    /// Debug - any code flow information for maintaining and tracing for debugging. Expected to be noisy and high volume..
    /// </summary>
    [EventSourceAttribute(Name = "Obnevio-AppServer-WebApi")]
    public sealed class AppServerLogger : EventSource
    {
        /// <summary>
        /// Punctuation that Sanitize keeps in operation names besides letters and digits. Any other
        /// character, such as '&amp;', '%' or a space, is dropped from the URL before it is logged.
        /// </summary>
        private const string SafeLoggingChars = "./?=-_";

        /// <summary>
        /// Passed as the default argument to WebServerUtil.GetRegistryInt when
        /// ServerDebugConsoleLevel is read, then cast straight to LogLevel.
        /// </summary>
        private const int defaultDebugConsoleLevel = 0;

        // A convenient static ref to an instance of the Log object
        public static AppServerLogger Log = new AppServerLogger();
        // Logging using the NLog logger
        public static NLog.Logger nLogger = NLog.LogManager.GetCurrentClassLogger();

        #region Exception logging
        /// <summary>
        /// Report exceptions that are critical and need to be listed in the system event log.
        /// </summary>
        public static void LogCriticalException(Exception ex)
        {
            // Each of these four wrappers fixes the level and uses ErrorType.Generic. Errors
            // logged through them therefore reach the event log as GeneralCritical when Critical
            // and as GeneralError otherwise, never as a task-specific event.
            LogException(ex, LogLevel.Critical, ErrorType.Generic);
        }

        /// <summary>
        /// Report exceptions that are important and will likely need to be listed in the system event log.
        /// </summary>
        public static void LogImportantException(Exception ex)
        {
            LogException(ex, LogLevel.Important, ErrorType.Generic);
        }

        /// <summary>
        /// Report exceptions that are typically for informational purpose.
        /// </summary>
        public static void LogInformationalException(Exception ex)
        {
            LogException(ex, LogLevel.Informational, ErrorType.Generic);
        }

        /// <summary>
        /// Report exceptions that are typically needed only for debugging.
        /// </summary>
        public static void LogDebugException(Exception ex)
        {
            LogException(ex, LogLevel.Debug, ErrorType.Generic);
        }

        /// <summary>
        /// Report exceptions in the event tracing facility.
        /// </summary>
        public static void LogException(Exception ex, LogLevel messageLogLevel = LogLevel.Important, ErrorType errorType = ErrorType.Generic, string msgPrefix = null)
        {
            // Cheap gate before any string building: it returns only when none of the trace,
            // event-log and debug-console thresholds would accept this level. Passing it does not
            // guarantee output, because InternalLogError and InternalTraceException each apply
            // their own narrower check.
            if (!IsLoggingEnabled(messageLogLevel))
            {
                return;
            }

            // Collect current logging context. This does not need to be collected before checking if
            // logging is enabled since it is not very costly.
            CurrentOperationContext operationContext = GetCurrentOperationContext();

            // Log the exception to event log.
            StringBuilder sbExceptionProperties = new StringBuilder();
            // An optional caller prefix comes first, so it heads the text sent to both the event
            // log and the trace.
            if (!string.IsNullOrEmpty(msgPrefix))
            {
                sbExceptionProperties.AppendLine(msgPrefix);
            }
            // This always appends a line, which is blank when no operation name was found.
            sbExceptionProperties.AppendLine((!String.IsNullOrEmpty(operationContext.OperationName) ? "  Operation: " + operationContext.OperationName : ""));
            sbExceptionProperties.AppendLine("Exception details:");

            // Walks the InnerException chain from outer to inner and writes one Message line for
            // each. For example, an InvalidOperationException wrapping an IOException yields two
            // lines, with the outer message first.
            Exception currentException = ex;
            while (currentException != null)
            {
                sbExceptionProperties.AppendLine("  Message: " + currentException.Message);
                currentException = currentException.InnerException;
            }

            // Stack detail is added only when ETW tracing is on. The same text also goes to the
            // event log, so turning UseSystemEventTrace off shortens event-log entries too.
            if (UseSystemEventTrace)
            {
                sbExceptionProperties.AppendLine("Exception encountered, stack trace:");
                try
                {
                    StackTrace st = new StackTrace(1); // start at caller of LogException.
                    // At most four frames are listed. A frame whose method has no ReflectedType is
                    // skipped but still uses up a slot, so fewer than four lines can appear. When
                    // LogException is entered through LogCriticalException or another wrapper, the
                    // wrapper is the first frame listed.
                    for (int i = 0; i < Math.Min(4, st.FrameCount); i++)
                    {
                        System.Reflection.MethodBase methodInfo = st.GetFrame(i).GetMethod();
                        Type type = methodInfo.ReflectedType;
                        if (type != null)
                        {
                            string nameSpace = type.Namespace;
                            sbExceptionProperties.AppendLine("  " + nameSpace + "." + type.Name + "." + methodInfo.Name);
                        }
                    }
                    // The chain is walked a second time, now with each exception's own StackTrace.
                    // With tracing on, every message therefore appears twice: once in the short
                    // list above and once here.
                    sbExceptionProperties.AppendLine("Exception details:");

                    currentException = ex;
                    while (currentException != null)
                    {
                        sbExceptionProperties.AppendLine("  Message: " + currentException.Message);
                        sbExceptionProperties.AppendLine("  Stack trace: " + currentException.StackTrace);
                        currentException = currentException.InnerException;
                    }
                }
                catch (Exception)
                {
                    // Do nothing. Just skip untested/unverified logging in case it's incorrect.
                }
            }

            InternalLogError(operationContext, messageLogLevel, errorType, sbExceptionProperties.ToString());
            // Both outputs receive the same composed text. InternalTraceException also gets the
            // exception object, so NLog can render it with its own exception layout.
            InternalTraceException(ex, sbExceptionProperties.ToString(), operationContext, messageLogLevel);
        }

        /// <summary>
        /// Report a generic error that doesn't generate an exception.
        /// </summary>
        public static void LogError(string message, ErrorType errorType, LogLevel messageLogLevel = LogLevel.Important)
        {
            // Null or empty messages are dropped silently. Unlike LogException, no
            // IsLoggingEnabled gate is applied; the level checks happen inside InternalLogError
            // and InternalTraceError.
            if (String.IsNullOrEmpty(message))
            {
                return;
            }

            // Collect current logging context. This does not need to be collected before checking if
            // logging is enabled since it is not very costly.
            CurrentOperationContext operationContext = GetCurrentOperationContext();

            // Log the message to event log.
            StringBuilder sbMessageProperties = new StringBuilder();
            // The event-log text is an operation line (empty when unknown) followed by the
            // message. InternalTraceError receives only the raw message, not this composed text.
            sbMessageProperties.AppendLine((!String.IsNullOrEmpty(operationContext.OperationName) ? " | Operation: " + operationContext.OperationName : ""));
            sbMessageProperties.AppendLine("  Message: " + message);
            InternalLogError(operationContext, messageLogLevel, errorType, sbMessageProperties.ToString());
            InternalTraceError(message, operationContext, messageLogLevel);
        }

        /// <summary>
        /// Report a warning that doesn't generate an exception.
        /// </summary>
        public static void LogWarning(string message, LogLevel messageLogLevel = LogLevel.Important)
        {
            if (String.IsNullOrEmpty(message))
            {
                return;
            }

            // Collect current logging context. This does not need to be collected before checking if
            // logging is enabled since it is not very costly.
            CurrentOperationContext operationContext = GetCurrentOperationContext();

            // Log the message to event log.
            StringBuilder sbMessageProperties = new StringBuilder();
            sbMessageProperties.AppendLine((!String.IsNullOrEmpty(operationContext.OperationName) ? " | Operation: " + operationContext.OperationName : ""));
            sbMessageProperties.AppendLine("  Message: " + message);
            // The composed text goes to the Admin and Debug warning events, while NLog below
            // receives just the raw message.
            InternalLogWarning(operationContext, messageLogLevel, sbMessageProperties.ToString());

            // NLog output uses the same TraceLogLevel threshold as the ETW trace warning but does
            // not depend on UseSystemEventTrace.
            if (messageLogLevel <= TraceLogLevel)
            {
                nLogger.Warn(message);
            }
        }
        #endregion

        #region Traces

        /// <summary>
        /// Reset NLog config, mainly for unit test.
        /// </summary>
        public static void Reset()
        {
            // ReconfigExistingLoggers makes loggers that were already created, including the
            // static nLogger, pick up the current configuration.
            LogManager.Configuration.Reload();
            LogManager.ReconfigExistingLoggers();
        }

        /// <summary>
        /// Write trace message to trace log area. This is for verbose debugging output.
        /// </summary>
        public static void TraceMessage(string message)
        {
            // A None trace level turns this method off entirely, for both ETW and NLog, whatever
            // the per-session settings are.
            if (String.IsNullOrEmpty(message) || (TraceLogLevel == LogLevel.None))
            {
                return;
            }

            // Each call gets a fresh GUID as its ETW event id, so an id identifies one trace line
            // only.
            string eventId = Guid.NewGuid().ToString();
            string sessionId = GetCurrentOperationContext().SessionId;
            // Messages outside any session are filed under the literal session id "Global", the
            // same fallback that the ETW event methods apply.
            if (string.IsNullOrEmpty(sessionId))
            {
                sessionId = "Global";
            }

            string repoName = string.Empty;
            string userName = string.Empty;
            // Repository and user names are attached only while this session's tracing is on. A
            // disabled session still has an entry in s_SessionTracing with level None, so
            // IsSessionTracingEnabled is checked before the lookup.
            if (IsSessionTracingEnabled(sessionId) && s_SessionTracing.TryGetValue(sessionId, out var traceInfo))
            {
                repoName = traceInfo.repoName;
                userName = traceInfo.userName;
            }
            if (UseSystemEventTrace)
            {
                Log.TraceMsg(eventId, sessionId, repoName, userName, message);
            }

            // The longer NLog format is used only when both names are known. A session traced with
            // an empty repository or user name falls back to the short form.
            if (!string.IsNullOrEmpty(repoName) && !string.IsNullOrEmpty(userName))
            {
                nLogger.Trace("SessionId = {0}, Repository:{1}, User:{2}, Message:{3}", sessionId, repoName, userName, message);
            }
            else
            {
                nLogger.Trace("SessionId = {0}, Message:{1}", sessionId, message);
            }
        }

        /// <summary>
        /// Writes a method entry line, an exit line or a plain trace line. When the caller omits
        /// memberName, the compiler fills it with the calling method's name. The text is the
        /// progress label, a line break, the member name and then message with no separator. For
        /// example, TraceMethod(" id=5", MethodProgress.Start) called from GetEntry gives "Method
        /// Start:" followed by "GetEntry id=5" on the next line.
        /// </summary>
        public static void TraceMethod(
            string message = null,
            MethodProgress methodProgress = MethodProgress.None,
            [CallerMemberName] string memberName = ""
        )
        {
            // Only a None trace level stops this method. message may be null or blank, in which
            // case only the member name is written.
            if (TraceLogLevel == LogLevel.None)
            {
                return;
            }

            string eventId = Guid.NewGuid().ToString();
            string sessionId = GetCurrentOperationContext().SessionId;
            if (string.IsNullOrEmpty(sessionId))
            {
                sessionId = "Global";
            }

            string repoName = string.Empty;
            string userName = string.Empty;
            if (IsSessionTracingEnabled(sessionId) && s_SessionTracing.TryGetValue(sessionId, out var traceInfo))
            {
                repoName = traceInfo.repoName;
                userName = traceInfo.userName;
            }

            StringBuilder sbMessage = new StringBuilder();
            if (methodProgress == MethodProgress.Start)
            {
                sbMessage.Append("Method Start:");
            }
            else if (methodProgress == MethodProgress.End)
            {
                sbMessage.Append("Method End:");
            }

            if (methodProgress != MethodProgress.None)
            {
                sbMessage.AppendLine();
            }

            sbMessage.Append(memberName);
            if (!string.IsNullOrWhiteSpace(message))
            {
                sbMessage.Append(message);
            }

            // Length is zero only when memberName is empty, progress is None and message is blank.
            // In that case ETW gets nothing, though NLog below still writes a line with an empty
            // message.
            if (UseSystemEventTrace && sbMessage.Length > 0)
            {
                // The progress value picks the ETW event: None writes TraceMsg (14), Start writes
                // TraceApiCallBeginMessage (15) and End writes TraceApiCallEndMessage (16). The
                // end event carries no repository or user name.
                if (methodProgress == MethodProgress.None)
                {
                    Log.TraceMsg(eventId, sessionId, repoName, userName, sbMessage.ToString());
                }
                else if (methodProgress == MethodProgress.Start)
                {
                    Log.TraceApiCallBeginMessage(eventId, sessionId, repoName, userName, sbMessage.ToString());
                }
                else if (methodProgress == MethodProgress.End)
                {
                    Log.TraceApiCallEndMessage(eventId, sessionId, sbMessage.ToString());
                }
            }

            if (!string.IsNullOrEmpty(repoName) && !string.IsNullOrEmpty(userName))
            {
                // The StringBuilder is passed as a format argument, so NLog renders it through
                // ToString when the line is formatted.
                nLogger.Trace("SessionId = {0}, Repository:{1}, User:{2}, Message:{3}", sessionId, repoName, userName, sbMessage);
            }
            else
            {
                nLogger.Trace("SessionId = {0}, Message:{1}", sessionId, sbMessage);
            }
        }
        #endregion
        #region Operational events
        /// <summary>
        /// The Event attributes define the ETW manifest. The number must equal the id passed to
        /// WriteEvent in the method body, and Message is the event's display template. Starting
        /// carries the Start opcode on the Setup task, which SetupFailure shares with the Stop
        /// opcode.
        /// </summary>
        [Event(1, Message = "App Server Starting...", Level = EventLevel.Informational, Channel = EventChannel.Operational, Opcode = AppServerLogger.Opcodes.Start, Task = Tasks.Setup, Keywords = Keywords.Service)]
        public void Starting()
        {
            // IsEnabled is false when no ETW listener is attached, so WriteEvent is skipped. The
            // NLog copy below is written regardless of ETW listeners.
            if (IsEnabled())
            {
                WriteEvent(1);
            }
            // The NLog line reuses the attribute's Message through reflection, so editing the text
            // in [Event] changes both outputs. GetMethod looks the method up by its name string,
            // which must be updated if the method is renamed.
            if (TraceLogLevel > LogLevel.None)
            {
                // Write event to NLog providers
                var eventAttribute = (EventAttribute)typeof(AppServerLogger).GetMethod("Starting").GetCustomAttributes(typeof(EventAttribute), true)[0];
                nLogger.Info(eventAttribute.Message);
            }
        }
        /// <summary>
        /// Started, Stopping and Stopped follow the same pattern as Starting, with ids 2, 3 and 4
        /// and the Service keyword, but without an opcode or a task.
        /// </summary>
        [Event(2, Message = "App Server Started...", Level = EventLevel.Informational, Channel = EventChannel.Operational, Keywords = Keywords.Service)]
        public void Started()
        {
            if (IsEnabled())
            {
                WriteEvent(2);
            }
            if (TraceLogLevel > LogLevel.None)
            {
                // Write event to NLog providers
                var eventAttribute = (EventAttribute)typeof(AppServerLogger).GetMethod("Started").GetCustomAttributes(typeof(EventAttribute), true)[0];
                nLogger.Info(eventAttribute.Message);
            }
        }
        [Event(3, Message = "App Server Stopping...", Level = EventLevel.Informational, Channel = EventChannel.Operational, Keywords = Keywords.Service)]
        public void Stopping()
        {
            if (IsEnabled())
            {
                WriteEvent(3);
            }
            if (TraceLogLevel > LogLevel.None)
            {
                // Write event to NLog providers
                var eventAttribute = (EventAttribute)typeof(AppServerLogger).GetMethod("Stopping").GetCustomAttributes(typeof(EventAttribute), true)[0];
                nLogger.Info(eventAttribute.Message);
            }
        }
        [Event(4, Message = "App Server Stopped...", Level = EventLevel.Informational, Channel = EventChannel.Operational, Keywords = Keywords.Service)]
        public void Stopped()
        {
            if (IsEnabled())
            {
                WriteEvent(4);
            }
            if (TraceLogLevel > LogLevel.None)
            {
                // Write event to NLog providers
                var eventAttribute = (EventAttribute)typeof(AppServerLogger).GetMethod("Stopped").GetCustomAttributes(typeof(EventAttribute), true)[0];
                nLogger.Info(eventAttribute.Message);
            }

        }
        /// <summary>
        /// Critical event on the Admin channel. The error string fills the {0} slot, so error "disk
        /// full" displays "Setup Failure: disk full". InternalLogError also routes
        /// ErrorType.Service here.
        /// </summary>
        [Event(5, Message = "Setup Failure: {0}", Level = EventLevel.Critical, Channel = EventChannel.Admin, Opcode = AppServerLogger.Opcodes.Stop, Task = Tasks.Setup)]
        public void SetupFailure(string error)
        {

            if (IsEnabled())
            {
                WriteEvent(5, error);
            }
            if (TraceLogLevel > LogLevel.None)
            {
                // Write event to NLog providers
                var eventAttribute = (EventAttribute)typeof(AppServerLogger).GetMethod("SetupFailure").GetCustomAttributes(typeof(EventAttribute), true)[0];
                var eventPayload = new object[] { error };
                // The payload array makes NLog format the attribute's template, so the NLog line
                // reads the same as the ETW message.
                nLogger.Info(eventAttribute.Message, eventPayload);
            }

        }
        #endregion

        #region Specific error events reported out of the Event Log API
        /// <summary>
        /// Events 6 to 13 share one payload shape: event id, session id and message. The {2}
        /// template shows only the message, and an empty session id is written as "Global". The
        /// parameters must stay in the order passed to WriteEvent, because EventSource maps payload
        /// fields by position.
        /// </summary>
        [Event(6, Message = "{2}", Level = EventLevel.Critical, Channel = EventChannel.Admin)]
        public void GeneralCritical(string eventId, string sessionId, string message)
        {
            if (IsEnabled())
            {
                WriteEvent(6, eventId, (String.IsNullOrEmpty(sessionId) ? "Global" : sessionId), message);
            }
        }

        /// <summary>
        /// Declared at Informational level. InternalLogError sends non-critical errors of
        /// ErrorType.Generic here, as well as any type that has no case of its own.
        /// </summary>
        [Event(7, Message = "{2}", Level = EventLevel.Informational, Channel = EventChannel.Admin)]
        public void GeneralError(string eventId, string sessionId, string message)
        {
            if (IsEnabled())
            {
                WriteEvent(7, eventId, (String.IsNullOrEmpty(sessionId) ? "Global" : sessionId), message);
            }
        }

        /// <summary>
        /// Events 8 to 12 differ only in id and Task, which lets an event viewer filter errors by
        /// area. InternalLogError chooses among them by ErrorType.
        /// </summary>
        [Event(8, Message = "{2}", Level = EventLevel.Informational, Channel = EventChannel.Admin, Task = Tasks.Authentication)]
        public void AuthenticationError(string eventId, string sessionId, string message)
        {
            if (IsEnabled())
            {
                WriteEvent(8, eventId, (String.IsNullOrEmpty(sessionId) ? "Global" : sessionId), message);
            }
        }

        [Event(9, Message = "{2}", Level = EventLevel.Informational, Channel = EventChannel.Admin, Task = Tasks.Entry)]
        public void EntryError(string eventId, string sessionId, string message)
        {
            if (IsEnabled())
            {
                WriteEvent(9, eventId, (String.IsNullOrEmpty(sessionId) ? "Global" : sessionId), message);
            }
        }

        [Event(10, Message = "{2}", Level = EventLevel.Informational, Channel = EventChannel.Admin, Task = Tasks.Metadata)]
        public void MetadataError(string eventId, string sessionId, string message)
        {
            if (IsEnabled())
            {
                WriteEvent(10, eventId, (String.IsNullOrEmpty(sessionId) ? "Global" : sessionId), message);
            }
        }

        [Event(11, Message = "{2}", Level = EventLevel.Informational, Channel = EventChannel.Admin, Task = Tasks.BusinessProcess)]
        public void BusinessProcessError(string eventId, string sessionId, string message)
        {
            if (IsEnabled())
            {
                WriteEvent(11, eventId, (String.IsNullOrEmpty(sessionId) ? "Global" : sessionId), message);
            }
        }

        [Event(12, Message = "{2}", Level = EventLevel.Informational, Channel = EventChannel.Admin, Task = Tasks.Briefcase)]
        public void BriefcaseError(string eventId, string sessionId, string message)
        {
            if (IsEnabled())
            {
                WriteEvent(12, eventId, (String.IsNullOrEmpty(sessionId) ? "Global" : sessionId), message);
            }
        }

        /// <summary>
        /// InternalLogWarning writes this event for warnings at levels up to Important that also
        /// pass the event-log threshold.
        /// </summary>
        [Event(13, Message = "{2}", Level = EventLevel.Informational, Channel = EventChannel.Admin)]
        public void GeneralWarning(string eventId, string sessionId, string message)
        {
            if (IsEnabled())
            {
                WriteEvent(13, eventId, (String.IsNullOrEmpty(sessionId) ? "Global" : sessionId), message);
            }
        }
        #endregion

        #region Specific debug events reported out of the Debug API
        /// <summary>
        /// Debug-channel trace that carries the repository and user name as extra payload fields.
        /// Its Verbose level means an ETW session must enable verbose events to receive it.
        /// </summary>
        [Event(14, Message = "{2}", Level = EventLevel.Verbose, Channel = EventChannel.Debug)]
        public void TraceMsg(string eventId, string sessionId, string repoName, string userName, string message)
        {
            if (IsEnabled())
            {
                WriteEvent(14, eventId, (String.IsNullOrEmpty(sessionId) ? "Global" : sessionId), repoName, userName, message);
            }
        }

        /// <summary>
        /// Begin and end pair for TraceMethod: Start and Stop opcodes on Tasks.Default with the
        /// APICall keyword, so a listener can select method entry and exit events by that keyword
        /// alone. The end event has no repository or user fields.
        /// </summary>
        [Event(15, Message = "{2}", Level = EventLevel.Verbose, Channel = EventChannel.Debug, Opcode = AppServerLogger.Opcodes.Start, Task = Tasks.Default, Keywords = Keywords.APICall)]
        public void TraceApiCallBeginMessage(string eventId, string sessionId, string repoName, string userName, string message)
        {
            if (IsEnabled())
            {
                WriteEvent(15, eventId, (String.IsNullOrEmpty(sessionId) ? "Global" : sessionId), repoName, userName, message);
            }
        }

        [Event(16, Message = "{2}", Level = EventLevel.Verbose, Channel = EventChannel.Debug, Opcode = AppServerLogger.Opcodes.Stop, Task = Tasks.Default, Keywords = Keywords.APICall)]
        public void TraceApiCallEndMessage(string eventId, string sessionId, string message)
        {
            if (IsEnabled())
            {
                WriteEvent(16, eventId, (String.IsNullOrEmpty(sessionId) ? "Global" : sessionId), message);
            }
        }

        /// <summary>
        /// Receives the full composed text from InternalTraceException and the raw message from
        /// InternalTraceError, at Error level on the Debug channel.
        /// </summary>
        [Event(17, Message = "{2}", Level = EventLevel.Error, Channel = EventChannel.Debug)]
        public void TraceError(string eventId, string sessionId, string message)
        {
            if (IsEnabled())
            {
                WriteEvent(17, eventId, (String.IsNullOrEmpty(sessionId) ? "Global" : sessionId), message);
            }
        }

        /// <summary>
        /// Receives InternalLogWarning's composed text when the warning passes TraceLogLevel and
        /// ETW tracing is on.
        /// </summary>
        [Event(18, Message = "{2}", Level = EventLevel.Warning, Channel = EventChannel.Debug)]
        public void TraceWarning(string eventId, string sessionId, string message)
        {
            if (IsEnabled())
            {
                WriteEvent(18, eventId, (String.IsNullOrEmpty(sessionId) ? "Global" : sessionId), message);
            }
        }
        #endregion

        #region Event and trace level settings
        /// <summary>
        /// The configured trace level, which specifies a threshold for what we write to our ETW trace stream.
        /// (Note - it's expected that there will be Session Specific trace streams that we'll write over a web
        /// service as well.)
        /// Configurable through web.config setting.
        /// </summary>
        public static LogLevel TraceLogLevel
        {
            // Configuration is read on every access. Any exception while reading it yields
            // Important, so logging keeps a threshold when the settings cannot be loaded.
            get
            {
                try
                {
                    return Configuration.Instance.GetConfiguration().WAMLoggingOptions.TraceLogLevel;
                }
                catch
                {
                    // default.
                    return LogLevel.Important;
                }
            }
        }

        /// <summary>
        /// The configured event log level, which specifies a threshold for what we write to the system event log.
        /// </summary>
        public static LogLevel EventLogLevel
        {
            // Same fallback as TraceLogLevel: Important when reading configuration throws. This
            // threshold governs the Admin-channel events written by InternalLogError and
            // InternalLogWarning, as well as the AnyTracingEnabled check.
            get
            {
                try
                {
                    return Configuration.Instance.GetConfiguration().WAMLoggingOptions.EventLogLevel;
                }
                catch
                {
                    // default.
                    return LogLevel.Important;
                }
            }
        }

        /// <summary>
        /// Represents a summary of all currently traced sessions. Given how logging defined was defined,
        /// we decide trace level per session not per trace.
        /// </summary>
        private class SessionTraceInfo
        {
            /// <summary>
            /// Trace level for this session. DisableSessionTracing sets it to None instead of
            /// removing the entry.
            /// </summary>
            public LogLevel logLevel;
            public string sessionId;
            /// <summary>
            /// Repository and user names are taken from the WAMRepository when tracing is enabled
            /// and are added to that session's trace lines.
            /// </summary>
            public string repoName;
            public string userName;
            public string userSid;
            /// <summary>
            /// Repository instance GUID as text, returned by GetSessionTraceID.
            /// </summary>
            public string traceId;
            public int logWrites;
        }

        /// <summary>
        /// Keyed by session id. EnableSessionTracing adds or replaces entries, and no method
        /// removes them, so a disabled session keeps an entry whose logLevel is None.
        /// </summary>
        private static ConcurrentDictionary<string, SessionTraceInfo> s_SessionTracing = new ConcurrentDictionary<string, SessionTraceInfo>();
        /// <summary>
        /// False means no session is traced, which lets GetSessionLogLevel skip the dictionary.
        /// EnableSessionTracing sets the flag, and DisableSessionTracing recomputes it from all
        /// entries.
        /// </summary>
        private static bool s_SessionTracingEnabled = false;

        /// <summary>
        /// Return the current operational context. For web sources, this information is sourced from the
        /// HttpContext. Care must be taken to not attempt to access a disposed of HttpContext.
        /// </summary>
        public static CurrentOperationContext GetCurrentOperationContext()
        {
            // Starts with empty ids and the current local time. Any source that fails below leaves
            // those defaults in place.
            CurrentOperationContext context = new CurrentOperationContext();

            try
            {
                // HttpContext.Current is null on threads that are not serving a request; then only
                // the worker-thread fallback below can supply an id.
                HttpContext httpContext = HttpContext.Current;
                if (httpContext != null)
                {
                    HttpSessionState session = httpContext.Session;
                    // Session and request reads are guarded separately, so a failure reading one
                    // still lets the other and the timestamp be collected.
                    try
                    {
                        if (session != null)
                        {
                            context.SessionId = session.SessionID;
                        }
                    }
                    catch (Exception)
                    {
                        // Do nothing if this access fails.
                    }

                    try
                    {
                        HttpRequest httpRequest = httpContext.Request;
                        if (httpRequest != null)
                        {
                            // Sanitize reduces RawUrl, and a URL outside the application path
                            // gives an empty operation name.
                            context.OperationName = Sanitize(httpContext, httpRequest.RawUrl);
                        }
                    }
                    catch (Exception)
                    {
                        // Do nothing if this access fails.
                    }

                    // This is the request's start time from the HttpContext, not the moment of
                    // logging.
                    context.Timestamp = httpContext.Timestamp;
                }
            }
            catch (Exception)
            {
                // Do nothing if this access fails.
            }

            // When the request had no session, worker-thread info from WebStorageModule supplies
            // both the session id and the operation name. It replaces any name taken from the URL
            // above and leaves the timestamp unchanged.
            if (string.IsNullOrEmpty(context.SessionId))
            {
                try
                {
                    WebStorageModule.WorkerThreadInfo workerThreadInfo = WebStorageModule.GetCurrentThreadWorkerInfo();
                    if (workerThreadInfo != null)
                    {
                        context.SessionId = workerThreadInfo.SessionId;
                        context.OperationName = workerThreadInfo.OperationName;
                    }
                }
                catch (Exception)
                {
                    // Do nothing if this access fails.
                }
            }

            return context;
        }

        /// <summary>
        /// Returns an empty string when the URL does not start with the application path (compared
        /// case-insensitively). Otherwise it returns the URL with every character dropped except
        /// letters, digits and SafeLoggingChars, and the path prefix is kept. For example, with
        /// ApplicationPath "/app", "/app/api/entry?id=5&amp;x=a b" becomes
        /// "/app/api/entry?id=5x=ab", and "/other/x" becomes empty. A null URL throws, which
        /// GetCurrentOperationContext catches.
        /// </summary>
        private static string Sanitize(HttpContext context, string url)
        {
            // For logging purposes, we want to sanitize the URL to just the short operation name
            // aka API method. Any extra page file path is stripped away. Path parameters may
            // also  optionally be stripped out.
            if (!url.StartsWith(context.Request.ApplicationPath, StringComparison.InvariantCultureIgnoreCase))
            {
                return "";
            }

            return new string(url.Where(c => char.IsLetterOrDigit(c) || SafeLoggingChars.Contains(c)).ToArray());
        }

        /// <summary>
        /// Convert log level enum to compact disply string used in log messages.
        /// </summary>
        /// <param name="messageLogLevel">LogLevel</param>
        /// <returns>A formatted string</returns>
        private static string CompactLogLevelString(LogLevel messageLogLevel)
        {
            // Every named level maps to a nine-character label padded with spaces, so columns line
            // up; any other value falls back to its enum name without padding.
            switch (messageLogLevel)
            {
                case LogLevel.Important:
                    return "IMPORTANT";
                case LogLevel.Critical:
                    return "CRITICAL ";
                case LogLevel.Informational:
                    return "INFO     ";
                case LogLevel.Debug:
                    return "DEBUG    ";
                default:
                    return messageLogLevel.ToString();
            }
        }
        #region verbosity and deep debug logging

        /// <summary>
        /// Indicate whether a given repo (and user) is traced
        /// </summary>
        public static bool IsSessionTracingEnabled(string sessionId)
        {
            // Any level above None counts as traced. The answer also depends on the global flag
            // checked in GetSessionLogLevel.
            return GetSessionLogLevel(sessionId) > LogLevel.None;
        }

        /// <summary>
        /// What log level (if any) is enabled for the given session
        /// </summary>
        public static LogLevel GetSessionLogLevel(string sessionId)
        {
            // While the flag is false, every session reports None without a lookup, even if
            // disabled entries remain. ConcurrentDictionary rejects a null key, so once any
            // session is traced, callers must pass a non-null session id.
            if (!s_SessionTracingEnabled)
                return LogLevel.None;

            if (s_SessionTracing.TryGetValue(sessionId, out var traceInfo))
            {
                return traceInfo.logLevel;
            }
            return LogLevel.None;
        }

        /// <summary>
        /// The TraceID for a given session.
        /// </summary>
        public static string GetSessionTraceID(string sessionId)
        {
            // Unlike GetSessionLogLevel, this ignores both the flag and the entry's level, so a
            // session whose tracing was disabled still returns its trace id. An unknown session
            // returns an empty string.
            if (s_SessionTracing.TryGetValue(sessionId, out var traceInfo))
            {
                return traceInfo.traceId;
            }
            return "";
        }

        /// <summary>
        /// Are any tracing attempts at a given level going to be traced
        /// </summary>
        public static bool AnyTracingEnabled(LogLevel logLevel)
        {
            // True when any session is traced at any level, or when the event-log threshold admits
            // logLevel; TraceLogLevel is not consulted.
            return s_SessionTracingEnabled || EventLogLevel >= logLevel;
        }

        /// <summary>
        /// A level of None or lower turns tracing off instead of storing that level. Otherwise the
        /// session's entry is replaced whole, so re-enabling with another repository refreshes the
        /// names and the trace id. repo, its Session and its UserIdentity must be non-null here.
        /// </summary>
        public static void EnableSessionTracing(string sessionId, LogLevel logLevel, WAMRepository repo)
        {
            if (logLevel <= LogLevel.None)
            {
                DisableSessionTracing(sessionId);
            }
            else
            {
                s_SessionTracing[sessionId] = new SessionTraceInfo
                {
                    logLevel = logLevel,
                    sessionId = sessionId,
                    repoName = repo.Name,
                    userName = repo.Session.UserName,
                    userSid = repo.Session.UserIdentity.ToString(),
                    traceId = repo.InstanceGuid.ToString()
                };
                s_SessionTracingEnabled = true;
            }
        }

        public static void DisableSessionTracing(string sessionId)
        {
            // When the flag is already false, no session is traced and there is nothing to clear.
            if (s_SessionTracingEnabled)
            {
                SessionTraceInfo traceInfo = null;
                if (s_SessionTracing.TryGetValue(sessionId, out traceInfo))
                {
                    traceInfo.logLevel = LogLevel.None;   // For consistency, clear the session log level.
                }

                // Recomputes the flag by scanning every entry, so disabling one session keeps
                // tracing on while another still has a level above None. For example, with session
                // A at Debug and session B at Important, disabling A leaves the flag true.
                s_SessionTracingEnabled = s_SessionTracing.Values.Count(traceInfoVal => traceInfoVal.logLevel > LogLevel.None) > 0;
            }
        }
        #endregion

        #endregion

        #region Feature to allow console directly against the nodemanager.

        /// <summary>
        /// The value -1 marks the registry entry as not yet read. The first DebugConsoleLogLevel
        /// access loads it, and later accesses reuse it, so later registry changes are not seen
        /// unless the stored value is itself -1.
        /// </summary>
        private static int debugConsoleLevel = -1;

        /// <summary>
        /// Debug console level.
        /// </summary>
        public static LogLevel DebugConsoleLogLevel
        {
            get
            {
                if (debugConsoleLevel == -1)
                {
                    debugConsoleLevel = WebServerUtil.GetRegistryInt("ServerDebugConsoleLevel", defaultDebugConsoleLevel);
                }
                // The integer is cast to LogLevel without a check, so a number with no named
                // member passes through and is compared numerically in IsLoggingEnabled.
                return (LogLevel)debugConsoleLevel;
            }
        }

        /// <summary>
        /// Indicate if logging is enabled at all for a given message level.
        /// </summary>
        private static bool IsLoggingEnabled(LogLevel messageLogLevel)
        {
            try
            {
                // DebugConsoleLogLevel has no catch of its own, so a failing registry read lands
                // in the catch below and counts as enabled.
                LogLevel traceLogLevel = TraceLogLevel;
                LogLevel eventLogLevel = EventLogLevel;
                LogLevel consoleLogLevel = DebugConsoleLogLevel;

                // Determine first if both are not logging before check for session-specific.
                if ((traceLogLevel == LogLevel.None || (messageLogLevel > traceLogLevel)) &&
                     (eventLogLevel == LogLevel.None || (messageLogLevel > eventLogLevel)) &&
                        (consoleLogLevel == LogLevel.None || (messageLogLevel > consoleLogLevel)))
                {
                    // Logging is off for this level only when each threshold is either None or
                    // below the message level. A single threshold that admits it is enough. For
                    // example, with trace and console at None and the event log at Important, an
                    // Important message passes through the event-log test alone.
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                return true; // just log if there's a problem during evaluation.
            }
        }

        #endregion

        #region Local logging configuration
        #region Operating modes

        private static bool IsCloudMode()
        {
            return OperationMode.Mode == Mode.Cloud;
        }

        /// <summary>
        /// Configuration is read on each access, and the value falls back to true when that read
        /// throws. It gates the Admin-channel writes in InternalLogError and InternalLogWarning.
        /// </summary>
        public static bool UseSystemEventLog
        {
            get
            {
                try
                {
                    return Configuration.Instance.GetConfiguration().WAMLoggingOptions.UseSystemEventLog;
                }
                catch
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Same fallback as UseSystemEventLog. Besides gating the Debug-channel ETW writes, it also
        /// decides whether LogException appends stack frames and stack traces to its text.
        /// </summary>
        public static bool UseSystemEventTrace
        {
            get
            {
                try
                {
                    return Configuration.Instance.GetConfiguration().WAMLoggingOptions.UseSystemEventTrace;
                }
                catch
                {
                    return true;
                }
            }
        }
        #endregion


        #region File system log directory management

        /// <summary>
        /// UploadLogs holds EventLogLock and then SessionEventLogLock while it copies a file. Any
        /// code that takes both locks should take them in that order to avoid deadlock.
        /// </summary>
        internal static object EventLogLock = new object();

        internal static object SessionEventLogLock = new object();

        internal static long EventLogWrites = 0;

        internal static long SessionEventLogWrites = 0;

        /// <summary>
        /// Cached directory path. It stays empty until InitEventLogDirectory first runs and is
        /// compared with the configured path on each run.
        /// </summary>
        internal static string eventLogDirectory = "";

        /// <summary>
        /// Machine name with the characters that are illegal in file names removed. It is computed
        /// once and used as the prefix of uploaded log keys.
        /// </summary>
        internal static string hostname = "";

        /// <summary>
        /// Runs on every EventLogDirectory read, so a change to RepositoryAccessTracePath takes
        /// effect, and its directory is created, on the next read. Errors reading configuration are
        /// not caught here and reach the caller.
        /// </summary>
        internal static void InitEventLogDirectory()
        {
            string newEventLogDirectory = Configuration.Instance.GetConfiguration().WAMLoggingOptions.RepositoryAccessTracePath;
            if (string.IsNullOrEmpty(newEventLogDirectory))
            {
                newEventLogDirectory = SafeEnvironment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); // Windows-specific special folder
                newEventLogDirectory = Path.Combine(newEventLogDirectory, "Obnevio\\Mobile\\");
            }
            // The directory is created only when the path changes. A directory deleted while the
            // path stays the same is therefore not recreated here.
            if (AppServerLogger.eventLogDirectory != newEventLogDirectory)
            {
                // N.B. We don't have a ref to the HttpContext in appservice code
                Directory.CreateDirectory(newEventLogDirectory);
                AppServerLogger.eventLogDirectory = newEventLogDirectory;
            }
            // An empty hostname means it has not been computed yet; it is filled once and never
            // refreshed.
            if (hostname == "")
            {
                hostname = Obnevio.WebAccessMobileConfig.Util.StringUtil.RemoveIllegalFileNameChar(System.Environment.MachineName);
            }
        }

        public static string EventLogDirectory
        {
            get
            {
                InitEventLogDirectory();
                return AppServerLogger.eventLogDirectory;
            }
        }

        /// <summary>
        /// Delete older logs. This function will also clean out session logs on the server.
        /// </summary>
        public static void DeleteOldLogs()
        {
            // A MaxLogAgeDays of zero or less becomes 7. Errors reading configuration are not
            // caught and end the cleanup before any file is touched.
            int maxDays = Configuration.Instance.GetConfiguration().WAMLoggingOptions.MaxLogAgeDays;
            if (maxDays <= 0)
            {
                maxDays = 7; // default if unset.
            }

            string localEventLogDirectory = EventLogDirectory;
            if (!System.IO.Directory.Exists(localEventLogDirectory))
            {
                return; // nothing to delete if the directory doesn't even exist.
            }

            DirectoryInfo eventLogDir = new DirectoryInfo(localEventLogDirectory);
            FileSystemInfo[] directoryEntries = eventLogDir.GetFileSystemInfos();
            // Only entries directly inside the log directory are examined, and subfolders are
            // neither entered nor deleted. Each entry has its own try, so a failed delete is
            // logged and the loop continues with the next entry.
            foreach (FileSystemInfo dirEntry in directoryEntries)
            {
                try
                {
                    FileAttributes attribs = dirEntry.Attributes;
                    if ((attribs & FileAttributes.System) == FileAttributes.System || (attribs & FileAttributes.Hidden) == FileAttributes.Hidden)
                    {
                        continue; // skip system or hidden entries
                    }

                    if ((attribs & FileAttributes.Directory) != FileAttributes.Directory) // it's a file
                    {
                        // The match is a case-insensitive substring, so names such as "App.LOG"
                        // and "trace.log.1" qualify along with "x.log".
                        if (!dirEntry.Name.ToLowerInvariant().Contains(".log")) // only delete files with .log in the name.
                        {
                            continue;
                        }
                        // Age is measured from the last write in UTC, with fractional days. For
                        // example, with maxDays 7, a file last written 7.5 days ago is deleted and
                        // one written 6.9 days ago is kept.
                        if (DateTime.UtcNow.Subtract(dirEntry.LastWriteTimeUtc).TotalDays > maxDays)
                        {
                            // The trace line is written before the delete, so it exists even if
                            // Delete then throws.
                            TraceMessage("DeleteOldLogs deleting old log file " + dirEntry.FullName);
                            dirEntry.Delete();
                        }
                    }

                    // no sub-folders expected
                }
                catch (Exception ex)
                {
                    // Failures are logged at Important, which can reach the event log.
                    LogException(ex, LogLevel.Important);
                }
            }
        }


        /// <summary>
        /// Traces the client's user agent and, when known, its device id. HttpContext.Current must
        /// be non-null, because the request is read without a check.
        /// </summary>
        public static void LogClientStats()
        {
            IsCloudMode();

            // Collect info to log
            //
            if (!IsLoggingEnabled(LogLevel.Important))
            {
                return;
            }
            HttpRequest req = HttpContext.Current.Request;
            StringBuilder str = new StringBuilder();
            str.AppendLine("Client information");
            str.AppendLine("  Obnevio App: " + req.UserAgent);
            string uniqueId = WAMConnectionManager.GetDeviceId(req);
            if (!String.IsNullOrEmpty(uniqueId))
            {
                // This line uses Append, so the text ends without a line break.
                str.Append("  Unique device ID: " + uniqueId);
            }
            // Output goes only through TraceMessage, which writes nothing when TraceLogLevel is
            // None, even though the Important gate above may have passed on the event-log or
            // console threshold.
            TraceMessage(str.ToString());
        }

        /// <summary>
        /// Upload log files to S3.
        /// </summary>
        public static void UploadLogs()
        {
            // Reading EventLogDirectory also runs InitEventLogDirectory, so hostname is set before
            // the keys below are built.
            eventLogDirectory = EventLogDirectory;
            if (!Directory.Exists(eventLogDirectory))
            {
                return; // nothing to upload if the directory doesn't even exist.
            }

            DirectoryInfo eventLogDir = new DirectoryInfo(eventLogDirectory);
            FileSystemInfo[] directoryEntries = eventLogDir.GetFileSystemInfos();
            foreach (FileSystemInfo dirEntry in directoryEntries)
            {
                try
                {
                    FileAttributes attribs = dirEntry.Attributes;
                    if ((attribs & FileAttributes.System) == FileAttributes.System || (attribs & FileAttributes.Hidden) == FileAttributes.Hidden)
                    {
                        continue; // skip system or hidden entries
                    }

                    if ((attribs & FileAttributes.Directory) != FileAttributes.Directory) // it's a file
                    {
                        if (!dirEntry.Name.ToLowerInvariant().Contains(".log")) // only upload files with .log in the name.
                        {
                            continue;
                        }
                        // Only files written within the last hour are uploaded: a file last
                        // written 59 minutes ago is sent and one written 61 minutes ago is
                        // skipped. Calling this more often than hourly uploads the same recent
                        // files again.
                        if (DateTime.UtcNow.Subtract(dirEntry.LastWriteTimeUtc).TotalHours > 1)
                        {
                            continue; // only upload files written to within the last hour.
                        }
                        // Take a copy of the file to upload, so that we can delete the file in a short-time window.
                        string tempLocalFile = TempFileManager.GetLocalTempFilePath();
                        try
                        {
                            // Both locks are held only for the local copy, so log writers wait for
                            // the copy alone and not for the network upload.
                            using (new LockWrapper(AppServerLogger.EventLogLock))
                            {
                                using (new LockWrapper(AppServerLogger.SessionEventLogLock))
                                {
                                    File.Copy(dirEntry.FullName, tempLocalFile);
                                }
                            }
                            using (Amazon.S3.AmazonS3Client client = CloudDataStore.ConnectToS3())
                            {
                                Amazon.S3.Model.PutObjectRequest putReq = new Amazon.S3.Model.PutObjectRequest();
                                putReq.BucketName = CloudDataStore.GetBucketName();
                                // The key joins the hostname and the file name: host WEB01 and
                                // file trace.log give "UploadedLogs/WEB01_trace.log". A later
                                // upload of the same file name from the same host replaces the
                                // earlier object.
                                putReq.Key = "UploadedLogs/" + hostname + "_" + dirEntry.Name;
                                putReq.FilePath = tempLocalFile;
                                putReq.ContentType = "text/plain";
                                client.PutObject(putReq);
                            }
                        }
                        finally // Finally, remove any temp file.
                        {
                            // The temporary copy is deleted whether or not the upload succeeded.
                            // An exception from the copy or the upload still reaches the outer
                            // catch after this runs.
                            File.Delete(tempLocalFile);
                        }
                    }

                    // no sub-folders expected
                }
                catch (Exception ex)
                {
                    LogException(ex, LogLevel.Important);
                }
            }
        }

        #endregion
        #endregion

        #region Implementation
        /// <summary>
        /// Log error to various logs.
        /// </summary>
        private static void InternalLogError(CurrentOperationContext operationContext, LogLevel messageLogLevel, ErrorType errorType, string message)
        {
            // Each event-log write gets its own GUID, distinct from the one that
            // InternalTraceException or InternalTraceError creates for the same error.
            string eventId = Guid.NewGuid().ToString();
            string sessionId = operationContext.SessionId;
            if (String.IsNullOrEmpty(sessionId))
            {
                sessionId = "Global";
            }

            // Nothing reaches the Admin channel unless the level passes EventLogLevel and
            // UseSystemEventLog is on.
            if ((messageLogLevel <= EventLogLevel) && UseSystemEventLog)
            {
                // Critical takes precedence over errorType: every critical error goes to
                // GeneralCritical whatever its type.
                if (messageLogLevel == LogLevel.Critical)
                {
                    Log.GeneralCritical(eventId, sessionId, message);
                }
                else
                {
                    switch (errorType)
                    {
                        case ErrorType.Authentication:
                            Log.AuthenticationError(eventId, sessionId, message);
                            break;
                        case ErrorType.Entry:
                            Log.EntryError(eventId, sessionId, message);
                            break;
                        case ErrorType.Service:
                            // SetupFailure takes only the message, so the event id and session id
                            // are not recorded for Service errors. That event is also copied to
                            // NLog when TraceLogLevel is above None.
                            Log.SetupFailure(message);
                            break;
                        case ErrorType.Metadata:
                            Log.MetadataError(eventId, sessionId, message);
                            break;
                        case ErrorType.BusinessProcess:
                            Log.BusinessProcessError(eventId, sessionId, message);
                            break;
                        case ErrorType.Briefcase:
                            Log.BriefcaseError(eventId, sessionId, message);
                            break;
                        default:
                            Log.GeneralError(eventId, sessionId, message);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the exception object to NLog at the matching severity, with only the event and
        /// session ids as text. It then writes the composed message to the Debug channel as
        /// TraceError.
        /// </summary>
        private static void InternalTraceException(Exception ex, string message, CurrentOperationContext operationContext, LogLevel messageLogLevel)
        {
            // Levels above the trace threshold are dropped from both NLog and ETW here, whatever
            // the event-log settings are.
            if (messageLogLevel > TraceLogLevel)
            {
                return;
            }

            string eventId = Guid.NewGuid().ToString();
            string sessionId = operationContext.SessionId;
            if (String.IsNullOrEmpty(sessionId))
            {
                sessionId = "Global";
            }

            // Only the four named levels reach NLog. Any other value matches no case and writes
            // nothing.
            if (messageLogLevel <= LogLevel.Debug)
            {
                switch (messageLogLevel)
                {
                    case LogLevel.Critical:
                        nLogger.Fatal(ex, "EventId = {0}, SessionId:{1}", eventId, sessionId);
                        break;
                    case LogLevel.Important:
                        nLogger.Error(ex, "EventId = {0}, SessionId:{1}", eventId, sessionId);
                        break;
                    case LogLevel.Informational:
                        nLogger.Info(ex, "EventId = {0}, SessionId:{1}", eventId, sessionId);
                        break;
                    case LogLevel.Debug:
                        nLogger.Debug(ex, "EventId = {0}, SessionId:{1}", eventId, sessionId);
                        break;
                }
            }

            if (UseSystemEventTrace)
            {
                Log.TraceError(eventId, sessionId, message);
            }
        }

        /// <summary>
        /// Writes a plain error message to NLog at the matching severity, then to the ETW debug
        /// channel. The message is passed to NLog as an argument after the event and session ids.
        /// </summary>
        private static void InternalTraceError(string message, CurrentOperationContext operationContext, LogLevel messageLogLevel)
        {
            // The trace threshold applies to both outputs. An error above TraceLogLevel may still
            // have reached the event log through InternalLogError.
            if (messageLogLevel > TraceLogLevel)
            {
                return;
            }

            string eventId = Guid.NewGuid().ToString();
            string sessionId = operationContext.SessionId;
            if (String.IsNullOrEmpty(sessionId))
            {
                sessionId = "Global";
            }

            if (messageLogLevel <= LogLevel.Debug)
            {
                switch (messageLogLevel)
                {
                    case LogLevel.Critical:
                        nLogger.Fatal("EventId = {0}, SessionId:{1}, Message:{2}", eventId, sessionId, message);
                        break;
                    case LogLevel.Important:
                        nLogger.Error("EventId = {0}, SessionId:{1}, Message:{2}", eventId, sessionId, message);
                        break;
                    case LogLevel.Informational:
                        nLogger.Info("EventId = {0}, SessionId:{1}, Message:{2}", eventId, sessionId, message);
                        break;
                    case LogLevel.Debug:
                        nLogger.Debug("EventId = {0}, SessionId:{1}, Message:{2}", eventId, sessionId, message);
                        break;
                }
            }

            if (UseSystemEventTrace)
            {
                Log.TraceError(eventId, sessionId, message);
            }
        }

        /// <summary>
        /// A warning goes to the Admin channel as GeneralWarning and to the Debug channel as
        /// TraceWarning, both under the same event id.
        /// </summary>
        private static void InternalLogWarning(CurrentOperationContext operationContext, LogLevel messageLogLevel, string finalMessage)
        {
            string eventId = Guid.NewGuid().ToString();
            string sessionId = operationContext.SessionId;
            if (String.IsNullOrEmpty(sessionId))
            {
                sessionId = "Global";
            }

            // All three conditions must hold: the level passes EventLogLevel, UseSystemEventLog is
            // on, and the level is no higher than Important. More verbose warnings therefore stay
            // out of the event log whatever EventLogLevel allows.
            if ((messageLogLevel <= EventLogLevel) && UseSystemEventLog && (messageLogLevel <= LogLevel.Important))
            {
                Log.GeneralWarning(eventId, sessionId, finalMessage);
            }

            // The Debug-channel copy depends only on TraceLogLevel and UseSystemEventTrace,
            // independent of the event-log checks above.
            if (UseSystemEventTrace && (messageLogLevel <= TraceLogLevel))
            {
                Log.TraceWarning(eventId, sessionId, finalMessage);
            }
        }
        #endregion

        #region Class Enumerations

        /// <summary>
        /// CurrentOperationContext
        /// </summary>
        public class CurrentOperationContext
        {
            /// <summary>
            /// The current session ID
            /// </summary>
            public string SessionId = "";

            /// <summary>
            /// The current operation name.
            /// </summary>
            public string OperationName = "";

            /// <summary>
            /// The current timestamp.
            /// </summary>
            public System.DateTime Timestamp = System.DateTime.Now;
        }

        /// <summary>
        /// ErrorType
        /// </summary>
        public enum ErrorType
        {
            /// <summary>
            /// This is a general error
            /// </summary>
            Generic,
            /// <summary>
            /// This error is related to the service, like file i/o issues.
            /// </summary>
            Service,
            /// <summary>
            /// This error is related to authentication.
            /// </summary>
            Authentication,
            /// <summary>
            /// This error is related to entry management.
            /// </summary>
            Entry,
            /// <summary>
            /// This error is related to metadata management.
            /// </summary>
            Metadata,
            /// <summary>
            /// This error is related to business process management.
            /// </summary>
            BusinessProcess,
            /// <summary>
            /// This error is related to briefcase management.
            /// </summary>
            Briefcase,
        }

        /// <summary>
        /// Selects which ETW event TraceMethod writes and which label, if any, begins its text.
        /// </summary>
        public enum MethodProgress
        {
            None,
            Start,
            End,
        }

        /// <summary>
        /// Keywords
        /// </summary>
        public class Keywords
        {
            /// <summary>
            /// Keyword values are separate bits, so an ETW session can enable any combination of
            /// them by mask. APICall marks method begin and end traces, and Service marks the
            /// lifecycle events.
            /// </summary>
            public const EventKeywords APICall = (EventKeywords)1;
            public const EventKeywords Service = (EventKeywords)2;
            public const EventKeywords Session = (EventKeywords)4;
        }
        /// <summary>
        /// Tasks
        /// </summary>
        public class Tasks
        {
            /// <summary>
            /// Task ids group events by area. Setup covers Starting and SetupFailure, Default
            /// covers the method begin and end traces, and the remaining tasks tag the error events
            /// of the same names.
            /// </summary>
            public const EventTask Default = (EventTask)1;
            public const EventTask Setup = (EventTask)2;
            public const EventTask Authentication = (EventTask)4;
            public const EventTask Entry = (EventTask)8;
            public const EventTask Metadata = (EventTask)16;
            public const EventTask BusinessProcess = (EventTask)32;
            public const EventTask Briefcase = (EventTask)64;
        }

        /// <summary>
        /// Opcodes
        /// </summary>
        public class Opcodes
        {
            /// <summary>
            /// Custom opcode values: Start is attached to Starting and to the API-call begin event,
            /// and Stop to SetupFailure and the API-call end event.
            /// </summary>
            public const EventOpcode Start = (EventOpcode)100;

            public const EventOpcode Stop = (EventOpcode)101;
        }

        #endregion
    }
}
