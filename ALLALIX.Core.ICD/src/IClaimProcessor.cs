using System;
using System.Threading.Tasks;

namespace ALLALIX.Core.ICD
{
    /// <summary>
    /// an interface for all the claim processors that ICD will use
    /// </summary>
    public interface IClaimProcessor : IDisposable
    {
        /// <summary>
        /// This is the claim processing method that all claim processors will implement
        /// All the claim processing logic will be handled by this
        /// </summary>
        /// <param name="transaction">the transaction obkect that was extracted from the claim file</param>
        /// <returns></returns>
        Task<WebStatus> ProcessInput(TransactionDetail transaction);
    }
}
