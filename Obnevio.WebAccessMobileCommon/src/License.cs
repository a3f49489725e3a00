using Obnevio.LfLicense;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileResources;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

using Web.Util;
using Web.Util.Crypto;
using static Obnevio.WebAccessMobileCommon.Util.AppServerLogger;

using Obnevio.WebAccessMobileConfig.Configurations;

namespace Obnevio.WebAccessMobileCommon
{
    public sealed class License
    {
        private Application appinfo = null;

        #region Version Numbers
        private static int MobileServerProductId = 51;
        private const int AddOnCloudProductId = 608;
        private static int _requiredMajorVersion = 9;
        private static int _requiredMinorVersion = 0;

        /// <summary>
        /// Affects only licenses loaded afterwards; it must be called before the first GetLicense,
        /// since the singleton checks the version once.
        /// </summary>
        public static void SetRequiredVersion(int major, int minor)
        {
            _requiredMajorVersion = major;
            _requiredMinorVersion = minor;
        }
        #endregion

        #region Fields
        private static License _license;
        private static readonly object LockObject = new object();
        private readonly object _licenseObj;
        private readonly bool _isCloudVersion;
        private const bool IsBetaBuild = false;
        #endregion

        public string LFDSOrganization
        {
            get
            {
                return appinfo.LFDSNamespace;
            }
        }
        public string LFDSServiceUserName
        {
            get
            {
                return appinfo.Guid.ToString();
            }
        }
        public string LFDSServer { get; set; }
        public string LFDSRealm { get; set; }
        public string LFDSServiceUserPassword
        {
            get
            {
                // We want to hash the hexstring of SharedSecret bytes (not the SharedSecret string), using PBKDF2 with 
                // the hex string of the Guid bytes, for 100000 iterations and 32 bytes digest (how we encode the password to lfds).
                // The important thing is that we follow the same algorithm when verifying the user password.
                string password = "";
                // A secret that is not valid Base64 (or is null) is swallowed here, so the getter
                // returns an empty string rather than throwing.
                try
                {
                    // The secret is stored as Base64 and decoded before derivation, and the salt
                    // is the Guid's raw bytes, not its string form. Iteration count and inputs
                    // must match whatever verifies the password on the directory side, or the
                    // service login fails.
                    password = Convert.ToBase64String(PBKDF2.DeriveKey(Convert.FromBase64String(appinfo.SharedSecret), appinfo.Guid.ToByteArray(), 100000));    // 100,000 rounds
                }
                catch (Exception)
                {
                    // exception decoding shared secret
                }

                return password;
            }
        }

