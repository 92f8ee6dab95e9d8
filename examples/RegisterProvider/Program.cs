/*
 * Registers a provider's digital ID from the command line: it loads the ICD configuration from the
 * given INI path, builds a logger and a Java certificate store from settings in it, and passes the
 * access code with a new CertificateRequestGenerator to GetNewQuariVio, whose true or false result
 * becomes exit code 0 or 1.
 */
using System;
using System.IO;
using ALLALIX.Core.Certificate;
using QuariVio.Common;
using QuariVio.CSRGenerator;
using ZENLELIX.Common.Logging;

namespace RegisterProvider
{
    /// <summary>
    /// Registers a provider's digital ID with an access code:
    /// RegisterProvider &lt;path of ICD.ini&gt; &lt;access code&gt;
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // Any argument count other than two prints the usage line and exits with 2, which
            // keeps it apart from 1 for a failed registration.
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: RegisterProvider <path of ICD.ini> <access code>");
                return 2;
            }

            ICDConfigurationManager.Init(Path.GetFullPath(args[0]));
            var logger = new Logger("ICD", ICDConfigurationManager.GetValueFromSection("ICD", "ClaimsFolder"), enableDebug: true);

            // The Java certificate store, as CertificateManager makes it off Windows.
            var storeConfiguration = new StoreConfiguration
            {
                KeyStoreFilePath = ICDConfigurationManager.GetValueFromSection("Authentication", "KeyStoreFilePath"),
                Password = ICDConfigurationManager.GetValueFromSection("Authentication", "JavaKeyStorePassword")
            };
            var certificateStore = StoreFactory.GetCertificateStore(StoreType.Java, storeConfiguration, logger, 0);

            // Guid.Parse throws on a missing or malformed InstallationID before registration
            // starts, and a null issuer setting falls back to the literal name.
            var getNewQuariVio = new GetNewQuariVio(
                Guid.Parse(ICDConfigurationManager.GetValueFromSection("ICD", "InstallationID")),
                ICDConfigurationManager.GetValueFromSection("QuariVio", "QuariVioWebServiceUrl"),
                ICDConfigurationManager.GetValueFromSection("QuariVio", "ProviderCertIssuedBy") ?? "CanDentAssocCA",
                logger, certificateStore);

            var registered = getNewQuariVio.HandleGetNewQuariVio(args[1], new CertificateRequestGenerator(), "ICD");
            Console.WriteLine(registered ? "Provider digital ID registered." : "Registration failed: see the ICD log in ClaimsFolder.");
            return registered ? 0 : 1;
        }
    }
}
