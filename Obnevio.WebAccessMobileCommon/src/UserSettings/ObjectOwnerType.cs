namespace Obnevio.WebAccessMobileCommon.UserSettings
{
    /// <summary>
    /// <para> The type of owner of a UserSettings object.</para>
    /// </summary>
    public enum ObjectOwnerType
    {
        /// <summary>
        /// <para> A setting object owned by a user</para>
        /// </summary>
        CURRENT_USER = 1,

        /// <summary>
        /// <para> A setting object owned by an Everyone group </para>
        /// </summary>
        EVERYONE = 2,

        /// <summary>
        /// <para> A setting object owned by a group </para>
        /// </summary>
        GROUP = 3,
    }
}
