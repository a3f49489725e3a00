using System.Collections.Concurrent;

namespace WebAccessMobileCommon.Util
{
    /// <summary>
    /// Images of the signatures of a repository by signature id, so that a signature image is
    /// read from the repository once. Callers that check and then read hold SignatureImageLock.
    /// </summary>
    public class SignatureImageCache
    {
        private readonly ConcurrentDictionary<int, byte[]> m_images = new ConcurrentDictionary<int, byte[]>();

        public object SignatureImageLock { get; } = new object();

        public void AddCachedSignatureImage(int signatureId, byte[] image)
        {
            m_images[signatureId] = image;
        }

        public bool HasCachedSignatureImage(int signatureId)
        {
            return m_images.ContainsKey(signatureId);
        }

        /// <summary>
        /// The cached image, or null when there is none.
        /// </summary>
        public byte[] GetCachedSignatureImage(int signatureId)
        {
            byte[] image;
            return m_images.TryGetValue(signatureId, out image) ? image : null;
        }
    }
}
