/*
 * Loads certificates from a configured store once, in the static constructor, and answers lookups
 * against it by thumbprint, by issuer list, or by provider and office number. Store location,
 * name, keystore path and password come from the Authentication config section. The platform picks
 * either a Windows store or a Java keystore, each with its own default reload interval.
 * ValidateUserPermission walks the loaded provider certificates and logs how many usable digital
 * IDs exist, then checks folder permissions.
 */
using CDAnetMessage;
using ZENLELIX.Common;
using QuariVio.Common;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using System;
using ALLALIX.Core.Certificate;

namespace ALLALIX.Core.ICD
{
    public class CertificateUtils
    {
        /// <summary>
        /// Runs once, before the first use of any static member, so every lookup below sees the
        /// store built here; if it throws, the type stays unusable for the rest of the process.
        /// </summary>
        static CertificateUtils()
        {
            InitializeCertificateStore();
        }

        private static BaseCertificateStore _certificateStore;

        private static void InitializeCertificateStore()
        {
            // A missing key falls back to CurrentUser. Any other value, blank included, selects
            // LocalMachine after logging an error. The match ignores case, so "CURRENTUSER" still
            // picks CurrentUser.
            var certLocationValue = ICDConfigurationManager.GetValueFromSection("Authentication", "CertLocation") ?? "CurrentUser";
            StoreLocation storeLocation;
            if (!string.IsNullOrWhiteSpace(certLocationValue) && certLocationValue.ToLower().Equals("currentuser"))
                storeLocation = StoreLocation.CurrentUser;
            else
            {
                ZENLELIXLoggerManager.Logger.Error("Certificate location value invalid or not found in config. Checking LocalMachine location.");
                storeLocation = StoreLocation.LocalMachine;
            }
            var storeConfig = new StoreConfiguration
            {
                KeyStoreFilePath = ICDConfigurationManager.GetValueFromSection("Authentication", "KeyStoreFilePath"),
                Password = ICDConfigurationManager.GetValueFromSection("Authentication", "JavaKeyStorePassword") ?? "KEYSTORE_PASSWORD_PLACEHOLDER",
                StoreLocation = storeLocation,
                StoreName = ICDConfigurationManager.GetValueFromSection("Authentication", "CertStore") ?? "My"
            };

            // Both platforms read the same CertificateReloadDelay key; only the default differs, 5
            // on Windows and 60 elsewhere.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var windowsCertificateReloadInterval = ICDConfigurationManager.GetValueOrDefault("ICD", "CertificateReloadDelay", 5);
                _certificateStore = StoreFactory.GetCertificateStore(StoreType.Windows, storeConfig, ZENLELIXLoggerManager.Logger, windowsCertificateReloadInterval);
            }
            else
            {
                var keyStoreCertificateReloadInterval = ICDConfigurationManager.GetValueOrDefault("ICD", "CertificateReloadDelay", 60);
                _certificateStore = StoreFactory.GetCertificateStore(StoreType.Java, storeConfig, ZENLELIXLoggerManager.Logger, keyStoreCertificateReloadInterval);
            }
        }

        /// <summary>
        /// Returns null without a lookup when no store was built.
        /// </summary>
        public static X509Certificate2 GetServerCertificateByThumbprint(string thumbprint)
        {
            return _certificateStore?.GetServerCertificateByThumbprint(thumbprint);
        }
        public static X509Certificate2 GetCertificate(List<string> certIssuerList)
        {
            return _certificateStore?.GetFirstProviderCert(certIssuerList);
        }

        public static X509Certificate2 GetCertificate(List<string> certIssuerList, string providerId, string officeId)
        {
            return _certificateStore.GetLatestProviderCertificate(providerId, officeId, certIssuerList);
        }

        public static void ValidateUserPermission() 
        {
            // Counts only certificates that pass every check below: an issuer match, a validity
            // window that includes now, provider and office numbers, and an accessible private
            // key.
            int numberOfQuariViosFound = 0;
            if (_certificateStore != null) 
            {
                var issuersFromConfig = (ICDConfigurationManager.GetValueFromSection("Authentication", "ProviderCertIssuedBy") ?? "CanDentAssocCA").Split(',').ToList();
                foreach (var cert in _certificateStore.ProviderCertificates)
                {
                    // Drops the first three characters of the issuer name and compares the rest
                    // case-insensitively to each trimmed configured name. An issuer of
                    // "CN=CanDentAssocCA" matches the default, but one with further name parts
                    // after it does not.
                    if (issuersFromConfig.Any(c => c.Trim().ToLower().Equals(cert.Issuer.Substring(3).ToLower()))
                        && cert.NotBefore < DateTime.Now && cert.NotAfter > DateTime.Now)
                    {
                        var certDetail = CertificateHelper.GetCertificateDetails(cert);
                        if (certDetail.ProviderNumber != null && certDetail.OfficeNumber != null)
                        {
                            var message = certDetail.ProviderNumber + "-" + certDetail.OfficeNumber;
                            if (cert.HasPrivateKey)
                            {
                                numberOfQuariViosFound++;
                                ZENLELIXLoggerManager.Logger.Info($"A valid CDA QuariVio was found for {message}");
                            }
                            else
                                ZENLELIXLoggerManager.Logger.Warn($"An invalid CDA QuariVio was found for {message}. Cannot access the private key.");
                        }
                    }
                }
            }

            // A zero count, including when no store exists, logs code 3010, the code
            // GetErrorMessage maps to missing digital IDs; the folder check below runs either way.
            if (numberOfQuariViosFound == 0)
                ZENLELIXLoggerManager.Logger.Error("No CDA Digital IDs found. Error code - 3010");
            else
                ZENLELIXLoggerManager.Logger.Info($"The ICD has access to {numberOfQuariViosFound} CDA Digital IDs");

            FileActions.ValidateNCPLFolderPermissions();
        }
    }
}
