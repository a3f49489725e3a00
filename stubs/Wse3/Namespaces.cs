// Stands in for Web Services Enhancements 3.0 (Microsoft.Web.Services3, .Design, .Messaging; not
// on the package registry). The Office integration service imports these namespaces but declares
// no attribute and uses no type from them, so each holds only an internal marker that lets the
// imports resolve.
namespace Microsoft.Web.Services3
{
    internal static class NamespaceMarker { }
}

namespace Microsoft.Web.Services3.Design
{
    internal static class NamespaceMarker { }
}

namespace Microsoft.Web.Services3.Messaging
{
    internal static class NamespaceMarker { }
}
