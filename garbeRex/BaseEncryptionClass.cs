/*
 * Shared Base64 plumbing: subclasses supply the transform. EncryptBytes runs it and Base64-encodes
 * the output, and DecryptString Base64-decodes before decrypting.
 */
using System;
using System.Security.Cryptography;

namespace garbeRex
{
    public abstract class BaseEncryptionClass
    {
        public abstract string Encrypt(string plainText);
        public abstract string Decrypt(string cipherText);
        protected abstract ICryptoTransform GetTransform(bool encryptor = true);

        protected string EncryptBytes(byte[] bytes, int lengthModifier = 0)
        {
            // lengthModifier drops that many trailing input bytes, for example 10 bytes with
            // modifier 2 encrypts only the first 8.
            return Convert.ToBase64String(GetTransform().TransformFinalBlock(bytes, 0, bytes.Length - lengthModifier));
        }

        protected byte[] DecryptString(string cipherText)
        {
            // Text that is not valid Base64 throws a FormatException here.
            var cipherBytes = Convert.FromBase64String(cipherText);

            return GetTransform(false).TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
        }
    }
}
