/*
 * Encrypts and decrypts strings with AES, producing and consuming Base64 text. Both methods derive
 * the same 24-byte key from the SHA-512 hash of the constant Key, so text produced by Crypt can be
 * reversed by Decrypt. Crypt prefixes the ciphertext with the random IV generated by Aes.Create,
 * and Decrypt reads that prefix back, so encrypting the same text twice gives different output.
 * Null or empty input throws ArgumentException before any work is done, and any later failure
 * surfaces as a CryptographicException wrapping the original error.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GenetecVideoManager.Utility
{
    public static class Crypter
    {
        private const string Key = "CRYPTER_KEY_PLACEHOLDER";

        public static string Crypt(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                throw new ArgumentException("The text must have valid value.", "text");
            }

            try
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(text);

                SHA512CryptoServiceProvider hashCache = new SHA512CryptoServiceProvider();
                byte[] cypherKey = new byte[24];
                // Keeps the first 24 of the 64 hash bytes, so the AES key is 192 bits; Decrypt
                // repeats exactly this derivation.
                Buffer.BlockCopy(hashCache.ComputeHash(Encoding.UTF8.GetBytes(Key)), 0, cypherKey, 0, 24);

                using (Aes aes = Aes.Create())
                {
                    aes.Key = cypherKey;
                    using (ICryptoTransform enc = aes.CreateEncryptor(aes.Key, aes.IV))
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, enc, CryptoStreamMode.Write))
                            {
                                using (var m2 = new MemoryStream(plainBytes))
                                {
                                    m2.CopyTo(cryptoStream);
                                }
                            }
                            // Read only after the CryptoStream is disposed, because disposal
                            // writes the final padded block. A 5-byte text gives one 16-byte
                            // block, which makes 32 bytes with the IV and 44 Base64 characters.
                            var cryptoBytes = memoryStream.ToArray();
                            var result = new byte[aes.IV.Length + cryptoBytes.Length];
                            Array.ConstrainedCopy(aes.IV, 0, result, 0, aes.IV.Length);
                            Array.ConstrainedCopy(cryptoBytes, 0, result, aes.IV.Length, cryptoBytes.Length);
                            return Convert.ToBase64String(result);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new CryptographicException("Crypter: Invalid text to crypt", e);
            }
        }

        public static string Decrypt(string encryptedText)
        {
            if (string.IsNullOrEmpty(encryptedText))
            {
                throw new ArgumentException("The encrypted text must have valid value.", "encryptedText");
            }

            try
            {
                byte[] cryptoBytes = Convert.FromBase64String(encryptedText);
                byte[] plainBytes = new byte[cryptoBytes.Length];

                SHA512CryptoServiceProvider hashCache = new SHA512CryptoServiceProvider();
                byte[] cypherKey = new byte[24];
                Buffer.BlockCopy(hashCache.ComputeHash(Encoding.UTF8.GetBytes(Key)), 0, cypherKey, 0, 24);

                using (Aes aes = Aes.Create())
                {
                    aes.Key = cypherKey;
                    var iv = new byte[aes.IV.Length];
                    // plainBytes has the decoded input's length, so this array holds everything
                    // after the 16-byte IV. Input shorter than the IV makes the length negative,
                    // and the resulting exception is wrapped below.
                    var encryptedCore = new byte[plainBytes.Length - iv.Length];

                    Array.ConstrainedCopy(cryptoBytes, 0, iv, 0, iv.Length);
                    Array.ConstrainedCopy(cryptoBytes, iv.Length, encryptedCore, 0, encryptedCore.Length);
                    aes.IV = iv;

                    using (ICryptoTransform dec = aes.CreateDecryptor(aes.Key, aes.IV))
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            // Disposing this stream processes the last block and strips the
                            // padding; a wrong key or damaged data throws here and is rewrapped as
                            // CryptographicException.
                            using (var cryptoStream = new CryptoStream(memoryStream, dec, CryptoStreamMode.Write))
                            {
                                using (var m2 = new MemoryStream(encryptedCore))
                                {
                                    m2.CopyTo(cryptoStream);
                                }
                            }
                            return Encoding.UTF8.GetString(memoryStream.ToArray());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new CryptographicException("Crypter: Invalid text to decrypt: " + encryptedText, e);
            }
        }
    }
}
