/*
 * Generates a 2048-bit RSA key pair through the Windows CertEnroll COM objects and returns a
 * base64 PKCS#10 certificate request for it. Each COM class is looked up by ProgID and activated,
 * and an exception is thrown if it is unregistered or lacks the expected interface. The key is
 * created first and loaded into the RSACryptoServiceProvider given back through the out parameter;
 * the request and enrollment objects are built from it afterwards.
 */
using CERTENROLLLib;
using System;
using System.Security.Cryptography;

namespace QuariVio.CSRGenerator
{
    public class CertificateRequestGenerator : ICertificateRequestGenerator
    {
        public string GenerateCertificateRequest(out RSACryptoServiceProvider privateKey)
        {
            const string privateKeyProgId = "X509Enrollment.CX509PrivateKey";
            Type keyType = Type.GetTypeFromProgID(privateKeyProgId);
            if (keyType == null)
            {
                throw new Exception($"{privateKeyProgId} is not available on your system: 0x80040154 (REGDB_E_CLASSNOTREG)");
            }
            IX509PrivateKey key = Activator.CreateInstance(keyType) as IX509PrivateKey;
            if (key == null)
            {
                throw new Exception(
                    $"Your certlib does not know an implementation of {privateKeyProgId} (in HKLM:\\SOFTWARE\\Classes\\Interface\\)!");
            }
            // A new GUID names the key container, so each call creates its own container instead
            // of reusing an existing one.
            key.ContainerName = Guid.NewGuid().ToString();
            key.Length = 2048;
            key.KeySpec = X509KeySpec.XCN_AT_KEYEXCHANGE;
            key.MachineContext = false;
            // Plaintext export is needed for the PRIVATEBLOB export further down.
            key.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG;
            key.Create();
            // KeyNumber 1 is the CryptoAPI exchange-key slot, which matches the KeySpec above, and
            // UseExistingKey opens the key just created instead of generating another.
            var cspParameters = new CspParameters()
            {
                KeyContainerName = key.ContainerName,
                KeyNumber = 1,
                Flags = CspProviderFlags.UseExistingKey
            };
            privateKey = new RSACryptoServiceProvider(cspParameters);
            // The private key is exported as a base64 CryptoAPI blob and imported into the
            // provider, so the caller's RSA object holds the full key material.
            var exportBlob = key.Export("PRIVATEBLOB", EncodingType.XCN_CRYPT_STRING_BASE64);
            var keyData = Convert.FromBase64String(exportBlob);
            privateKey.ImportCspBlob(keyData);
            const string requestProgId = "X509Enrollment.CX509CertificateRequestPkcs10";
            Type requestType = Type.GetTypeFromProgID(requestProgId);
            if (requestType == null)
            {
                throw new Exception($"{requestProgId} is not available on your system: 0x80040154 (REGDB_E_CLASSNOTREG)");
            }
            IX509CertificateRequestPkcs10 request = Activator.CreateInstance(requestType) as IX509CertificateRequestPkcs10;
            if (request == null)
            {
                throw new Exception(
                    $"Your certlib does not know an implementation of {requestProgId} (in HKLM:\\SOFTWARE\\Classes\\Interface\\)!");
            }
            // The request is built from the same key object in user context, with no template
            // name.
            request.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextUser, key, null);
            const string enrollmentProgId = "X509Enrollment.CX509Enrollment";
            Type enrollType = Type.GetTypeFromProgID(enrollmentProgId);
            if (enrollType == null)
            {
                throw new Exception($"{enrollmentProgId} is not available on your system: 0x80040154 (REGDB_E_CLASSNOTREG)");
            }
            IX509Enrollment enroll = Activator.CreateInstance(enrollType) as IX509Enrollment;
            if (enroll == null)
            {
                throw new Exception(
                    $"Your certlib does not know an implementation of {enrollmentProgId} (in HKLM:\\SOFTWARE\\Classes\\Interface\\)!");
            }
            enroll.InitializeFromRequest(request);
            return enroll.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);
        }
    }
}