        /// <summary> Create the <c>License</c> instance. </summary>
        private License()
        {
            bool hasLicense = false;
            string installDir = Configuration.Instance.GetInstallPath();
            string licenseFile = Path.Combine(installDir, "LF.licx");
            if (File.Exists(licenseFile))
                hasLicense = true;
            else
            {
                string error = StringTable.GetString("UNABLE_TO_LOCATE_A_LICENSE_FILE_FOR_WEB_ACCESS");
                AppServerLogger.LogError(error.Replace("Web Access", "Obnevio App Server"), AppServerLogger.ErrorType.Service, WAMLoggingOptions.LogLevel.Critical);
                // The message text is rebranded by replacing "Web Access" in the shared resource
                // string before it is logged and thrown.
                throw new LicenseException(error.Replace("Web Access", "Obnevio App Server"));
            }

            try
            {
                if (hasLicense)
                {
                    ApplicationLicense lic = LfLicenseReader.ReadApplicationLicense(licenseFile);
                    // Registration check is turned off before Validate is called below, so only
                    // the host fingerprint and expiry results are acted on here.
                    lic.SuppressRegistrationCheck = true;
                    this.appinfo = null;
                    //Lets set these ahead of time.
                    this.LFDSServer = lic.LicenseServer ?? "";
                    this.LFDSRealm = lic.LFDSRealm ?? "";

                    // LFP-27054 LF License include Cloud license logic
                    // First,check if we've got MobileServer licen file.
                    // If not, we check Cloud license file.
                    foreach (Application app in lic.Applications)
                    {
                        if (app.ProductID == MobileServerProductId)
                        {
                            this.appinfo = app;
                            break;
                        }
                        else if (app.ProductID == AddOnCloudProductId)
                        {
                            this.appinfo = app;
                            _isCloudVersion = true;
                            break;
                        }
                    }

                    if (this.appinfo == null)
                    {
                        string error = StringTable.GetString("UNABLE_TO_LOCATE_A_LICENSE_FILE_FOR_WEB_ACCESS");
                        AppServerLogger.LogError(error.Replace("Web Access", "Obnevio App Server"), AppServerLogger.ErrorType.Service, WAMLoggingOptions.LogLevel.Critical);
                        throw new LicenseException(error.Replace("Web Access", "Obnevio App Server"));
                    }
                    if (!CheckVersion(appinfo.Version))
                    {
                        //incorrect version
                        AppServerLogger.LogError(string.Format(StringTable.GetString("LICENSE_FILE_INCORRECT_VERSION"), _requiredMajorVersion + "." + _requiredMinorVersion), AppServerLogger.ErrorType.Service, WAMLoggingOptions.LogLevel.Critical);
                        throw new LicenseException(string.Format(StringTable.GetString("LICENSE_FILE_INCORRECT_VERSION"), _requiredMajorVersion + "." + _requiredMinorVersion));
                    }

                    //no betas allowed
                    List<string> features = this.appinfo.Features;
                    bool isBeta = (features != null && features.Contains("Beta"));
                    if (isBeta)
                    {
                        AppServerLogger.LogError(StringTable.GetString("BETA_LICENSE_NOT_ALLOWED"), AppServerLogger.ErrorType.Service, WAMLoggingOptions.LogLevel.Critical);
                        throw new LicenseException(StringTable.GetString("BETA_LICENSE_NOT_ALLOWED"));
                    }

                    List<int> displayCodes = new List<int>() { 1, 2 };

                    // Only MismatchedHostFingerprint and Expired stop start-up; any other
                    // validation code leaves the license accepted.
                    ValidationErrorCode vec = lic.Validate(this.appinfo, displayCodes);

                    if (vec == ValidationErrorCode.MismatchedHostFingerprint)
                    {
                        AppServerLogger.LogError(StringTable.GetString("LICENSE_FILE_MISMATCHED_HOST_FINGERPRINT"), AppServerLogger.ErrorType.Service, WAMLoggingOptions.LogLevel.Critical);
                        throw new LicenseException(StringTable.GetString("LICENSE_FILE_MISMATCHED_HOST_FINGERPRINT"));
                    }
                    else if (vec == ValidationErrorCode.Expired)
                    {
                        AppServerLogger.LogError(StringTable.GetString("LICENSE_EXPIRED"), AppServerLogger.ErrorType.Service, WAMLoggingOptions.LogLevel.Critical);
                        throw new LicenseException(StringTable.GetString("LICENSE_EXPIRED"));
                    }
                    // Stored only after every check passes; all later members cast this back to
                    // Application and assume it is set.
                    this._licenseObj = this.appinfo;
                }
            }
            catch (InvalidLicenseException invalidLicenseException)
            {
                AppServerLogger.LogException(invalidLicenseException, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Service, StringTable.GetString("INVALID_LICENSE_EXCEPTION"));
                throw new LicenseException(string.Format(StringTable.GetString("INVALID_LICENSE_EXCEPTION"), invalidLicenseException.Message));
            }
            catch (LicenseReaderException licenseReaderException)
            {
                AppServerLogger.LogException(licenseReaderException, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Service, StringTable.GetString("INVALID_LICENSE_EXCEPTION"));
                throw new LicenseException(string.Format(StringTable.GetString("LICENSE_READER_EXCEPTION"), licenseReaderException.Message));
            }
            catch (COMException e)
            {
                string unableToFind = StringTable.GetString("UNABLE_TO_FIND_LICENSE_FILE_FOR_WEB_ACCESS_IN_LOCATION_PROMPT");
                AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Service,
                        unableToFind.Replace("Web Access", "Obnevio App Server") + " " + installDir + ".  " + StringTable.GetString("ORIGINAL_ERROR_PROMPT"));
                throw new LicenseException(unableToFind.Replace("Web Access", "Obnevio App Server") + " " + installDir + ".  "
                        + StringTable.GetString("ORIGINAL_ERROR_PROMPT") + " " + ErrorHandler.Standardize(e, WAMLoggingOptions.LogLevel.Debug).Message);
            }
        }

