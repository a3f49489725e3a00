/*
 * Read-only on/off flags that callers query to gate optional features.
 */
namespace Obnevio.WebAccessMobileCommon.Util.Cloud
{
    public interface IFeatureFlags
    {
        bool EnableOffice365 { get; }
        bool EnableFileShare { get; }
    }
}
