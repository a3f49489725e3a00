using System.Collections.Generic;
using System.Threading;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// Contract for the outgoing mail settings, covering direct host settings and separate EWS
    /// credentials.
    /// </summary>
    public interface IMailSettings
    {
        /// <summary>
        /// Gets or sets the host Name.
        /// </summary>
        string Host { get; set; }

        /// <summary>
        /// Gets or sets the port Number.
        /// </summary>
        int Port { get; set; }

        /// <summary>
        /// Gets or sets if use SSL.
        /// </summary>
        bool UseSSL { get; set; }

        /// <summary>
        /// Gets or sets the timeout.
        /// </summary>
        int Timeout { get; set; }

        /// <summary>
        /// Gets or sets the user.
        /// </summary>
        string User { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        string Password { get; set; }

        /// <summary>
        /// Gets or sets the EWS Url.
        /// </summary>
        string EWSUrl { get; set; }

        /// <summary>
        /// Gets or sets the EWS User.
        /// </summary>
        string EWSUser { get; set; }

        /// <summary>
        /// Gets or sets the EWS password.
        /// </summary>
        string EWSPassword { get; set; }

        /// <summary>
        /// Gets or sets a value which indicates whether the password is required to send test mail.
        /// </summary>
        bool IsVerified { get; set; }

        /// <summary>
        /// Gets or sets reply email,When the mail of the sharer is empty, we will send the mail to the reply mail instead.
        /// </summary>
        string ReplyEmail { get; set; }

        /// <summary>
        /// Gets or sets reply display name. When the mail of the sharer is empty, we will use this name instead.
        /// </summary>
        string ReplyDisplayName { get; set; }

        /// <summary>
        /// Declared as a string rather than a bool. Callers must agree on the text stored here.
        /// </summary>
        string PasswordRequired { get; set; }
    }
    /// <summary>
    /// Contract for trace, event log and file rollover settings, and for which levels of tracing
    /// are enabled.
    /// </summary>
    public interface IWAMLoggingOptions
    {
        /// <summary>
        /// Gets or sets the Trace LogLevel.
        /// </summary>
        WAMLoggingOptions.LogLevel TraceLogLevel { get; set; }

        /// <summary>
        /// Gets or sets the Event Log LogLevel.
        /// </summary>
        WAMLoggingOptions.LogLevel EventLogLevel { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether use SystemEventLog to store log info.
        /// </summary>
        bool UseSystemEventLog { get; set; }
        /// <summary>
        /// Has no documentation of its own. It sits beside UseSystemEventLog and is independent of
        /// it.
        /// </summary>
        bool UseSystemEventTrace { get; set; }

        /// <summary>
        /// Gets or sets the event log directory.
        /// </summary>
        string EventLogDirectory { get; set; }

        /// <summary>
        /// Gets or sets the NLog path.//refering to the Resource/NLog.xml
        /// </summary>
        string NLogPath { get; set; }

        /// <summary>
        /// Gets or sets the max log file size before it rolls over.
        /// The default value is 5MB
        /// </summary>
        int LogRolloverBytes { get; set; }

        /// <summary>
        /// Gets or sets the MaxLogAgeDays.
        /// The default value is zero. Any other value will instruct the repository access tracing to roll over on a new day if the log file was created on an older day.
        /// </summary>
        int MaxLogAgeDays { get; set; }

        /// <summary>
        /// Gets or sets the path where Repository Access tracing output is directed.
        /// </summary>
        string RepositoryAccessTracePath { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether repository access level tracing is enabled.
        /// </summary>
        bool RepositoryAccessTracingEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether WAM level tracing is enabled.
        /// </summary>
        bool WAMTracingEnabled { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether app level tracing is enabled.
        /// </summary>
        bool AppLoggingEnabled { get; set; }
    }

    /// <summary>
    /// Represents a Repository Configuration
    /// </summary>
    public interface IRepositoryConfiguration
    {
        /// <summary>
        /// Gets or sets the name of the repository
        /// </summary>
        string RepositoryName { get; set; }

        /// <summary>
        /// Gets or sets the name of the Server where the repository server exists
        /// </summary>
        string ServerName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the repository is default for the application
        /// </summary>
        bool Default { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether SSL must be used to connect to the repository
        /// </summary>
        bool UseSSL { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether single signon should be used for this repository
        /// </summary>
        bool UseSSO { get; set; }

        /// <summary>
        /// Indicates whether connections to this repository may be shared. The other repository
        /// members do not depend on it.
        /// </summary>
        bool AllowConnectionSharing { get; set; }

        /// <summary>
        /// Gets the AutoLogon configuration for this repository
        /// </summary>
        IAutoLogon AutoLogon { get; }

        /// <summary>
        /// Gets or sets the default Domain for this repository
        /// </summary>
        string DefaultDomain { get; set; }

        /// <summary>
        /// Gets all the profiles for this repository on the server.Note the profiles will include the AutoLogon profiles as well
        /// </summary>
        ICollection<IAutoLogon> Profiles { get; }

        /// <summary>
        /// Together with AllowWindowsAccounts, this says which TrusteeType kinds of account may
        /// sign in to the repository.
        /// </summary>
        bool AllowObnevioAccounts { get; set; }

        bool AllowWindowsAccounts { get; set; }

        /// <summary>
        /// Whether TrusteeList entries are allowed or denied. TrusteeList stores the same setting
        /// as its own ListType.
        /// </summary>
        ListType TrusteeListType { get; set; }


        /// <summary>
        /// Adds a new AutoLogon for this Repository
        /// </summary>
        /// <returns>The newly created AutoLogon</returns>
        IAutoLogon AddAutoLogon();

        /// <summary>
        /// Removes the current AutoLogon configuration
        /// </summary>
        void RemoveAutoLogon();

        /// <summary>
        /// Adds a new Profile
        /// </summary>
        /// <param name="profileName">Name of the profile being added</param>
        /// <returns>returns true if the profile was added returns false otherwise</returns>
        bool AddProfile(string profileName);

        /// <summary>
        /// Removes a profile
        /// </summary>
        /// <param name="profileName">Name of the profile being removed</param>
        /// <returns>returns true if the profile was removed returns false otherwise</returns>
        bool RemoveProfile(string profileName);

        /// <summary>
        /// The choice value selects the auto-logon mode. The comment on IAutoLogon.ProfileName says
        /// a value of 2 makes the entry a named profile. Returns false if the change was not
        /// applied.
        /// </summary>
        bool SetProfileAutoLoginType(string profileName, int choice, string userName, string password);

        /// <summary>
        /// Returns true only if the profile was renamed.
        /// </summary>
        bool ChangeProfileName(string oldProfileName, string newProfileName);

        /// <summary>
        /// Looks up a profile among Profiles by its name.
        /// </summary>
        IAutoLogon GetProfileByName(string profileName);

        /// <summary>
        /// The trustee list for this repository.
        /// </summary>
        TrusteeList TrusteeList { get; }

        /// <summary>
        /// Creates the trustee list with the given ListType and returns it.
        /// </summary>
        TrusteeList AddTrusteeList(ListType type);

        /// <summary>
        /// Removes the trustee list element from this repository.
        /// </summary>
        void RemoveTrusteeList();


        /// <summary>
        /// Removes the current repository.
        /// </summary>
        void RemoveRepository();
    }


    /// <summary>
    /// Represents a Mode in which to handle AutoLogon
    /// </summary>
    public interface IAutoLogon
    {
        /// <summary>
        /// Gets or sets the name of the profile.This will be de-serialized as a profile only if AutoLogonOption is set to 2.
        /// </summary>
        string ProfileName { get; set; }

        /// <summary>
        /// Gets or sets UserName to use to login
        /// </summary>
        string UserName { set; get; }

        /// <summary>
        /// Gets or sets Password to use to login
        /// </summary>
        string Password { set; get; }

        /// <summary>
        /// Indicates whether the user is still asked for credentials instead of using the stored
        /// UserName and Password.
        /// </summary>
        bool PromptForLogin { get; set; }
    }

    /// <summary>
    /// Image Cache Settings.
    /// </summary>
    public interface IImageCacheSettings
    {
        /// <summary>
        /// Gets image expiration time. 
        /// </summary>
        System.TimeSpan ImageExpiration { get; }

        /// <summary>
        /// Gets max image cache size per user. Unit is MB.
        /// </summary>
        long MaxCacheSize { get; }

        /// <summary>
        /// Gets max concurrent user limit.
        /// </summary>
        int UserCacheLimit { get; }
    }
    
    /// <summary>
    /// Cloud Import Services settings.
    /// </summary>
    public interface ICloudImportServicesSettings
    {
        /// <summary>
        /// Gets or sets the URL.
        /// </summary>
        string Url { get; set; }

        /// <summary>
        /// Gets the Cloud Import Service application install path.
        /// </summary>
        string InstallPath { get; }

        /// <summary>
        /// Gets or sets a value indicating whether the OneDrive is enabled.
        /// </summary>
        bool OneDriveEnabled { get; set; }

        /// <summary>
        /// Gets or sets the OneDrive Client ID.
        /// </summary>
        string OneDriveClientID { get; set; }

        /// <summary>
        /// Gets or sets the OneDrive App key.
        /// </summary>
        string OneDriveAppKey { get; set; }

        /// <summary>
        /// Gets or sets the OneDrive Redirect URI.
        /// </summary>
        string OneDriveRedirectURI { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the Google Drive is enabled.
        /// </summary>
        bool GoogleDriveEnabled { get; set; }

        /// <summary>
        /// Gets or sets the Google Drive Client ID.
        /// </summary>
        string GoogleDriveClientID { get; set; }

        /// <summary>
        /// Gets or sets the Google Drive App key.
        /// </summary>
        string GoogleDriveAppKey { get; set; }

        /// <summary>
        /// Restart Cloud Import Service.
        /// </summary>
        void RestartCIS();
        
    }
}
