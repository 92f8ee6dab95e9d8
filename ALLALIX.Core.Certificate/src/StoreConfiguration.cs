/*
 * Defines the store kinds and a plain set of fields naming a certificate store, its location, a
 * password and a keystore file path.
 */
using System.Security.Cryptography.X509Certificates;

namespace ALLALIX.Core.Certificate
{
    public enum StoreType
    {
        Windows = 0,
        Java = 1
    }

    public struct StoreConfiguration
    {
        public string StoreName;
        public StoreLocation StoreLocation;
        public string Password;
        public string KeyStoreFilePath;
    }
}
