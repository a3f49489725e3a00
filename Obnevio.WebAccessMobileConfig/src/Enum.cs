/*
 * Enumerations used by the configuration classes; ListType is the value TrusteeList stores as its
 * ListType attribute, with Deny as the default.
 */
namespace Obnevio.WebAccessMobileConfig.Configurations
{

    public enum CookieAuthenticationMode
    {
        Disabled,
        AnyProfile,
        PublicOnly,
        PrivateOnly
    }

    public enum ListType
    {
        Deny,
        Allow
    }

    public enum SecurityMode
    {
        None,
        Public,
        Private
    }

    public enum TrusteeType
    {
        ObnevioTrustee,
        WindowsTrustee
    }
}
