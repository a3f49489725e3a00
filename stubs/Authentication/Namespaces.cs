// Stands in for two security libraries whose namespaces the Office service imports but from which
// it calls nothing: the repository security provider (LFSecurity.RASecurityProvider) and the
// directory utilities (Obnevio.LDAPUtility). Each namespace holds only an internal marker so that the
// imports resolve; nothing in them signs anybody in.
namespace LFSecurity.RASecurityProvider
{
    internal static class NamespaceMarker { }
}

namespace Obnevio.LDAPUtility
{
    internal static class NamespaceMarker { }
}
