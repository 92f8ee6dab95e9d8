/*
 * Serves the ICD web API over Kestrel: a liveness echo, a GET that returns the NCPL content as
 * plain text, and a POST that turns a JSON "Payload" string into a TransactionDetail, runs it
 * through the ClaimProcessor held by ICDInstance and maps the returned status string to an HTTP
 * status. The handlers read ICDInstance's static InstallationId and ClaimProcessor, so ICDInstance
 * must be constructed before the host takes requests. Any exception inside a handler is logged and
 * answered with a bare 500.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using ALLALIX.Core.ICD;
using System.Net;
using System.Threading.Tasks;

namespace ALLALIX.ICD.MACOS
{
    public class ICDController : ControllerBase
    {

        /// <summary>
        /// Echoes the query value back; a missing id interpolates as an empty string.
        /// </summary>
        [HttpGet]
        [Route("/ICD/Hi")]
        public string Hi(string id)
        {
            return $"ICD Kestrel WebHost is listening, echo {id}";
        }


        [HttpGet]
        [Route("/ICD/GetNCPL")]
        public IActionResult GetNCPL()
        {
            ZENLELIXLoggerManager.Logger.Info("WebHost /ICD/GetNCPL/ has been requested.");
            try
            {
                NCPLReader reader = new NCPLReader(ICDInstance.InstallationId, false);
                reader.GetNCPL(0);
                ZENLELIXLoggerManager.Logger.Info($"WebHost GetNCPL completed with status={reader.NcplReturnCode}");
                // The content is returned with 200 whatever NcplReturnCode holds; that code is
                // only logged.
                string content = reader.GetNCPLContent();
                return Content(content, "text/plain");
            }
            catch (Exception e)
            {
                ZENLELIXLoggerManager.Logger.Error("Exception occurred handling GetNCPL API call. Message: " + e.Message, e);
                // Exception path sends a 500 with no body.
                return StatusCode((int)HttpStatusCode.InternalServerError);
            }
        }

        [HttpPost]
        [Route("/ICD/SendPayload")]
        public async Task<IActionResult> SendPayload([FromBody] JObject jvalues)
        {
            ZENLELIXLoggerManager.Logger.Info("Received SendPayload API request.");
            ZENLELIXLoggerManager.Logger.Debug($"Received SendPayload API request. Request content: {jvalues}");
            try
            {
                // Starts at 500, so a path that never assigns a status still answers 500;
                // webResponse starts as StatusCode "0" with an empty Response.
                HttpStatusCode statusCode = HttpStatusCode.InternalServerError;
                WebResponse webResponse = new() { Response = "", StatusCode = "0" };
                // A missing "Payload" key casts to null, while a null request body makes the
                // indexer throw and lands in the catch with 500.
                string payload = (string)jvalues["Payload"];

                //For local Kestrel end points we signify a transport by setting a non zero value on the appropriate web method
                TransactionDetail transaction = new(payload, ClaimProcessor.InstallationId, ICDInstance.ClaimProcessor.ITSHelper);
                transaction.TransmissionMethod = TransmissionMethod.API;
                // An unparseable payload is answered with 400 and StatusCode "3002", and the same
                // error goes to ITS only when the transaction is not destined for CCDWS.
                if (transaction.CdaMsg is CDAnetMessage.InvalidTransaction)
                {
                    ZENLELIXLoggerManager.Logger.Error($"Received transaction payload is invalid, Payload: {payload}");
                    string exceptionMessage = ClaimProcessor.GetErrorMessage("3002");
                    if (!transaction.CCDWSDestinatedTransaction)
                    {
                        ICDInstance.ClaimProcessor.ITSHelper.SendException(exceptionMessage, "3002", null);
                    }
                    webResponse.StatusCode = "3002";
                    statusCode = HttpStatusCode.BadRequest;
                }
                else
                {
                    WebStatus processingStatus = await ICDInstance.ClaimProcessor.ProcessInput(transaction).ConfigureAwait(false);


                    // Any status other than exactly "0" is reported to ITS unless the transaction
                    // is CCDWS-bound, so "0000" is both reported and answered with 200.
                    if (processingStatus.StatusCode != "0" && !transaction.CCDWSDestinatedTransaction)
                    {
                        string exceptionMessage = ClaimProcessor.GetErrorMessage(processingStatus.StatusCode);
                        ICDInstance.ClaimProcessor.ITSHelper.SendException(exceptionMessage, processingStatus.StatusCode, null);
                    }
                    webResponse.StatusCode = processingStatus.StatusCode;
                    webResponse.Response = processingStatus.PayloadResponse;


                    // Example: "3010" or "1042" gives 408, "3003" gives 404, and "1026" gives 503;
                    // the body still carries the original code and payload response.
                    switch (processingStatus.StatusCode)
                    {
                        case "0":
                        case "0000":
                            statusCode = HttpStatusCode.OK;
                            break;
                        case "3010":
                        case "1042":
                            statusCode = HttpStatusCode.RequestTimeout;
                            break;
                        case "3001":
                            statusCode = HttpStatusCode.Forbidden;
                            break;
                        case "3002":
                        case "1034":
                            statusCode = HttpStatusCode.BadRequest;
                            break;
                        case "3003":
                            statusCode = HttpStatusCode.NotFound;
                            break;
                        case "3011":
                        case "1026":
                            statusCode = HttpStatusCode.ServiceUnavailable;
                            break;
                        // "3006" and "1045" share the default branch, so they are logged and
                        // answered with 500 like any unlisted code.
                        case "3006":
                        case "1045":
                        default:
                            ZENLELIXLoggerManager.Logger.Error("An invalid response status code received. Status Code: "
                                + processingStatus.StatusCode + " is not being handled.");
                            statusCode = HttpStatusCode.InternalServerError;
                            break;
                    }
                }

                ZENLELIXLoggerManager.Logger.Info($"Response returned for SendPayload API call. " +
                    $"Response Status Code: {statusCode}, Web Response Status Code: {webResponse.StatusCode}");
                ZENLELIXLoggerManager.Logger.Debug($"Response returned for SendPayload API call. " +
                    $"Response Status Code: {statusCode}, Response Content: {webResponse}");

                // The body is webResponse serialized with both its Response and StatusCode.
                return StatusCode((int)statusCode, webResponse);
            }
            catch (Exception e)
            {
                ZENLELIXLoggerManager.Logger.Error("Exception handling SendPayload API call, returning - Http Status Code: 500. " +
                    "Message: " + e.Message, e);
                return StatusCode((int)HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Body of SendPayload responses; ToString exists for the debug log line.
        /// </summary>
        public class WebResponse
        {
            public string Response { get; set; }
            public string StatusCode { get; set; }

            public override string ToString()
            {
                return "Status Code: " + StatusCode + ", Response: " + Response;
            }
        }
    }
}
