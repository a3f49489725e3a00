namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// Class to keep the verify signature status for a field entry. Used in vdb app
    /// </summary>
    public class SignatureStatus
    {
        /// <summary>
        /// This variable keeps track of signature validity. It implies the signature is same as
        /// when it was created.
        /// </summary>
        public bool IsSignatureValid;

        /// <summary>
        /// This variable keeps track of whether Certificate is verified to be valid or not.
        /// In other words, it keeps track whether signature has a valid origin or not.
        /// </summary>
        public bool IsCertificateVerified;

        /// <summary>
        /// This variable is mainly used to keep track of any inner exception messages when
        /// verifying a field's signature fails. This can also use to set other relevant messages.
        /// </summary>
        public string ValidationMessage;

        /// <summary>
        /// This variable holds the signature's total validity state enum value. This uses values
        /// the same as SignatureValidity C++ enum:
        /// enum SignatureValidity { Invalid = 0, Valid, Revoked, Expired, UnknownRootCA, Uninitialized}
        /// </summary>
        public SignatureValidity Status;

        /// <summary>
        /// This variable holds the non recursive Validity state enum value.
        /// </summary>
        public int StatusNonRecursive;

        /// <summary>
        /// Constructor. Helps set the initial values for the class variables.
        /// </summary>
        public SignatureStatus()
        {
            // Defaults describe an unchecked signature: neither valid nor verified.
            IsSignatureValid = false;
            IsCertificateVerified = false;
            ValidationMessage = "";
            // Invalid is 0 in the mirrored C++ enum.
            Status = SignatureValidity.Invalid;
            // -1 marks the non-recursive state as not yet set.
            StatusNonRecursive = -1;

        }
    }
}
