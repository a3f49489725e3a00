/*
 * Dispatches each request to a public method of the derived handler named by the last URL segment
 * and writes the result as JSON. Arguments are matched by parameter name from the body's "args"
 * object, or the raw body is kept when the method or class is marked as a data-type request.
 * Repository parameters are filled from the session's logged-in repository. Calls go through a
 * cached delegate, or through MethodInfo.Invoke when no delegate shape fits. Failures are
 * normalized to MobileException where possible and listed under "Errors"; a "Health" call instead
 * maps its result dictionary onto status fields and the HTTP status.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobile.Exceptions;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileResources;
using System.Web.Script.Serialization;
using System.Resources;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccess.WebStorage.Common.InMemoryStorage;
using Obnevio.LicenseManager.LMO;
using System.Diagnostics;
using System.Linq;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.PdfServices.PdfProcessor.Common;

namespace Obnevio.WebAccessMobile.Base
{
    /// <summary>
    /// Base for mobile API handlers: the last URL segment names a public method on the derived
    /// handler, which is invoked with JSON "args" from the body and answered as JSON under "d" or
    /// "Errors". Per-request state sits in fields set at the start of each call, so IsReusable is
    /// false and each request gets its own instance.
    /// </summary>
    public abstract class BaseWAIHttpHandler : IHttpHandler
    {
        /// <summary>
        /// Shared by every instance and thread, hence the concurrent dictionary; it also stores
        /// null when a name has no public method.
        /// </summary>
        private static ConcurrentDictionary<string, MethodInfo> s_methods = new ConcurrentDictionary<string, MethodInfo>();
        /// <summary>
        /// Lives on the instance, so with IsReusable false it only saves repeated delegate
        /// construction within that instance's lifetime.
        /// </summary>
        private ConcurrentDictionary<string, Delegate> m_delegates = new ConcurrentDictionary<string, Delegate>();
        /// <summary>
        /// Set at the start of ProcessRequest; until then Context falls back to
        /// HttpContext.Current.
        /// </summary>
        private HttpContext m_context = null;
        /// <summary>
        /// Holds the raw request body only for data-type requests, where it is read once in
        /// ProcessRequest and served by RequestBytes.
        /// </summary>
        private byte[] m_data;

        /// <summary>
        /// The request body must be a JSON object whose "args" member is itself an object, e.g.
        /// {"args":{"id":5}}.
        /// </summary>
        private const string kArgsKey = "args";
        private const string kResponseKey = "d";
        private const string kConfirmKey = "Confirm";
        private const string kErrorsKey = "Errors";
        private const string kErrorCodeKey = "Code";
        private const string kErrorTypeKey = "Type";
        private const string kErrorMsgKey = "Message";
        private const string kStackTraceKey = "StackTrace";
        /// <summary>
        /// These five keys are both read from the Health method's result dictionary and written to
        /// the response under the same names.
        /// </summary>
        private const string kHealthStatusKey = "status";
        private const string kHealthOutputKey = "output";
        private const string kHealthErrorCodeKey = "error_code";
        private const string kHealthSubchecksKey = "subchecks";
        private const string kHealthFollowUpActionsKey = "follow_up_actions";
        /// <summary>
        /// Keys into HttpContext.Items, so the parsed client data is per request and written by
        /// GetClientVersion.
        /// </summary>
        private const string kClientOSTypeKey = "clientOS";
        private const string kClientVersionKey = "clientVersion";

        #region Performance Counter(s)
        /// <summary>
        /// Looked up per instance; either metric may be null, which is why the updates at the end
        /// of ProcessRequest use the null-conditional operator.
        /// </summary>
        private PrometheusMetricsManager.PrometheusMetrics apiCallLength_mPerfCount_Total = PrometheusMetricsManager.Instance.TryGetPrometheusMetric("api_calls_total_count");
        private PrometheusMetricsManager.PrometheusMetrics apiCallLength_mPerfCount_Avg = PrometheusMetricsManager.Instance.TryGetPrometheusMetric("avg_api_call_length");

        #endregion Performance Counter(s)

        /// <summary>
        /// Lets helpers such as BuildFuncArgList and GetRepositoryByName reach the session of the
        /// request being processed.
        /// </summary>
        public HttpContext Context
        {
            get
            {
                if (this.m_context != null)
                {
                    return this.m_context;
                }
                else
                {
                    return HttpContext.Current;
                }
            }
        }


        /// <summary>
        /// Steps run in a fixed order: optional session ping, client header parsing, argument
        /// building, invocation, error mapping, JSON serialization, optional compression, then
        /// counter updates. The unauthorized path returns early, skipping the body and the
        /// counters.
        /// </summary>
        public virtual void ProcessRequest(HttpContext context)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            // Raises the serializer's length limit close to Int32.MaxValue so large payloads and
            // results are not rejected by its default limit.
            JavaScriptSerializer jss = new JavaScriptSerializer()
            {
                MaxJsonLength = Int32.MaxValue - 3
            };
            bool exceptionThrown = false;
            bool healthCheckCall = false;
            // Must be set before BuildFuncArgList runs, since that method reads the session
            // through Context.
            m_context = context;
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            string functionName = String.Empty;
            object result = null;
            Dictionary<string, object> responseBody = new Dictionary<string, object>();

            try
            {
                // Check for Refresh session. 
                if (WebAccess.WebStorage.WebStorageUtil.PersistentStorageMode())
                {
                    // Failures here are only logged, so a session ping problem never stops the
                    // request from being dispatched.
                    if (context.Session != null && !String.IsNullOrEmpty(context.Session.SessionID))
                    {
                        WebAccess.WebStorage.WebStorageUtil.PingSession(context.Session.SessionID);
                    }
                }
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }

            // Filled by BuildFuncArgList through its out parameter.
            string repoName = String.Empty;
            try
            {
                //Save version number of mobile client for use in logic later
                GetClientVersion();

                // Handle health endpoint and get function based on the require
                functionName = request.Url.Segments.LastOrDefault();
                // Matching is exact and case-sensitive. Uri.Segments keeps trailing slashes, so a
                // URL ending "/Health/" yields "Health/" and is treated as an ordinary call.
                healthCheckCall = functionName == "Health";

                // Type.GetMethod(string) throws AmbiguousMatchException for overloaded names, so
                // callable handler methods need unique names.
                MethodInfo curMethodInfo = this.GetType().GetMethod(functionName ?? string.Empty);
                bool isDataTypeRequest = IsDataTypeRequest(curMethodInfo);

                List<object> listArgs = null;
                if (!isDataTypeRequest)
                {
                    // Parse post body json
                    byte[] data = context.Request.BinaryRead(context.Request.ContentLength);
                    string requestBodyText = Encoding.UTF8.GetString(data);
                    Dictionary<string, object> postParams = null;
                    // Deserializing to a dictionary of dictionaries means a top-level value that
                    // is not an object, such as "args": [1,2], fails here and is reported through
                    // the catch block.
                    Dictionary<string, Dictionary<string, object>> requestBody = jss.Deserialize<Dictionary<string, Dictionary<string, object>>>(requestBodyText);
                    // The method check below only runs when "args" is present; otherwise the
                    // request goes straight to argument building with no dictionary.
                    if (requestBody != null && requestBody.TryGetValue(kArgsKey, out postParams) && postParams != null)
                    {
                        functionName = request.Url.Segments.LastOrDefault();
                        if (String.IsNullOrEmpty(functionName))
                        {
                            throw new Obnevio.PdfServices.PdfProcessor.Common.MethodNotFoundException();
                        }

                        MethodInfo method = this.GetType().GetMethod(functionName);
                        if (method == null)
                        {
                            throw new Obnevio.PdfServices.PdfProcessor.Common.MethodNotFoundException();
                        }

                        // Arguments are looked up by parameter name, so JSON member order does not
                        // matter.
                        listArgs = BuildFuncArgList(jss, curMethodInfo, postParams, out repoName);
                    }
                }
                else
                {
                    // The body is left unparsed; the handler method reads it through RequestBytes.
                    this.m_data = context.Request.BinaryRead(context.Request.ContentLength);
                }

                // With a null dictionary every parameter gets null, except repository parameters,
                // which get the logged-in repository name.
                if (listArgs == null)
                {
                    listArgs = BuildFuncArgList(jss, curMethodInfo, null, out repoName);
                }

                // The result object is later placed under "d" unchanged; void methods give null
                // there.
                result = InvokeFunction(functionName, listArgs == null ? null : listArgs.ToArray());
            }
            catch (Exception e)
            {
                // Reflection wraps exceptions thrown by the target method in
                // TargetInvocationException, so the inner exception is what the handler threw.
                // This HResult on an LMOException is remapped to add-on error 9, and the new
                // exception has no inner exception, so the next check cannot match it.
                if (e.InnerException is LMOException &&
                    e.InnerException.HResult == -2146233088)
                {
                    e = new MobileException(ErrorSource.AddOn, 9);
                }

                // Error code 5 from the handler produces a bare 401 with a localized status
                // description and no JSON body.
                if (e.InnerException is MobileException && ((MobileException)e.InnerException).ErrorCode == 5)
                {
                    response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    response.StatusDescription = StringTable.GetString("UNAUTHORIZED");
                    return;
                }
                else if (healthCheckCall)
                {
                    // A failed health call still falls through to the logging and error-list code
                    // below, so its body carries both the health fields and an "Errors" array.
                    response.StatusCode = 429;
                    response.StatusDescription = HealthCheckResponseDescription(response.StatusCode, false);
                    responseBody[kHealthStatusKey] = 1;
                    responseBody[kHealthOutputKey] = e.Message;
                    responseBody[kHealthErrorCodeKey] = null;
                    responseBody[kHealthSubchecksKey] = null;
                    responseBody[kHealthFollowUpActionsKey] = null;
                }


                // Logged before unwrapping so the log keeps the full wrapper chain.
                AppServerLogger.LogException(e); // Log full exception - stack trace, etc.

                // Go to the inner exception when the Reflection's target method throws exception
                if (e.InnerException != null && e is TargetInvocationException)
                {
                    // From here on, e is the handler's own exception when it came through
                    // reflection.
                    e = e.InnerException;
                }
                // Repository errors 9067 and 9037 are both reported to the client as add-on error
                // 1.
                if (e is ObnevioRepositoryException)
                {
                    ObnevioRepositoryException lfe = (ObnevioRepositoryException)e;
                    if (lfe.ErrorCode == 9067
                        || lfe.ErrorCode == 9037)
                    {
                        e = new MobileException(ErrorSource.AddOn, 1);
                    }
                }
                // Keeps the success branches below from writing "d" or overwriting the health
                // fields.
                exceptionThrown = true;

                // AdjustForAddonException turns "Addon_" messages and some known types into
                // MobileException before the error entry is built.
                AddExceptionInfo(AdjustForAddonException(e), responseBody);
            }

            // A successful ordinary call writes only "d"; a successful health call writes the
            // health fields and no "d".
            if (!exceptionThrown && !healthCheckCall)
            {
                responseBody["d"] = result;
            }
            else if (!exceptionThrown && healthCheckCall)
            {
                // Any mismatch in the health result, such as a missing key, a non-int status code
                // or a result of another type, throws and lands in the 429 branch below.
                try
                {
                    // The Health method must return a Dictionary<string, object> with an int
                    // "http_status_code" and the five health keys.
                    Dictionary<string, object> resHC = (Dictionary<string, object>)result;
                    // This value becomes the HTTP status. For example, 500 gives the "(Error)"
                    // description.
                    int responseHealthResponseCode = (int)resHC["http_status_code"];
                    response.StatusCode = responseHealthResponseCode;
                    response.StatusDescription = HealthCheckResponseDescription(responseHealthResponseCode, true);

                    responseBody[kHealthStatusKey] = resHC[kHealthStatusKey];
                    responseBody[kHealthOutputKey] = resHC[kHealthOutputKey];
                    responseBody[kHealthErrorCodeKey] = resHC[kHealthErrorCodeKey];
                    responseBody[kHealthSubchecksKey] = resHC[kHealthSubchecksKey];
                    responseBody[kHealthFollowUpActionsKey] = resHC[kHealthFollowUpActionsKey];
                }
                catch (Exception e)
                {
                    response.StatusCode = 429;
                    response.StatusDescription = HealthCheckResponseDescription(response.StatusCode, false);
                    responseBody[kHealthStatusKey] = 1;
                    responseBody[kHealthOutputKey] = e.Message;
                    responseBody[kHealthErrorCodeKey] = null;
                    responseBody[kHealthSubchecksKey] = null;
                    responseBody[kHealthFollowUpActionsKey] = null;
                    AppServerLogger.LogException(e);
                }
            }

            // Both the success and error shapes go through the same serializer, so the 2000
            // threshold below applies to either.
            string responseBodyText = jss.Serialize(responseBody);

            // For larger responses, use deflate or gzip to compress so there's no delay for a client/browser on extracting and displaying wich is faster
            if (responseBodyText.Length > 2000)
            {
                // The threshold counts characters of the serialized text, not bytes. The header
                // check is case-sensitive, and deflate wins when both encodings are offered.
                String acceptEncoding = context.Request.Headers["Accept-Encoding"];
                Stream responseFilterStream = context.Response.Filter;
                if (acceptEncoding != null)
                {
                    // The filter wraps the existing response filter, so everything written
                    // afterwards is compressed. The Content-Encoding header tells the client how
                    // to decode it.
                    if (acceptEncoding.Contains("deflate") || acceptEncoding == "*")
                    {
                        // defalte
                        context.Response.Filter = new System.IO.Compression.DeflateStream(responseFilterStream, System.IO.Compression.CompressionMode.Compress);
                        context.Response.AppendHeader("Content-Encoding", "deflate");
                    }
                    else if (acceptEncoding.Contains("gzip"))
                    {
                        // gzip
                        context.Response.Filter = new System.IO.Compression.GZipStream(responseFilterStream, System.IO.Compression.CompressionMode.Compress);
                        context.Response.AppendHeader("Content-Encoding", "gzip");
                    }
                }
            }

            // The JSON is written in one piece after any filter is installed, so the compression
            // covers the whole body.
            context.Response.ContentType = "application/json";
            context.Response.Write(responseBodyText);
            sw.Stop();
            // Avg is increased by the Stopwatch ticks and Total by one call, so the average time
            // is Avg divided by Total in ticks, not milliseconds.
            this.apiCallLength_mPerfCount_Avg?.IncrementBy(sw.ElapsedTicks);
            this.apiCallLength_mPerfCount_Total?.Increment();
        }

        /// <summary>
        /// When resultGenerated is false, the status code is ignored and a fixed failure text is
        /// returned.
        /// </summary>
        private string HealthCheckResponseDescription(int statusCode, bool resultGenerated)
        {
            if (!resultGenerated) return "Failed to generate HealthCheck results.";

            string response = "Information about the overall health ";
            // 429 maps to Warning and 500 maps to Error. Any other code, such as 200, is described
            // as OK.
            switch (statusCode)
            {
                case 429:
                    response += "(Warning)";
                    break;
                case (int)System.Net.HttpStatusCode.InternalServerError:
                    response += "(Error)";
                    break;
                default:
                    response += "(OK)";
                    break;
            }

            return response;
        }

        /// <summary>
        /// Tries a typed delegate first and uses MethodInfo.Invoke when MakeDelegate found no
        /// matching shape. Exceptions from either path arrive wrapped in TargetInvocationException.
        /// </summary>
        private object InvokeFunction(string functionName, object[] listArgs)
        {
            // GetDelegate throws ArgumentException for methods without the WAMWebMethod attribute,
            // so such methods are never reached by either path.
            Delegate func = GetDelegate(functionName);
            if (func != null)
            {
                return func.DynamicInvoke(listArgs);
            }
            // Only reached when the cached delegate is null, meaning the parameter count had no
            // Action or Func form below.
            MethodInfo method = GetMethod(functionName);
            return method.Invoke(this, listArgs);
        }

        /// <summary>
        /// Builds an Action or Func type from the method's parameter types, adding the return type
        /// last for non-void methods, and binds it to target. For example, string Foo(string
        /// repository, int id) becomes Func&lt;string, int, string&gt;.
        /// </summary>
        private static Delegate MakeDelegate(MethodInfo method, object target)
        {
            ParameterInfo[] methodParams = method.GetParameters();
            ParameterInfo returnInfo = method.ReturnParameter;
            bool isFunction = returnInfo.ParameterType != typeof(void);
            // The non-generic Action has no type arguments, so it cannot go through
            // MakeGenericType and is handled separately.
            if (!isFunction && methodParams.Length == 0)
            {
                // special case for the action delegate
                return Delegate.CreateDelegate(typeof(Action), target, method);
            }

            // Only the counts listed below are supported; for example, void methods with 6 or 8
            // parameters and any method with 12 or 13 parameters fall to the final else.
            Type delType;
            if (methodParams.Length == 0)
            {
                delType = typeof(Func<>);
            }
            else if (methodParams.Length == 1)
            {
                if (!isFunction)
                {
                    delType = typeof(Action<>);
                }
                else
                {
                    delType = typeof(Func<,>);
                }
            }
            else if (methodParams.Length == 2)
            {
                if (!isFunction)
                {
                    delType = typeof(Action<,>);
                }
                else
                {
                    delType = typeof(Func<,,>);
                }
            }
            else if (methodParams.Length == 3)
            {
                if (!isFunction)
                {
                    delType = typeof(Action<,,>);
                }
                else
                {
                    delType = typeof(Func<,,,>);
                }
            }
            else if (methodParams.Length == 4)
            {
                if (!isFunction)
                {
                    delType = typeof(Action<,,,>);
                }
                else
                {
                    delType = typeof(Func<,,,,>);
                }
            }
            else if (methodParams.Length == 5)
            {
                if (!isFunction)
                {
                    delType = typeof(Action<,,,,>);
                }
                else
                {
                    delType = typeof(Func<,,,,,>);
                }
            }
            else if (methodParams.Length == 6 && isFunction)
            {
                delType = typeof(Func<,,,,,,>);
            }
            else if (methodParams.Length == 7)
            {
                if (!isFunction)
                {
                    delType = typeof(Action<,,,,,,>);
                }
                else
                {
                    delType = typeof(Func<,,,,,,,>);
                }
            }
            else if (methodParams.Length == 8 && isFunction)
            {
                delType = typeof(Func<,,,,,,,,>);
            }
            else if (methodParams.Length == 9 && isFunction)
            {
                delType = typeof(Func<,,,,,,,,,>);
            }
            else if (methodParams.Length == 10 && isFunction)
            {
                delType = typeof(Func<,,,,,,,,,,>);
            }
            else if (methodParams.Length == 11 && isFunction)
            {
                delType = typeof(Func<,,,,,,,,,,,>);
            }
            else if (methodParams.Length == 14 && isFunction)
            {
                // A 14-parameter function needs 15 type arguments: the 14 parameter types plus the
                // return type.
                delType = typeof(Func<,,,,,,,,,,,,,,>);
            }
            else
            {
                // Returning null is not an error; InvokeFunction falls back to MethodInfo.Invoke
                // for these methods.
                if (!isFunction)
                {
                    AppServerLogger.TraceMethod(String.Format("MakeDelegate need action for {0} args", methodParams.Length));
                }
                else
                {
                    AppServerLogger.TraceMethod(String.Format("MakeDelegate need func for {0} args", methodParams.Length));
                }

                return null;
            }

            // The order of type arguments must match the declared parameter order, with the return
            // type appended last as Func expects.
            List<Type> paramTypes = methodParams.Select(par => par.ParameterType).ToList();
            if (isFunction)
            {
                paramTypes.Add(returnInfo.ParameterType);
            }

            // CreateDelegate binds the instance method to target, so the delegate always calls
            // this handler instance.
            Type funcType = delType.MakeGenericType(paramTypes.ToArray());
            return Delegate.CreateDelegate(funcType, target, method);
        }

        /// <summary>
        /// The cache is keyed by the derived type's Name plus the function name, e.g.
        /// "DocumentHandler+GetEntry", so the same method name on different handler types gets
        /// separate entries.
        /// </summary>
        private MethodInfo GetMethod(string functionName)
        {
            string cacheKey = this.GetType().Name + '+' + functionName;
            MethodInfo method;
            if (s_methods.TryGetValue(cacheKey, out method))
            {
                return method;
            }

            // A missing method is stored as null, so later lookups of the same name return null
            // from the cache.
            method = this.GetType().GetMethod(functionName);
            s_methods[cacheKey] = method;
            return method;
        }

        /// <summary>
        /// Methods are only callable by URL when they carry WAMWebMethod; the attribute check comes
        /// before the delegate is built or cached.
        /// </summary>
        private Delegate GetDelegate(string functionName)
        {
            Delegate del;
            string funcKey = functionName;
            if (m_delegates.TryGetValue(funcKey, out del))
            {
                return del;
            }

            MethodInfo method = GetMethod(functionName);
            if (method.GetCustomAttribute(typeof(WAMWebMethod)) == null)
            {
                throw new ArgumentException();
            }

            // A null result from MakeDelegate is cached too, so the fallback path is chosen again
            // without rebuilding.
            del = MakeDelegate(method, this);
            m_delegates[funcKey] = del;
            return del;
        }

        /// <summary>
        /// Maps known failure shapes to MobileException and passes everything else to
        /// ErrorHandler.Standardize. The "Addon_" check comes first, so it applies to any exception
        /// type.
        /// </summary>
        public static Exception AdjustForAddonException(Exception e)
        {
            // "Addon_" is six characters, so "Addon_12" yields add-on error 12. A suffix that is
            // not an integer makes Int32.Parse throw.
            if (e.Message.StartsWith("Addon_"))
            {
                int errorMessage = Int32.Parse(e.Message.Substring(6));
                return new MobileException(ErrorSource.AddOn, errorMessage);
            }

            // The same LMOException HResult tested in ProcessRequest, here on the exception
            // itself, maps to error 1 instead of 9.
            if (e is LMOException &&
                e.HResult == -2146233088)
            {
                return new MobileException(ErrorSource.AddOn, 1);
            }

            // Connection failures are reported to the client as add-on error 1.
            if (e is ConnectionException)
            {
                return new MobileException(ErrorSource.AddOn, 1);
            }

            return ErrorHandler.Standardize(e);
        }

        #region Header helper functions
        /// <summary>
        /// False because per-request state is held in instance fields.
        /// </summary>
        public bool IsReusable
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the body cached by ProcessRequest for data-type requests. Otherwise it reads
        /// ContentLength bytes from the current request.
        /// </summary>
        public byte[] RequestBytes
        {
            get
            {
                if (this.m_data != null)
                {
                    return this.m_data;
                }
                else
                {
                    return Context.Request.BinaryRead(Context.Request.ContentLength);
                }
            }
        }

        /// <summary>
        /// Static, so it reads HttpContext.Current rather than the instance's stored context.
        /// </summary>
        protected static System.Web.SessionState.HttpSessionState Session
        {
            get
            {
                return HttpContext.Current.Session;
            }
        }

        /// <summary>
        /// Reads the value GetClientVersion stored for the current request, so it is only
        /// meaningful after ProcessRequest has called it.
        /// </summary>
        public static ClientOSType ClientOSType
        {
            get
            {
                return (ClientOSType)HttpContext.Current.Items[kClientOSTypeKey];
            }
        }

        /// <summary>
        /// Uses "as", so it yields null rather than throwing when no version was stored.
        /// </summary>
        public static Version ClientVersionString
        {
            get
            {
                return (HttpContext.Current.Items[kClientVersionKey] as Version);
            }
        }

        /// <summary>
        /// Always stores both Items entries, so later readers find values even for unknown clients.
        /// </summary>
        private static void GetClientVersion()
        {
            HttpContext context = HttpContext.Current;
            string userAgentHeader = context.Request.Headers["User-Agent"];
            // "LFMobile/" is nine characters, which is why the version text starts at
            // Substring(9).
            if (userAgentHeader != null && userAgentHeader.StartsWith("LFMobile/"))
            {
                try
                {
                    // Takes the digits and dots after "LFMobile/", e.g. "LFMobile/10.2.1 ..." gives
                    // 10.2.1. A malformed value falls back to version 0.0.
                    context.Items[kClientVersionKey] = new Version(new string(userAgentHeader.Substring(9).TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()));
                }
                catch
                {
                    // The Version constructor needs at least major.minor, so "LFMobile/10 (...)"
                    // gives "10", which throws and lands here as 0.0.
                    context.Items[kClientVersionKey] = new Version();
                }

                // Any LFMobile agent that lacks "CFNetwork" is classed as Android.
                context.Items[kClientOSTypeKey] = userAgentHeader.Contains("CFNetwork") ? ClientOSType.iPhone : ClientOSType.Android;
            }
            else
            {
                // Non-LFMobile agents get version 0.0 and Unknown.
                context.Items[kClientVersionKey] = new Version();
                context.Items[kClientOSTypeKey] = ClientOSType.Unknown;
            }
        }

        #endregion Header helper functions

        #region Helper functions

        /// <summary>
        /// Produces one entry per method parameter in declaration order, converting JSON values to
        /// the parameter types. It reports the repository used through repoName. objDict may be
        /// null, in which case every value counts as missing.
        /// </summary>
        private List<object> BuildFuncArgList(JavaScriptSerializer jss, MethodInfo curMethodInfo, Dictionary<string, object> objDict, out string repoName)
        {
            // Starts true when the method or class has NoRepositoryParam; a repository parameter
            // filled below also sets it, which prevents the insertion at the end.
            bool noRepositoryParameter = NoRepositoryArgument(curMethodInfo);
            ParameterInfo[] methodParams = curMethodInfo.GetParameters();
            List<object> listArgs = new List<object>(methodParams.Length);
            repoName = String.Empty;
            foreach (ParameterInfo info in methodParams)
            {
                // Repository parameters are recognized only by the names "repository" and
                // "repositories".
                bool isRepoParam = info.Name == "repository" || info.Name == "repositories";
                object val = null;
                if (objDict != null)
                {
                    objDict.TryGetValue(info.Name, out val);
                }

                // A missing key and an explicit JSON null are treated alike.
                if (val == null)
                {
                    if (!isRepoParam)
                    {
                        listArgs.Add(null);
                    }
                    else
                    {
                        // Falls back to the cached session info's LoggedInRepository when the
                        // connection manager returns a blank name.
                        WebAccessMobileSession waSession = WebAccessMobileSession.GetSessionObject(this.Context.Session);
                        string logedInRepo = waSession.ConnectionManager.GetLoggedInRepositoryName();
                        if (String.IsNullOrWhiteSpace(logedInRepo))
                        {
                            logedInRepo = waSession.ConnectionManager.GetLoggedInRepositoryName();
                            if (String.IsNullOrWhiteSpace(logedInRepo))
                            {
                                WebAccessMobileSessionInfo sessionInfo = WebAccessMobileSessionInfo.GetCachedSessionInfo(waSession.SessionID, true);
                                logedInRepo = sessionInfo.LoggedInRepository;
                            }
                        }
                        listArgs.Add(logedInRepo);
                        repoName = logedInRepo;
                        noRepositoryParameter = true;
                    }
                    continue;
                }

                // Exact type matches are passed through. Other pairs, such as a JSON 5 for a long
                // parameter, go through the serializer round trip below.
                if ((val is bool && info.ParameterType == typeof(bool)) ||
                    (val is int && info.ParameterType == typeof(int)))
                {
                    listArgs.Add(val);
                }
                else if (val is string && info.ParameterType == typeof(string))
                {
                    // A client-supplied repository name overrides the session's logged-in
                    // repository.
                    if (isRepoParam)
                    {
                        noRepositoryParameter = true;
                        repoName = (string)val;
                    }
                    listArgs.Add(val);
                }
                else
                {
                    // do complete deserialize for all other object types
                    string serObj = jss.Serialize(val);
                    // Deserialize<T> has a generic type argument that is only known at run time,
                    // so it is built with MakeGenericMethod and invoked by reflection. For
                    // example, a JSON object for a parameter of some class type is serialized back
                    // to text and deserialized as that class.
                    object actualObj = typeof(JavaScriptSerializer)
                        .GetMethod("Deserialize", new Type[] { typeof(string) })
                        .MakeGenericMethod(info.ParameterType)
                        .Invoke(jss, new object[] { serObj });
                    listArgs.Add(actualObj);
                }
            }
            // Reached only when the method or class lacks NoRepositoryParam and no parameter named
            // repository or repositories was filled above.
            if (!noRepositoryParameter)
            {
                WebAccessMobileSession waSession = WebAccessMobileSession.GetSessionObject(this.Context.Session);
                string logedInRepo = waSession.ConnectionManager.GetLoggedInRepositoryName();
                if (String.IsNullOrEmpty(logedInRepo))
                {
                    logedInRepo = waSession.ConnectionManager.GetLoggedInRepositoryName();
                    if (String.IsNullOrWhiteSpace(logedInRepo))
                    {
                        WebAccessMobileSessionInfo sessionInfo = WebAccessMobileSessionInfo.GetCachedSessionInfo(waSession.SessionID, true);
                        logedInRepo = sessionInfo.LoggedInRepository;
                    }
                }
                repoName = logedInRepo;
                // Inserting at index 0 places the repository name ahead of all name-matched
                // arguments.
                listArgs.Insert(0, logedInRepo);
            }

            return listArgs;
        }

        /// <summary>
        /// Appends one entry to the response's "Errors" array, keeping any entries already there.
        /// </summary>
        public static void AddExceptionInfo(Exception e, Dictionary<string, object> responseBody)
        {
            // A MobileException serializes itself through ToJson.
            if (e is MobileException)
            {
                MobileException me = e as MobileException;
                List<object> errorsList = GetErrors(responseBody);
                errorsList.Add(me.ToJson());
                SetErrors(errorsList, responseBody);
            }
            else
            {
                List<object> errorsList = GetErrors(responseBody);
                // Walks to the innermost exception but stops early on a Win32Exception, so the
                // exception wrapping the Win32Exception is reported instead.
                while (e.InnerException != null)
                {
                    if (e.InnerException is Win32Exception)
                    {
                        break;
                    }

                    e = e.InnerException;
                }

                if (e is MobileException)
                {
                    MobileException me = e as MobileException;
                    errorsList.Add(me.ToJson());
                    SetErrors(errorsList, responseBody);
                }
                else
                {
                    // Other exceptions are reduced to their message and short type name; no stack
                    // trace is included.
                    Dictionary<string, object> errorInfo = new Dictionary<string, object>();
                    errorInfo[kErrorMsgKey] = e.Message;
                    errorInfo[kErrorTypeKey] = e.GetType().Name;
                    errorsList.Add(errorInfo);
                    SetErrors(errorsList, responseBody);
                }
            }
        }

        /// <summary>
        /// Copies any existing array into a new list, so repeated AddExceptionInfo calls accumulate
        /// entries.
        /// </summary>
        private static List<object> GetErrors(Dictionary<string, object> responseBody)
        {
            object errorObject = null;
            // A value under "Errors" that is not an object[] is discarded and the list starts
            // empty.
            if (!responseBody.TryGetValue(kErrorsKey, out errorObject) || !(errorObject is object[]))
            {
                return new List<object>();
            }

            return new List<object>(errorObject as object[]);
        }

        /// <summary>
        /// Stored as an array so that GetErrors recognizes it on the next call.
        /// </summary>
        private static void SetErrors(List<object> errors, Dictionary<string, object> responseBody)
        {
            responseBody[kErrorsKey] = errors.ToArray();
        }

        #region Attribute helper functions
        /// <summary>
        /// Either the method or the whole handler class can carry the attribute.
        /// </summary>
        private bool NoRepositoryArgument(MethodInfo method)
        {
            return Attribute.GetCustomAttribute(method, typeof(NoRepositoryParamAttribute)) != null ||
                Attribute.GetCustomAttribute(this.GetType(), typeof(NoRepositoryParamAttribute)) != null;
        }

        private bool BlockArgument(MethodInfo method)
        {
            return Attribute.GetCustomAttribute(method, typeof(BlockDeviceParamAttribute)) != null ||
                Attribute.GetCustomAttribute(this.GetType(), typeof(BlockDeviceParamAttribute)) != null;
        }

        /// <summary>
        /// Data-type requests skip JSON parsing in ProcessRequest and keep the raw body for
        /// RequestBytes.
        /// </summary>
        private bool IsDataTypeRequest(MethodInfo method)
        {
            return Attribute.GetCustomAttribute(method, typeof(DataTypeRequestParamAttribute)) != null ||
                Attribute.GetCustomAttribute(this.GetType(), typeof(DataTypeRequestParamAttribute)) != null;
        }

        #endregion Attribute helper functions

        #region Repository checks

        /// <summary>
        /// Returns the repository provided for this session
        /// </summary>
        public WAMRepository GetRepositoryByName(string repository)
        {
            // Resolved through the session of the current request, so it only works inside a
            // request that has session state.
            WebAccessMobileSession waSession = WebAccessMobileSession.GetSessionObject(this.Context.Session);
            try
            {
                WAMRepository repo = waSession.ConnectionManager.GetRepositoryByName(repository);

                // This MobileException is caught below, logged, and rethrown unchanged.
                if (repo == null) throw new MobileException(Exceptions.ErrorSource.AddOn, 1);
                return repo;
            }
            catch (Exception e)
            {
                AppServerLogger.LogException(e); // Log full exception - stack trace, etc.
                // An invalid-operation error, identified by its localized message text, is
                // reported as add-on error 1 like a missing repository.
                if (e.Message == StringTable.GetString("INVALID_OPERATION_ERROR"))
                {
                    throw new MobileException(Exceptions.ErrorSource.AddOn, 1);
                }
                else
                {
                    // A bare throw keeps the original stack trace.
                    throw;
                }
            }
        }

        #endregion Repository checks

        #endregion Helper functions

        #region Custom Attribute types
        /// <summary>
        /// Stops BuildFuncArgList from inserting the logged-in repository name when no repository
        /// parameter was filled.
        /// </summary>
        [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Method)]
        protected class NoRepositoryParamAttribute : System.Attribute
        {
        }

        /// <summary>
        /// Checked by BlockArgument on the method or its class.
        /// </summary>
        [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Method)]
        protected class BlockDeviceParamAttribute : System.Attribute
        {
        }

        /// <summary>
        /// Makes ProcessRequest keep the request body as raw bytes instead of parsing it as JSON
        /// arguments.
        /// </summary>
        [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Method)]
        protected class DataTypeRequestParamAttribute : System.Attribute
        {
        }
        #endregion Attribute types
    }
}
