/*
 * Takes the raw request body as an electronic file and passes it, with the request's "e" value, to
 * the CreateDocumentOperation that WAMAsynchronousOperation associates with the current context.
 * The response is 200 when an operation is found and 500 with a short message otherwise.
 */
using System.Web;
using System.Web.SessionState;
using Obnevio.WebAccessMobile.Operation;
using Obnevio.WebAccessMobileCommon.Util;

namespace Obnevio.WebAccessMobile.HTTPHandlers
{
    public class ElectronicFileHandler : IHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {
        HttpContext m_context;

        /// <summary>
        /// Falls back to HttpContext.Current until ProcessRequest stores the context it was given.
        /// </summary>
        public HttpContext context
        {
            get
            {
                if (m_context != null)
                {
                    return m_context;
                }
                return HttpContext.Current;
            }
        }

        public byte[] RequestBytes
        {
            // Each read of this property consumes ContentLength bytes from the request, so it is
            // read only once, in ProcessRequest.
            get { return context.Request.BinaryRead(context.Request.ContentLength); }
        }

        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            m_context = context;
            HttpResponse response = context.Response;

            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "ProcessRequest");

            // The "as" cast yields null both when no operation exists and when the operation is of
            // another type, and both cases get the 500 response.
            CreateDocumentOperation operation = WAMAsynchronousOperation.GetOperation(context) as CreateDocumentOperation;

            if (operation == null)
            {
                response.StatusCode = 500;
                response.Write("Could not upload file");
                return;
            }

            operation.AddEdoc(RequestBytes, context.Request["e"]);
            response.StatusCode = 200;
        }
    }
}
