using System.Linq;

namespace ICD.Tests
{
    /// <summary>
    /// CDAnet transactions made for the tests.
    /// </summary>
    public static class Claims
    {
        /// <summary>
        /// The version 04 claim of SOAPFormat, for carrier 610620, provider 1RE0C6BLS, office V6V7.
        /// </summary>
        public static string V4 => new ALLALIX.Core.ICD.SOAPFormat.Payload().Claim;

        public static string V4For(string carrier, string provider = IcdEnvironment.Provider) =>
            V4.Substring(0, 22) + carrier + V4.Substring(28, 15) + provider + V4.Substring(52);

        /// <summary>
        /// A version 02 claim with one procedure line, office sequence number 000102.
        /// </summary>
        public static string V2(string carrier = "610620", string provider = IcdEnvironment.Provider)
        {
            string F(string value, int width) => value.PadRight(width).Substring(0, width);
            var claim = string.Concat(
                F("QA0201", 12), "000102", "02", "01", carrier, "TS1", "0380", "X", provider, IcdEnvironment.Office,
                F("POL12345", 8), F("SUB9876543", 11), "1", "M", "19750315", F("Tremblay", 25), F("Jean", 15), "P", "0", F("", 25),
                "19750315", F("Tremblay", 25), F("Jean", 15), "P", F("55 Rue Principale", 30), F("", 30), F("Quebec", 20), "QC", "G1R4P3", "F",
                "000000", F("", 8), F("", 11), "00000000",
                "1", "000000", F("", 14), "000000", "N", "1",
                "1", "01201", "231115", "00", F("", 5), "004500", "000000", "0000");
            return claim;
        }
    }
}
