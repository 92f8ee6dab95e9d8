/*
 * Keeps an in-memory copy of restriction rules and mapping data fetched from a web data service,
 * refreshes that copy on a timer, and uses the rules to turn a claim payload into a rejection
 * response when a rule is hit. The constructor runs one refresh synchronously, and that refresh
 * arms a System.Timers.Timer whose Elapsed event runs it again. The interval is five minutes after
 * any failed fetch and the configured interval once both fetches succeed. The two handler methods
 * parse the claim and check it against a snapshot of the rules. On a hit they call
 * GenerateRejectionResponse, which builds a fixed-width reply from slices of the claim and a
 * padded disposition message, then adds the rule's error code and display messages through the
 * parsed message types.
 */
using System;
using Newtonsoft.Json;
using System.Timers;
using System.Linq;
using System.Collections.Generic;
using QuariVio.Common;
using ALLALIX.Core.ICD.Diagnostic;
using ALLALIX.Core.ICD.ITS;
using ALLALIX.Core.ICD.Restrictions;
using CDAnetMessage;

namespace ALLALIX.Core.ICD
{
    public class Cache
    {
        /// <summary>
        /// Used only to report fetch failures as StoreException objects.
        /// </summary>
        private readonly ITSHelper ITSHelper;
        /// <summary>
        /// Static, so one lock is shared by every Cache instance. It guards the swaps of both
        /// RestrictionDetails and the static ITSMappings.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Stays null until the first refresh reaches its finally block, which creates it. Later
        /// refreshes may stop, dispose and replace it with a timer that has a different interval.
        /// </summary>
        private Timer RestrictionDetailsTimer;
        /// <summary>
        /// Starts empty, so the handlers find no hit and return null until the first successful
        /// fetch. A successful fetch replaces the whole list instead of editing it.
        /// </summary>
        private List<RestrictionDetail> RestrictionDetails = new List<RestrictionDetail>();
        /// <summary>
        /// Public and static, so every Cache instance and any outside reader sees the mappings from
        /// the most recent successful fetch by any instance.
        /// </summary>
        public static List<Mapping> ITSMappings = new List<Mapping>();

        /// <summary>
        /// The helper must be set before the refresh runs, because a failed fetch during
        /// construction reports through it.
        /// </summary>
        public Cache(ITSHelper itsHelper)
        {
            ITSHelper = itsHelper;
            // Runs a full fetch on the calling thread, so construction waits for both web calls
            // and ends with the timer armed.
            InitializeRestrictionList();
        }

        private void InitializeRestrictionList()
        {
            UpdateRestrictionListAndITSMappings();
        }

        /// <summary>
        /// Stops and disposes the current timer without setting the field to null.
        /// </summary>
        public void DisposeRestrictionList()
        {
            if (RestrictionDetailsTimer != null)
            {
                RestrictionDetailsTimer.Stop();
                RestrictionDetailsTimer.Dispose();
            }
        }

