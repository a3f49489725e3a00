// Stands in for the business helper library (namespace BusinessHelpers), which the common part
// imports without using anything from it: an internal marker lets the import resolve.
namespace BusinessHelpers
{
    internal static class NamespaceMarker { }
}
