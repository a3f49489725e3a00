// Stands in for three security libraries whose namespaces the parts import but from which they
// call nothing: the repository security provider (LFSecurity.RASecurityProvider), central
// authentication (WebAccess.Security.Authentication.CentralAuthentication) and the directory
// utilities (Obnevio.LDAPUtility). Each namespace holds only an internal marker so that the
// imports resolve; nothing in them signs anybody in.
namespace LFSecurity.RASecurityProvider
{
    internal static class NamespaceMarker { }
}

namespace WebAccess.Security.Authentication.CentralAuthentication
{
    internal static class NamespaceMarker { }
}

namespace Obnevio.LDAPUtility
{
    internal static class NamespaceMarker { }
}
