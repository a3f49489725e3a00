using System;
using System.Collections.Generic;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// The option of opening http file
    /// </summary>
    public enum OpenOption
    {
        /// <summary>
        /// Use cached page
        /// </summary>
        UseCached,
        /// <summary>
        /// Discard cached page
        /// </summary>
        DiscardCached
    }

    /// <summary>
    /// The option of returning shortcut
    /// </summary>
    public enum ShortcutOption
    {
        /// <summary>
        /// Return shortcut path
        /// </summary>
        ReturnShortcut,
        /// <summary>
        /// Follow shortcut path
        /// </summary>
        FollowShortcut
    }

    /// <summary>
    /// <para>The type of exception. </para>
    /// </summary>
    public enum ExceptionDetails
    {
        /// <summary> No details are returned </summary>
        None = 0,
        /// <summary> Only significant exceptions are returned </summary>
        Normal = 1,
        /// <summary> The full trace is returned </summary>
        Full = 2
    }

    /// <summary> Mode of the application. </summary>
    public enum Mode
    {
        /// <summary> Cloud Mode. </summary>
        Cloud,
        /// <summary> OnPremises Mode. </summary>
        OnPremises
    }

    /// <summary>
    /// <para> Defines the result of certificate signature validation </para>
    /// </summary>
    public enum SignatureValidity
    {
        /// <summary>
        /// The signature of the document has not been validated.
        /// </summary>
        Unknown = -1,
        /// <summary>
        /// The signature of the document is valid.
        /// </summary>
        Success = 0,
        /// <summary>
        /// The signature of the document is invalid.
        /// </summary>
        Invalid = 1,
        /// <summary>
        /// The signature of the document is not trusted because it is signed by an untrusted signer.
        /// </summary>
        Untrusted = 2,
        /// <summary>
        /// The signature of the document is malformed.
        /// </summary>
        Malformed = 3,
        /// <summary>
        /// The signature of the document is valid, but its certificate is self-signed.
        /// </summary>
        ValidButSelfSigned = 4,
    }

    /// <summary> Defines LDSA Setting. </summary> 
    public struct LDSASetting
    {
        /// <summary>
        /// <para> Use DMZ or not </para>
        /// </summary>
        public bool useDMZ;
        /// <summary>
        /// <para> User </para>
        /// </summary>
        public string user;
        /// <summary>
        /// <para> Certificate </para>
        /// </summary>
        public string certifcation;
        /// <summary>
        /// <para> Certificate list </para>
        /// </summary>
        public List<CertificationItem> certlist;
    }

    /// <summary>
    /// <para> Certification, consist of a string certification and a string thumbprint </para>
    /// </summary>
    public struct CertificationItem
    {
        /// <summary>
        /// <para> Certification</para>
        /// </summary>
        public string Certifcation;
        /// <summary>
        /// <para> Thumbprint</para>
        /// </summary>
        public string Thumbprint;
    }

    /// <summary>
    /// The enum defines some business process flags. 
    /// </summary>
    [Flags]
    public enum BpFlags
    {
        /// <summary>
        /// Default state.
        /// </summary>
        None = 0,

        /// <summary>
        /// This business process is disabled. Used in ConfigurationStorage to save disabled state of business process.
        /// </summary>
        Disabled = 1,

        /// <summary>
        /// This business process is retired. No longer supported. 
        /// </summary>
        Retired = 2,
    }
}
