/*
 * Starts one ICDInstance inside the test process, shared by all tests through a Lazy, and drives
 * it the way its clients do: HTTPS calls to its web API on the Port from ICD.ini, claim files
 * dropped into the claims folder, files in the CCDWS network folder, and edits to ICD.ini. Results
 * are read from replies, output files, the ICD log and the data files the stub services keep.
 * Tests that change ICD.ini wait through SetIni until the watchers restart, and put the old value
 * back in finally, because the instance and its configuration last for the whole run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using ALLALIX.Core.ICD;
using ALLALIX.ICD.MACOS;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ICD.Tests
{
    /// <summary>
    /// The program's jobs through an ICDInstance started in this process, as Program starts it.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Lazy, so the instance is built and started once per process, after
        /// IcdEnvironment.Current has written and loaded ICD.ini.
        /// </summary>
        private static readonly Lazy<ICDInstance> Started = new Lazy<ICDInstance>(() =>
        {
            var instance = new ICDInstance(IcdEnvironment.Current.InstallationId);
            instance.StartICD(new string[0]);
            return instance;
        });

        private readonly IcdEnvironment icd = IcdEnvironment.Current;
        private readonly HttpClient client;

        public ProgramTests()
        {
            // Reading Value starts the ICD before any test sends its first request.
            Assert.NotNull(Started.Value);
            // Accepts every server certificate, so the client can connect to the local HTTPS port
            // whatever certificate the ICD presents.
            client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => true })
            {
                BaseAddress = new Uri("https://127.0.0.1:" + icd.Ini("Port"))
            };
        }

        /// <summary>
        /// Posts the payload as JSON to /ICD/SendPayload, blocking on Result, and returns the HTTP
        /// status along with the statusCode and response fields of the JSON reply.
        /// </summary>
        private (HttpStatusCode status, string code, string reply) Send(string payload)
        {
            var body = new JObject { ["Payload"] = payload }.ToString();
            using (var response = client.PostAsync("/ICD/SendPayload", new StringContent(body, Encoding.UTF8, "application/json")).Result)
            {
                var answer = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                return (response.StatusCode, (string)answer["statusCode"], (string)answer["response"]);
            }
        }

        private string Claim(string name) => Path.Combine(icd.ClaimsFolder, name);

        /// <summary>
        /// Split yields one more piece than there are occurrences; only the difference before and
        /// after a change is used, so the extra one does not matter.
        /// </summary>
        private int Restarts() => icd.Log().Split("Network file watchers restarted.").Length;

        /// <summary>
        /// Changes ICD.ini and waits until the ICD has restarted its watchers for it.
        /// </summary>
        private void SetIni(string key, string value)
        {
            // Counted before the change, so that only a restart after it ends the wait, which
            // lasts up to 30 seconds.
            var restarts = Restarts();
            icd.SetIni(key, value);
            Assert.True(IcdEnvironment.Eventually(() => Restarts() > restarts, 30000));
        }

        [Fact]
        public void TheWebApiAnswersHiAndTheCarrierList()
        {
            Assert.Equal("ICD Kestrel WebHost is listening, echo x", client.GetStringAsync("/ICD/Hi?id=x").Result);
            // GetNCPL answers with the content of the file that NCPLFilePath names.
            Assert.Equal(File.ReadAllText(icd.Ini("NCPLFilePath")), client.GetStringAsync("/ICD/GetNCPL").Result);
        }

        [Fact]
        public void SendPayloadAnswersTheNetworksReplyOrAnInvalidPayload()
        {
            // A version 4 claim for carrier 610620 goes to the INS network and comes back with
            // code 0 and a version 4 ack that echoes 000101 in A02.
            var (status, code, reply) = Send(Claims.V4);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("0", code);
            var ack = Assert.IsType<CDAnetMessage.Version4.ClaimAck>(CDAnetMessage.CDAnetMessage.GetCDAnetMessageFromPayload(reply));
            Assert.Equal("000101", ack.GetProperty("A02"));
            Assert.Equal(222.35m, ack.GetProperty("G04"));

            var v2 = Send(Claims.V2());
            Assert.Equal(HttpStatusCode.OK, v2.status);
            Assert.IsType<CDAnetMessage.Version2.ClaimAck>(CDAnetMessage.CDAnetMessage.GetCDAnetMessageFromPayload(v2.reply));

            // A header with no transaction body is rejected with 400 and code 3002, and the stub's
            // exception log receives an entry with that code and a Log field.
            var invalid = Send("QA0499      000101not a transaction");
            Assert.Equal(HttpStatusCode.BadRequest, invalid.status);
            Assert.Equal("3002", invalid.code);
            Assert.True(IcdEnvironment.Eventually(() => icd.Kept("its-exceptions.log").Any(l => l.Contains("\"ErrorCode\":\"3002\"") && l.Contains("\"Log\":"))));
        }

        [Fact]
        public void ClaimFilesAreAnsweredInTheOutputFileAndABlankOneIsLeftAlone()
        {
            // claim.101 is written in code page 850, the encoding FileActions reads claims with;
            // claim.102 is empty; claim.103 has a header but no valid transaction.
            File.WriteAllText(Claim("claim.101"), Claims.V4, FileActions.Encoding850);
            File.WriteAllText(Claim("claim.102"), "");
            File.WriteAllText(Claim("claim.103"), "QA0401      000777 not a transaction");
            try
            {
                // A response counts only once it has content, not merely once the file exists.
                bool Answered(string name) => File.Exists(Claim(name)) && File.ReadAllText(Claim(name)).Length > 0;
                Assert.True(IcdEnvironment.Eventually(() => Answered("response.101") && Answered("response.103"), 30000));
                var answer = File.ReadAllText(Claim("response.101"), FileActions.Encoding850).Split(',');
                // The output starts with the claim number, code 0 and the number again, followed
                // by the reply; any commas inside the reply are joined back before it is parsed.
                Assert.Equal(new[] { "101", "0", "101" }, answer.Take(3));
                Assert.IsType<CDAnetMessage.Version4.ClaimAck>(CDAnetMessage.CDAnetMessage.GetCDAnetMessageFromPayload(string.Join(",", answer.Skip(3))));
                // The invalid claim is answered with its office sequence 000777, code 3002, its
                // number and an empty reply.
                Assert.Equal("000777,3002,103,", File.ReadAllText(Claim("response.103")));
                // The answered claim file is removed, while the blank one stays and gets no
                // response file.
                Assert.False(File.Exists(Claim("claim.101")));
                Assert.True(File.Exists(Claim("claim.102")));
                Assert.False(File.Exists(Claim("response.102")));
            }
            finally
            {
                // Deletes every file ending in .10 plus one character, so later runs find none of
                // these claims or responses.
                foreach (var file in Directory.GetFiles(icd.ClaimsFolder, "*.10?"))
                    File.Delete(file);
            }
        }

        [Fact]
        public void AClaimFileThatFailsIsReportedAndTheIcdKeepsRunning()
        {
            var timeout = icd.Ini("CCDWSTimeout");
            try
            {
                // An unparseable timeout, together with a claim for the CCDWS carrier 610099,
                // makes handling of claim.104 fail.
                SetIni("CCDWSTimeout", "never");
                File.WriteAllText(Claim("claim.104"), Claims.V4For("610099"), FileActions.Encoding850);

                Assert.True(IcdEnvironment.Eventually(() => icd.Log().Contains("Exception occurred processing file: claim.104"), 30000));
                Assert.True(IcdEnvironment.Eventually(() => icd.Kept("its-exceptions.log").Any(l => l.Contains("ProcessInputFile") && l.Contains("claim.104"))));
                // The web API still answers after the failed claim, so the failure did not stop
                // the ICD.
                Assert.Equal("ICD Kestrel WebHost is listening, echo y", client.GetStringAsync("/ICD/Hi?id=y").Result);
            }
            finally
            {
                SetIni("CCDWSTimeout", timeout);
                // The CCDWS folder is emptied as well, in case the claim left a request file
                // there.
                foreach (var file in Directory.GetFiles(icd.ClaimsFolder, "*.104").Concat(Directory.GetFiles(icd.Settings.CCDWSFolders[0])))
                    File.Delete(file);
            }
        }

        [Fact]
        public void TheFirstEndpointThatAnswersWinsAndHttpErrorsMapToStatusCodes()
        {
            var endpoints = icd.Ini("Endpoints");
            try
            {
                // Puts a copy of each endpoint first with /INS turned into /DOWN, so the first
                // attempt fails and the original endpoint answers.
                SetIni("Endpoints", endpoints.Replace("/INS", "/DOWN") + "," + endpoints);
                Assert.Equal("0", Send(Claims.V4).code);

                // With the stub's network service marked as failing, every endpoint fails, which
                // maps to 503 and code 1026.
                icd.Settings.Failing.Add("Network");
                var (status, code, _) = Send(Claims.V4);
                Assert.Equal(HttpStatusCode.ServiceUnavailable, status);
                Assert.Equal("1026", code);
            }
            finally
            {
                icd.Settings.Failing.Remove("Network");
                SetIni("Endpoints", endpoints);
            }
        }

        [Fact]
        public void CcdwsTransactionsGoThroughTheNetworkFolderOrTheApiAndTimeOut()
        {
            // 610099 is the carrier that ncpl.json maps to CCD1, the CCDWS network folder.
            var ccdwsClaim = Claims.V4For("610099");
            var (status, code, reply) = Send(ccdwsClaim);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("610099", CDAnetMessage.CDAnetMessage.GetCDAnetMessageFromPayload(reply).GetProperty("A05"));
            // The line count in the stub's CCDWS log after the folder route, so the line added by
            // the API route can be seen.
            var folderAnswers = icd.Kept("ccdws-transactions.log").Length;

            try
            {
                SetIni("UseCCDWSAPI", "true");
                Assert.Equal("0", Send(ccdwsClaim).code);
                // The API route adds exactly one line to the stub's log.
                Assert.Equal(folderAnswers + 1, icd.Kept("ccdws-transactions.log").Length);

                SetIni("UseCCDWSAPI", "false");
                // Back on the folder route, with the stub's CCDWS responder failing, the request
                // waits out CCDWSTimeout (3000 ms from IniText) and ends with 503 and code 3011.
                icd.Settings.Failing.Add("CCDWS");
                var timedOut = Send(ccdwsClaim);
                Assert.Equal(HttpStatusCode.ServiceUnavailable, timedOut.status);
                Assert.Equal("3011", timedOut.code);
            }
            finally
            {
                icd.Settings.Failing.Remove("CCDWS");
                SetIni("UseCCDWSAPI", "false");
                foreach (var file in Directory.GetFiles(icd.Settings.CCDWSFolders[0]))
                    File.Delete(file);
            }
        }

        [Fact]
        public void AnOutputFileNoRequestWaitsForIsCopiedIntoTheClaimsFolder()
        {
            // An output file that shows up in the network folder with no request waiting for it is
            // copied unchanged into the claims folder.
            File.WriteAllText(Path.Combine(icd.Settings.CCDWSFolders[0], "response.555"), "555,0,555,UNSOLICITED");
            try
            {
                Assert.True(IcdEnvironment.Eventually(() => File.Exists(Claim("response.555"))));
                Assert.Equal("555,0,555,UNSOLICITED", File.ReadAllText(Claim("response.555")));
            }
            finally
            {
                File.Delete(Claim("response.555"));
            }
        }

        [Fact]
        public void AnIniChangeReloadsTheConfigurationRestartsTheWatchersAndPurgesOldLogs()
        {
            // The dates sit in the file names, but only old gets a creation time 30 days back;
            // recent keeps today's, and only old is expected to be purged.
            var old = Claim("ICD_Log.20200101.log.log");
            var recent = Claim("ICD_Log.29990101.log.log");
            File.WriteAllText(old, "old");
            File.WriteAllText(recent, "recent");
            File.SetCreationTime(old, DateTime.Today.AddDays(-30));
            try
            {
                // Any change to a key triggers the reload and purge; RLITimeout is set back to
                // 60000 in finally.
                SetIni("RLITimeout", "60001");

                Assert.Contains("Ini file changed.", icd.Log());
                Assert.Contains("Input watcher restarted.", icd.Log());
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(recent));
            }
            finally
            {
                File.Delete(recent);
                SetIni("RLITimeout", "60000");
            }
        }
    }
}
