// Stand-in for ITRANS.RLIToken.TokenGenerator: identity tokens for RLI, one-way hashes of a
// claim's patient, subscriber-id and subscriber-address fields. A message without them throws.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ITRANS.RLIToken
{
    public static class TokenGenerator
    {
        public static string GetPrimaryToken(CDAnetMessage.CDAnetMessage message) =>
            Token(message, "C06", "C07", "C05", "C04");

        public static string GetSubscriberIdToken(CDAnetMessage.CDAnetMessage message) =>
            Token(message, "A05", "C01", "C02");

        public static string GetSubscriberAddressToken(CDAnetMessage.CDAnetMessage message) =>
            Token(message, "D05", "D06", "D07", "D08", "D09");

        private static string Token(CDAnetMessage.CDAnetMessage message, params string[] fieldCodes)
        {
            var values = fieldCodes.Select(code => message.GetProperty(code)).ToList();
            if (values.Any(v => v == null))
                throw new ArgumentException("The message does not hold the fields " + string.Join(", ", fieldCodes) + ".");

            var text = string.Join("|", values.Select(v => v is DateTime date ? date.ToString("yyyyMMdd") : v.ToString().Trim().ToUpperInvariant()));
            using (var sha256 = SHA256.Create())
                return Convert.ToHexString(sha256.ComputeHash(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }
    }
}
