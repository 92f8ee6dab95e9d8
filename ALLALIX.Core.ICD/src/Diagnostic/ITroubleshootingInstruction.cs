using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ALLALIX.Core.ICD.Diagnostic
{
    /// <summary>
    /// contract for troubleshootion instruction
    /// </summary>
    public interface ITroubleshootingInstruction
    {
        /// <summary>
        /// instruction type
        /// </summary>
        [DataMember(Name = "Instruction")]
        RecommendedUserAction Instruction { get; }

        /// <summary>
        /// related text, text displayed for user on top of actual ICD configuration value
        /// </summary>
        [DataMember(Name = "RelatedText")]
        string RelatedText { get; }

        /// <summary>
        /// configuration section related to troubleshooting
        /// </summary>
        [DataMember(Name = "ConfigurationSection", EmitDefaultValue =false)]
        string ConfigurationSection { get; }

        /// <summary>
        /// the list of applicable confiugration name for current context
        /// </summary>
        [DataMember(Name = "ConfigurationNames",EmitDefaultValue =false)]
        List<string> ConfigurationNames { get; }
    }
}
