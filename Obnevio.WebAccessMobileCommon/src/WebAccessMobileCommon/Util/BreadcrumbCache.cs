namespace WebAccessMobileCommon.Util
{
    /// <summary>
    /// The per-repository cache of folder breadcrumbs that the repository cache manager creates
    /// and drops with its other caches. No caller stores anything in it yet, so it holds nothing.
    /// </summary>
    public class BreadcrumbCache
    {
    }
}
