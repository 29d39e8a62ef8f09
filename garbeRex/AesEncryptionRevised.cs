/*
 * Encrypts and decrypts strings with Rijndael, using a key built from a passphrase, a random salt
 * and Iterations. Encrypt makes a new salt and IV, which ConvertEncryptedBytesToString writes
 * ahead of the ciphertext. On decrypt, GetCipherTextBytes reads them back into SaltValue and
 * InitVector. GetTransform reads both properties, so they must be set before it runs.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace garbeRex
{
    public class AesEncryptionRevised : BaseEncryptionClass
    {
        /// <summary>
        /// Text encoding
        /// </summary>
        public Encoding Encoding { get; set; }

        /// <summary>
        /// Passphrase that is hashed into the key to use
        /// </summary>
        public string EncryptionPassphrase { get; set; }


        public int Iterations { get; set; } = 2;
        public byte[] InitVector { get; set; }
        public byte[] SaltValue { get; set; }
        public int KeySize { get; set; }
        public int BlockSize { get; set; }
        public PaddingMode PaddingMode { get; set; } = PaddingMode.PKCS7;
        public CipherMode CipherMode { get; set; }


        public override string Encrypt(string plainText)
        {
            string retVal;

            // An empty string returns "" and makes no new salt or IV.
            if (plainText.Length > 0)
            {
                InitializeSaltAndIv();

                byte[] textBytes = Encoding.GetBytes(plainText);
                retVal = EncryptBytes(textBytes, 0);
            }
            else
                retVal = "";

            return retVal;
        }

        private void InitializeSaltAndIv()
        {
            // The generated key is used only as random salt bytes. Its length is KeySize / 8,
            // which is the length GetCipherTextBytes reads back. For example, KeySize 256 gives a
            // 32-byte salt, and BlockSize 128 gives a 16-byte IV.
            var cipher = new RijndaelManaged { BlockSize = BlockSize, KeySize = KeySize };

            cipher.GenerateIV();
            cipher.GenerateKey();

            InitVector = cipher.IV;
            SaltValue = cipher.Key;
        }

        protected override string ConvertEncryptedBytesToString(byte[] cipherBytes)
        {
            // The output layout is salt, then IV, then ciphertext.
            byte[] combinedBytes = new byte[SaltValue.Length + InitVector.Length + cipherBytes.Length];

            Array.Copy(SaltValue, 0, combinedBytes, 0, SaltValue.Length);
            Array.Copy(InitVector, 0, combinedBytes, SaltValue.Length, InitVector.Length);
            Array.Copy(cipherBytes, 0, combinedBytes, SaltValue.Length + InitVector.Length, cipherBytes.Length);

            return base.ConvertEncryptedBytesToString(combinedBytes);
        }

        public override string Decrypt(string cipherText)
        {
            string retVal;

            if (cipherText.Length > 0)
            {
                var textBytes = DecryptString(cipherText);

                retVal = Encoding.GetString(textBytes, 0, textBytes.Length);
            }
            else
                retVal = "";

            return retVal;
        }

        protected override byte[] GetCipherTextBytes(string cipherText)
        {
            byte[] cipherBytes = base.GetCipherTextBytes(cipherText);

            // The split uses the current KeySize and BlockSize, so these must match the values
            // used to encrypt. If the input is shorter than salt plus IV (48 bytes at 256/128),
            // the array length below is negative and the allocation throws.
            SaltValue = new byte[KeySize / 8];
            InitVector = new byte[BlockSize / 8];

            byte[] fullCipher = new byte[cipherBytes.Length - SaltValue.Length - InitVector.Length];
            Array.Copy(cipherBytes, 0, SaltValue, 0, SaltValue.Length);
            Array.Copy(cipherBytes, SaltValue.Length, InitVector, 0, InitVector.Length);
            Array.Copy(cipherBytes, SaltValue.Length + InitVector.Length, fullCipher, 0, fullCipher.Length);

            return fullCipher;
        }

        protected override ICryptoTransform GetTransform(bool encryptor = true)
        {
            var cipher = new RijndaelManaged
            {
                Mode = CipherMode,
                Padding = PaddingMode,
                KeySize = KeySize,
                BlockSize = BlockSize
            };

            // Decrypting gives the same key only when the passphrase, salt, Iterations and KeySize
            // all match.
            var key = CreateKey(EncryptionPassphrase, SaltValue, Iterations, KeySize);

            return encryptor
                ? cipher.CreateEncryptor(key, InitVector)
                : cipher.CreateDecryptor(key, InitVector);
        }
    }
}
