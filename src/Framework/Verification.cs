/*
 * Hashes a whole file with the chosen algorithm and compares the hex digest with an expected
 * string.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Torritix.Obviria.Verification
{
    public enum HashType
    {
        MD5,
        SHA1,
        SHA256,
        SHA512
    }

    /// <summary>
    /// Checks files against their expected hashes.
    /// </summary>
    public static class VerificationProvider
    {
        /// <summary>
        /// True when the file's hash equals the expected hex string, in either case.
        /// </summary>
        public static bool VerifyHash(string filePathName, string expectedHash, HashType hashType)
        {
            byte[] hash;
            using (FileStream stream = File.OpenRead(filePathName))
            {
                // Any value not listed, SHA256 itself included, falls to the default and hashes
                // with SHA256.
                switch (hashType)
                {
                    case HashType.MD5:
                        hash = MD5.HashData(stream);
                        break;
                    case HashType.SHA1:
                        hash = SHA1.HashData(stream);
                        break;
                    case HashType.SHA512:
                        hash = SHA512.HashData(stream);
                        break;
                    default:
                        hash = SHA256.HashData(stream);
                        break;
                }
            }
            // Convert.ToHexString gives uppercase hex with no separators, so an expected "ab12"
            // matches a digest of "AB12". A null expected hash gives false.
            return string.Equals(Convert.ToHexString(hash), expectedHash, StringComparison.OrdinalIgnoreCase);
        }
    }
}
