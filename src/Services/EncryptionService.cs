/*
 * Encrypts and decrypts strings with AES-CBC under a single key, which is derived once from a
 * fixed text by SHA-256. The stored form is the Base64 of the random IV followed by the
 * ciphertext.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace nordaria.Services
{
    /// <summary>
    /// Reversible AES encryption of the profile fields that ProfileService writes to disk.
    /// </summary>
    public static class EncryptionService
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("nordaria.DRARODOR.profiles"));

        public static string Encrypt(string plainText)
        {
            // Null and empty strings pass through unchanged, and Decrypt likewise returns them
            // unchanged.
            if (string.IsNullOrEmpty(plainText)) return plainText;
            using var aes = Aes.Create();
            aes.Key = Key;
            // A fresh IV is made on each call, so the same text encrypts differently every time;
            // Decrypt reads the IV back from the first 16 bytes.
            aes.GenerateIV();
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
            var result = new byte[aes.IV.Length + cipher.Length];
            aes.IV.CopyTo(result, 0);
            cipher.CopyTo(result, aes.IV.Length);
            return Convert.ToBase64String(result);
        }

        public static string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText)) return cipherText;
            // Input that is not Base64, is shorter than 16 bytes, or was made under another key or
            // has bad padding throws.
            var data = Convert.FromBase64String(cipherText);
            using var aes = Aes.Create();
            aes.Key = Key;
            var iv = data[..16];
            return Encoding.UTF8.GetString(aes.DecryptCbc(data[16..], iv));
        }
    }
}
