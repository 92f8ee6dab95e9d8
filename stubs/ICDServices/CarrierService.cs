// Stand-in for the carriers' side: a carrier network endpoint (SOAP over mutual TLS), the CCDWS API
// and a CCDWS network-folder responder. Each answers a transaction with a claim acknowledgement of
// the same version, built from the request's own header and amounts.
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace ICDServices
{
    public static class CarrierService
    {
        private static int referenceNumber;
        private static readonly Encoding Encoding850 = CodePagesEncodingProvider.Instance.GetEncoding(850);

        public static void Register(ServicesHost host)
        {
            host.Map("Network", "/INS", (context, body) =>
            {
                var envelope = new XmlDocument { XmlResolver = null };
                string messageId, payload;
                try
                {
                    envelope.LoadXml(body);
                    messageId = envelope.GetElementsByTagName("wsa5:MessageID").Item(0).InnerText.Trim();
                    payload = envelope.GetElementsByTagName("ccd:Value").Item(0).InnerText;
                }
                catch (Exception e)
                {
                    throw new ServiceException(400, "Not a transaction envelope: " + e.Message);
                }
                var reply = Acknowledgement(payload) ?? throw new ServiceException(400, "Not a CDAnet transaction.");
                host.Keep("network-transactions.log", new JObject { ["MessageID"] = messageId, ["Request"] = payload, ["Reply"] = reply }.ToString());
                context.Response.ContentType = "application/xml";
                return "<SOAP-ENV:Envelope xmlns:SOAP-ENV=\"http://schemas.xmlsoap.org/soap/envelope/\">" +
                       "<SOAP-ENV:Header><RelatesTo xmlns=\"http://www.w3.org/2005/08/addressing\">uuid:" + SecurityElement.Escape(messageId) + "</RelatesTo></SOAP-ENV:Header>" +
                       "<SOAP-ENV:Body><ccd:response xmlns:ccd=\"urn:hiec:v1\"><ccd:Format>CDANET" + reply.Substring(18, 2) + "</ccd:Format>" +
                       "<ccd:Value>" + SecurityElement.Escape(reply) + "</ccd:Value></ccd:response></SOAP-ENV:Body></SOAP-ENV:Envelope>";
            });

            host.Map("CCDWS", "/api/ccdws", (context, body) =>
            {
                var request = JObject.Parse(body);
                var payload = (string)request["input"];
                var reply = Acknowledgement(payload) ?? throw new ServiceException(400, "Not a CDAnet transaction.");
                host.Keep("ccdws-transactions.log", new JObject { ["Destination"] = request["destination"], ["Request"] = payload, ["Reply"] = reply }.ToString());
                var sequence = payload.Substring(12, 6);
                return new JObject { ["output"] = $"{sequence},0,{sequence},{reply}" };
            });
        }

        /// <summary>
        /// Answers each input file written in a CCDWS network folder with an output file of the same
        /// extension: "osn,0,ext,reply". A file is taken once it has not changed for a moment.
        /// </summary>
        public static void AnswerNetworkFolders(ServicesHost host)
        {
            if (host.Settings.Failing.Contains("CCDWS"))
                return;
            foreach (var folder in host.Settings.CCDWSFolders.Where(Directory.Exists))
            {
                foreach (var input in Directory.GetFiles(folder, host.Settings.InputFileName + ".*"))
                {
                    try
                    {
                        if (File.GetLastWriteTimeUtc(input) > DateTime.UtcNow.AddMilliseconds(-300))
                            continue;
                        var payload = File.ReadAllText(input, Encoding850);
                        File.Delete(input);
                        var extension = Path.GetExtension(input).TrimStart('.');
                        var reply = Acknowledgement(payload);
                        var output = reply == null ? $"{Sequence(payload)},1034,{extension}," : $"{Sequence(payload)},0,{extension},{reply}";
                        host.Keep("ccdws-transactions.log", new JObject { ["Destination"] = Path.GetFileName(folder), ["Request"] = payload, ["Reply"] = reply }.ToString());
                        File.WriteAllText(Path.Combine(folder, host.Settings.OutputFileName + "." + extension), output, Encoding850);
                    }
                    catch (IOException)
                    {
                        // Still being written: taken on the next pass.
                    }
                }
            }
        }

        private static string Sequence(string payload) => payload.Length >= 18 ? payload.Substring(12, 6) : "";

        /// <summary>
        /// A claim acknowledgement (transaction code 11) of the request's version, from its header
        /// and the total of its fees; null for text that is not a CDAnet transaction.
        /// </summary>
        public static string Acknowledgement(string payload)
        {
            var request = CDAnetMessage.CDAnetMessage.GetCDAnetMessageFromPayload(payload);
            if (request is CDAnetMessage.InvalidTransaction)
                return null;

            var total = new[] { "F12", "F13", "F36" }
                .SelectMany(code => request.GetProperty(code) as System.Collections.Generic.List<object> ?? new System.Collections.Generic.List<object>())
                .Sum(fee => (decimal)fee);
            var amount = ((long)(total * 100)).ToString().PadLeft(7, '0');
            var reference = ("NET" + Interlocked.Increment(ref referenceNumber).ToString().PadLeft(11, '0'));
            var message = "Claim received and accepted".PadRight(75);
            // Whatever the request's transaction code, this stub answers with a claim
            // acknowledgement (code 11) carrying the message "Claim received and accepted". A
            // carrier instead answers other transactions, such as an eligibility check, with their
            // own response codes, and it can reject a claim.
            var prefix = payload.Substring(0, 18) + request.A03 + "11" + ((request.GetProperty("A05") as string) ?? "999999");
            var provider = (request.B01 ?? "").PadRight(9) + (request.B02 ?? "").PadRight(4);

            if (request.A03 == "02")
            {
                var v2 = prefix + "0146" + provider + reference + "A" + "00" + message + "N" + amount + "E";
                return v2;
            }
            return prefix + "00155" + "N" + provider + reference + "A" + "00" + message + amount + "E" + "00" + "0000" + "00";
        }
    }
}
