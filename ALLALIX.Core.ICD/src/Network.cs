/*
 * One carrier network: its network_folder value and load percent, as read by ReadNCPL.
 */
namespace ALLALIX.Core.ICD
{
    public class Network
    {
        public string NetworkId { get; set; }
        public int Percentage { get; set; }
    }
}
