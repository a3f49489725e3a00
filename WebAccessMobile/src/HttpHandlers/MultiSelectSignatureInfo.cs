/*
 * Serializable data shapes for listing digital signatures. DigitalSignatureInfo flattens one
 * repository DocumentSignatureInfo into display fields, and SignatureSummary pairs a list of these
 * with MultiSelectSignatureInfo counts. The DigitalSignatureInfo constructor converts the
 * timestamp to the session's locale and decides whether the signature image is inlined or served
 * through a separate page.
 */
using System.Collections.Generic;

using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobile.Base;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileResources;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
  [System.Serializable]
  public class MultiSelectSignatureInfo
  {
    public int SignedDocuments;

    public int SignatureCount;

    public int UnsignedDocuments;
  }

  [System.Serializable]
  public class SignatureSummary
  {
    public List<DigitalSignatureInfo> signatures;

    public MultiSelectSignatureInfo signatureCounts;

    /// <summary>
    /// Both members start non-null, so callers can add to them without checking.
    /// </summary>
    public SignatureSummary()
    {
      signatureCounts = new MultiSelectSignatureInfo();
      signatures = new List<DigitalSignatureInfo>();
    }
  }

  [System.Serializable]
  public class DigitalSignatureInfo
  {
    public bool hasImage;

    public string comments;

    public string timestampString;

    public System.DateTime timestamp;

    public int signatureID;

    public string signerID;

    public string signerName;

    public string counterSigNames;

    public string counterSigIds;

    public string counterSignedByNames;

    public string counterSignedByIds;

    public int documentVersion;

    public string certThumb;

    public bool isLatestSig;

    public bool canDelete;

    public string imageUri;

    /// <summary>
    /// Only the fields assigned here are filled. The counter-signature fields and canDelete keep
    /// their defaults, signerName starts as the UNKNOWN_SIGNER text, and isLatestSig starts as
    /// true.
    /// </summary>
    public DigitalSignatureInfo(WAMRepository repo, DocumentSignatureInfo sig, SessionLocale locale)
    {
      signatureID = sig.Id;
      comments = sig.Comments;
      signerID = sig.Signer.ToString();
      // This local shadows the field, which is why the next line assigns through this.
      var timestamp = locale.ToLocalTime(sig.Timestamp);
      this.timestamp = timestamp;
      timestampString = DateTimeUtil.GetShortDateLongTimeString(timestamp, locale);
      signerName = StringTable.GetString("UNKNOWN_SIGNER");
      documentVersion = sig.Version;
      certThumb = sig.SigningCertificateThumbprint;
      isLatestSig = true;
      hasImage = sig.Image != null && sig.Image.Length > 0;
      if (hasImage)
      {
        // Images under 5000 bytes are inlined as a base64 data URI; for example, a 3000-byte image
        // becomes "data:<mime>;base64,...". Larger images are cached by signature id and
        // referenced through a SignatureImage.aspx URL carrying the repository name, entry id and
        // signature id.
        if (sig.Image.Length < 5000)
        {
          imageUri = "data:" + sig.ImageMimeType + ";base64," + System.Convert.ToBase64String(sig.Image);
        }
        else
        {
          repo.SignatureImageCache.AddCachedSignatureImage(signatureID, sig.Image);
          imageUri = string.Format("SignatureImage.aspx?repoName={0}&documentId={1}&signatureId={2}",
            sig.Session.Repository.Name, sig.EntryId, signatureID);
        }
      }
    }
  }
}
