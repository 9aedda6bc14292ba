/*
 * Hex string of the MD5 hash of the bytes; Convert.ToHexString yields uppercase, lowered when
 * uppercase is false.
 */
using System;
using System.Security.Cryptography;

namespace SOLNOTEC.Support
{
    public static class CPLLCMD5
    {
        public static string computeHex(byte[] bytes, bool uppercase)
        {
            string hex = Convert.ToHexString(MD5.HashData(bytes));

            return uppercase ? hex : hex.ToLowerInvariant();
        }
    }
}
