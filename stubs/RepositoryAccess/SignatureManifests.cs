// Stands in for the repository client library's signature verification options: the document
// manifests (document services stand-in) that a verification compares the signature with.
namespace Obnevio.RepositoryAccess
{
    public partial class SignatureVerificationOptions
    {
        public DocumentManifestCollection DocumentManifests { get; set; }
    }
}
