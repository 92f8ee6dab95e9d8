/*
 * Defines the ICD classifications of queued file, transaction direction, transmission method, plan
 * name and error source, each member with an explicit number that stays fixed if members move.
 */
namespace ALLALIX.Core.ICD
{
    public enum QueuedFileType
    {
        Claim = 0,
        Response = 1,
        Exception = 2,
        RLIDetail = 3
    }

    public enum TransactionType
    {
        Request = 0,
        Response = 1
    }

    public enum TransmissionMethod
    {
        File = 0,
        API = 1,
        ClaimFailuresInclude = 2
    }


    public enum PlanNames
    {
        PlanId = 0
    }

    public enum ErrorSource
    {
        ICD = 0,
        iCA = 1,
        CCDWS = 2,
        CDAnet = 3
    }



}
