/*
 * Tests how provider and server certificates get into a Java keystore and leave it, run against a
 * ServicesHost started on free local ports. xUnit builds a new instance of this class for each
 * test, so every test gets its own folder, keystore, services host, logger and installation id,
 * and Dispose stops that host afterwards. Each test drives one client (GetNewQuariVio,
 * GetCertificate or CheckIn) against the host's HTTP url. It then checks the outcome two ways:
 * through the JavaCertificateStore, and through a keytool listing of the same keystore file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using ALLALIX.Core.Certificate;
using ICDServices;
using QuariVio.Common;
using QuariVio.CSRGenerator;
using Xunit;
using ZENLELIX.Common.Logging;

namespace ICD.Tests
{
    public class CertificateLifecycleTests : IDisposable
    {
        private const string Password = "changeit";
        /// <summary>
        /// A new folder for each test instance. It holds the host's data under "services", the
        /// keystore and the log, so tests never share a keystore.
        /// </summary>
        private readonly string folder = TestCertificates.NewFolder();
        private readonly ServicesHost services;
        private readonly string url;
        private readonly string keystore;
        private readonly Logger logger;
        private readonly JavaCertificateStore store;
        private readonly Guid installationId = Guid.NewGuid();

        public CertificateLifecycleTests()
        {
            // Only the HTTP port is kept, because the url is built from it. The network and CCDWS
            // ports just need to be free and distinct.
            var port = TestCertificates.FreePort();
            services = new ServicesHost(new ServiceSettings { DataFolder = Path.Combine(folder, "services"), HttpPort = port, NetworkPort = TestCertificates.FreePort(), CCDWSPort = TestCertificates.FreePort() });
            // The host has to be running before any client call, since every client in these tests
            // posts to this url.
            services.Start();
            url = "http://127.0.0.1:" + port;
            keystore = Path.Combine(folder, "icd.jks");
            logger = new Logger("ICD", folder, enableDebug: true);
            store = new JavaCertificateStore(keystore, Password, logger, 0);
        }

        /// <summary>
        /// Stops the host that this test's constructor started. xUnit calls this after each test
        /// because the class implements IDisposable.
        /// </summary>
        public void Dispose() => services.Dispose();

        /// <summary>
        /// keytool prints each entry as "alias, date, type". The tests therefore look for an alias
        /// followed by ", ", which matches the whole alias and not a prefix of it.
        /// </summary>
        private string Listing() => JavaCertificateStoreTests.Keytool($"-list -keystore \"{keystore}\" -storepass {Password}");

        /// <summary>
        /// Looks only for certificates issued under CanDentAssocCA. It returns null when the store
        /// holds no such certificate for this provider and office pair.
        /// </summary>
        private X509Certificate2 Provider(string provider, string office) =>
            store.GetLatestProviderCertificate(provider, office, new List<string> { "CanDentAssocCA" });

        [Fact]
        public void RegistrationWithAnAccessCodeInstallsTheProviderCertificateAndItsChain()
        {
            var getNewQuariVio = new GetNewQuariVio(installationId, url, "CanDentAssocCA", logger, store);

            // The access code "123456-0001" is the provider number and the office number joined by
            // a dash. The lookup below asks for provider "123456" and office "0001".
            Assert.True(getNewQuariVio.HandleGetNewQuariVio("123456-0001", new CertificateRequestGenerator(), "ICD"));

            var certificate = Provider("123456", "0001");
            Assert.NotNull(certificate);
            Assert.True(certificate.HasPrivateKey);
            var listing = Listing();
            // The aliases cdaca and cdarootca show that the issuing chain was installed along with
            // the provider certificate.
            Assert.Contains("cdaca, ", listing);
            Assert.Contains("cdarootca, ", listing);
            Assert.Contains("123456-0001, ", listing);
        }

        [Fact]
        public void RenewalReplacesACertificateThatExpiresWithinThePreRenewalDays()
        {
            // The last argument, 30, is the pre-renewal window in days. Setting the host to issue
            // 10-day certificates makes the first certificate fall inside that window (10 < 30).
            var getNewQuariVio = new GetNewQuariVio(installationId, url, "CanDentAssocCA", logger, store, 30);
            services.Settings.CertificateValidityDays = 10;
            Assert.True(getNewQuariVio.HandleGetNewQuariVio("123456-0001", new CertificateRequestGenerator(), "ICD"));
            var first = Provider("123456", "0001");
            // Checks that the 10-day validity really applied. Otherwise the renewal step below
            // would have nothing to renew.
            Assert.True(first.NotAfter < DateTime.Now.AddDays(11));

            services.Settings.CertificateValidityDays = 365;
            // This overload takes no access code, so it acts on the provider certificate already
            // in the store. With validity now 365 days, the new certificate must differ in
            // thumbprint and run past 300 days.
            Assert.True(getNewQuariVio.HandleGetNewQuariVio(new CertificateRequestGenerator(), "ICD"));

            var renewed = Provider("123456", "0001");
            Assert.NotEqual(first.Thumbprint, renewed.Thumbprint);
            Assert.True(renewed.NotAfter > DateTime.Now.AddDays(300));
            Assert.True(renewed.HasPrivateKey);
        }

        [Fact]
        public void ServerCertificatesAreInstalledWhenMissingOnlyWhenAsked()
        {
            var getCertificate = new GetCertificate(url, logger, store, "localhost", "CanDentAssocCA", "ccdws.local", 30);

            // The false flag means a certificate missing from the store is not fetched, so the
            // CCDWS lookup stays null.
            getCertificate.CheckForRenewal("CCDWS", false);
            Assert.Null(getCertificate.GetLatestCertificateFromStore("CCDWS"));

            getCertificate.CheckForRenewal("ICD", true);
            var certificate = getCertificate.GetLatestCertificateFromStore("ICD");
            Assert.NotNull(certificate);
            Assert.True(certificate.HasPrivateKey);
            Assert.Equal("CN=localhost", certificate.Subject);
            Assert.Equal("CN=CanDentAssocCA", certificate.Issuer);

            // A second call with the flag set finds the certificate just installed. The thumbprint
            // check proves it was not replaced.
            getCertificate.CheckForRenewal("ICD", true);
            Assert.Equal(certificate.Thumbprint, getCertificate.GetLatestCertificateFromStore("ICD").Thumbprint);
        }

        [Fact]
        public void ExpiredProviderCertificatesAreRemovedAndTheRestCheckedIn()
        {
            // This authority is made locally, not by the host. Provider 111111 expired a day ago;
            // 222222 runs another 30 days.
            var ca = TestCertificates.CreateCa("CanDentAssocCA");
            store.AddCertificate(TestCertificates.CreateProvider(ca, "111111", "0001", DateTimeOffset.UtcNow.AddDays(-30), DateTimeOffset.UtcNow.AddDays(-1)));
            store.AddCertificate(TestCertificates.CreateProvider(ca, "222222", "0002", DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)));
            var checkIn = new CheckIn(installationId, url, "CanDentAssocCA", logger, store);

            // Removal runs before check-in, so the check-in reports only what is left. That is why
            // 111111 appears in neither the keystore nor the host's log.
            checkIn.HandleExpiredCertificatesRemoval();
            checkIn.HandleCheckIn();

            var listing = Listing();
            Assert.DoesNotContain("111111-0001", listing);
            Assert.Contains("222222-0002", listing);
            // The host writes each check-in it receives to checkins.log in its data folder. The
            // test reads what was actually sent.
            var received = File.ReadAllText(Path.Combine(folder, "services", "checkins.log"));
            Assert.Contains(installationId.ToString(), received);
            Assert.Contains("\"ProviderNumber\":\"222222\"", received);
            Assert.DoesNotContain("111111", received);
        }

        [Fact]
        public void WithTheServiceUnreachableNothingIsInstalledAndNothingThrows()
        {
            // A newly freed port with no listener, so every connection is refused.
            var unreachable = "http://127.0.0.1:" + TestCertificates.FreePort();
            var getCertificate = new GetCertificate(unreachable, logger, store, "localhost", "CanDentAssocCA", "ccdws.local", 30);

            // Only the registration call returns a result. The renewal and check-in calls must
            // return without throwing, because the test has no try block and any exception would
            // fail it.
            Assert.False(new GetNewQuariVio(installationId, unreachable, "CanDentAssocCA", logger, store).HandleGetNewQuariVio("123456-0001", new CertificateRequestGenerator(), "ICD"));
            getCertificate.CheckForRenewal("ICD", true);
            new CheckIn(installationId, unreachable, "CanDentAssocCA", logger, store).HandleCheckIn();

            // The keystore must be left untouched: no provider certificate, no server certificate,
            // and no chain alias.
            Assert.Empty(store.ProviderCertificates);
            Assert.Null(getCertificate.GetLatestCertificateFromStore("ICD"));
            Assert.DoesNotContain("cdaca", Listing());
        }
    }
}
