/*
 * Tests claim processing end to end: ClaimProcessor.ProcessInput, de-identification, restriction
 * lists, ITS payload sending and queueing, carrier list and error code downloads, RLI token
 * submission, network timeouts and CCDWS trust. Every test shares IcdEnvironment.Current, which
 * provides the claims folder, the services' data files, the ini values and Settings.Failing (a set
 * of service names that are made to fail). Any test that changes one of these restores it in a
 * finally block, so the next test starts from the defaults. Sends happen in the background, so
 * results are awaited with IcdEnvironment.Eventually. The test then reads what the services kept
 * in their logs through icd.Kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using ALLALIX.Core.ICD;
using ALLALIX.Core.ICD.ITS;
using ICDServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ICD.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// One environment shared by all tests. Changes to its files or settings must be undone, or
        /// they leak into later tests.
        /// </summary>
        private readonly IcdEnvironment icd = IcdEnvironment.Current;

        private string QueueFolder => Path.Combine(icd.ClaimsFolder, "Queue");

        /// <summary>
        /// Queued files are named after the numeric value of their QueuedFileType followed by "_".
        /// A Queue folder that does not exist yet gives an empty list instead of an exception from
        /// GetFiles.
        /// </summary>
        private string[] Queued(QueuedFileType type) =>
            Directory.Exists(QueueFolder) ? Directory.GetFiles(QueueFolder, $"{(int)type}_*.json") : new string[0];

        /// <summary>
        /// Network stays null unless a test names one. The ITS tests pass "INS".
        /// </summary>
        private TransactionDetail Transaction(ClaimProcessor processor, string payload, string network = null) =>
            new TransactionDetail(payload, icd.InstallationId, processor.ITSHelper) { Network = network };

        /// <summary>
        /// Convert.ToHexString gives uppercase hex, so the SequenceNumberHash comparison requires
        /// the ITS payload to carry uppercase hex too.
        /// </summary>
        private static string Sha256(string text) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

        /// <summary>
        /// Polls the ITS log for the newest line naming this transaction. DateParseHandling.None
        /// keeps Timestamp as the text that was sent instead of turning it into a DateTime, so the
        /// regex check and the later rewrite work on the original string.
        /// </summary>
        private JObject KeptPayload(string transactionId)
        {
            string line = null;
            Assert.True(IcdEnvironment.Eventually(() => (line = icd.Kept("its-payloads.log").LastOrDefault(l => l.Contains(transactionId))) != null));
            return JsonConvert.DeserializeObject<JObject>(line, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        [Fact]
        public void DeIdentificationBlanksIdentifyingFieldsAndKeepsTheLayout()
        {
            // No ITS helper is needed here. Only the claim text is rewritten.
            var transaction = new TransactionDetail(Claims.V4, icd.InstallationId, null);

            var claim = TransactionDeIdentification.DeIdentifyClaim(transaction, out var exception);

            Assert.Null(exception);
            // The length stays the same because each identifying field is overwritten within its
            // own width: C02 with 12 X characters, C06 with 25, D05 with 30. Dates become fixed
            // dates rather than blanks.
            Assert.Equal(Claims.V4.Length, claim.Length);
            var message = CDAnetMessage.CDAnetMessage.GetCDAnetMessageFromPayload(claim);
            Assert.IsNotType<CDAnetMessage.InvalidTransaction>(message);
            // Re-parsing the output proves the rewritten text is still a valid version 04 claim.
            Assert.Equal(1, message.ProvidersSequenceNumber);
            Assert.Equal(new string('X', 12), message.GetProperty("C02"));
            Assert.Equal(new string('X', 25), message.GetProperty("C06"));
            Assert.Equal(new string('X', 30), message.GetProperty("D05"));
            Assert.Equal(new DateTime(1960, 1, 1), message.GetProperty("C05"));
            Assert.Equal(new DateTime(1960, 1, 1), message.GetProperty("D01"));
            Assert.Equal(new DateTime(1999, 1, 1), message.GetProperty("F09:3"));
            Assert.Equal("H1H0H0   ", message.GetProperty("D09"));
            // The provider and the amounts stay.
            Assert.Equal(IcdEnvironment.Provider, message.B01);
            // The amount fields F12 keep their decimal values, so the result can still be used for
            // analytics.
            Assert.Equal(new List<object> { 27.5m, 87.25m, 107.6m }, message.GetProperty("F12"));
            // The header values were taken before the message was rewritten.
            Assert.Equal("000101", transaction.OfficeSequenceNumber);
        }

        [Fact]
        public async System.Threading.Tasks.Task ProcessInputAnswersUnknownCarrierMissingEndpointsAndMissingCertificate()
        {
            using (var processor = new ClaimProcessor(icd.InstallationId))
            {
                // Each call checks one failure path. Carrier 999999 is unknown (3003). 610555 has
                // no endpoints (3001). Provider ZZZZZZZZZ at the known carrier 610620 has no
                // certificate (3006).
                Assert.Equal("3003", (await processor.ProcessInput(Transaction(processor, Claims.V4For("999999")))).StatusCode);
                Assert.Equal("3001", (await processor.ProcessInput(Transaction(processor, Claims.V4For("610555")))).StatusCode);
                var withoutCertificate = await processor.ProcessInput(Transaction(processor, Claims.V4For("610620", "ZZZZZZZZZ")));
                Assert.Equal("3006", withoutCertificate.StatusCode);
                // The 3006 reply still echoes the claim's office sequence number.
                Assert.Equal("000101", withoutCertificate.SequenceNumber);
            }
        }

        /// <summary>
        /// Writes the restriction list to the services' data, then runs one claim through a
        /// ClaimProcessor built after the write. The finally block puts back an empty list even if
        /// processing throws. Result blocks until the reply is ready.
        /// </summary>
        private WebStatus Process(string restrictions, string payload)
        {
            File.WriteAllText(icd.ServiceData("restrictions.json"), "{ \"Restrictions\": [ " + restrictions + " ] }");
            try
            {
                using (var processor = new ClaimProcessor(icd.InstallationId))
                    return processor.ProcessInput(Transaction(processor, payload)).Result;
            }
            finally
            {
                File.WriteAllText(icd.ServiceData("restrictions.json"), "{ \"Restrictions\": [] }");
            }
        }

        /// <summary>
        /// codes and values are inserted into the JSON as written, so callers pass them already
        /// quoted and separated by commas. Every restriction carries error code 123 and the same
        /// two messages.
        /// </summary>
        private static string Restriction(string type, string codes, string values) =>
            $"{{ \"Type\": \"{type}\", \"FieldCodes\": [ {codes} ], \"FieldValues\": [ {values} ], \"ErrorCode\": 123, " +
            "\"DispositionMessage\": \"Claim refused by the restriction list\", \"DisplayMessage\": [ \"Call the carrier\" ] }";

        [Fact]
        public void RestrictionListsTurnAClaimIntoARejection()
        {
            // The whitelist allows only carrier 999999, and the claim's A05 is 610620, so it is
            // refused. The refusal comes back as status "0" with a claim acknowledgement whose G05
            // is "R", not as an error status.
            var whitelisted = Process(Restriction("Whitelist", "\"A05\"", "\"999999\""), Claims.V4);
            Assert.True(whitelisted.RestrictionFailed);
            Assert.Equal("0", whitelisted.StatusCode);
            var ack = Assert.IsType<CDAnetMessage.Version4.ClaimAck>(CDAnetMessage.CDAnetMessage.GetCDAnetMessageFromPayload(whitelisted.PayloadResponse));
            Assert.Equal("R", ack.GetProperty("G05"));
            Assert.StartsWith("Claim refused by the restriction list", (string)ack.GetProperty("G07"));
            // The ":1" suffix picks the first occurrence of a repeating field: the first error
            // code and the first display line.
            Assert.Equal(123, ack.GetProperty("G08:1"));
            Assert.StartsWith("Call the carrier", (string)ack.GetProperty("G32:1"));
            // MessageLength in the built acknowledgement must match the real length of its text.
            Assert.Equal(ack.ToString().Length, ack.MessageLength);
            Assert.Equal("000101", ack.GetProperty("A02"));

            var blacklisted = Process(Restriction("Blacklist", "\"B01\"", $"\"{IcdEnvironment.Provider}\""), Claims.V2());
            var v2Ack = Assert.IsType<CDAnetMessage.Version2.ClaimAck>(CDAnetMessage.CDAnetMessage.GetCDAnetMessageFromPayload(blacklisted.PayloadResponse));
            // Version 02 acknowledgements hold G08 as a list, and here it has one entry, 123.
            Assert.Equal(new List<object> { 123 }, v2Ack.GetProperty("G08"));
            Assert.Equal(IcdEnvironment.Provider, v2Ack.B01);

            // A multi-field blacklist matches only when B01 and B02 both match. With provider
            // ZZZZZZZZZ, the office alone is not enough.
            var multiField = Restriction("MultiFieldBlacklist", "\"B01\", \"B02\"", $"\"{IcdEnvironment.Provider}\", \"{IcdEnvironment.Office}\"");
            Assert.True(Process(multiField, Claims.V4).RestrictionFailed);
            Assert.False(Process(multiField, Claims.V4For("610620", "ZZZZZZZZZ")).RestrictionFailed);

            // A field the claim leaves blank holds no blacklisted value.
            Assert.False(Process(Restriction("Blacklist", "\"C10\"", "\"Jean\""), Claims.V2()).RestrictionFailed);

            // CCDWS claims are checked against B01 blacklists only.
            Assert.False(Process(Restriction("Blacklist", "\"A05\"", "\"610099\""), Claims.V4For("610099")).RestrictionFailed);
            // The same B01 blacklist that is checked for CCDWS still refuses the claim.
            Assert.True(Process(Restriction("Blacklist", "\"B01\"", $"\"{IcdEnvironment.Provider}\""), Claims.V4For("610099")).RestrictionFailed);
        }

        [Fact]
        public void ItsReceivesTheDeIdentifiedPayloadWithHashesMetadataAndAnalyticsId()
        {
            // Rules are tried in order. The first needs C01 PLAN999, which this claim does not
            // have. The second matches on carrier 610620 and PLAN012, so AnalyticsID is PLAN-12
            // and not the default OTHER.
            File.WriteAllText(icd.ServiceData("itsmappings.json"), "{ \"Mappings\": [ { \"Name\": \"PlanId\", \"DefaultMappedValue\": \"OTHER\", \"Rules\": [ " +
                "{ \"MappedValue\": \"WRONG\", \"Condition\": [ { \"FieldCode\": \"A05\", \"ExpectedValue\": \"610620\" }, { \"FieldCode\": \"C01\", \"ExpectedValue\": \"PLAN999\" } ] }, " +
                "{ \"MappedValue\": \"PLAN-12\", \"Condition\": [ { \"FieldCode\": \"A05\", \"ExpectedValue\": \"610620\" }, { \"FieldCode\": \"C01\", \"ExpectedValue\": \"PLAN012\" } ] } ] } ] }");
            try
            {
                using (var processor = new ClaimProcessor(icd.InstallationId))
                {
                    var transaction = Transaction(processor, Claims.V4, "INS");
                    // SendPayload returns before delivery, so the kept log is polled.
                    processor.ITSHelper.SendPayload(transaction);

                    var kept = KeptPayload(transaction.TransactionId);
                    Assert.Equal(icd.InstallationId, (string)kept["Metadata"]["InstallationID"]);
                    Assert.False(string.IsNullOrWhiteSpace((string)kept["Metadata"]["OS"]));
                    var payload = kept["Payload"];
                    Assert.Equal("INS", (string)payload["Network"]);
                    Assert.Equal("610620", (string)payload["Carrier"]);
                    Assert.Equal("TS1", (string)payload["VendorCode"]);
                    Assert.Equal("04", (string)payload["Version"]);
                    Assert.Equal("01", (string)payload["Type"]);
                    Assert.Equal(IcdEnvironment.Provider, (string)payload["ProviderID"]);
                    // Expected hash: SHA-256 of the office sequence number followed by the
                    // installation id, for example "000101" plus the id string.
                    Assert.Equal(Sha256("000101" + icd.InstallationId), (string)payload["SequenceNumberHash"]);
                    Assert.Null((string)payload["TransactionReferenceHash"]);
                    Assert.Equal("PLAN-12", (string)payload["AnalyticsID"]);
                    // The timestamp is UTC to the second with a trailing Z.
                    Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ$", (string)payload["Timestamp"]);
                    var claim = (string)payload["Claim"];
                    // The claim in the payload has been de-identified: same length, and without
                    // the patient surname or the identifying code found in the original claim.
                    Assert.Equal(Claims.V4.Length, claim.Length);
                    Assert.DoesNotContain("Roux", claim);
                    Assert.DoesNotContain("AB123C4G", claim);
                }
            }
            finally
            {
                File.WriteAllText(icd.ServiceData("itsmappings.json"), "{ \"Mappings\": [] }");
            }
        }

        [Fact]
        public void AFailedItsSendIsQueuedSentLaterAndDroppedAfterItsExpiry()
        {
            using (var processor = new ClaimProcessor(icd.InstallationId))
            {
                // With "ITS" in Failing, the services fail ITS requests, so the send falls back to
                // the Claim queue.
                icd.Settings.Failing.Add("ITS");
                try
                {
                    var transaction = Transaction(processor, Claims.V4, "INS");
                    processor.ITSHelper.SendPayload(transaction);
                    Assert.True(IcdEnvironment.Eventually(() => Queued(QueuedFileType.Claim).Any(f => File.ReadAllText(f).Contains(transaction.TransactionId))));
                    // The queued file is found by its content, because its name does not carry the
                    // transaction id.
                    var queued = Queued(QueuedFileType.Claim).Single(f => File.ReadAllText(f).Contains(transaction.TransactionId));

                    // Still failing: kept for a later try.
                    processor.ITSHelper.ProcessQueuedMessages();
                    // This waits a fixed time instead of polling, because the check is that
                    // nothing happens: the file must still be there after the retry.
                    System.Threading.Thread.Sleep(1000);
                    Assert.True(File.Exists(queued));

                    icd.Settings.Failing.Remove("ITS");
                    processor.ITSHelper.ProcessQueuedMessages();
                    Assert.True(IcdEnvironment.Eventually(() => !File.Exists(queued)));
                    // Once the failure is cleared, the retry delivers the payload and deletes the
                    // file.
                    KeptPayload(transaction.TransactionId);

                    // Past ClaimQueueExpiry and still failing: dropped.
                    icd.Settings.Failing.Add("ITS");
                    var expired = KeptPayload(transaction.TransactionId);
                    // Backdating the timestamp by 30 days and renaming the transaction id turns
                    // the kept payload into a queue entry that is past expiry and easy to spot.
                    expired["Payload"]["Timestamp"] = DateTime.UtcNow.AddDays(-30).ToString("yyyy-MM-ddTHH:mm:ssZ");
                    expired["Payload"]["TransactionId"] = "expired-" + transaction.TransactionId;
                    new ITSFileManager().WriteToQueue(expired.ToString(), QueuedFileType.Claim);
                    var expiredFile = Queued(QueuedFileType.Claim).Single(f => File.ReadAllText(f).Contains("expired-"));
                    processor.ITSHelper.ProcessQueuedMessages();
                    // With ITS still failing, the expired entry is deleted without ever being
                    // delivered, which is why the log holds no "expired-" line.
                    Assert.True(IcdEnvironment.Eventually(() => !File.Exists(expiredFile)));
                    Assert.DoesNotContain(icd.Kept("its-payloads.log"), l => l.Contains("expired-"));
                }
                finally
                {
                    icd.Settings.Failing.Remove("ITS");
                }
            }
        }

        [Fact]
        public void ACarrierListHashFromItsThatDiffersDownloadsTheList()
        {
            var ncpl = icd.ServiceData("ncpl.json");
            var original = File.ReadAllText(ncpl);
            try
            {
                using (var processor = new ClaimProcessor(icd.InstallationId))
                {
                    // Changing the services' copy of the carrier list changes its hash. ITS
                    // reports that hash back, and the mismatch makes the processor download the
                    // list.
                    File.WriteAllText(ncpl, original.Replace("NOEP", "NOEP2"));
                    processor.ITSHelper.SendPayload(Transaction(processor, Claims.V4, "INS"));

                    Assert.True(IcdEnvironment.Eventually(() => processor.NCPLReader.GetNCPLContent().Contains("NOEP2")));
                    // After the download, the local hash matches the services' hash, ignoring the
                    // case of the hex.
                    Assert.Equal(icd.Services.Hash("ncpl.json"), processor.NCPLReader.JsonHash, ignoreCase: true);
                    Assert.Equal("NOEP2", processor.NCPLReader.NCPLFileDetail.carriers.Single(c => c.bin == "610555").network[0].network_folder);

                    // A local list with no hash yet is replaced too.
                    processor.NCPLReader.JsonHash = null;
                    processor.ITSHelper.SendPayload(Transaction(processor, Claims.V4, "INS"));
                    Assert.True(IcdEnvironment.Eventually(() => processor.NCPLReader.JsonHash != null));

                    // When the hashes already match, no download follows. The request count is
                    // taken first. KeptPayload waits until the send has finished, and the short
                    // sleep gives any stray download time to show up.
                    var requests = icd.Kept("ncpl-requests.log").Length;
                    var again = Transaction(processor, Claims.V4, "INS");
                    processor.ITSHelper.SendPayload(again);
                    KeptPayload(again.TransactionId);
                    System.Threading.Thread.Sleep(500);
                    Assert.Equal(requests, icd.Kept("ncpl-requests.log").Length);
                }
            }
            finally
            {
                File.WriteAllText(ncpl, original);
            }
        }

        [Fact]
        public void RliTokensAreSubmittedForAClaimAndQueuedWhenRliFails()
        {
            using (var processor = new ClaimProcessor(icd.InstallationId))
            {
                var transaction = Transaction(processor, Claims.V4);
                // ProcessInput submits RLI tokens as well as sending the claim, and the tokens
                // reach the log asynchronously.
                processor.ProcessInput(transaction).Wait();
                string kept = null;
                Assert.True(IcdEnvironment.Eventually(() => (kept = icd.Kept("rli-tokens.log").FirstOrDefault(l => l.Contains(transaction.TransactionId))) != null));
                var tokens = JObject.Parse(kept);
                // Each token must be 64 lowercase hex characters, and the kept line must not
                // contain the patient surname.
                Assert.Matches("^[0-9a-f]{64}$", (string)tokens["PrimaryToken"]);
                Assert.Matches("^[0-9a-f]{64}$", (string)tokens["SubscriberIdToken"]);
                Assert.Matches("^[0-9a-f]{64}$", (string)tokens["SubscriberAddressToken"]);
                Assert.DoesNotContain("Roux", kept);

                // The debug log names the transaction, not its tokens.
                icd.SetIni("EnableDebugLogs", "true");
                // The logger is rebuilt so that it reads the changed EnableDebugLogs value. The
                // finally block rebuilds it again after restoring the value.
                ZENLELIXLoggerManager.ReInitializeLog();
                try
                {
                    var logged = Transaction(processor, Claims.V4);
                    processor.ProcessInput(logged).Wait();
                    string token = null;
                    // Before the line appears, "{}" parses to an object with no PrimaryToken,
                    // which gives null and keeps Eventually polling.
                    Assert.True(IcdEnvironment.Eventually(() => (token = (string)JObject.Parse(icd.Kept("rli-tokens.log").FirstOrDefault(l => l.Contains(logged.TransactionId)) ?? "{}")["PrimaryToken"]) != null));
                    var log = icd.Log();
                    Assert.DoesNotContain(token, log);
                    Assert.Contains("Sending tokens for Transaction Id: " + logged.TransactionId, log);
                }
                finally
                {
                    icd.SetIni("EnableDebugLogs", "false");
                    ZENLELIXLoggerManager.ReInitializeLog();
                }

                // With RLI failing, the tokens go to the RLIDetail queue. The finally block
                // deletes every such file so no later test sends them.
                icd.Settings.Failing.Add("RLI");
                try
                {
                    var failing = Transaction(processor, Claims.V4);
                    processor.ProcessInput(failing).Wait();
                    Assert.True(IcdEnvironment.Eventually(() => Queued(QueuedFileType.RLIDetail).Any(f => File.ReadAllText(f).Contains(failing.TransactionId))));
                }
                finally
                {
                    icd.Settings.Failing.Remove("RLI");
                    foreach (var file in Queued(QueuedFileType.RLIDetail))
                        File.Delete(file);
                }
            }
        }

        [Fact]
        public void TheItsRetryTimerRunsForAProcessorBuiltAfterAnotherWasDisposed()
        {
            new ClaimProcessor(icd.InstallationId).Dispose();
            using (new ClaimProcessor(icd.InstallationId))
            {
                // ITSQueueTimer is a private static field, read through reflection. Disposing one
                // processor must not leave that shared timer stopped for the next processor.
                var timer = (System.Timers.Timer)typeof(ClaimProcessor).GetField("ITSQueueTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Assert.True(timer.Enabled);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task ANetworkThatDoesNotAnswerInTimeGivesTheTimeoutStatus()
        {
            // Takes the connection and never answers.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port. The listener accepts connections but never
            // reads or replies.
            silent.Start();
            var timeout = icd.Ini("NetworkEndpointTimeout");
            try
            {
                // The old value is kept and put back in the finally block, so other tests keep the
                // normal timeout.
                icd.SetIni("NetworkEndpointTimeout", "1");
                var transaction = new TransactionDetail(Claims.V4, icd.InstallationId, null);
                // 1042 is the status expected for a network that gives no answer in time.
                var status = await ClaimSender.SendClaimToNetwork(transaction, "<request/>", $"https://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/INS");
                Assert.Equal("1042", status.StatusCode);
            }
            finally
            {
                icd.SetIni("NetworkEndpointTimeout", timeout);
                silent.Stop();
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task TheCcdwsApiIsTrustedOnlyUnderTheKeystoresRoot()
        {
            // Another authority's server certificate with the configured name.
            var folder = TestCertificates.NewFolder();
            // A second host with its own data folder has its own authority. Its CCDWS server
            // certificate therefore does not chain to the root in the installation's keystore.
            var other = new ServiceSettings { DataFolder = Path.Combine(folder, "services"), HttpPort = TestCertificates.FreePort(), NetworkPort = TestCertificates.FreePort(), CCDWSPort = TestCertificates.FreePort() };
            var url = icd.Ini("CCDWSAPIUrl");
            using (var services = new ServicesHost(other))
            {
                services.Start();
                var transaction = new TransactionDetail(Claims.V4For("610099"), icd.InstallationId, null) { Network = "CCD1" };
                try
                {
                    icd.SetIni("CCDWSAPIUrl", $"https://127.0.0.1:{other.CCDWSPort}/api/ccdws");
                    // The CCDWS call to that host fails with 3011. Once the configured url is
                    // restored, the same claim succeeds with "0".
                    Assert.Equal("3011", (await new CCDWSHelper().SendClaimToCCDWSAPI(transaction)).StatusCode);
                }
                finally
                {
                    icd.SetIni("CCDWSAPIUrl", url);
                }
                Assert.Equal("0", (await new CCDWSHelper().SendClaimToCCDWSAPI(transaction)).StatusCode);
            }
        }

        [Fact]
        public void ErrorCodeDetailsAreDownloadedAtStartAndReplacedOnANewHash()
        {
            var details = icd.ServiceData("errorcodedetails.json");
            var original = File.ReadAllText(details);
            try
            {
                using (var processor = new ClaimProcessor(icd.InstallationId))
                {
                    // The constructor has already downloaded the details, because the local hash
                    // equals the services' hash.
                    Assert.Equal(icd.Services.Hash("errorcodedetails.json"), processor.ErrorCodeDetailsReader.JsonHash, ignoreCase: true);
                    Assert.Contains(processor.ErrorCodeDetailsReader.ErrorCodeDetails, d => d.Code == "3002");

                    // The new file holds one entry, so the Single check below shows that the
                    // download replaced the list instead of merging into it. errorSource is read
                    // into the ErrorSource enum.
                    File.WriteAllText(details, "[ { \"errorSource\": \"CCDWS\", \"Code\": \"9999\", \"Message\": { \"en\": \"New code\", \"fr\": \"Nouveau code\" } } ]");
                    processor.ITSHelper.SendPayload(Transaction(processor, Claims.V4, "INS"));

                    Assert.True(IcdEnvironment.Eventually(() => processor.ErrorCodeDetailsReader.ErrorCodeDetails.Any(d => d.Code == "9999")));
                    Assert.Contains("9999", processor.ErrorCodeDetailsReader.GetErrorCodeDetailsContent());
                    Assert.Equal(ErrorSource.CCDWS, processor.ErrorCodeDetailsReader.ErrorCodeDetails.Single().Source);

                    // Details with no hash yet are replaced too.
                    processor.ErrorCodeDetailsReader.JsonHash = null;
                    processor.ITSHelper.SendPayload(Transaction(processor, Claims.V4, "INS"));
                    Assert.True(IcdEnvironment.Eventually(() => processor.ErrorCodeDetailsReader.JsonHash != null));
                }
            }
            finally
            {
                File.WriteAllText(details, original);
            }
        }
    }
}
