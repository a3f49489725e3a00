using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
  public class ITrustee
  {
    public string TrusteeName { get; set; }

    public TrusteeType TrusteeType { get; set; }
  }

  /// <summary>
  /// Interface for Repository Configuration.
  /// </summary>
  public class IRepository : IRepositoryConfiguration
  {
    /// <summary>
    /// Name of the <see cref="Repository"/>.
    /// </summary>
    public string RepositoryName { get; set; }

    /// <summary>
    /// Name of the <see cref="ServerName"/>.
    /// </summary>
    public string ServerName { get; set; }

    /// <summary>
    /// Determines if SSL is used.
    /// </summary>
    public bool UseSSL { get; set; }

    /// <summary>
    /// Determines if SSO is used.
    /// </summary>
    public bool UseSSO { get; set; }

    /// <summary>
    /// Gets/sets whether this repository entry is the default repository entry.
    /// </summary>
    public bool Default { get; set; }

    /// <summary>
    /// ID of the <see cref="Repository"/>.
    /// </summary>
    public string VolumeId { get; set; }

    /// <summary>
    /// Name of the <see cref="Volume"/> (use if id is invalid.)
    /// </summary>
    public string VolumeName { get; set; }

    /// <summary>
    /// The default domain to show in the login page.
    /// </summary>
    public string DefaultDomain { get; set; }

    /// <summary>
    /// Determines if the remember me feature is disabled
    /// </summary>
    public bool DisableRememberMe { get; set; }

    /// <summary>
    /// Determines if the GeoField is enabled.
    /// </summary>
    public bool EnableGeoField { get; set; }

    /// <summary>
    /// ID of the <see cref="GeoField"/>.
    /// </summary>
    public string GeoFieldId { get; set; }

    /// <summary>
    /// Name of the <see cref="GeoField"/>.
    /// </summary>
    public string GeoFieldName { get; set; }

    /// <summary>
    /// Allowlist/denylist
    /// </summary>
    public ListType TrusteeListType { get; set; }

    /// <summary>
    /// This holds the trustee names and types that TrusteeListType applies to as an allow or deny
    /// list.
    /// </summary>
    public IEnumerable<ITrustee> ITrusteeList { get; set; }

    // The cloud description carries no sign-in profiles: the profile members, and the flags
    // below, work on a Repository element of this object's own, held in memory.
    private readonly RepositoryConfiguration m_element = new RepositoryConfiguration(NewRepositoryElement());

    private static System.Xml.XPath.XPathNavigator NewRepositoryElement()
    {
      var document = new XmlDocument();
      document.AppendChild(document.CreateElement("Repository"));
      return document.DocumentElement.CreateNavigator();
    }

    public bool AllowConnectionSharing { get { return m_element.AllowConnectionSharing; } set { m_element.AllowConnectionSharing = value; } }

    public bool AllowObnevioAccounts { get { return m_element.AllowObnevioAccounts; } set { m_element.AllowObnevioAccounts = value; } }

    public bool AllowWindowsAccounts { get { return m_element.AllowWindowsAccounts; } set { m_element.AllowWindowsAccounts = value; } }

    public IAutoLogon AutoLogon { get { return m_element.AutoLogon; } }

    public ICollection<IAutoLogon> Profiles { get { return m_element.Profiles; } }

    public IAutoLogon AddAutoLogon() { return m_element.AddAutoLogon(); }

    public void RemoveAutoLogon() { m_element.RemoveAutoLogon(); }

    public bool AddProfile(string profileName) { return m_element.AddProfile(profileName); }

    public bool RemoveProfile(string profileName) { return m_element.RemoveProfile(profileName); }

    public bool SetProfileAutoLoginType(string profileName, int choice, string userName, string password)
    {
      return m_element.SetProfileAutoLoginType(profileName, choice, userName, password);
    }

    public bool ChangeProfileName(string oldProfileName, string newProfileName) { return m_element.ChangeProfileName(oldProfileName, newProfileName); }

    public IAutoLogon GetProfileByName(string profileName) { return m_element.GetProfileByName(profileName); }

    /// <summary>
    /// TrusteeListType and ITrusteeList as a TrusteeList, built anew on each read, so changes made
    /// to it do not reach ITrusteeList.
    /// </summary>
    public TrusteeList TrusteeList
    {
      get
      {
        m_element.RemoveTrusteeList();
        TrusteeList list = m_element.AddTrusteeList(TrusteeListType);
        foreach (ITrustee trustee in ITrusteeList ?? Enumerable.Empty<ITrustee>())
          list.AddTrustee(trustee.TrusteeName, trustee.TrusteeType);
        return list;
      }
    }

    public TrusteeList AddTrusteeList(ListType type)
    {
      TrusteeListType = type;
      ITrusteeList = new List<ITrustee>();
      return TrusteeList;
    }

    public void RemoveTrusteeList()
    {
      TrusteeListType = ListType.Deny;
      ITrusteeList = null;
    }

    /// <summary>A cloud repository belongs to its account's description, not to a settings file: there is nothing to remove it from.</summary>
    public void RemoveRepository()
    {
      throw new System.NotSupportedException("A cloud repository cannot be removed from the configuration.");
    }
  }
}
