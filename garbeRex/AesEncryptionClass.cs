/*
 * Encrypts and decrypts strings with Rijndael in CBC mode, using a key derived from a passphrase
 * and salt through PBKDF2. Encrypt turns text into bytes with the configured Encoding, and the
 * base class then gets a fresh transform from GetTransform and Base64-encodes the result. Decrypt
 * runs the same path in reverse. Every property except PaddingMode has to be set before either
 * call.
 */
using System.Security.Cryptography;
using System.Text;

namespace garbeRex
{
    public class AesEncryptionClass : BaseEncryptionClass
    {
        public Encoding Encoding { get; set; }
        public string EncryptionPassphrase { get; set; }
        public string InitVector { get; set; }
        public string SaltValue { get; set; }
        public int KeySize { get; set; }
        public int BlockSize { get; set; }
        public PaddingMode PaddingMode { get; set; } = PaddingMode.PKCS7;

        public override string Encrypt(string plainText)
        {
            // Empty input returns an empty string without touching the cipher, but a null argument
            // throws.
            if (plainText.Length <= 0) return "";
            var plainBytes = Encoding.GetBytes(plainText);
            return EncryptBytes(plainBytes);
        }

        public override string Decrypt(string cipherText)
        {
            if (cipherText.Length <= 0) return "";
            var plainbytes = DecryptString(cipherText);
            return Encoding.GetString(plainbytes, 0, plainbytes.Length);
        }

        protected override ICryptoTransform GetTransform(bool encryptor = true)
        {
            var symmetricKey = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode, KeySize = KeySize, BlockSize = BlockSize };

            // The IV is the ASCII bytes of InitVector, so its length has to equal BlockSize/8, for
            // example 16 characters for a 128-bit block.
            var initVectorBytes = Encoding.ASCII.GetBytes(InitVector);
            var saltValueBytes = Encoding.ASCII.GetBytes(SaltValue);
            var key = new Rfc2898DeriveBytes(EncryptionPassphrase, saltValueBytes, 2);
            // KeySize is in bits, so 256 asks the derivation (2 iterations) for 32 key bytes.
            var keyBytes = key.GetBytes(KeySize / 8);

            return !encryptor ? symmetricKey.CreateDecryptor(keyBytes, initVectorBytes) : symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);
        }
    }
}
