// Stand-in for the Windows CertEnroll COM interop assembly (CERTENROLLLib) that
// QuariVio.CSRGenerator names. Declarations only, as an interop assembly is: the classes behind
// them are Windows COM objects, so elsewhere CertificateRequestGenerator finds no registered
// ProgID and reports that itself.
namespace CERTENROLLLib
{
    public enum X509KeySpec
    {
        XCN_AT_NONE = 0,
        XCN_AT_KEYEXCHANGE = 1,
        XCN_AT_SIGNATURE = 2
    }

    public enum X509PrivateKeyExportFlags
    {
        XCN_NCRYPT_ALLOW_EXPORT_NONE = 0,
        XCN_NCRYPT_ALLOW_EXPORT_FLAG = 1,
        XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG = 2
    }

    public enum EncodingType
    {
        XCN_CRYPT_STRING_BASE64HEADER = 0,
        XCN_CRYPT_STRING_BASE64 = 1,
        XCN_CRYPT_STRING_BINARY = 2
    }

    public enum X509CertificateEnrollmentContext
    {
        ContextUser = 1,
        ContextMachine = 2,
        ContextAdministratorForceMachine = 3
    }

    public interface IX509PrivateKey
    {
        string ContainerName { get; set; }
        int Length { get; set; }
        X509KeySpec KeySpec { get; set; }
        bool MachineContext { get; set; }
        X509PrivateKeyExportFlags ExportPolicy { get; set; }
        void Create();
        string Export(string strExportType, EncodingType encoding);
    }

    public interface IX509CertificateRequestPkcs10
    {
        void InitializeFromPrivateKey(X509CertificateEnrollmentContext context, IX509PrivateKey pPrivateKey, string strTemplateName);
    }

    public interface IX509Enrollment
    {
        void InitializeFromRequest(IX509CertificateRequestPkcs10 pRequest);
        string CreateRequest(EncodingType encoding);
    }
}
