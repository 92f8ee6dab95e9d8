/*
 * Masks identifying fields of a CDAnet claim message in place and returns the message's string
 * form. DeIdentifyClaim picks the version 02 or version 04 masking routine from the message type
 * and version. It turns an unknown version or any thrown exception into a StoreException out value
 * with an empty string result. Each routine overwrites named fields with runs of 'X', fixed dates
 * or zeros, cuts kept dates down to year or year and month, and walks repeated fields by their
 * count field. The message object itself is changed, so the caller's TransactionDetail holds the
 * masked message afterwards.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using CDAnetMessage;
using CDAnetMessage.Version2;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace ALLALIX.Core.ICD.ITS
{
    /// <summary>
    /// Every member is static, so no instance or call order is needed.
    /// </summary>
    public class TransactionDeIdentification
    {
        /// <summary>
        /// Both paths return a string, so a non-null storeException is the only sign of failure; it
        /// is cleared first so the success paths leave it null.
        /// </summary>
        public static string DeIdentifyClaim(TransactionDetail transaction, out StoreException storeException)
        {
            try
            {
                storeException = null;

                //MSP manual claims, the version if '', need to check with message type and '  '
                if(transaction.CdaMsg is OutstandingTransactionsAck)
                {
                    // OutstandingTransactionsAck messages go to the version 02 routine before the
                    // version switch, whatever Version holds, so they never reach the default
                    // error case.
                    return DeIdentifyV2Claim(transaction.CdaMsg);
                }

                // Version is compared as exact two-character text; values such as "2" or "4" fall
                // to the default case.
                switch (transaction.Version)
                {
                    case "02":
                        {
                            return DeIdentifyV2Claim(transaction.CdaMsg);
                        }
                    case "04":
                        {
                            return DeIdentifyV4Claim(transaction.CdaMsg);
                        }
                    default:
                        {
                            // The same text is logged and put into the StoreException, with "3002"
                            // as its code.
                            ZENLELIXLoggerManager.Logger.Error($"Invalid transaction type (Transaction version is not recognised) - 3002. Invalid Version: {transaction.Version}, Type: {transaction.Type}");
                            storeException = StoreException.GenerateStoreException($"Invalid transaction type (Transaction version is not recognised) - 3002. Invalid Version: {transaction.Version}, Type: {transaction.Type}", "3002", null);
                            return "";
                        }
                }

            }
            catch (Exception ex)
            {
                // Exceptions from either routine end here, such as an invalid cast when a date
                // field does not hold a DateTime; SetProperty calls made before the failure stay
                // applied to the message.
                ZENLELIXLoggerManager.Logger.Error($"Error occurred during de-identification. Message: {ex.Message}", ex);
                // The caller gets only fixed text and code "3007"; the exception's message and
                // stack go only to the log.
                storeException = StoreException.GenerateStoreException("Error occurred during de-identification.", "3007", null);
                return "";
            }
        }

        #region De-Identify methods
        /// <summary>
        /// Masks the version 02 field set in place and returns cdamsg.ToString(); when called for a
        /// message nested in G40, the return value is ignored and only the in-place change counts.
        /// </summary>
        private static string DeIdentifyV2Claim(CDAnetMessage.CDAnetMessage cdamsg)
        {
            cdamsg.ProvidersSequenceNumber = 1; //change to create a new provider message set

            // Identifier text fields get 'X' runs whose lengths are fixed per version, e.g. C01
            // gets 8 here and 12 in the version 04 routine.
            cdamsg.SetProperty("C01", new string('X', 8));
            cdamsg.SetProperty("C02", new string('X', 11));
            // C03 and E06 are set from the int 5 and C09 from the int 1, not from text.
            cdamsg.SetProperty("C03", Convert.ToInt32(5)); //string(6) - 6 alpha-numeric characters
            var c05 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg,"C05");
            // Keeps only the year: a C05 of 1984-07-23 becomes 1984-01-01, and a missing value
            // becomes 0001-01-01; a value that is not a DateTime throws on the cast.
            cdamsg.SetProperty("C05", (c05 == null) ? new DateTime(1, 1, 1) : new DateTime(((DateTime)c05).Year, 1, 1));
            cdamsg.SetProperty("C06", new string('X', 25));
            cdamsg.SetProperty("C07", new string('X', 15)); //string(16)
            cdamsg.SetProperty("C08", new string('X', 1));
            cdamsg.SetProperty("C09", Convert.ToInt32(1)); //string(2) - 2 alpha-numeric characters
            cdamsg.SetProperty("C10", new string('X', 25));
            var d01 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "D01");
            // D01 is cut to its year the same way as C05.
            cdamsg.SetProperty("D01", (d01 == null) ? new DateTime(1, 1, 1) : new DateTime(((DateTime)d01).Year, 1, 1));
            cdamsg.SetProperty("D02", new string('X', 25));
            cdamsg.SetProperty("D03", new string('X', 15)); //string(16)
            cdamsg.SetProperty("D04", new string('X', 1));
            cdamsg.SetProperty("D05", new string('X', 30));
            cdamsg.SetProperty("D06", new string('X', 30));
            cdamsg.SetProperty("D07", new string('X', 20));
            var d09 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "D09");
            // D09 is rewritten only when present and not blank, so an empty field stays empty;
            // Math.Min lets a one-character value such as "X" become "XH0H0" instead of throwing.
            if (d09 != null && !string.IsNullOrWhiteSpace(d09.ToString()))
            {
                // Keeps the first two characters and puts "H0H0" after them, for example "K1A0B1"
                // becomes "K1H0H0".
                cdamsg.SetProperty("D09", d09.ToString().Substring(0, Math.Min(2, d09.ToString().Length)) + "H0H0");
            }
            // D10 and G27 become the single letter E.
            cdamsg.SetProperty("D10", new string('E', 1));
            cdamsg.SetProperty("E02", new string('X', 8));
            cdamsg.SetProperty("E03", new string('X', 11));
            // E04 gets the fixed date 1970-01-01 rather than a truncated one.
            cdamsg.SetProperty("E04", new DateTime(1970, 1, 1));
            cdamsg.SetProperty("E06", Convert.ToInt32(5)); //string(6) - 6 alpha-numeric characters
            var f02 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "F02");
            // Keeps year and month: an F02 of 2023-05-17 becomes 2023-05-01.
            cdamsg.SetProperty("F02", (f02 == null) ? new DateTime(1, 1, 1) : new DateTime(((DateTime)f02).Year, ((DateTime)f02).Month, 1));
            cdamsg.SetProperty("F03", new string('X', 14));
            var f04 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "F04");
            cdamsg.SetProperty("F04", (f04 == null) ? new DateTime(1, 1, 1) : new DateTime(((DateTime)f04).Year, ((DateTime)f04).Month, 1));
            var f06 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "F06");
            // F06 holds the count of F09 entries, addressed with 1-based keys "F09:1" to "F09:n";
            // with F06 = 3 the loop visits F09:1, F09:2 and F09:3. A missing or non-numeric F06
            // skips the loop, and absent entries are left as they are.
            if (f06 != null && int.TryParse(f06.ToString(), out int f06Count))
            {
                for (var idx = 0; idx < f06Count; idx++)
                {
                    var f09 = cdamsg.GetProperty($"F09:{idx + 1}");
                    if (f09 != null)
                    {
                        DateTime dtF09 = (DateTime)f09;
                        cdamsg.SetProperty($"F09:{idx + 1}", new DateTime(dtF09.Year, dtF09.Month, 1));
                    }
                }
            }
            cdamsg.SetProperty("G01", new string('X', 14));
            var g03 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "G03");
            // G03 is cut to year and month like F02.
            cdamsg.SetProperty("G03", (g03 == null) ? new DateTime(1, 1, 1) : new DateTime(((DateTime)g03).Year, ((DateTime)g03).Month, 1));
            cdamsg.SetProperty("G27", "E");

            // The returned text is built from the message after every change above.
            return cdamsg.ToString();
        }

        /// <summary>
        /// De-Identify V4 Claim.
        /// </summary>
        private static string DeIdentifyV4Claim(CDAnetMessage.CDAnetMessage cdamsg)
        {
            // Masks the version 04 field set in place. Beyond the version 02 fields, it also
            // covers C16, C17, D11, the E07 to E17 block, the F19 to F48 date and repeat fields,
            // G35, G49 to G54 and a message nested in G40.
            cdamsg.ProvidersSequenceNumber = 1; //change to create a new provider message set

            // Identifier lengths differ from version 02: C01, C02, E02 and E03 get 12 'X' each.
            cdamsg.SetProperty("C01", new string('X', 12));
            cdamsg.SetProperty("C02", new string('X', 12));
            cdamsg.SetProperty("C03", Convert.ToInt32(5)); //string(6) - 6 alpha-numeric characters
            var c05 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "C05");
            cdamsg.SetProperty("C05", (c05 == null) ? new DateTime(1, 1, 1) : new DateTime(((DateTime)c05).Year, 1, 1));
            cdamsg.SetProperty("C06", new string('X', 25));
            cdamsg.SetProperty("C07", new string('X', 15)); //string(16)
            cdamsg.SetProperty("C08", new string('X', 1));
            cdamsg.SetProperty("C09", Convert.ToInt32(1)); //string(2) - 2 alpha-numeric characters
            cdamsg.SetProperty("C10", new string('X', 25));
            // C16 gets the fixed date 1970-01-01, and C17, D11, E07 and E17 are set to the number
            // 0.
            cdamsg.SetProperty("C16", new DateTime(1970, 1, 1));
            cdamsg.SetProperty("C17", 0);
            var d01 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "D01");
            cdamsg.SetProperty("D01", (d01 == null) ? new DateTime(1, 1, 1) : new DateTime(((DateTime)d01).Year, 1, 1));
            cdamsg.SetProperty("D02", new string('X', 25));
            cdamsg.SetProperty("D03", new string('X', 15)); //string(16)
            cdamsg.SetProperty("D04", new string('X', 1));
            cdamsg.SetProperty("D05", new string('X', 30));
            cdamsg.SetProperty("D06", new string('X', 30));
            cdamsg.SetProperty("D07", new string('X', 20));
            var d09 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "D09");
            if (d09 != null && !string.IsNullOrWhiteSpace(d09.ToString()))
            {
                // Unlike version 02, three spaces follow H0H0, so a six-character value becomes
                // nine characters.
                cdamsg.SetProperty("D09", d09.ToString().Substring(0, Math.Min(2, d09.ToString().Length)) + "H0H0   ");
            }
            cdamsg.SetProperty("D10", new string('E', 1));
            cdamsg.SetProperty("D11", 0);
            cdamsg.SetProperty("E02", new string('X', 12));
            cdamsg.SetProperty("E03", new string('X', 12));
            cdamsg.SetProperty("E04", new DateTime(1970, 1, 1));
            cdamsg.SetProperty("E06", Convert.ToInt32(5)); //string(6) - 6 alpha-numeric characters
            cdamsg.SetProperty("E07", 0); 
            // E08 to E10 take the lengths of C06 to C08, E11 to E13 those of D05 to D07, and E15
            // and E16 follow D09 and D10.
            cdamsg.SetProperty("E08", new string('X', 25));
            cdamsg.SetProperty("E09", new string('X', 15)); //string(16)
            cdamsg.SetProperty("E10", new string('X', 1));
            cdamsg.SetProperty("E11", new string('X', 30));
            cdamsg.SetProperty("E12", new string('X', 30));
            cdamsg.SetProperty("E13", new string('X', 20));
            var e15 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "E15");
            if (e15 != null && !string.IsNullOrWhiteSpace(e15.ToString()))
            {
                cdamsg.SetProperty("E15", e15.ToString().Substring(0, Math.Min(2, e15.ToString().Length)) + "H0H0   ");
            }
            cdamsg.SetProperty("E16", new string('E', 1));
            cdamsg.SetProperty("E17", 0);
            var f02 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "F02");
            cdamsg.SetProperty("F02", (f02 == null) ? new DateTime(1, 1, 1) : new DateTime(((DateTime)f02).Year, ((DateTime)f02).Month, 1));
            cdamsg.SetProperty("F03", new string('X', 14));
            var f04 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "F04");
            cdamsg.SetProperty("F04", (f04 == null) ? new DateTime(1, 1, 1) : new DateTime(((DateTime)f04).Year, ((DateTime)f04).Month, 1));
            var f06 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "F06");
            if (f06 != null && int.TryParse(f06.ToString(), out int f06Count))
            {
                for (var idx = 0; idx < f06Count; idx++)
                {
                    var f09 = cdamsg.GetProperty($"F09:{idx + 1}");
                    if (f09 != null)
                    {
                        DateTime dtF09 = (DateTime)f09;
                        cdamsg.SetProperty($"F09:{idx + 1}", new DateTime(dtF09.Year, dtF09.Month, 1));
                    }
                }
            }
            var f19 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "F19");
            // F19, F33, F37, G35 and the repeated F24 and F48 dates keep year and month only, as
            // F02 does.
            cdamsg.SetProperty("F19", (f19 == null) ? new DateTime(1, 1, 1) : new DateTime(((DateTime)f19).Year, ((DateTime)f19).Month, 1));
            var f22 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "F22");
            // F22 counts the F24 entries, walked with 1-based keys the same way F06 drives F09.
            if(f22 != null && int.TryParse (f22.ToString(), out int f22Count))
            {
                for (var idx = 0; idx < f22Count; idx++)
                {
                    var f24 = cdamsg.GetProperty($"F24:{idx + 1}");
                    if (f24 != null)
                    {
                        DateTime dtF24 = (DateTime)f24;
                        cdamsg.SetProperty($"F24:{ idx + 1}", new DateTime(dtF24.Year, dtF24.Month, 1));
                    }
                }
            }
            var f33 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "F33");
            cdamsg.SetProperty("F33", (f33 == null) ? new DateTime(1, 1, 1) : new DateTime(((DateTime)f33).Year, ((DateTime)f33).Month, 1));
            var f37 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "F37");
            cdamsg.SetProperty("F37", (f37 == null) ? new DateTime(1, 1, 1) : new DateTime(((DateTime)f37).Year, ((DateTime)f37).Month, 1));
            cdamsg.SetProperty("F42", new string('X', 14));
            var f44 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "F44");
            // For each of the F44 repeats, F46 is set to 0, F48 is cut to its month, and a
            // non-blank F47 is cleared to empty text while MessageLength is lowered by
            // lengthToSubtract.
            if (f44 != null && int.TryParse(f44.ToString(), out int f44Count))
            {
                for (var idx = 0; idx < f44Count; idx++)
                {
                    var oldF46 = cdamsg.GetProperty($"F46:{idx + 1}");
                    // lengthToSubtract stays 1 when F46 at this index is absent; otherwise it
                    // becomes the F44 count again. With F44 = 3 and F46:1 present, clearing F47:1
                    // lowers MessageLength by 3.
                    int lengthToSubtract = 1;
                    if (oldF46 != null)
                    {
                        int.TryParse(f44.ToString(), out lengthToSubtract);
                    }

                    // F46 is overwritten only after oldF46 is read, so the presence check sees the
                    // original value.
                    cdamsg.SetProperty($"F46:{idx + 1}", 0);

                    var f48 = cdamsg.GetProperty($"F48:{idx + 1}");
                    if (f48 != null)
                    {
                        DateTime dtF48 = (DateTime)f48;
                        cdamsg.SetProperty($"F48:{idx + 1}", new DateTime(dtF48.Year, dtF48.Month, 1));
                    }

                    var f47 = cdamsg.GetProperty($"F47:{idx + 1}");
                    if (f47 != null && !string.IsNullOrWhiteSpace(f47.ToString()))
                    {
                        cdamsg.SetProperty($"F47:{idx + 1}", "");
                        cdamsg.MessageLength -= lengthToSubtract;
                    }
                }
            }
            cdamsg.SetProperty("G01", new string('X', 14));
            var g03 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "G03");
            cdamsg.SetProperty("G03", (g03 == null) ? new DateTime(1, 1, 1) : new DateTime(((DateTime)g03).Year, ((DateTime)g03).Month, 1));
            cdamsg.SetProperty("G27", new string('E', 1));
            var g35 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "G35");
            cdamsg.SetProperty("G35", (g35 == null) ? new DateTime(1, 1, 1) : new DateTime(((DateTime)g35).Year, ((DateTime)g35).Month, 1));
            /* G39 & G40 Considerations for RESAR (reassessment/change in claim details) */
            var g39 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "G39");
            // G40 is read only when G39 parses to a number above zero, and it is cast to
            // CDAnetMessage; a null G40 throws at A03 and ends in DeIdentifyClaim's catch.
            if (g39 != null && int.TryParse(g39.ToString(), out int g39intVal) && g39intVal > 0)
            {
                var containerTransactionMsg = (CDAnetMessage.CDAnetMessage)cdamsg.GetProperty("G40");
                // An OutstandingTransactionsAck in G40 gets the version 02 routine here and then
                // whatever the switch on its A03 also picks.
                if(containerTransactionMsg is OutstandingTransactionsAck)
                {
                    DeIdentifyV2Claim(containerTransactionMsg);
                }
                // Inner versions other than "02" and "04" are left unmasked; a "04" inner message
                // goes through this same method again.
                switch (containerTransactionMsg.A03)
                {
                    // Return values are discarded; only the in-place changes to the G40 object
                    // matter.
                    case "02": DeIdentifyV2Claim(containerTransactionMsg); break;
                    case "04": DeIdentifyV4Claim(containerTransactionMsg); break;
                    default: break;
                }
            }
            /* End of G39 & G40 change */
            cdamsg.SetProperty("G49", new string('X', 60));
            cdamsg.SetProperty("G51", new string('X', 60));
            var g52 = CdaNetMessageExtension.GetFirstFieldValue(cdamsg, "G52");
            // G52 counts the G53 entries; each present one becomes 75 'X', and a missing or
            // non-numeric G52 skips the loop.
            if (g52 != null && int.TryParse(g52.ToString(), out int g52Count))
            {
                for (var idx = 0; idx < g52Count; idx++)
                {
                    var g53 = cdamsg.GetProperty($"G53:{idx + 1}");
                    if (g53 != null)
                    {
                        cdamsg.SetProperty($"G53:{idx + 1}", new string('X', 75));
                    }
                }
            }
            cdamsg.SetProperty("G54", new string('X', 10));
            return cdamsg.ToString();
        }
        #endregion
    }
}
