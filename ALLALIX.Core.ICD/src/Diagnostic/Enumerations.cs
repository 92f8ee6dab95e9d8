/*
 * Defines the codes the diagnostic contracts report: validation results from Validate and
 * ValidateConfiguration, the kind of service behind each connectivity object's Type, certificate
 * kinds, and the Instruction carried by each troubleshooting step.
 */
namespace ALLALIX.Core.ICD.Diagnostic
{
    public enum RecommendedUserAction
    {
        None = 0,
        VisitSite = 1,
        RestartICDService = 2,
        RestartCCDWSService = 3,
        CheckConfiguration = 4,
        ModifyUserNameRunningService = 5,
        DownloadApplication = 6,
        InstallApplication = 7,
        InstallProviderCertificate =8,
        RunApplication = 9,
        CallCDA = 10
    }

    /// <summary>
    /// Every member is passed to the connectivity factory when all checkers are built, so a new
    /// member needs a matching factory case or that call throws NotSupportedException.
    /// </summary>
    public enum WebServiceType
    {
        AutoUpdater = 0,
        CCDWSLocalWebAPI = 1,
        QuariVio = 2,           
        ICDLocalWebService = 3,
        ItransCarrierNetwork = 4,
        NCPL = 5,
        ITS = 6
    }

    public enum WebAPIStatus
    {
        Available = 0,
        Disabled = 1,
        Offline = 2,
        InstallationRequired = 3,
        InvalidConfiguration = 4,
        MissingConfiguration = 5,
        NotAvaiableOnCurrentPlatform = 6,
        ManualCheck = 7,
        Unknown = 8
    }

    public enum ProviderCertificateStatus
    {
        Valid = 0,
        NearExpiry = 1,
        Expired = 2,
        Blacklisted = 3,
        Unknown = 4
    }

    public enum ServerCertificateStatus
    {
        Valid = 0,
        Expired = 1,
        Missing = 2,
        Unknown = 3
    }

    public enum ConfigurationStatus
    {
        Valid = 0,
        InvalidValues = 1,
        MissingValues = 2
    }

    public enum ServerCerticiateType
    {
        CCDWSAPI = 0,
        WebInterface = 1
    }
}
