using System;
using System.Diagnostics.CodeAnalysis;

namespace Obnevio.WebAccessMobileCommon.Util
{
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "The impact for non-public struct isn't critical, we might visit it later")]
    public struct ReqVersionNumber
    {
        /// <summary>
        /// These constants are compile-time values, so a change reaches another assembly only when
        /// that assembly is rebuilt against this one.
        /// </summary>
        public const int g_ReqMajor = 9;
        public const int g_ReqMinor = 0;
        public const int g_ReqSub = 0;
    }
}

namespace Obnevio.WebAccessMobileCommon
{
    /// <summary>
    /// Values are explicit so each kind keeps a fixed integer if it is stored or sent as a number;
    /// append new kinds rather than renumbering.
    /// </summary>
    public enum WAMExportType
    {
        BRIEFCASE = 0,
        IMAGE = 1,
        TEXT = 2,
        ELECTRONICFILE = 3,
        PDF = 4,
        MSG = 5, // by WebLink
        /// <summary>
        /// The _ZIP kinds mirror ELECTRONICFILE, IMAGE and TEXT as separate values, not as flags,
        /// so a kind cannot be combined with ZIP by bitwise OR.
        /// </summary>
        ELECTRONICFILE_ZIP = 6,
        IMAGE_ZIP = 7,
        TEXT_ZIP = 8,
        FOLDER_CONTENTS = 9,
    }

    /// <summary>
    /// An export that is NOT_STARTED or EXPORTING has not yet reached the terminal states FINISHED
    /// or FAILED.
    /// </summary>
    public enum WAMExportState
    {
        NOT_STARTED = 0,
        EXPORTING = 1,
        EXPORTED = 2,
        DOWNLOADING = 3,
        FINISHED = 4,
        FAILED = 5,
        /// <summary>
        /// The two WAITING_ states are numbered after FAILED, so their order in the list says
        /// nothing about where they fall in an export's progress; compare states by name, not by
        /// numeric order.
        /// </summary>
        WAITING_FOR_AUDIT_REASON = 6,
        WAITING_FOR_WATERMARK_SELECTION = 7
    }

    /// <summary>
    /// Types of update of an URL link
    /// </summary>
    public enum LinkChangeType { 
        /// <summary>
        /// Update
        /// </summary>
        Update, 
        /// <summary>
        /// Remove
        /// </summary>
        Remove, 
        /// <summary>
        /// Add
        /// </summary>
        Add 
    }

    /// <summary>
    /// The version update action type
    /// </summary>
    public enum VersionUpdateType { 
        /// <summary>
        /// Update
        /// </summary>
        Update, 
        /// <summary>
        /// Remove
        /// </summary>
        Remove, 
        /// <summary>
        /// Revert
        /// </summary>
        Revert, 
        /// <summary>
        /// Add
        /// </summary>
        Add
    }

    /// <summary>
    /// The type of trustee 
    /// </summary>
    public enum TrusteeListItemType
    {
        /// <summary>
        /// Obnevio trustee
        /// </summary>
        LF_TRUSTEE,
        /// <summary>
        /// Domain trustee
        /// </summary>
        DOMAIN_TRUSTEE,
        /// <summary>
        /// Lightweight directory access protocol trustee
        /// </summary>
        LDAP_TRUSTEE
    }

    /// <summary>
    /// The document format of web access mobile
    /// </summary>
    public enum WA_Document_Format {
        /// <summary>
        /// DOCUMENT_FORMAT_TIFF
        /// </summary>
        DOCUMENT_FORMAT_TIFF,
        /// <summary>
        /// DOCUMENT_FORMAT_PNG
        /// </summary>
        DOCUMENT_FORMAT_PNG,
        /// <summary>
        /// DOCUMENT_FORMAT_TWO_COLOR_PNG
        /// </summary>
        DOCUMENT_FORMAT_TWO_COLOR_PNG,
        /// <summary>
        /// DOCUMENT_FORMAT_PDF
        /// </summary>
        DOCUMENT_FORMAT_PDF,
        /// <summary>
        /// DOCUMENT_FORMAT_TEXT
        /// </summary>
        DOCUMENT_FORMAT_TEXT,
        /// <summary>
        /// DOCUMENT_FORMAT_DIB
        /// </summary>
        DOCUMENT_FORMAT_DIB,
        /// <summary>
        /// DOCUMENT_FORMAT_JPEG
        /// </summary>
        DOCUMENT_FORMAT_JPEG,
        /// <summary>
        /// DOCUMENT_FORMAT_TIFFG4
        /// </summary>
        DOCUMENT_FORMAT_TIFFG4,
        /// <summary>
        /// DOCUMENT_FORMAT_TIFFLZW
        /// </summary>
        DOCUMENT_FORMAT_TIFFLZW,
        /// <summary>
        /// DOCUMENT_FORMAT_TIFFJPEG
        /// </summary>
        DOCUMENT_FORMAT_TIFFJPEG,
        /// <summary>
        /// DOCUMENT_FORMAT_GIF
        /// </summary>
        DOCUMENT_FORMAT_GIF,
        /// <summary>
        /// DOCUMENT_FORMAT_ELECTRONICFILE
        /// </summary>
        DOCUMENT_FORMAT_ELECTRONICFILE,
        /// <summary>
        /// DOCUMENT_FORMAT_RAW
        /// </summary>
        DOCUMENT_FORMAT_RAW,
        /// <summary>
        /// DOCUMENT_FORMAT_BMP
        /// </summary>
        DOCUMENT_FORMAT_BMP,
        /// <summary>
        /// DOCUMENT_FORMAT_PCX
        /// </summary>
        DOCUMENT_FORMAT_PCX,
        /// <summary>
        /// DOCUMENT_FORMAT_JPEGXR
        /// </summary>
        DOCUMENT_FORMAT_JPEGXR,
    }

    /// <summary>
    /// The types of invalid checksum in Obnevio Web Access
    /// </summary>
    [System.Flags]
    public enum WAMInvalidChecksumType {
        /// <summary>
        /// <para>No invalid checksum.</para>
        /// </summary>
        NONE = 0,
        /// <summary>
        /// <para>This invalid checksum is on the image.</para>
        /// </summary>
        IMAGE = 1,
        /// <summary>
        /// <para>This invalid checksum is on an attached electronic document.</para>
        /// </summary>
        ATTACHMENT = 2,
        /// <summary>
        /// <para>This invalid checksum is on an electronic document.</para>
        /// </summary>
        EDOC = 4
    }
}
