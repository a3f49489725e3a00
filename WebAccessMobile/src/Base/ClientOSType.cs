namespace Obnevio.WebAccessMobile.Base
{
    /// <summary>
    /// The OS type for the mobile client.
    /// </summary>
    public enum ClientOSType
    {
        /// <summary>
        /// Default for clients that are not recognised.
        /// </summary>
        Unknown,
        iPhone,
        Android
    }
}
