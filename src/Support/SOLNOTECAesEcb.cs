/*
 * Static helpers for AES in ECB mode. The four encrypt and decrypt overloads all call execute.
 * execute creates a fresh Aes on each call with PKCS7 or no padding, transforms the requested
 * slice in a single TransformFinalBlock, and disposes the Aes. encryptor instead returns an
 * unpadded ECB encryptor for the caller to use and dispose.
 */
using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
    public static class SOLNOTECAesEcb
    {
        public static Action<string> onConsole;

        public static byte[] encrypt(byte[] key, byte[] data, bool padding = true)
        {
            onConsole?.Invoke(string.Format(cs(633), data?.Length ?? 0, padding));

            return execute(key, data, 0, data.Length, true, padding);
        }

        public static byte[] encrypt(byte[] key, byte[] data, int offset, int count, bool padding = true)
        {
            onConsole?.Invoke(string.Format(cs(618), count, offset, padding));

            return execute(key, data, offset, count, true, padding);
        }

        public static byte[] decrypt(byte[] key, byte[] data, bool padding = true)
        {
            onConsole?.Invoke(string.Format(cs(642), data?.Length ?? 0, padding));

            return execute(key, data, 0, data.Length, false, padding);
        }

        public static byte[] decrypt(byte[] key, byte[] data, int offset, int count, bool padding = true)
        {
            onConsole?.Invoke(string.Format(cs(627), count, offset, padding));

            return execute(key, data, offset, count, false, padding);
        }

        /// <summary>
        /// With no padding, every block given to the returned transform must be a whole number of
        /// 16-byte AES blocks.
        /// </summary>
        public static ICryptoTransform encryptor(byte[] key)
        {
            onConsole?.Invoke(string.Format(cs(827), key?.Length ?? 0));

            var aes = Aes.Create();

            aes.Mode    = CipherMode.ECB;
            aes.Padding = PaddingMode.None;

            aes.Key = key;

            return aes.CreateEncryptor();
        }

        #region Local

        private static byte[] execute(byte[] key, byte[] data, int offset, int count, bool encrypt, bool padding)
        {
            onConsole?.Invoke(string.Format(cs(835), count, offset, encrypt, padding));

            using (var aes = Aes.Create())
            {
                aes.Mode    = CipherMode.ECB;

                // With padding off, count must be a multiple of 16. With PKCS7, encrypting 20
                // bytes yields 32, and decrypting strips the padding again.
                aes.Padding = padding ? PaddingMode.PKCS7
                                      : PaddingMode.None;

                aes.Key = key;

                using (var tx = encrypt ? aes.CreateEncryptor()
                                        : aes.CreateDecryptor())
                {
                    // The whole slice from offset for count bytes is processed in this one call,
                    // and a new array is returned.
                    return tx.TransformFinalBlock(data, offset, count);
                }
            }
        }

        #endregion
    }
}
