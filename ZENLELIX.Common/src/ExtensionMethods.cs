/*
 * String helpers for whitespace checks, culture-invariant case-insensitive comparison, and hex
 * formatting of byte arrays and SHA-256 hashes.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ZENLELIX.Common
{
    public static class ExtensionMethods
    {
        public static bool IsNullOrWhiteSpace(this string value) =>
            string.IsNullOrWhiteSpace(value);

        /// <summary>
        /// Throws NullReferenceException when value is null, because Equals is called on it.
        /// </summary>
        public static bool EqualsIgnoreCase(this string value, string valueToCompare) =>
            value.Equals(valueToCompare, StringComparison.InvariantCultureIgnoreCase);

        public static string CalculateSHA256Hash(this string content)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                // BitConverter gives "AB-CD-..."; removing dashes leaves 64 uppercase hex
                // characters for the 32-byte hash.
                return BitConverter.ToString(
                        sha256.ComputeHash(Encoding.UTF8.GetBytes(content)))
                    .Replace("-", "");
            }
        }

        public static string ByteArrayToString(byte[] arrayContent) =>
            BitConverter.ToString(arrayContent).Replace("-", "");
    }
}
