// Stands in for the licence reader library (Obnevio.LfLicense): LfLicenseReader reads an LF.licx
// file. This machine holds no licence and the stand-in can verify none, so every read is refused
// with the reader's exception; no licence is ever handed out.
using System;

namespace Obnevio.LfLicense
{
    public static class LfLicenseReader
    {
        /// <summary>Always refuses: throws <see cref="LicenseReaderException"/>.</summary>
        public static ApplicationLicense ReadApplicationLicense(string licenseFile)
        {
            throw new LicenseReaderException(
                "The licence file '" + licenseFile + "' cannot be verified: this installation has no licence reader.");
        }
    }

    /// <summary>Thrown when a licence file cannot be read or verified.</summary>
    public class LicenseReaderException : Exception
    {
        public LicenseReaderException(string message) : base(message) { }
    }

    /// <summary>Thrown when a licence file is read but is not valid.</summary>
    public class InvalidLicenseException : Exception
    {
        public InvalidLicenseException(string message) : base(message) { }
    }
}
