/*
 * Share-token states numbered from one; the default zero matches no member.
 */
namespace Obnevio.WebAccessMobileCommon.FileShare.DataObjects
{
    public enum ShareTokenStatus
    {
        ACTIVE = 1, EXPIRED = 2, REVOKED = 3, PASSWORD_LOCKED_OUT = 4
    }
}
