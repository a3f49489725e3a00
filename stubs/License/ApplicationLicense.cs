// Stands in for the licence reader library (Obnevio.LfLicense): the licence read from a file and
// the product entries it holds. No instance is ever made (the reader stand-in always refuses);
// the types exist so that the licence checks of the caller compile unchanged.
using System;
using System.Collections.Generic;

namespace Obnevio.LfLicense
{
    /// <summary>Outcome of checking a product entry against this machine.</summary>
    public enum ValidationErrorCode
    {
        MismatchedHostFingerprint,
        Expired
    }

    /// <summary>A licence file: the licence server it names and the products it licenses.</summary>
    public sealed class ApplicationLicense
    {
        private ApplicationLicense() { }

        public IEnumerable<Application> Applications { get; private set; }
        public string LicenseServer { get; private set; }
        public string LFDSRealm { get; private set; }
        public bool SuppressRegistrationCheck { get; set; }

        /// <summary>
        /// Checks a product entry: an expired one is <see cref="ValidationErrorCode.Expired"/>;
        /// otherwise this stand-in cannot tie it to this host and answers
        /// <see cref="ValidationErrorCode.MismatchedHostFingerprint"/>.
        /// </summary>
        public ValidationErrorCode Validate(Application appinfo, List<int> displayCodes)
        {
            if (appinfo.Expiration.HasValue && appinfo.Expiration.Value < DateTime.Now)
                return ValidationErrorCode.Expired;
            return ValidationErrorCode.MismatchedHostFingerprint;
        }
    }

    /// <summary>One licensed product in a licence file.</summary>
    public sealed class Application
    {
        private Application() { }

        public int ProductID { get; private set; }
        public string Version { get; private set; }
        public Guid Guid { get; private set; }
        public string Company { get; private set; }
        public string SharedSecret { get; private set; }
        public string LFDSNamespace { get; private set; }
        public DateTime? Expiration { get; private set; }
        public int? Databases { get; private set; }
        public List<string> Features { get; private set; }
        public List<string> Connections { get; private set; }
    }
}
