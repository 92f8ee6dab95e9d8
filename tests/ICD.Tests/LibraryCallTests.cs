/*
 * Calls library entry points that the program itself does not reach: the certificate store backed
 * by .NET's X509Store, parsing an ebXML SOAP envelope back into claim details, the non-Windows
 * permission check, FileActions.CopyFile under a changed ini value, and INIConfigurationSetup.
 * Tests that need configuration go through IcdEnvironment.Current, which first reloads the
 * process's static configuration from the shared ICD.ini.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using ALLALIX.Core.Certificate;
using ALLALIX.Core.ICD;
using ALLALIX.Core.ICD.Diagnostic;
using Xunit;
using ZENLELIX.Common;

namespace ICD.Tests
{
    /// <summary>
    /// The libraries' calls that the program does not make.
    /// </summary>
    public class LibraryCallTests
    {
        /// <summary>
        /// The CA goes into the user's Root store only for the length of the test, and the finally
        /// block removes it even when an assertion fails.
        /// </summary>
        [Fact]
        public void TheWindowsCertificateStoreRunsOnDotNetsOwnStore()
        {
            // An issuer of its own, so that no TLS chain of the other tests can end at it.
            var ca = TestCertificates.CreateCa("WindowsStoreTestCA");
            var certificate = TestCertificates.CreateProvider(ca, "777777", "0007", DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            // The user's stores, which Windows always has, are made here by a first certificate.
            using (var my = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                my.Open(OpenFlags.ReadWrite);
                my.Add(new X509Certificate2(ca.RawData));
                my.Remove(ca);
            }
            var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadWrite);
            try
            {
                root.Add(new X509Certificate2(ca.RawData));
                var store = new WindowsCertificateStore("My", StoreLocation.CurrentUser, ZENLELIXLoggerManager.Logger, 0);
                // Adding the certificate makes it findable by provider, office and issuer, with
                // its private key.
                store.AddCertificate(certificate);

                var found = store.GetLatestProviderCertificate("777777", "0007", new List<string> { "WindowsStoreTestCA" });
                Assert.Equal(certificate.Thumbprint, found?.Thumbprint);
                Assert.True(found.HasPrivateKey);

                // After deletion the same query returns null, so deleting also removes the
                // certificate from the provider index.
                store.DeleteCertificate(certificate);
                Assert.Null(store.GetLatestProviderCertificate("777777", "0007", new List<string> { "WindowsStoreTestCA" }));
            }
            finally
            {
                root.Remove(ca);
                root.Dispose();
            }
        }

        /// <summary>
        /// Wraps a version 4 claim in the envelope the ICD sends, then parses it back; 610620 and
        /// 000101 come from the claim text in Claims.V4, and provider and office come from
        /// IcdEnvironment.
        /// </summary>
        [Fact]
        public void ClaimDetailReadsTheEnvelopeTheIcdSends()
        {
            var icd = IcdEnvironment.Current;
            var transaction = new TransactionDetail(Claims.V4, icd.InstallationId, null);
            // The URL is only written into the envelope; nothing is sent.
            var envelope = new EbXmlHelper(icd.InstallationId, null).WrapRequestInSoap(transaction, "https://127.0.0.1/INS");

            var detail = ClaimDetail.GetClaimDetail(envelope);

            Assert.Equal(transaction.MessageId.ToString(), detail.MessageId);
            Assert.Equal("CDANET04", detail.CdanetFormat);
            Assert.Equal(Claims.V4, detail.Payload);
            Assert.Equal("610620", detail.CarrierBin);
            Assert.Equal(IcdEnvironment.Provider, detail.ProviderId);
            Assert.Equal(IcdEnvironment.Office, detail.OfficeId);
            Assert.Equal("000101", detail.OfficeSequenceNumber);

            // The older envelope carries markup in the payload as text.
            Assert.Equal("A<B&C", SOAPFormat.BuildPayload("A<B&C", "A04").GetElementsByTagName("ccd:Value")[0].InnerText.Trim());
        }

        [Fact]
        public void PermissionValidationAndIniConfigurationSetupWorkAsWritten()
        {
            var folder = TestCertificates.NewFolder();
            // Checked while the folder is still writable, before its mode is narrowed below.
            Assert.True(new ValidateNonWindowsPermission().IsAccessAvailable(folder));
            var icd = IcdEnvironment.Current;
            File.WriteAllText(Path.Combine(folder, "a"), "a");
            File.WriteAllText(Path.Combine(folder, "b"), "b");
            // With a single attempt, a copy that is refused fails at once; the finally block
            // writes 5 back because every test in the process shares the ini.
            icd.SetIni("MaxFileActionAttempts", "1");
            try
            {
                // Without overwrite, copying onto an existing file returns false and leaves b as
                // it was; with overwrite, b is replaced by a's text.
                Assert.False(FileActions.CopyFile(Path.Combine(folder, "a"), Path.Combine(folder, "b"), false));
                Assert.Equal("b", File.ReadAllText(Path.Combine(folder, "b")));
                Assert.True(FileActions.CopyFile(Path.Combine(folder, "a"), Path.Combine(folder, "b"), true));
                Assert.Equal("a", File.ReadAllText(Path.Combine(folder, "b")));
            }
            finally
            {
                icd.SetIni("MaxFileActionAttempts", "5");
            }

            // The owner keeps read and execute but loses write, so the check must now report no
            // access.
            File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            Assert.False(new ValidateNonWindowsPermission().IsAccessAvailable(folder));

            // The values come back in key order: InputFileName gives claim from the ini loaded
            // above, and an unknown key gives an empty string.
            var setup = new INIConfigurationSetup("ICD", new List<string> { "InputFileName", "Missing" });
            Assert.Equal(new List<string> { "claim", "" }, setup.ConfigurationValues);
        }
    }
}
