/*
 * Holds the settings for one repository connection as plain get/set properties, with no logic of
 * its own: server and repository names, SSO and SSL flags, geo field and volume choices, which
 * account kinds may sign in, and a trustee list.
 */
using System.Collections.Generic;
using Obnevio.WebAccessMobileConfig.Configurations;



namespace Obnevio.WebAccessMobile.HttpHandlers
{
    public class IRepositoryConfigurationex
    {
        public bool UseSSO { get; set; }
        public string RepositoryName { get; set; }
        public string ServerName { get; set; }
        public string GUID { get; set; }
        public bool Default { get; set; }
        public bool UseSSL { get; set; }
        public string GeoFieldId { get; set; }
        public string GeoFieldName { get; set; }
        public bool EnableGeoField { get; set; }
        public string DefaultDomain { get; set; }
        public string VolumeId { get; set; }
        public string VolumeName { get; set; }
        public bool DisableRememberMe { get; set; }
        public bool AllowObnevioAccounts { get; set; }
        public bool AllowWindowsAccounts { get; set; }
        public int TrusteeListType { get; set; }
        /// <summary>
        /// Starts as null, since nothing in this class creates the list, so a caller must assign
        /// one before adding entries.
        /// </summary>
        public List<string> TrusteeList { get; set; }
        private bool AllowConnectionSharing { get; set; }
        private IAutoLogon AutoLogon { get; set; }
        private ICollection<IAutoLogon> Profiles { get; set; }
    }
}
