using Obnevio.RepositoryAccess;
using System;
using System.Security.Principal;

namespace Obnevio.WebAccessMobileCommon.Interfaces
{
    /// <summary>
    /// Tag type object for communication with client.
    /// </summary>
    [Serializable]
    public class WebTag
    {
        /// <summary>
        /// id
        /// </summary>
        public int ID;

        /// <summary>
        /// Is secure
        /// </summary>
        public bool IsSecure;

        /// <summary>
        /// name
        /// </summary>
        public string Name;

        /// <summary>
        /// description
        /// </summary>
        public string Description;

        /// <summary>
        /// can change
        /// </summary>
        public bool CanChange;

        /// <summary>
        /// water mark text
        /// </summary>
        public string WatermarkText;

        /// <summary>
        /// water mark
        /// </summary>
        public WebWatermark Watermark;

        /// <summary>
        /// Permissions
        /// </summary>
        public WebTagAccessRights[] AccessRights;
    }

    /// <summary>
    /// Used by Web tag class to hold permissions for the tag trustee level
    /// </summary>
    [Serializable]
    public class WebTagAccessRights
    {
        /// <summary>
        /// Trustee information
        /// </summary>
        public AccessControlTrusee Trustee;

        /// <summary>
        /// Allow print
        /// </summary>
        public AccessRightType Print;

        /// <summary>
        /// Allow export
        /// </summary>
        public AccessRightType Export;

        /// <summary>
        /// Object containing all rights allowed by the trustee for the tag(s)
        /// </summary>
        public WebFeatureRights AllowFeatureRights;

        /// <summary>
        /// Object containing all rights denied by the trustee for the tag(s)
        /// </summary>
        public WebFeatureRights DenyFeatureRights;
    }

    /// <summary>
    /// A trustee object.
    /// </summary>
    [Serializable]
    public class AccessControlTrusee
    {
        /// <summary>
        /// ID
        /// </summary>
        public string ID;

        /// <summary>
        /// name
        /// </summary>
        public string Name;

        /// <summary>
        /// Sam account name
        /// </summary>
        public string SamAccountName;

        /// <summary>
        /// Trustee type
        /// </summary>
        public WebTrusteeType Type;

        /// <summary>
        /// Ldap Dn for group membership info
        /// </summary>
        public string DistingushedName;
    }

    /// <summary>
    /// Detail information about watermark.
    /// </summary>
    [Serializable]
    public class WebWatermark
    {
        /// <summary>
        /// The X position of watermark location. 0(Left), 1(Center), 2(Right)
        /// </summary>
        public int XPosition;

        /// <summary>
        /// The Y position of watermark location. 0(Top), 1(Center), 2(Bottom)
        /// </summary>
        public int YPosition;

        /// <summary>
        /// Rotation angle
        /// </summary>
        public int RotationAngle;

        /// <summary>
        /// Text percent size
        /// </summary>
        public int PercentSize;

        /// <summary>
        /// header text
        /// </summary>
        public string Header;

        /// <summary>
        /// header text percent size
        /// </summary>
        public int HeaderPercentSize;

        /// <summary>
        /// footer text
        /// </summary>
        public string Footer;

        /// <summary>
        /// footer text percent size
        /// </summary>
        public int FooterPercentSize;

        /// <summary>
        /// text
        /// </summary>
        public string Text;

        /// <summary>
        /// intensity
        /// </summary>
        public int Intensity;
    }
}
