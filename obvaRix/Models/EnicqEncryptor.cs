/*
 * Encrypts and decrypts strings with one shared AES helper whose passphrase is set on each call.
 * Because the passphrase is stored on that shared instance, each call sets it and uses it under
 * the same lock. Without the lock, two threads could interleave and one could encrypt or decrypt
 * with the other's passphrase.
 */
namespace obvaRix.Models
{
    using System.Security.Cryptography;
    using System.Text;

    using garbeRex;

    public static class EnicqEncryptor
    {
        private static readonly AesEncryptionClass Crypt =
            new AesEncryptionClass
            {
                Encoding = Encoding.UTF8,
                InitVector = "eNICQ6InitVector0123456789ABCDEF",
                SaltValue = "<SALT_VALUE>",
                BlockSize = 256,
                KeySize = 256,
                PaddingMode = PaddingMode.PKCS7,
            };

        public static string EncryptString(string passPhrase, string clearTextString)
        {
            lock (Crypt)
            {
                Crypt.EncryptionPassphrase = passPhrase;
                return Crypt.Encrypt(clearTextString);
            }
        }

        public static string DecryptString(string passPhrase, string encryptedString)
        {
            // Auto-clean dirty keys
            encryptedString = encryptedString.Replace("\"", "");

            lock (Crypt)
            {
                Crypt.EncryptionPassphrase = passPhrase;
                return Crypt.Decrypt(encryptedString);
            }
        }
    }
}