        /// <summary>
        /// Fetches the restriction list and then the mappings, each in its own try block, so a
        /// failure in the first still lets the second run. The finally block then chooses the timer
        /// interval from both outcomes, but the return value reflects only whether the restriction
        /// list was updated. It is called once from the constructor and then on every timer tick.
        /// </summary>
        private bool UpdateRestrictionListAndITSMappings()
        {
            bool isRestrictedListUpdated = false;
            // A new service instance is created on every refresh.
            IRestrictionsDetailsDataService restrictionsService = new RestrictionsDataService();
            
            try
            {
                // A null result means the call failed. In that case the out parameter describes
                // the failure, either as a wrapped exception or as an HTTP status with error text.
                var responseRestrictedList =
                    restrictionsService.GetRestrictionsDetails(out LastWebAPICallError lastWebApiCallError);
                if (responseRestrictedList != null)
                {
                    // The list is replaced and both log lines are written while the lock is held.
                    // Handlers that copied the old list keep working on their own copy.
                    lock (Sync)
                    {
                        RestrictionDetails = responseRestrictedList.Restrictions;
                        ZENLELIXLoggerManager.Logger.Debug(
                            $"Restriction List: {JsonConvert.SerializeObject(RestrictionDetails)}");

                        ZENLELIXLoggerManager.Logger.Info(
                            $"Restriction List has been updated successfully. Total: {RestrictionDetails.Count} loaded with a total values of {RestrictionDetails.Sum(r => r.FieldValues.Count)}");

                        isRestrictedListUpdated = true;
                    }
                }
                else
                {
                    // On a transport exception the report gets that exception's message and an
                    // empty code. Otherwise it gets the error text and the status code as a
                    // string.
                    if (lastWebApiCallError.IsException())
                    {
                        var restrictionListRequestException = lastWebApiCallError.FrameworkException;
                        ZENLELIXLoggerManager.Logger.Error($"Exception occurred in UpdateRestrictionListAndITSMappings method. Message: {restrictionListRequestException.Message}.",
                            restrictionListRequestException);

                        //ITS Messaging
                        StoreException exception = StoreException.GenerateStoreException(restrictionListRequestException.Message, "", restrictionListRequestException);
                        ITSHelper.SendException(exception);
                    }
                    else
                    {
                        ZENLELIXLoggerManager.Logger.Error(
                            $"Bad response received from QuariVio Web service when tried to update Restriction List. Http Response Code: {lastWebApiCallError.StatusCode}");

                        //ITS Messaging
                        StoreException exception = StoreException.GenerateStoreException(lastWebApiCallError.ErrorText,
                            lastWebApiCallError.StatusCode.ToString(),
                            lastWebApiCallError.FrameworkException);
                        ITSHelper.SendException(exception);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions thrown by the fetch or by the logging are only logged here and are
                // not sent through ITSHelper. isRestrictedListUpdated keeps whatever value it had
                // reached.
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred in UpdateRestrictionListAndITSMappings method. Message: {e.Message}",
                    e);
            }

            // The mappings fetch runs whatever the outcome of the restriction-list fetch was.
            bool isITSMappingsUpdated = false;
            try
            {
                var responseListOfMappings = restrictionsService.GetITSMappings(out LastWebAPICallError lastWebApiCallError);
                if (responseListOfMappings != null)
                {
                    lock (Sync)
                    {
                        // Assigns the static field, so the new mappings become visible to all
                        // Cache instances at once.
                        ITSMappings = responseListOfMappings.Mappings;
                        ZENLELIXLoggerManager.Logger.Debug(
                            $"ITS Mappings: {JsonConvert.SerializeObject(ITSMappings)}");

                        ZENLELIXLoggerManager.Logger.Info(
                            $"ITS Mappings has been updated successfully. Total: {ITSMappings.Count} loaded with a total rules: {ITSMappings.Sum(r => r.Rules.Count)} & total rule conditions: {ITSMappings.Sum(r => r.Rules.Sum(a => a.Condition.Count))}");

                        isITSMappingsUpdated = true;
                    }
                }
                else
                {
                    if (lastWebApiCallError.IsException())
                    {
                        var restrictionListRequestException = lastWebApiCallError.FrameworkException;
                        ZENLELIXLoggerManager.Logger.Error($"Exception occurred in UpdateRestrictionListAndITSMappings method. Message: {restrictionListRequestException.Message}.",
                            restrictionListRequestException);

                        //ITS Messaging
                        StoreException exception = StoreException.GenerateStoreException(restrictionListRequestException.Message, "", restrictionListRequestException);
                        ITSHelper.SendException(exception);
                    }
                    else
                    {
                        ZENLELIXLoggerManager.Logger.Error(
                            $"Bad response received from QuariVio Web service when tried to update ITS Mappings. Http Response Code: {lastWebApiCallError.StatusCode}");

                        //ITS Messaging
                        StoreException exception = StoreException.GenerateStoreException(lastWebApiCallError.ErrorText,
                            lastWebApiCallError.StatusCode.ToString(),
                            lastWebApiCallError.FrameworkException);
                        ITSHelper.SendException(exception);
                    }
                }
            }
            catch (Exception e)
            {
                // As with the first fetch, an exception thrown here is logged without an ITS
                // report.
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred in UpdateRestrictionListAndITSMappings method. Message: {e.Message}",
                    e);
            }
            finally
            {
                // Runs after both fetches even if either one threw. The first call ever creates
                // the timer; later calls replace it only in the cases covered by the else branch.
                if (RestrictionDetailsTimer == null)
                {
                    // If the setting is missing, it defaults to 1440 minutes. A value that is not
                    // an integer makes int.Parse throw from this finally block.
                    int updateTimeFrequencyInMinutes = int.Parse(ICDConfigurationManager.GetValueFromSection("QuariVio", "RestrictedListUpdateTimeInMinutes") ?? "1440");

                    // Only a refresh where both fetches succeeded uses the configured interval.
                    // For example, 1440 gives 1440 * 60 * 1000 = 86,400,000 ms, while any failure
                    // gives 5 * 60 * 1000 = 300,000 ms.
                    int inMinutes = isRestrictedListUpdated && isITSMappingsUpdated ? updateTimeFrequencyInMinutes : 5;
                    RestrictionDetailsTimer = new Timer(inMinutes * 60 * 1000);

                    ZENLELIXLoggerManager.Logger.Info($"Restriction List Update will be tried every {inMinutes} minutes from now on.");

                    // The Timer's AutoReset default is true, so OnTimedEvent repeats at this
                    // interval until the timer is stopped.
                    RestrictionDetailsTimer.Elapsed += OnTimedEvent;
                    RestrictionDetailsTimer.Start();
                }
                // Rebuilt when leaving the 5-minute retries, or to start them after a failed refresh.
                else if (Math.Abs(RestrictionDetailsTimer.Interval - (5 * 60 * 1000)) < 0.01 || !(isRestrictedListUpdated && isITSMappingsUpdated))
                {
                    // Here is a trace. A refresh fails and gets a 300,000 ms timer. On the next
                    // tick both fetches succeed, the interval still equals 300,000, so the timer
                    // is rebuilt with the configured interval. A successful tick at the configured
                    // interval leaves the timer alone. A later failure rebuilds it at 5 minutes
                    // again. If the configured value is itself 5, every successful tick also
                    // rebuilds the timer.
                    RestrictionDetailsTimer.Stop();
                    RestrictionDetailsTimer.Dispose();

                    // This repeats the interval choice of the first-creation branch, so both
                    // branches follow the same success rule.
                    int updateTimeFrequencyInMinutes = int.Parse(ICDConfigurationManager.GetValueFromSection("QuariVio", "RestrictedListUpdateTimeInMinutes") ?? "1440");

                    int inMinutes = isRestrictedListUpdated && isITSMappingsUpdated ? updateTimeFrequencyInMinutes : 5;
                    RestrictionDetailsTimer = new Timer(inMinutes * 60 * 1000);

                    ZENLELIXLoggerManager.Logger.Info($"Restriction List Update will be tried every {inMinutes} minutes from now on.");

                    RestrictionDetailsTimer.Elapsed += OnTimedEvent;
                    RestrictionDetailsTimer.Start();
                }
            }

            // Callers learn only about the restriction list. Mapping failures show up only through
            // the timer interval and the logs.
            return isRestrictedListUpdated;
        }

