using System.Collections.Generic;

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
  }
}
