/*
 * Data shapes for an ITS mappings response: each named mapping has a default value and rules, and
 * each rule gives a mapped value for a list of field-code conditions.
 */
using System.Collections.Generic;

namespace ALLALIX.Core.ICD
{
    public class GetITSMappingsResponse
    {
        /// <summary>
        /// Collections start empty, so properties that are absent from the JSON stay as empty lists
        /// rather than null.
        /// </summary>
        public List<Mapping> Mappings { get; set; } = new List<Mapping> { };
    }

    public class Mapping
    {
        public string Name { get; set; }
        public string DefaultMappedValue { get; set; }
        public List<MappingRule> Rules { get; set; } = new List<MappingRule> { };
    }

    public class MappingRule
    {
        public string MappedValue { get; set; }
        public List<MappingRuleCondition> Condition { get; set; } = new List<MappingRuleCondition> { };
    }

    public class MappingRuleCondition
    {
        public string FieldCode { get; set; }
        public string ExpectedValue { get; set; }
    }
}
