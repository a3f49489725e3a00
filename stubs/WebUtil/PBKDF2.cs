// Stands in for Web.Util.Crypto.PBKDF2 (shared web library, not shipped): key derivation after
// RFC 2898, handed on to the framework's Rfc2898DeriveBytes; the key is 32 bytes long.
using System.Security.Cryptography;

namespace Web.Util.Crypto
{
    public static class PBKDF2
    {
        public const int KeyLength = 32;

        public static byte[] DeriveKey(byte[] password, byte[] salt, int iterations)
        {
            using (var derive = new Rfc2898DeriveBytes(password, salt, iterations))
                return derive.GetBytes(KeyLength);
        }
    }
}
