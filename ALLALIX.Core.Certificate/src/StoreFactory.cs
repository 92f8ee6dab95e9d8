/*
 * Chooses the certificate store implementation for a StoreType, passing on the configuration
 * fields each one needs.
 */
using ZENLELIX.Common.Logging;

namespace ALLALIX.Core.Certificate
{
    public static class StoreFactory
    {
        public static BaseCertificateStore GetCertificateStore(StoreType type, StoreConfiguration configuration, Logger logger, int certificateReloadDelay)
        {
            switch (type)
            {
                case StoreType.Java:
                    // A reload delay below 1 is replaced by 60 for the Java store and by 5 for the
                    // Windows store.
                    return new JavaCertificateStore(configuration.KeyStoreFilePath, configuration.Password, logger, certificateReloadDelay < 1 ? 60 : certificateReloadDelay);
                case StoreType.Windows:
                    return new WindowsCertificateStore(configuration.StoreName, configuration.StoreLocation, logger, certificateReloadDelay < 1 ? 5 : certificateReloadDelay);
            }

            // Any type not handled above yields null, so callers must check the result.
            return null;
        }
    }
}
