/*
 * Builds the SOAP request text by hand and loads it into an XmlDocument. The envelope has a
 * WS-Addressing header with fixed MessageID, To and Action values, and a body with a format code
 * and the escaped payload. The nested classes hold default test values. PayloadValues pairs
 * Metadata with a Payload, and ExceptionValues pairs it with an Exceptions object. Each object
 * sets its Timestamp when it is constructed. BuildPayload is static and keeps no state between
 * calls.
 */
using System;
using System.Security.Cryptography;
using System.Xml;

namespace ALLALIX.Core.ICD
{
    internal class SOAPFormat
    {
        #region SOAP

        /// <summary>
        /// Builds the SOAP envelope by string concatenation and parses it; the payload is escaped,
        /// so markup characters such as &lt; or &amp; travel as text.
        /// </summary>
        public static XmlDocument BuildPayload(string payload, string format)
        {
            // Most fragments end with Environment.NewLine, so the text of MessageID, To and Action
            // includes these line breaks. Format and Value get none inside their tags, so their
            // text is exact.
            var envelope = new System.Text.StringBuilder();

            #region Header

            envelope.Append(@"<SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"">" + Environment.NewLine);

            envelope.Append(@"<SOAP-ENV:Header>" + Environment.NewLine);
            envelope.Append(@"<wsa5:MessageID xmlns:wsa5=""http://www.w3.org/2005/08/addressing"">");
            envelope.Append(@"uuid:CF81B7A1-8065-4A40-8868-6BBF9B9A4CE1" + Environment.NewLine);
            envelope.Append(@"</wsa5:MessageID>" + Environment.NewLine);

            // Under SOAP, mustUnderstand="1" means the receiver must process this header or return
            // a fault.
            envelope.Append(@"<wsa5:To xmlns:wsa5=""http://www.w3.org/2005/08/addressing"" SOAP-ENV:mustUnderstand=""1"">" + Environment.NewLine);
            envelope.Append(@"https://dental.claims.example/api/SubmitTransaction" + Environment.NewLine);
            envelope.Append(@"</wsa5:To>" + Environment.NewLine);

            envelope.Append(@"<wsa5:Action xmlns:wsa5=""http://www.w3.org/2005/08/addressing"" SOAP-ENV:mustUnderstand=""1"">" + Environment.NewLine);
            envelope.Append(@"urn:hiec:v1:HIECService" + Environment.NewLine);
            envelope.Append(@"</wsa5:Action>" + Environment.NewLine);
            envelope.Append(@"</SOAP-ENV:Header>" + Environment.NewLine);

            #endregion Header

            #region Body

            envelope.Append(@"<SOAP-ENV:Body>" + Environment.NewLine);
            envelope.Append(@"<ccd:request xmlns:ccd=""urn:hiec:v1"">" + Environment.NewLine);
            envelope.Append(@"<ccd:Format>");
            // Only the first character of format is dropped, so "A04" becomes "CDANET04"; an empty
            // format throws here.
            envelope.Append(@"CDANET" + format.Substring(1));
            envelope.Append(@"</ccd:Format>" + Environment.NewLine);
            // The payload is appended directly after the opening tag so that no extra whitespace
            // becomes part of the value.
            envelope.Append(@"<ccd:Value>");
            // SecurityElement.Escape also turns quotes and apostrophes into entities. Reading the
            // node's InnerText after loading gives back the original characters.
            envelope.Append(System.Security.SecurityElement.Escape(payload));
            envelope.Append(@"</ccd:Value>" + Environment.NewLine);
            envelope.Append(@"</ccd:request>" + Environment.NewLine);
            envelope.Append(@"</SOAP-ENV:Body>" + Environment.NewLine);

            #endregion Body

            envelope.Append(@"</SOAP-ENV:Envelope>" + Environment.NewLine);

            var xml = new XmlDocument();
            // LoadXml throws XmlException if the built string is not well-formed XML. Because of
            // this, any unescaped text added here would fail at this point rather than later.
            xml.LoadXml(envelope.ToString());

            return xml;
        }

        #endregion SOAP

        #region Payload Testing

        /// <summary>
        /// All four properties start as null until the caller fills them in.
        /// </summary>
        public class Metadata
        {
            public string OS { get; set; }
            public string ICDVersion { get; set; }
            public string InternalIP { get; set; }
            public string InstallationID { get; set; }
        }

        public class PayloadValues
        {
            public Metadata Metadata = new Metadata();
            /// <summary>
            /// Because the field is readonly, the Payload object cannot be replaced, but its
            /// properties can still be changed. Metadata, in contrast, can be reassigned.
            /// </summary>
            public readonly Payload Payload = new Payload();
        }

        public class ExceptionValues
        {
            public Exceptions Exception = new Exceptions();
            public Metadata Metadata = new Metadata();
        }


        #region Helper Classes

        public class Payload
        {
            /// <summary>
            /// The "s" format gives a sortable time without a zone, and appending "Z" marks it as
            /// UTC because UtcNow is used. The value is taken when the object is created, not when
            /// it is sent.
            /// </summary>
            public string Timestamp { get; set; } = DateTime.UtcNow.ToString("s") + "Z";
            public string Network { get; set; } = "INS";
            public string Carrier { get; set; } = "666103";

            public string VendorCode { get; set; } = "QA1";
            public string Version { get; set; } = "04";
            public string Type { get; set; } = "01";

            public string SequenceNumber { get; set; } = "000101";
            /// <summary>
            /// Spacing inside this string is part of the value, so trimming or reflowing it changes
            /// what is sent.
            /// </summary>
            public string Claim { get; set; } = "QA0401      0001010401610620TS1100556X000011RE0C6BLSV6V75301234011234          00PLAN012               AB123C4G    001F19600412Roux                     Anne           €2                          019600412Roux                     Anne           €124 - 1500 Rue                                              Montr‚al            QCH1C2D4   F03N0300100000000              X00000000X00000000N001012011999010100     002750     000000     000000X    002021021999010100     008725     000000     000000X    003212231999010126MOD  010760     000000     000000X    00";

            public string ProviderID { get; set; } = "1RE0C6BLS";
            public string OfficeID { get; set; } = "V6V7";

            public string SequenceNumberHash { get; set; } = "ABCD123456890";
            public string TransactionReferenceHash { get; set; } = "123456890A";
        }

        public class Exceptions
        {
            /// <summary>
            /// As with Payload, this timestamp records when the object was created, in UTC with a
            /// trailing "Z".
            /// </summary>
            public string Timestamp { get; set; } = DateTime.UtcNow.ToString("s") + "Z";
            public string ErrorCode { get; set; } = "0";
            public string Exception { get; set; } = "unknown, QA test exception message";
            public string StackTrace { get; set; } = "none";
            public string Log { get; set; } = " QA test";
        }

        #endregion Helper Classes

        #endregion Payload Testing
    }
}
