/*
 * Tests the keytool-backed certificate store against real keystore files in new temporary folders,
 * checking results both through the store's own queries and through the keytool command line via
 * Keytool. Each test builds its own keystore, CA and provider certificates from TestCertificates,
 * so no test shares a keystore with another. The last test resets a static flag by reflection,
 * because the cleanup it checks runs only for the first store of a process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ALLALIX.Core.Certificate;
using Xunit;
using ZENLELIX.Common.Logging;

namespace ICD.Tests
{
    public class JavaCertificateStoreTests
    {
        /// <summary>
        /// The same store password goes to the store and to every keytool command, so both open the
        /// same keystore.
        /// </summary>
        private const string Password = "changeit";

        /// <summary>
        /// Runs keytool, which must be on the PATH, and returns its standard output followed by its
        /// standard error, so an assertion can match text from either stream; the exit code is not
        /// looked at.
        /// </summary>
        internal static string Keytool(string args)
        {
            var info = new ProcessStartInfo("keytool", args) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using (var p = Process.Start(info))
            {
                // Both streams are read to their end before WaitForExit, so the text is complete
                // when it is returned.
                var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void ProviderCertificateIsAddedUnderItsAliasAndFoundByProviderOfficeIssuerAndThumbprint()
        {
            var folder = TestCertificates.NewFolder();
            var keystore = Path.Combine(folder, "icd.jks");
            var logger = new Logger("ICD", folder);
            var store = new JavaCertificateStore(keystore, Password, logger, 0);
            var ca = TestCertificates.CreateCa("CanDentAssocCA");
            // The first certificate became valid a day ago; the second becomes valid in five days,
            // so it is stored but not yet valid.
            var valid = TestCertificates.CreateProvider(ca, "123456", "0001", DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(100));
            var future = TestCertificates.CreateProvider(ca, "654321", "0002", DateTimeOffset.UtcNow.AddDays(5), DateTimeOffset.UtcNow.AddDays(100));

            store.AddCertificate(valid);
            store.AddCertificate(future);

            // keytool's listing starts each entry with its alias and a comma, so this shows the
            // alias is provider and office joined by a hyphen.
            Assert.Contains("123456-0001, ", Keytool($"-list -keystore \"{keystore}\" -storepass {Password}"));
            // The issuer list filters by CA name, which is why the same query with OtherCA below
            // finds nothing.
            var found = store.GetLatestProviderCertificate("123456", "0001", new List<string> { "CanDentAssocCA" });
            Assert.Equal(valid.Thumbprint, found?.Thumbprint);
            Assert.True(found.HasPrivateKey);
            Assert.Null(store.GetLatestProviderCertificate("123456", "0001", new List<string> { "OtherCA" }));
            Assert.Equal(valid.Thumbprint, store.GetServerCertificateByThumbprint(valid.Thumbprint)?.Thumbprint);
            // Present in the store, but not yet valid: left out of the provider index.
            Assert.Contains(store.Certificates, c => c.Thumbprint == future.Thumbprint);
            Assert.Null(store.GetLatestProviderCertificate("654321", "0002", new List<string> { "CanDentAssocCA" }));
            // Only the valid certificate is indexed, so the provider index holds exactly one
            // entry.
            Assert.Single(store.ProviderCertificates);
        }

        [Fact]
        public void ASignedReplyReplacesTheKeyPairListedTheSameDayAndAFailedListingKeepsTheCertificates()
        {
            var folder = TestCertificates.NewFolder();
            var keystore = Path.Combine(folder, "icd.jks");
            var store = new JavaCertificateStore(keystore, Password, new Logger("ICD", folder), 0);
            var ca = TestCertificates.CreateCa("CanDentAssocCA");
            // The CA's certificate, without its key, goes in first, so the store holds the issuer
            // of the reply imported below.
            store.ImportSignedKey("cdaca", new X509Certificate2(ca.RawData));
            store.GenerateKeyPair("renewed");
            store.ReloadAllCertificates();
            // The signing request comes back as base64; once decoded and parsed, it can be signed
            // by the test CA with SHA-256 and PKCS#1 padding.
            var request = CertificateRequest.LoadSigningRequest(Convert.FromBase64String(store.GenerateKeySigningRequest("renewed")), HashAlgorithmName.SHA256, signerSignaturePadding: RSASignaturePadding.Pkcs1);
            // Valid from a day ago to thirty days ahead, so the reply is valid now; the four bytes
            // are its serial number.
            var signed = request.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), new byte[] { 1, 2, 3, 4 });

            store.ImportSignedKey("renewed", signed);

            Assert.Contains(store.Certificates, c => c.Thumbprint == signed.Thumbprint);

            // A keystore that keytool cannot read, as while another process writes it.
            var content = File.ReadAllBytes(keystore);
            File.WriteAllText(keystore, "being written");
            // The reload throws on the unreadable file, and the assertion after the bytes are
            // restored shows that the list loaded earlier was kept.
            Assert.ThrowsAny<Exception>(() => store.ReloadAllCertificates());
            File.WriteAllBytes(keystore, content);
            Assert.Contains(store.Certificates, c => c.Thumbprint == signed.Thumbprint);
        }

        [Fact]
        public void FirstStoreOfTheProcessDeletesUnfinishedKeyPairs()
        {
            var folder = TestCertificates.NewFolder();
            var keystore = Path.Combine(folder, "icd.jks");
            // A key pair with only an organization in its name and no signed reply; the store's
            // constructor is expected to delete it.
            Keytool($"-genkeypair -dname \"O=Canadian Dental Association\" -alias unfinished -keystore \"{keystore}\" -storepass {Password} -keypass {Password} -keyalg RSA -keysize 2048 -validity 30 -noprompt");
            Keytool($"-genkeypair -dname \"CN=kept\" -alias kept -keystore \"{keystore}\" -storepass {Password} -keypass {Password} -keyalg RSA -keysize 2048 -validity 30 -noprompt");
            // Sets the static once-per-process flag back to false, so this constructor runs the
            // cleanup even after stores from other tests.
            typeof(JavaCertificateStore).GetField("privateKeysCleanedUp", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);

            new JavaCertificateStore(keystore, Password, new Logger("ICD", folder), 0);

            var listing = Keytool($"-list -keystore \"{keystore}\" -storepass {Password}");
            Assert.DoesNotContain("unfinished", listing);
            Assert.Contains("kept", listing);
        }
    }
}
