// Stands in for Obnevio.PdfServices.PdfProcessor.Common (not shipped): the exception the handler
// base throws when a request names no method, or one that the handler does not have.
using System;

namespace Obnevio.PdfServices.PdfProcessor.Common
{
    public class MethodNotFoundException : Exception
    {
        public MethodNotFoundException() : base("The requested method was not found.") { }
    }
}
