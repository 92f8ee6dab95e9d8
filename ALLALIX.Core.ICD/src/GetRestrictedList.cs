/*
 * Shapes a response as a list of restriction entries, each with a type, two string lists, an
 * optional error code and messages; list properties start empty, while ErrorCode stays null until
 * set.
 */
using System.Collections.Generic;

namespace ALLALIX.Core.ICD
{
    public class GetRestrictedListResponse
    {
        public GetRestrictedListResponse() { }

        public List<RestrictionDetail> Restrictions { get; set; } = new List<RestrictionDetail>();
    }

    public class RestrictionDetail
    {
        public string Type { get; set; }
        public List<string> FieldCodes { get; set; } = new List<string>();
        public List<string> FieldValues { get; set; } = new List<string>();
        public int? ErrorCode { get; set; }
        public string DispositionMessage { get; set; }
        public List<string> DisplayMessage { get; set; } = new List<string>();
    }
}