        /// <summary>
        /// Runs on a thread-pool thread each time the interval elapses, so a refresh can overlap
        /// with handler calls on other threads.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            UpdateRestrictionListAndITSMappings();
        }

        /// <summary>
        /// Checks the claim against whitelist rules first, then blacklist rules, then multi-field
        /// blacklist rules. A later stage runs only when no earlier stage found a hit. Rule types
        /// are compared after ToUpperInvariant, so "WhiteList" and "WHITELIST" match alike. Returns
        /// the rejection response for the hit rule, or null.
        /// </summary>
        public string HandleRestrictedListResult(string claim)
        {
            RestrictionDetail restrictionDetail = null;
            // Parsing happens before the try, so an exception thrown while parsing reaches the
            // caller instead of being logged and turned into null.
            CDAnetMessage.CDAnetMessage cdaNetMessage = CDAnetMessage.CDAnetMessage.GetCDAnetMessageFromPayload(claim);
            try
            {
                // Copies the current list into a new list, so a refresh that swaps the field
                // during this check does not change the rules being evaluated.
                var restrictedListDetails = RestrictionDetails.AsReadOnly().ToList();

                //Verify Whitelist First
                var restrictedListWhiteLists =
                    restrictedListDetails.Where(c => c.Type.ToUpperInvariant() == "WHITELIST");
                foreach (RestrictionDetail whiteList in restrictedListWhiteLists)
                {
                    foreach (var whiteListFieldCode in whiteList.FieldCodes)
                    {
                        var cdaNetMessageFieldValue = cdaNetMessage.GetProperty(whiteListFieldCode);
                        // A whitelist rule is hit as soon as any one of its field codes holds a
                        // value that fails WhiteListPassed against the rule's values. The first
                        // hit ends both loops.
                        if (!cdaNetMessageFieldValue.WhiteListPassed(whiteList.FieldValues))
                        {
                            restrictionDetail = whiteList;
                            break;
                        }
                    }

                    // Stops at the first whitelist rule that is hit, so rules later in the list
                    // are never reached.
                    if (restrictionDetail != null)
                    {
                        break;
                    }
                }

                if (restrictionDetail == null)
                {
                    //Verify BlackList
                    var restrictedListBlackLists =
                        restrictedListDetails.Where(c => c.Type.ToUpperInvariant() == "BLACKLIST");
                    foreach (RestrictionDetail blackList in restrictedListBlackLists)
                    {
                        foreach (var blackListFieldCode in blackList.FieldCodes)
                        {
                            var cdaNetMessageFieldValue = cdaNetMessage.GetProperty(blackListFieldCode);
                            // Blacklist rules are hit in the same way, when any single field fails
                            // BlackListPassed. The first hit wins.
                            if (!cdaNetMessageFieldValue.BlackListPassed(blackList.FieldValues))
                            {
                                restrictionDetail = blackList;
                                break;
                            }
                        }
                        if (restrictionDetail != null)
                        {
                            break;
                        }
                    }
                }

                if (restrictionDetail == null)
                {
                    //Verify Multi-Blacklists
                    var restrictedListMultiBlackLists =
                        restrictedListDetails.Where(c => c.Type.ToUpperInvariant() == "MULTIFIELDBLACKLIST");
                    // A multi-field rule is hit only when BlackListPassed returns false for every
                    // one of its field codes. If any field passes, the rule is skipped.
                    foreach (RestrictionDetail multiBlackList in restrictedListMultiBlackLists)
                    {
                        // Starts true, so a rule with no field codes counts as a hit.
                        bool passed = true;
                        foreach (var blackListFieldCode in multiBlackList.FieldCodes)
                        {
                            var cdaNetMessageFieldValue = cdaNetMessage.GetProperty(blackListFieldCode);
                            if (cdaNetMessageFieldValue.BlackListPassed(
                                multiBlackList.FieldValues))
                            {
                                passed = false;
                                break;
                            }
                        }

                        // There is no break after a hit, so when several multi-field rules are
                        // hit, the last one in the list is the one used.
                        if (passed)
                        {
                            restrictionDetail = multiBlackList;
                        }
                    }
                }

                // If no restriction hit happened, return nothing as we don't need to modify response/request message
                return restrictionDetail != null
                    ? GenerateRejectionResponse(claim, restrictionDetail)
                    : null;
            }
            catch (Exception e)
            {
                // Any exception during evaluation or while building the response, such as a claim
                // shorter than a Substring offset, is logged and treated like no hit.
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred during HandleRestrictedListResult method call. Exception: {e}",
                    e);
                return null;
            }
        }

        /// <summary>
        /// A narrower check that looks only at blacklist rules and, within them, only at field code
        /// "B01". Other field codes in those rules and all other rule types are ignored. The first
        /// hit returns a rejection response built by the same generator.
        /// </summary>
        public string HandleRestrictedListResultForCCDWS(string claim)
        {
            RestrictionDetail restrictionDetail = null;
            // As in the other handler, this parse runs outside the try, so a parse exception
            // reaches the caller.
            CDAnetMessage.CDAnetMessage cdaNetMessage = CDAnetMessage.CDAnetMessage.GetCDAnetMessageFromPayload(claim);
            try
            {
                var restrictedListDetails = RestrictionDetails.AsReadOnly().ToList();

                //B01 Black List
                var restrictedListWhiteLists =
                    restrictedListDetails.Where(c => c.Type.ToUpperInvariant() == "BLACKLIST");
                foreach (RestrictionDetail whiteList in restrictedListWhiteLists)
                {
                    foreach (var whiteListFieldCode in whiteList.FieldCodes)
                    {
                        //Only B01 black list rule here
                        if (whiteListFieldCode.Equals("B01", StringComparison.InvariantCultureIgnoreCase))
                        {
                            var cdaNetMessageFieldValue = cdaNetMessage.GetProperty(whiteListFieldCode);
                            // The rule is hit when the "B01" value fails BlackListPassed against
                            // the rule's values.
                            if (!cdaNetMessageFieldValue.BlackListPassed(whiteList.FieldValues))
                            {
                                restrictionDetail = whiteList;
                                break;
                            }
                        }

                    }

                    if (restrictionDetail != null)
                    {
                        break;
                    }
                }

                return restrictionDetail != null
                    ? GenerateRejectionResponse(claim, restrictionDetail)
                    : null;
            }
            catch (Exception e)
            {
                // Failures are logged and return null, the same result as no hit.
                ZENLELIXLoggerManager.Logger.Error($"Exception occurred during HandleRestrictedListResultForCCDWS method call. Exception: {e}",
                    e);
                return null;
            }
        }

        #region Private Methods

        /// <summary>
        /// Builds a fixed-width rejection string. It copies the first 22 characters of the claim as
        /// header, transaction key, code and subcode, and the date stamp at 22 to 27. It then reads
        /// a 9-character amount and a 4-character age from offsets that depend on the code and
        /// subcode, and appends literals, a disposition code of "R" and the 75-character
        /// disposition message. When the rule carries an error code or display messages, the result
        /// is passed through ApplyRestrictionErrorCodeAndDisplayMessages.
        /// </summary>
        private string GenerateRejectionResponse(string claim, RestrictionDetail restrictionDetail)
        {
            // Fixed slices: characters 0 to 11 form the header, 12 to 17 the key, 18 and 19 the
            // code, and 20 and 21 the subcode. A claim shorter than 28 characters makes Substring
            // throw.
            string transactionKey = claim.Substring(12, 6);
            string transactionCode = claim.Substring(18, 2);
            string transactionSubCode = claim.Substring(20, 2);
            string dateTimeStamp = claim.Substring(22, 6);
            // These zero defaults stay in place for any code and subcode pair the switch below
            // does not list.
            string transactionAmount = "000000000";
            string patientAge = "0000";
            string responseHeaders = claim.Substring(0, 12);

            switch (transactionCode)
            {
                case "02":
                    switch (transactionSubCode)
                    {
                        case "00":
                            // For code "02", subcodes "00" and "02" read the amount at 35 to 43
                            // and the age at 44 to 47. Subcodes "01" and "03" shift both one place
                            // right, to 36 and 45.
                            transactionAmount = claim.Substring(35, 9);
                            patientAge = claim.Substring(44, 4);
                            break;
                        case "01":
                        case "03":
                            transactionAmount = claim.Substring(36, 9);
                            patientAge = claim.Substring(45, 4);
                            break;
                        case "02":
                            transactionAmount = claim.Substring(35, 9);
                            patientAge = claim.Substring(44, 4);
                            break;
                        case "04":
                            transactionAmount = claim.Substring(29, 9);
                            patientAge = claim.Substring(38, 4);
                            // For this subcode the date stamp copied from the claim is replaced by
                            // the literal "999999".
                            dateTimeStamp = "999999";
                            break;
                    }
                    break;
                case "04":
                    switch (transactionSubCode)
                    {
                        case "01":
                        case "03":
                            // For code "04", the amount and age offsets are 43/52, 42/51 or 44/53
                            // depending on the subcode.
                            transactionAmount = claim.Substring(43, 9);
                            patientAge = claim.Substring(52, 4);
                            break;
                        case "07":
                            transactionAmount = claim.Substring(43, 9);
                            patientAge = claim.Substring(52, 4);
                            // Subcode "07" also takes its date stamp from characters 354 to 359
                            // instead of 22 to 27, so a claim shorter than 360 characters throws
                            // here.
                            dateTimeStamp = claim.Substring(354, 6);
                            break;
                        case "02":
                        case "04":
                        case "05":
                        case "06":
                        case "08":
                            transactionAmount = claim.Substring(42, 9);
                            patientAge = claim.Substring(51, 4);
                            break;
                        case "09":
                            transactionAmount = claim.Substring(44, 9);
                            patientAge = claim.Substring(53, 4);
                            break;
                    }
                    break;
            }

            var finalResponse = "";
            var claimDispositionCode = "R";
            // The rule's message is fixed to 75 characters before it is inserted. A null message
            // throws here, and the caller's catch turns that into a null result.
            var claimDispositionMessage = FormatDispositionMessage(restrictionDetail.DispositionMessage);

            // Any transaction code other than "02", including codes the offset switch ignored,
            // goes to the second branch.
            if (transactionCode == "02")
            {
                switch (transactionSubCode)
                {
                    case"00": //270 C2 Request internal code
                        finalResponse = responseHeaders + transactionKey + "0210" + dateTimeStamp +
                                        "0138" + transactionAmount + patientAge +
                                        "              " + claimDispositionCode +
                                        "00" + claimDispositionMessage + "N";
                        break;
                    case "01": // 280AB Request No Predetermination
                        finalResponse = responseHeaders + transactionKey + "0211" + dateTimeStamp +
                                        "0146" + transactionAmount + patientAge +
                                        "              " + claimDispositionCode +
                                        "00" + claimDispositionMessage +
                                        "N0000000E";
                        break;
                    case "02":
                        finalResponse = responseHeaders + transactionKey + "0212" + dateTimeStamp +
                                        "0144" + transactionAmount + patientAge +
                                        "              " + claimDispositionCode +
                                        "00" + claimDispositionMessage +
                                        "0000000";
                        break;
                    case "03": // 280AB Request With Predetermination
                        finalResponse = responseHeaders + transactionKey + "0213" + dateTimeStamp +
                                        "0145" + transactionAmount + patientAge +
                                        "              " + claimDispositionCode +
                                        "00" + claimDispositionMessage +
                                        "N0000000";
                        break;
                    case "04": // CPHA ELIGIBILITY REQUEST
                        // Subcode "04" and any subcode not listed produce the same string as
                        // subcode "01".
                        finalResponse = responseHeaders + transactionKey + "0211" + dateTimeStamp +
                                        "0146" + transactionAmount + patientAge +
                                        "              " + claimDispositionCode +
                                        "00" + claimDispositionMessage +
                                        "N0000000E";
                        break;
                    default:
                        finalResponse = responseHeaders + transactionKey + "0211" + dateTimeStamp +
                                        "0146" + transactionAmount + patientAge +
                                        "              " + claimDispositionCode +
                                        "00" + claimDispositionMessage +
                                        "N0000000E";
                        break;
                }
            }
            else
            {
                switch (transactionSubCode)
                {
                    case "01": // 280AB Request
                        finalResponse = responseHeaders + transactionKey + "0411" + dateTimeStamp +
                                        "00155N" + transactionAmount + patientAge +
                                        "              " + claimDispositionCode +
                                        "00" + claimDispositionMessage +
                                        "0000000E" + "00000003";
                        break;
                    case "02":
                    {
                        // Only this layout inserts the 6 characters at 47 to 52 of the claim right
                        // after the patient age, before the 14 spaces.
                        var dentistTelephoneNumber = claim.Substring(47, 6);
                        finalResponse = responseHeaders + transactionKey + "0412" + dateTimeStamp +
                                        "00229N" + transactionAmount + patientAge +
                                        dentistTelephoneNumber + "              " + claimDispositionCode +
                                        "00" + claimDispositionMessage +
                                        "000000000";
                        break;
                    }
                    case "03": // 380AB Pre authorization
                        finalResponse = responseHeaders + transactionKey + "0413" + dateTimeStamp +
                                        "00232N" + transactionAmount + patientAge +
                                        "              " + claimDispositionCode +
                                        "00" + claimDispositionMessage +
                                        "0000000E" + "0000000311";
                        break;
                    case "04": // CPHA REQUEST
                    {
                        // The 9 characters at 49 to 57 of the claim replace the 14 spaces used by
                        // the other layouts, and no trailing literal follows the message.
                        var receivingAgentId = claim.Substring(49, 9);
                        finalResponse = responseHeaders + transactionKey + "0414" + dateTimeStamp +
                                        "00134N" + transactionAmount + patientAge +
                                        receivingAgentId + claimDispositionCode +
                                        "00" + claimDispositionMessage;
                    }

                        break;
                    case "08":
                        finalResponse = responseHeaders + transactionKey + "0418" + dateTimeStamp +
                                        "00143N" + transactionAmount + patientAge +
                                        "              " + claimDispositionCode +
                                        "00" + claimDispositionMessage +
                                        "0003";
                        break;
                    case "09":
                        finalResponse = responseHeaders + transactionKey + "0419" + dateTimeStamp +
                                        "00141N" + transactionAmount + patientAge +
                                        "              " + claimDispositionCode +
                                        "00" + claimDispositionMessage +
                                        "00";
                        break;
                    default:
                        // Unlisted subcodes get the same output as subcode "01".
                        finalResponse = responseHeaders + transactionKey + "0411" + dateTimeStamp +
                                        "00155N" + transactionAmount + patientAge +
                                        "              " + claimDispositionCode +
                                        "00" + claimDispositionMessage +
                                        "0000000E" + "00000003";
                        break;
                }
            }

            // With no error code and no display messages, the string is returned as built, without
            // being parsed again.
            if (restrictionDetail.ErrorCode == null &&
                (restrictionDetail.DisplayMessage == null || !restrictionDetail.DisplayMessage.Any()))
            {
                return finalResponse;
            }

            finalResponse = ApplyRestrictionErrorCodeAndDisplayMessages(restrictionDetail, finalResponse);
            return finalResponse;
        }

        /// <summary>
        /// Parses the built response back into a message object, adds the rule's error code and
        /// display messages to it, and serializes it again with ToString. When A03 is "02", the
        /// version 2 types get only the error code. The version 4 types also get each display
        /// message in list order, except OutstandingTransactionsAck, which gets only the error.
        /// </summary>
        private string ApplyRestrictionErrorCodeAndDisplayMessages(RestrictionDetail restrictionDetail, string response)
        {
            CDAnetMessage.CDAnetMessage responseCDAnetMessage = CDAnetMessage.CDAnetMessage.GetCDAnetMessageFromPayload(response);

            if (responseCDAnetMessage.A03 == "02")
            {
                // The parsed object's runtime type picks the case. Claim and predetermination
                // acknowledgements take 0 as an extra first argument to AddError.
                switch (responseCDAnetMessage)
                {
                    case CDAnetMessage.Version2.EligibilityResponse eligibilityResponse:
                        if (restrictionDetail.ErrorCode.HasValue)
                            eligibilityResponse.AddError(restrictionDetail.ErrorCode.Value);
                        break;
                    case CDAnetMessage.Version2.ClaimAck claimAck:
                        if (restrictionDetail.ErrorCode.HasValue)
                            claimAck.AddError(0, restrictionDetail.ErrorCode.Value);
                        break;
                    case CDAnetMessage.Version2.ReversalResponse reversalResponse:
                        if (restrictionDetail.ErrorCode.HasValue)
                            reversalResponse.AddError(restrictionDetail.ErrorCode.Value);
                        break;
                    case CDAnetMessage.Version2.PredeterminationAck predeterminationAck:
                        if (restrictionDetail.ErrorCode.HasValue)
                            predeterminationAck.AddError(0, restrictionDetail.ErrorCode.Value);
                        break;
                    case CDAnetMessage.Version2.OutstandingTransactionsAck outstandingTransactionsAck:
                        if (restrictionDetail.ErrorCode.HasValue)
                            outstandingTransactionsAck.AddError(restrictionDetail.ErrorCode.Value);
                        break;
                    default:
                        // An unmatched type returns the response string unchanged instead of
                        // serializing it again.
                        return response;
                }
            }
            else
            {
                switch (responseCDAnetMessage)
                {
                    case CDAnetMessage.Version4.ClaimAck claimAck:
                        if (restrictionDetail.ErrorCode.HasValue)
                            claimAck.AddError(0, restrictionDetail.ErrorCode.Value);
                        // Display messages are added one at a time in list order. A null or empty
                        // list adds none.
                        if (restrictionDetail.DisplayMessage != null && restrictionDetail.DisplayMessage.Any())
                        {
                            foreach (var restrictedMessage in restrictionDetail.DisplayMessage)
                            {
                                claimAck.AddDisplayMessage(restrictedMessage);
                            }
                        }
                        break;
                    case CDAnetMessage.Version4.ReversalResponse reversalResponse:
                        if (restrictionDetail.ErrorCode.HasValue)
                            reversalResponse.AddError(restrictionDetail.ErrorCode.Value);
                        if (restrictionDetail.DisplayMessage != null && restrictionDetail.DisplayMessage.Any())
                        {
                            foreach (var restrictedMessage in restrictionDetail.DisplayMessage)
                            {
                                reversalResponse.AddDisplayMessage(restrictedMessage);
                            }
                        }
                        break;
                    case CDAnetMessage.Version4.PredeterminationAck predeterminationAck:
                        if (restrictionDetail.ErrorCode.HasValue)
                            predeterminationAck.AddError(0, restrictionDetail.ErrorCode.Value);
                        if (restrictionDetail.DisplayMessage != null && restrictionDetail.DisplayMessage.Any())
                        {
                            foreach (var restrictedMessage in restrictionDetail.DisplayMessage)
                            {
                                predeterminationAck.AddDisplayMessage(restrictedMessage);
                            }
                        }
                        break;
                    case CDAnetMessage.Version4.OutstandingTransactionsAck outstandingTransactionsAck:
                        if (restrictionDetail.ErrorCode.HasValue)
                            outstandingTransactionsAck.AddError(restrictionDetail.ErrorCode.Value);
                        break;
                    case CDAnetMessage.Version4.EligibilityResponse eligibilityResponse:
                        if (restrictionDetail.ErrorCode.HasValue)
                            eligibilityResponse.AddError(restrictionDetail.ErrorCode.Value);

                        if (restrictionDetail.DisplayMessage != null && restrictionDetail.DisplayMessage.Any())
                        {
                            foreach (var restrictedMessage in restrictionDetail.DisplayMessage)
                            {
                                eligibilityResponse.AddDisplayMessage(restrictedMessage);
                            }
                        }
                        break;
                    case CDAnetMessage.Version4.AttachmentResponse attachmentResponse:
                        if (restrictionDetail.ErrorCode.HasValue)
                            attachmentResponse.AddError(restrictionDetail.ErrorCode.Value);
                        if (restrictionDetail.DisplayMessage != null && restrictionDetail.DisplayMessage.Any())
                        {
                            foreach (var restrictedMessage in restrictionDetail.DisplayMessage)
                            {
                                attachmentResponse.AddDisplayMessage(restrictedMessage);
                            }
                        }
                        break;
                    default:
                        return response;
                }
            }

            // Matched types are always serialized again, even when nothing was added, for example
            // a version 2 message whose rule has display messages but no error code.
            response = responseCDAnetMessage.ToString();
            return response;
        }

        /// <summary>
        /// Makes the disposition message exactly 75 characters long. "Denied" (6 characters) gets
        /// 69 spaces added, an 80-character message keeps its first 75, and one of exactly 75 is
        /// returned as is.
        /// </summary>
        private string FormatDispositionMessage(string dispositionMessage)
        {
            //Restriction Disposition message MUST have length of 75 char
            if (dispositionMessage.Length < 75)
            {
                return dispositionMessage.PadRight(75, ' ');
            }
            return dispositionMessage.Length <= 75 ? dispositionMessage : dispositionMessage.Substring(0, 75);
        }

        #endregion
    }
}
