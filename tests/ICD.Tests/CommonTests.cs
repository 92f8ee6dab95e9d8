/*
 * Tests three shared helpers: CertificateHelper reading a certificate's subject,
 * ICDConfigurationManager loading and reloading an ini file, and Logger writing its file and
 * reporting recent entries. ICDConfigurationManager is static, so its InvalidIniFile flag outlives
 * the test and is reset in a finally block. The logger test also checks, through the process's
 * open file descriptors, that a second logger for the same folder leaves only one handle on the
 * log file.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using QuariVio.Common;
using Xunit;
using ZENLELIX.Common;
using ZENLELIX.Common.Logging;

namespace ICD.Tests
{
    public class CommonTests
    {
        [Fact]
        public void SubjectParsingYieldsProviderAndOfficeNumbers()
        {
            var ca = TestCertificates.CreateCa("CanDentAssocCA");
            // The provider and office numbers are carried under TestCertificates.ProviderOid and
            // OfficeOid. GetCertificateDetails is expected to return those OIDs as PartyIssuer and
            // SiteIssuer.
            var cert = TestCertificates.CreateProvider(ca, "123456", "0001", DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(10));

            var detail = CertificateHelper.GetCertificateDetails(cert);

            Assert.Equal("Dr 123456", detail.Name);
            Assert.Equal("123456", detail.ProviderNumber);
            Assert.Equal("0001", detail.OfficeNumber);
            Assert.Equal(TestCertificates.ProviderOid, detail.PartyIssuer);
            Assert.Equal(TestCertificates.OfficeOid, detail.SiteIssuer);
            // Signature is the certificate's thumbprint, not a signature value.
            Assert.Equal(cert.Thumbprint, detail.Signature);

            // 1.3.6.1.5.5.7.3.1 is the server-authentication extended key usage. This certificate
            // carries no provider or office values, so both come back null rather than throwing.
            var server = TestCertificates.Create(ca, "CN=localhost", "1.3.6.1.5.5.7.3.1", DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(10));
            var serverDetail = CertificateHelper.GetCertificateDetails(server);
            Assert.Null(serverDetail.ProviderNumber);
            Assert.Null(serverDetail.OfficeNumber);
        }

        [Fact]
        public void ConfigurationManagerReadsIniAndFlagsAFileThatDoesNotParse()
        {
            var folder = TestCertificates.NewFolder();
            var ini = Path.Combine(folder, "ICD.ini");
            // The [Networks] section has two keys, and GetArray returns their values in file
            // order.
            File.WriteAllText(ini, "[ICD]\nClaimsFolder=/tmp/claims\n[Networks]\nA=/net/a\nB=/net/b\n");
            try
            {
                ICDConfigurationManager.Init(ini);

                Assert.False(ICDConfigurationManager.InvalidIniFile);
                Assert.Equal("/tmp/claims", ICDConfigurationManager.GetValueFromSection("ICD", "ClaimsFolder"));
                // A key that is missing from a section that does exist gives null.
                Assert.Null(ICDConfigurationManager.GetValueFromSection("ICD", "Missing"));
                Assert.Equal(new[] { "/net/a", "/net/b" }, ICDConfigurationManager.GetArray("Networks").ToArray());

                // "[ICD" with no closing bracket cannot be parsed. Reload returns false, sets the
                // flag and keeps the parser's exception.
                File.WriteAllText(ini, "[ICD\nbroken");
                Assert.False(ICDConfigurationManager.ReloadICDConfigurations());
                Assert.True(ICDConfigurationManager.InvalidIniFile);
                Assert.NotNull(ICDConfigurationManager.ParserException);
            }
            finally
            {
                // Only the static flag is reset, so later tests that read configuration do not see
                // the failed state.
                ICDConfigurationManager.InvalidIniFile = false;
            }
        }

        [Fact]
        public void LoggerWritesItsFileAndGivesTheLastEntriesNewestFirst()
        {
            var folder = TestCertificates.NewFolder();
            var logger = new Logger("ICD", folder);

            logger.Info("first entry");
            logger.Warn("second entry");

            var text = IcdEnvironment.ReadShared(Path.Combine(folder, "ICD_Log.log"));
            // The level is padded to five characters and followed by " - ": "INFO" and "WARN" each
            // get one pad space.
            Assert.Contains("INFO  - first entry", text);
            Assert.Contains("WARN  - second entry", text);
            // LastLines is a JSON array of entries with Message and Level, newest first. The
            // warning is therefore at index 0.
            var entries = JArray.Parse(logger.LastLines);
            Assert.Equal("second entry", (string)entries[0]["Message"]);
            Assert.Equal("WARN", (string)entries[0]["Level"]);
            Assert.Equal("first entry", (string)entries[1]["Message"]);

            // A logger made again for the same folder, as a reloaded ICD.ini does, writes the file
            // and the first one's file is closed.
            var log = Path.Combine(folder, "ICD_Log.log");
            new Logger("ICD", folder).Info("entry of the second logger");
            Assert.Contains("entry of the second logger", IcdEnvironment.ReadShared(log));
            // Each entry under /proc/self/fd is a link to a file this process has open. Exactly
            // one link to the log means the first logger closed its handle when the second was
            // made. This check runs only on Linux.
            Assert.Single(Directory.GetFiles("/proc/self/fd"), fd => new FileInfo(fd).LinkTarget == log);
        }
    }
}
