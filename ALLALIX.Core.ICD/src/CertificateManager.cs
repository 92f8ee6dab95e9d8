/*
 * Keeps this installation's certificates current through the CheckIn, GetNewQuariVio and
 * GetCertificate helpers. The constructor builds all three from configuration, an installation id
 * and one certificate store. Start runs CheckForRenewal once straight away and then from a timer
 * every 24 hours, and Stop ends the timer. CheckForRenewal runs its steps in a fixed order:
 * expired-certificate removal, the GetNewQuariVio request, check-in, then renewal checks for ICD
 * and CCDWS. The helpers, timer and install flag are static, so all instances share them and a
 * second constructor call replaces them.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using QuariVio.Common;
using ALLALIX.Core.Certificate;
using System.Security.Cryptography.X509Certificates;
using System.Timers;
using QuariVio.CSRGenerator;

namespace ALLALIX.Core.ICD
{
    public class CertificateManager
    {
        public static System.Timers.Timer QuariVioTimer;
        private static CheckIn _checkIn;
        private static GetNewQuariVio _getNewQuariVio;
        public static GetCertificate GetCertificate;
        /// <summary>
        /// Set by Start and read on every CheckForRenewal, including the timed ones.
        /// </summary>
        public static bool InstallIcdAndCcdwsCertsIfDoesNotExist;

        /// <summary>
        /// Throws when QuariVioWebServiceUrl or a valid installation id is missing. A missing
        /// ProviderCertIssuedBy only logs a warning and falls back to a built-in issuer name. Only
        /// null counts as missing for these two settings, so an empty value passes through.
        /// </summary>
        public CertificateManager()
        {
            var installationId = GetInstallationId();
            var quariVioWebServiceUrl = ICDConfigurationManager.GetValueFromSection("QuariVio", "QuariVioWebServiceUrl");
            var providerCertIssuedBy = ICDConfigurationManager.GetValueFromSection("QuariVio", "ProviderCertIssuedBy");

            if (providerCertIssuedBy == null)
            {
                ZENLELIXLoggerManager.Logger.Warn("Missing configuration value ProviderCertIssuedBy from [QuariVio] section, defaulting to CanDentAssocCA");
                providerCertIssuedBy = "CanDentAssocCA";
            }

            if(quariVioWebServiceUrl == null)
            {
                var msg = "Missing configuration value QuariVioWebServiceUrl from [QuariVio] section";
                ZENLELIXLoggerManager.Logger.Error(msg);
                throw new Exception(msg);
            }

            var certificateStore = GetCertificateStore();
            _checkIn = new CheckIn(installationId, quariVioWebServiceUrl, providerCertIssuedBy, ZENLELIXLoggerManager.Logger, certificateStore);

            // The same pre-renewal window, 30 days unless configured, is given to both
            // GetNewQuariVio and GetCertificate.
            var certificatePreRenewalDays = ICDConfigurationManager.GetValueOrDefault("QuariVio", "CertificatePreRenewalDays", 30);
            _getNewQuariVio = new GetNewQuariVio(installationId, quariVioWebServiceUrl, providerCertIssuedBy, ZENLELIXLoggerManager.Logger, certificateStore, certificatePreRenewalDays);

            var getCertificateCertIssuedTo = ICDConfigurationManager.GetValueFromSection("WebInterface", "CertificateIssuedTo");
            var getCertificateCertIssuedBy = ICDConfigurationManager.GetValueFromSection("WebInterface", "CertificateIssuedBy");
            // This is the same setting CCDWSHelper compares against the CCDWS server certificate's
            // simple name.
            var ccdwsApiCert = ICDConfigurationManager.GetValueFromSection("ICD", "CCDWSAPICertificate");
            GetCertificate = new GetCertificate(quariVioWebServiceUrl, ZENLELIXLoggerManager.Logger, certificateStore,
                getCertificateCertIssuedTo, getCertificateCertIssuedBy, ccdwsApiCert, certificatePreRenewalDays);            
        }

        /// <summary>
        /// On Windows the id comes from the InstallationId value under HKLM\SOFTWARE\ICD in the
        /// 64-bit registry view. It falls back to the InstallationID setting when the key or value
        /// is missing or blank; on other platforms only the setting is used. Guid.Parse throws on a
        /// null or malformed id on either path.
        /// </summary>
        private Guid GetInstallationId()
        {
            Guid installationId = Guid.Empty;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                    using (var registrykey = baseKey.OpenSubKey(@"SOFTWARE\ICD"))
                    {
                        var registryInstallationIdAsString = registrykey?.GetValue("InstallationId")?.ToString();
                        var installationIdAsString = string.IsNullOrWhiteSpace(registryInstallationIdAsString) ? ICDConfigurationManager.GetValueFromSection("ICD", "InstallationID") : registryInstallationIdAsString;
                        installationId = Guid.Parse(installationIdAsString);
                    }
                }
                catch (Exception e)
                {
                    // As on the other platforms, no manager is built without a valid id.
                    ZENLELIXLoggerManager.Logger.Error($"Error while retrieving InstallationId. Message: {e.Message}", e);
                    throw;
                }
            }
            else
            {
                installationId = Guid.Parse(ICDConfigurationManager.GetValueFromSection("ICD", "InstallationID"));
            }

            return installationId;
        }

        public BaseCertificateStore GetCertificateStore()
        {
            BaseCertificateStore certificateStore = null;
            var certificateLocationString = ICDConfigurationManager.GetValueFromSection("Authentication", "CertLocation") ?? "CurrentUser";

            StoreLocation certificateLocation;
            // CurrentUser is chosen when CertLocation is absent or says currentuser in any casing.
            // Any other value, including LocalMachine, takes the else branch, which logs an error
            // and uses LocalMachine.
            if (!string.IsNullOrWhiteSpace(certificateLocationString) && certificateLocationString.ToLower().Equals("currentuser"))
            {
                certificateLocation = StoreLocation.CurrentUser;
            }
            else
            {
                ZENLELIXLoggerManager.Logger.Error("Certificate location value invalid or not found in config. Checking LocalMachine location");
                certificateLocation = StoreLocation.LocalMachine;
            }

            // StoreName falls back to My, the personal certificate store; the keystore path is
            // passed on as configured.
            var storeConfiguration = new StoreConfiguration
            {
                KeyStoreFilePath = ICDConfigurationManager.GetValueFromSection("Authentication", "KeyStoreFilePath"),
                Password = ICDConfigurationManager.GetValueFromSection("Authentication", "JavaKeyStorePassword") ?? "<JAVA_KEYSTORE_PASSWORD>",
                StoreLocation = certificateLocation,
                StoreName = ICDConfigurationManager.GetValueFromSection("Authentication", "CertStore") ?? "My"
            };

            // Windows uses the system certificate store type. Every other platform uses the Java
            // keystore type described by KeyStoreFilePath, with a longer default reload delay.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var reloadDelay = ICDConfigurationManager.GetValueOrDefault("ICD", "CertificateReloadDelay", 5); // default to 5 seconds on Windows
                certificateStore = StoreFactory.GetCertificateStore(StoreType.Windows,
                    storeConfiguration, ZENLELIXLoggerManager.Logger, reloadDelay);
            }
            else // for linux implementation we need to pass certificate store, azure vault url for example.
            {
                var reloadDelay = ICDConfigurationManager.GetValueOrDefault("ICD", "CertificateReloadDelay", 60); // Default to a minute on Linux
                certificateStore = StoreFactory.GetCertificateStore(StoreType.Java,
                    storeConfiguration, ZENLELIXLoggerManager.Logger, reloadDelay);
            }

            return certificateStore;
        }

        /// <summary>
        /// The flag is stored before the first check so that check and every timed one use it. The
        /// first CheckForRenewal runs on the caller's thread, so an exception from it leaves Start
        /// before any timer exists.
        /// </summary>
        public void Start(bool installIfDoesNotExist)
        {
            InstallIcdAndCcdwsCertsIfDoesNotExist = installIfDoesNotExist;
            CheckForRenewal();
            // 1000 * 60 * 60 * 24 is 86,400,000 ms. The timer keeps repeating because AutoReset
            // stays at its default of true.
            QuariVioTimer = new System.Timers.Timer(1000 * 60 * 60 * 24); // Once a day
            QuariVioTimer.Elapsed += OnTimedEvent;
            QuariVioTimer.Start();
        }

        /// <summary>
        /// An exception in any step skips the steps after it and propagates to the caller, either
        /// Start or the timer callback.
        /// </summary>
        public void CheckForRenewal()
        {
            _checkIn.HandleExpiredCertificatesRemoval();
            _getNewQuariVio.HandleGetNewQuariVio(new CertificateRequestGenerator(), "ICD");
            _checkIn.HandleCheckIn();
            GetCertificate.CheckForRenewal("ICD", InstallIcdAndCcdwsCertsIfDoesNotExist);
            GetCertificate.CheckForRenewal("CCDWS", InstallIcdAndCcdwsCertsIfDoesNotExist);
        }

        /// <summary>
        /// Start can be called again afterwards, since it creates a new timer each time.
        /// </summary>
        public void Stop()
        {
            QuariVioTimer.Stop();
            QuariVioTimer.Dispose();
        }

        /// <summary>
        /// Runs on a thread-pool thread each time the timer elapses, independently of any direct
        /// call to CheckForRenewal.
        /// </summary>
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            CheckForRenewal();
        }
    }
}
