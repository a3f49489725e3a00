// Stands in for the older mobile configuration library (namespace LF.WebAccess.Mobile.Configurations),
// which the common part imports without using anything from it: an internal marker lets the import
// resolve.
namespace LF.WebAccess.Mobile.Configurations
{
    internal static class NamespaceMarker { }
}