        private bool CheckVersion(string versionString)
        {
            // Expects at least "major.minor"; a version string without a dot throws
            // IndexOutOfRange and non-numeric parts throw FormatException, neither of which the
            // constructor's catches turn into a LicenseException.
            string[] versionArray = versionString.Split('.');
            int majorVersion = int.Parse(versionArray[0]);
            int minorVersion = int.Parse(versionArray[1]);

            // Major version dominates: 10.0 passes a 9.5 requirement, while 9.4 fails it.
            if (majorVersion > _requiredMajorVersion)
            {
                return true;
            }
            else if (majorVersion == _requiredMajorVersion)
            {
                if (minorVersion >= _requiredMinorVersion)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Checks the license file for paired connections that restricts repository connection 
        /// </summary>
        /// <param name="repo">The <c>Repository</c> objects used in making the connection </param>
        public void CheckConnection(WAMRepository repo)
        {
            //Check to see if there are any pair connections setup in the license file
            List<string> licenseConnectionsServerSerials = ((Application)_licenseObj).Connections;
            bool hasPair = licenseConnectionsServerSerials != null && licenseConnectionsServerSerials.Count > 0;

            // A single entry equal to "serial" (any case) means no real server pairing, so
            // connections are not restricted.
            if (hasPair && licenseConnectionsServerSerials.Count == 1)
            {
                if (licenseConnectionsServerSerials[0]?.ToLower() == "serial")
                {
                    hasPair = false;
                }
            }
            if (hasPair) //Pairs exist in license file
            {
                try
                {
                    List<IRepositoryConfiguration> repos = new List<IRepositoryConfiguration>(Configuration.Instance.GetConfiguration().GetRepositories());
                    // Only the first configuration whose name matches case-insensitively is
                    // checked; if none matches, the connection is allowed.
                    foreach (IRepositoryConfiguration repository in repos)
                    {
                        if (repository.RepositoryName.ToLower() == repo.Name.ToLower())
                        {
                            Server server = WAMRepository.GetServer(repository.ServerName, repository.UseSSL);
                            string serverSerial = server.Serial;
                            if (licenseConnectionsServerSerials.Exists(c => c.Equals(serverSerial, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                break;
                            }
                            else
                            {
                                throw new LicenseException(StringTable.GetString("LICENSE_FILE_DOES_NOT_ALLOW_CONNECTION_TO_SERVER"));
                            }
                        }
                    }
                }
                catch (LicenseException)
                {
                    throw;
                }
                catch (Exception) { }
            }
        }

        #region Language Support

        readonly Dictionary<string, bool> _langCache = new Dictionary<string, bool>();

        /// <summary>
        /// ReaderWriterLock for language cache dictionary
        /// </summary>
        private readonly ReaderWriterLockSlim _cacheLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Determines whether or not a language is licensed.
        /// </summary>
        /// <param name="lang">Language to validate</param>
        /// <returns>Whether or not there is a feature that matches the language</returns>
        public bool HasLanguage(string lang)
        {
            bool value;

            // first try the cache
            using (Lock.GetReaderLock(_cacheLock))
            {
                if (_langCache.TryGetValue(lang, out value))
                {
                    return value;
                }
            }

            // not found; do the work
            value = HasLanguageImpl(lang);

            // add result to cache
            using (Lock.GetWriterLock(_cacheLock))
            {
                _langCache[lang] = value;
            }

            return value;
        }

        /// <summary>
        /// Determines whether or not a language is licensed.
        /// </summary>
        /// <param name="lang">Language to validate</param>
        /// <returns>Whether or not there is a feature that matches the language</returns>
        private bool HasLanguageImpl(string lang)
        {
            // Only "zh-" prefixed tags take this branch, so a bare "zh" never reaches the "ZH"
            // check below and instead falls to the generic branch, where it has no dash and stays
            // "zh".
            if (lang.ToLower().StartsWith("zh-"))
            {
                //handle zh-cxx here for compatibility
                //if language == "ZH"
                if (lang.Equals("ZH", StringComparison.InvariantCultureIgnoreCase))
                {
                    lang = "ZH-CHS";
                }
                else
                {
                    //in .Net 3.5, the new standard for zh language is zh-chs, zh-cht.
                    //So here we get the parent language of the Chinese language setting and do proper escaping 
                    //if the language doesn't conform to these two formats
                    try
                    {
                        // CreateSpecificCulture then Parent collapses regional tags onto their
                        // script parent, e.g. "zh-TW" to its traditional parent, so they match the
                        // license's ZH-CHS/ZH-CHT features after the hans/hant mapping below.
                        CultureInfo chineseCulture = CultureInfo.CreateSpecificCulture(lang);
                        if (chineseCulture.Parent != null)
                        {
                            string parentName = chineseCulture.Parent.Name;
                            lang = parentName;
                        }
                        else
                        {
                            //the language is already in the standard, so we return it
                            //we convert it to uppercase below for comparison
                            lang = "zh-chs";
                        }
                    }
                    catch (Exception e)
                    {
                        //cannot find specific culture, we leave the lang string unchanged
                        AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Debug, ErrorType.Generic);
                    }
                }

                //in case zh-hans or zh-hant is passed in as language, we convert it to the right language code here
                if (lang.Equals("zh-hans", StringComparison.InvariantCultureIgnoreCase))
                {
                    lang = "zh-chs";
                }
                else if (lang.Equals("zh-hant", StringComparison.InvariantCultureIgnoreCase))
                {
                    lang = "zh-cht";
                }

                // Uppercasing keeps the later comparisons uniform; the feature match itself is
                // case-insensitive.
                lang = lang.ToUpper();

            }
            else
            {
                // All purpose language....
                if (lang.Contains("-"))
                {
                    // Regional suffix is dropped, so "sv-SE" is checked as "sv" and becomes
                    // "LANGUAGE:sv".
                    lang = lang.Substring(0, lang.IndexOf('-'));
                }
            }

            string langFeature = "LANGUAGE:" + lang;

            //get the features from the license.
            Application appInfo = (Application)_licenseObj;
            // A license with no features at all, or none starting with "LANGUAGE:", licenses every
            // language.
            if (appInfo.Features == null || appInfo.Features.Count == 0)
            {
                return true;
            }
            if (!appInfo.Features.Exists(f => f.ToUpper().Contains("LANGUAGE:")))
            {
                return true;
            }
            //Find language in license file resembling language:[language code] 
            return appInfo.Features.Exists(feature =>
            {
                bool result = feature.Equals(langFeature, StringComparison.InvariantCultureIgnoreCase);
                if (result) return true;
                // Two-letter features also match on the first two letters of the language, e.g.
                // "Language:zh" allows "ZH-CHT". Substring(0, 2) assumes lang has at least two
                // characters.
                string[] parts = feature.Split(":".ToCharArray());
                if (parts.Length >= 2 &&
                  parts[0].Equals("Language", StringComparison.InvariantCultureIgnoreCase) &&
                  parts[1].Length == 2 &&
                  parts[1].Equals(lang.Substring(0, 2), StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
                return false;
            });
        }

        /// <summary>
        /// Returns the first available user language configured in the license
        /// </summary>
        /// <param name="acceptLanguages">list of user's preferred language settings</param>
        /// <returns>Default language if none of user's preferred languages are available, or first language in WA License file or "en" if not language keys are found in WA Licence.</returns>
        public string FindDefaultLanguage(string[] acceptLanguages)
        {
            List<String> licFeature;

            Application appInfo = (Application)_licenseObj;
            if (appInfo.Features == null || appInfo.Features.Count == 0)
            {
                licFeature = new List<string>();
            }
            else
            {
                // Prefix match here is case-sensitive, unlike HasLanguage, so only uppercase
                // "LANGUAGE:" features count.
                licFeature = appInfo.Features.FindAll(f => f.StartsWith("LANGUAGE:"));
            }

            if (acceptLanguages != null)
            {
                for (int i = 0; i < acceptLanguages.Length; i++)
                {
                    string acceptLang = acceptLanguages[i];
                    // Accept-Language quality values are dropped, e.g. "fr-CA;q=0.8" becomes
                    // "fr-CA".
                    int semicolon = acceptLang.IndexOf(';');
                    if (semicolon != -1)
                    {
                        acceptLang = acceptLang.Substring(0, semicolon);
                    }
                    string lang;

                    // language could have additional dialect/age information, e.g., sv-SE
                    // the language is "sv" and the "SE" is not needed, the license file doesn't have "SE" part now
                    // and it would be wrong to use "SE" when picking a default language.
                    lang = acceptLang;
                    int dash = lang.IndexOf('-');
                    if (dash != -1)
                    {
                        lang = lang.Substring(0, dash);
                    }
                    lang = lang.ToUpper();  // since feature requires upper case

                    // If license contains zero langauges (f loating license usually), smartly default
                    // to the first choice.
                    if (i == 0 && licFeature.Count == 0)
                    {
                        // ok, smartly choose here (and second time through below) now that we have that capability
                        if (acceptLang.Equals("zh-hant", StringComparison.InvariantCultureIgnoreCase)
                          || acceptLang.Equals("zh-hk", StringComparison.InvariantCultureIgnoreCase)
                          || acceptLang.Equals("zh-tw", StringComparison.InvariantCultureIgnoreCase)
                          || acceptLang.Equals("zh-mo", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return "zh-CHT";
                        }
                        if (!acceptLang.StartsWith("zh", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return acceptLang;
                        }
                        return "zh-CHS";
                    }

                    // Exact, case-sensitive match; "ZH" falls through to the generic zh branch
                    // below.
                    if (acceptLang == "zh")
                    {
                        // smartly work with old browsers that don't support zh-chs or zh-cht options (and
                        // smartly work assuming any generic zh content is licensed for chs or cht, otherwise
                        // our results won't be smart and really would need to be to be robust)
                        if (licFeature.Contains("LANGUAGE:ZH-CHS")) return "zh-CHS";
                        if (licFeature.Contains("LANGUAGE:ZH-CHT")) return "zh-CHT";
                    }
                    else if (acceptLang.Equals("zh-hant", StringComparison.InvariantCultureIgnoreCase)
                        || acceptLang.Equals("zh-hk", StringComparison.InvariantCultureIgnoreCase)
                        || acceptLang.Equals("zh-tw", StringComparison.InvariantCultureIgnoreCase)
                        || acceptLang.Equals("zh-mo", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // We use the zh-cht language. Follow suggestions at
                        // http://www.i18nguy.com/chinese-variants/zh-simtrad.html
                        // so we use CHT if it exists, otherwise use CHS which is more useful than an
                        // error page with no guidance.
                        if (licFeature.Contains("LANGUAGE:ZH-CHT")) return "zh-CHT";
                        if (licFeature.Contains("LANGUAGE:ZH-CHS")) return "zh-CHS";
                    }
                    else if (acceptLang.StartsWith("zh", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Doesn't classify as zh-hant variants; so zh-hans/zh-cn/zh-sg and all other
                        // variants use chs language feature in license
                        lang = "zh-CHS";
                        lang = lang.ToUpper();
                        // The caller's own tag is returned, not the feature name, once the CHS
                        // feature confirms it is licensed.
                        if (licFeature.Contains("LANGUAGE:" + lang)) return acceptLang;
                    }
                    else if (licFeature.Contains("LANGUAGE:" + lang))
                    {
                        return acceptLang;
                    }
                }
            }

            //presumably if no valid langauges are licensed we should return the first
            //licensed language
            if (licFeature.Count > 0)
            {
                // Fallback is the first licensed feature's code in license order, in the case it
                // is written, e.g. "LANGUAGE:DE" gives "DE".
                return licFeature[0].Substring("LANGUAGE:".Length); //strip out "LANGUAGE:"
            }

            //last resort: default to english
            return "en";
        }

        #endregion Language Support

        #region Properties

        public int? Databases
        {
            get { return ((Application)_licenseObj).Databases; }
        }

        public bool IsBeta
        {
            get
            {
                List<string> featureList = ((Application)_licenseObj).Features;
                return (featureList != null && featureList.Contains("Beta"));
            }
        }

        public bool IsDemo
        {
            get
            {
                List<string> featureList = ((Application)_licenseObj).Features;
                return (featureList != null && featureList.Contains("Demo"));
            }
        }

        /// <summary> Get the license serial string. </summary>
        public string Serial
        {
            get { return ((Application)_licenseObj).Guid.ToString(); }
        }

        /// <summary> Get the license registered company. </summary>
        public string RegisteredOrganization
        {
            get { return ((Application)_licenseObj).Company; }
        }

        /// <summary> Get the expiration date of the license. </summary>
        public DateTime? ExpirationDate
        {
            get
            {
                // Expiration is read twice; null passes straight through, meaning no expiry date.
                DateTime? expiration = ((Application)_licenseObj).Expiration;
                if (expiration == null) return null;
                return ((Application)_licenseObj).Expiration;
            }
        }

        /// <summary>
        /// Determine whether Web Access App is cloud version or not
        /// </summary>
        public bool IsCloudVersion
        {
            get
            {
                return _isCloudVersion;
            }
        }

        #endregion Properties

        /// <summary> Get a <c>License</c> singleton <c>License</c> instance. </summary>
        /// <returns>the <c>License</c> instance</returns>
        public static License GetLicense()
        {
            // Double-checked lazy creation; a failed constructor leaves the field null, so the
            // next call tries reading the license again.
            if (_license == null)
            {
                lock (LockObject)
                {
                    if (_license == null)
                        _license = new License();
                }
            }

            return _license;
        }
    }

    public class LicenseException : ApplicationException
    {
        internal LicenseException(string msg) : base(msg) { }
    }
}
