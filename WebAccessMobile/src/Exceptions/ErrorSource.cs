/*
 * Names the sources an error can come from and the mobile error codes.
 */
namespace Obnevio.WebAccessMobile.Exceptions
{
    public enum ErrorSource
    {
        AddOn,
        LFSO,
        WebAccess,
        Forms
    }

    public enum MobileErrorCode
    {
        /// <summary>
        /// Zero, the default value; later codes count up in declaration order.
        /// </summary>
        Unknown,
        SessionTimeOut,
        RememberMeDisabled,
        LibraryNotFound,
        DeviceBlocked,
        IsAnonymous,
        UsernamePasswordError,
        InvalidArgument,
        PasswordExpired,
        SessionKeyTimeOut,
        LoginBlocked,
    }
}
