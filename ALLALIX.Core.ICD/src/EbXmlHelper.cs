/*
 * Converts transactions to and from SOAP envelopes for the network. WrapRequestInSoap builds the
 * request text by hand, with WS-Addressing headers and the escaped payload inside ccd:request.
 * ParseResponseFromSoap reads the RelatesTo message id and the ccd:Value payload with an
 * XmlDocument. When that throws, it cuts both values out of the raw text instead. Both paths
 * unescape the payload and build a TransactionDetail with the stored installation id and ITS
 * helper.
 */
using System;
using System.Text;
using System.Xml;

namespace ALLALIX.Core.ICD
{
    public class EbXmlHelper
    {
        /// <summary>
        /// Passed into every TransactionDetail that ParseResponseFromSoap creates.
        /// </summary>
        private readonly string InstallationId;
        private ITS.ITSHelper ITSHelper;
        public EbXmlHelper(string installationId, ITS.ITSHelper itsHelper)
        {
            InstallationId = installationId;
            ITSHelper = itsHelper;
        }

        /// <summary>
        /// The payload is escaped before it is inserted, so markup in ModifiedPayload stays element
        /// text and does not become XML structure. MessageId and the endpoint are inserted as they
        /// are.
        /// </summary>
        public string WrapRequestInSoap(TransactionDetail transaction, string networkEndpoint)
        {
            var soapRequest = new StringBuilder();

            soapRequest.Append(@"<SOAP-ENV:Envelope xmlns:SOAP-ENV=""http://schemas.xmlsoap.org/soap/envelope/"">");
            soapRequest.Append("<SOAP-ENV:Header>");
            {
                soapRequest.Append(@"<wsa5:MessageID xmlns:wsa5=""http://www.w3.org/2005/08/addressing"">");
                soapRequest.Append($"{transaction.MessageId}");
                soapRequest.Append("</wsa5:MessageID>");
                soapRequest.Append(@"<wsa5:To xmlns:wsa5=""http://www.w3.org/2005/08/addressing"" SOAP-ENV:mustUnderstand=""1"">");
                soapRequest.Append(networkEndpoint);
                soapRequest.Append("</wsa5:To>");
                soapRequest.Append(@"<wsa5:Action xmlns:wsa5=""http://www.w3.org/2005/08/addressing"" SOAP-ENV:mustUnderstand=""1"">");
                soapRequest.Append("urn:hiec:v1:HIECService");
                soapRequest.Append("</wsa5:Action>");
            }
            soapRequest.Append("</SOAP-ENV:Header>");
            soapRequest.Append("<SOAP-ENV:Body>");
            {
                soapRequest.Append(@"<ccd:request xmlns:ccd=""urn:hiec:v1"">");
                {
                    soapRequest.Append("<ccd:Format>");
                    soapRequest.Append($"{transaction.CDAnetFormat}");
                    soapRequest.Append("</ccd:Format>");
                    soapRequest.Append("<ccd:Value>");
                    soapRequest.Append(Encode(transaction.ModifiedPayload));
                    soapRequest.Append("</ccd:Value>");
                }
                soapRequest.Append("</ccd:request>");
            }
            soapRequest.Append("</SOAP-ENV:Body>");

            soapRequest.Append("</SOAP-ENV:Envelope>");

            return soapRequest.ToString();
        }

        public TransactionDetail ParseResponseFromSoap(string soapResponse)
        {
            TransactionDetail transactionDetail;

            try
            {
                var xmlDocument = new XmlDocument();
                // With no resolver, loading the response fetches no external DTDs or entities.
                xmlDocument.XmlResolver = null;
                xmlDocument.LoadXml(soapResponse);

                // Takes the text of the first RelatesTo element, trims line breaks and spaces, and
                // drops "uuid:". For example, "uuid:3f2a…" becomes "3f2a…" before Guid.Parse. An
                // absent or blank value gives Guid.Empty.
                var messageId = TrimEndLines(xmlDocument.GetElementsByTagName("RelatesTo").Item(0)?.ChildNodes.Item(0)?.Value)?.Replace("uuid:", "");
                // GetElementsByTagName matches the qualified name, so the payload must use the
                // "ccd" prefix. A missing element throws here and sends parsing to the text
                // fallback.
                var payload = xmlDocument.GetElementsByTagName("ccd:Value").Item(0).ChildNodes.Item(0).Value;

                transactionDetail = new TransactionDetail(Decode(payload), InstallationId, ITSHelper);
                transactionDetail.MessageId = string.IsNullOrWhiteSpace(messageId) ? Guid.Empty : Guid.Parse(messageId);
            }
            catch (Exception ex)
            {
                ZENLELIXLoggerManager.Logger.Debug("Exception occurred when parsing response from network. Response: " + soapResponse, ex);

                // The fallback needs the exact RelatesTo opening tag with this namespace and the
                // literal ccd:Value tags. If either marker is missing, index [1] throws
                // IndexOutOfRangeException to the caller.
                var messageIdString = soapResponse.Split(new[] { "<RelatesTo xmlns=\"http://www.w3.org/2005/08/addressing\">" }, StringSplitOptions.RemoveEmptyEntries)[1].Split(new[] { "</RelatesTo>" }, StringSplitOptions.RemoveEmptyEntries)[0].Replace("uuid:", "");
                var payloadString = soapResponse.Split(new[] { "<ccd:Value>" }, StringSplitOptions.RemoveEmptyEntries)[1].Split(new[] { "</ccd:Value>" }, StringSplitOptions.RemoveEmptyEntries)[0];

                transactionDetail = new TransactionDetail(Decode(payloadString), InstallationId, ITSHelper);
                transactionDetail.MessageId = string.IsNullOrWhiteSpace(messageIdString) ? Guid.Empty : Guid.Parse(messageIdString);
            }

            return transactionDetail;
        }

        /// <summary>
        /// "&amp;" is replaced first so that entities added later are not escaped again. For
        /// example, "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c".
        /// </summary>
        private string Encode(string content)
        {
            return content
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;");
        }

        /// <summary>
        /// "&amp;amp;" is decoded last, so a payload holding the literal text "&amp;lt;" comes
        /// back as it was sent.
        /// </summary>
        private string Decode(string content)
        {
            return content
                .Replace("&lt;", "<")
                .Replace("&gt;", ">")
                .Replace("&quot;", "\"")
                .Replace("&apos;", "'")
                .Replace("&amp;", "&");
        }

        /// <summary>
        /// Removes carriage returns, line feeds and spaces from both ends. Null or whitespace input
        /// is returned unchanged.
        /// </summary>
        private string TrimEndLines(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return value;

            return value.Trim(new char[] { '\r', '\n', ' ' });
        }
    }
}
