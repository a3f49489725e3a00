using System;

namespace Obnevio.WebAccessMobileCommon.Interfaces
{
    /// <summary>
    /// <para> Description of the rights </para>
    /// </summary>
    [Serializable]
    public enum AccessRightType
    {
        /// <summary>
        /// <para> Allow </para>
        /// </summary>
        Allow,
        /// <summary>
        /// <para> Deny </para>
        /// </summary>
        Deny,
        /// <summary>
        /// <para> Not Set </para>
        /// </summary>
        NotSet,
        /// <summary>
        /// <para> Undefined </para>
        /// </summary>
        Unknow,
    }

    /// <summary>
    /// <para> Description of the possible web feature rights </para>
    /// </summary>
    [Serializable]
    [Flags]
    public enum WebFeatureRights
    {
        /// <summary>
        /// <para> No rights </para>
        /// </summary>
        None = 0,
        /// <summary>
        /// <para> user can perform Scan action on the tag </para>
        /// </summary>
        Scan = 0x0000001,
        /// <summary>
        /// <para> user can perform Export action on the tag</para>
        /// </summary>
        Export = 0x0000002,
        /// <summary>
        /// <para> user can perform print action on the tag</para>
        /// </summary>
        Print = 0x0000004,
        /// <summary>
        /// <para> user can perform actions assigned for tag Adddition, update, and deletion </para>
        /// </summary>
        AllTagFeatureRights = 0x0000006,
        /// <summary>
        /// <para> user can perform Search action on the tag</para>
        /// </summary>
        Search = 0x0000008,
        /// <summary>
        /// <para> user can perform Ddelete action on the tag </para>
        /// </summary>
        Delete = 0x0000010,
        /// <summary>
        /// <para> user can perform Import action on the tag </para>
        /// </summary>
        Import = 0x0000020,
        /// <summary>
        /// <para> user can perform AddTemplate action on the tag </para>
        /// </summary>
        AddTemplate = 0x0000040,
        /// <summary>
        /// <para> user can perform AddVolume action on the tag </para>
        /// </summary>
        AddVolume = 0x0000080,
        /// <summary>
        /// <para> user can perform Move action on the tag </para>
        /// </summary>
        Move = 0x0000100,
        /// <summary>
        /// <para> user can perform Process action on the tag </para>
        /// </summary>
        Process = 0x0000200,
        /// <summary>
        /// <para> user can perform Edit action on the tag </para>
        /// </summary>
        Edit = 0x0000400,
        /// <summary>
        /// <para> user can perform AssignTemplate action on the tag </para>
        /// </summary>
        AssignTemplate = 0x0000800,
        /// <summary>
        /// <para> user can perform Migrate action on the tag </para>
        /// </summary>
        Migrate = 0x0001000,
        /// <summary>
        /// <para> user can perform GetInfo action on the tag </para>
        /// </summary>
        GetInformation = 0x0002000,
        /// <summary>
        /// Allows user to apply watermarks.
        /// </summary>
        ApplyWatermarks = 0x20000000,
        /// <summary>
        /// <para> user right of all </para>
        /// </summary>
        All = 0x7fffffff,
    }

    /// <summary>
    /// Enumerated type of the trustee.
    /// </summary>
    [Serializable]
    public enum WebTrusteeType 
    {
        /// <summary>
        /// <para> Unknown </para>
        /// </summary>
        Unknown=0,
        /// <summary>
        /// <para> Obnevio User </para>
        /// </summary>
        ObnevioUser=1,
        /// <summary>
        /// <para> Obnevio group </para>
        /// </summary>
        ObnevioGroup=2,
        /// <summary>
        /// <para> Windows user </para>
        /// </summary>
        WindowsUser=3,
        /// <summary>
        /// <para> Windows group </para>
        /// </summary>
        WindowsGroup=4,
        /// <summary>
        /// <para> Light weight directory access protocol user </para>
        /// </summary>
        LdapUser =5,
        /// <summary>
        /// <para> Light weight directory access protocol group </para>
        /// </summary>
        LdapGroup = 6,
        /// <summary>
        /// <para> The Everyone </para>
        /// </summary>
        Everyone=7,
        /// <summary>
        /// <para> The creator </para>
        /// </summary>
        Creator=8,
        /// <summary>
        /// <para> Obnevio Domain Server User </para>
        /// </summary>
        LfdsUser=9,
        /// <summary>
        /// <para> Obnevio Domain Server group </para>
        /// </summary>
        LfdsGroup=10,
    }
}
