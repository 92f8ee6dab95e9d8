/*
 * Models a nested data record with plain settable properties and no logic: a top-level object
 * holds carrier, rot_bins and change-log arrays, and each carrier gathers identifiers, many
 * per-kind string fields, paired en/fr text objects, telephones, addresses and network entries.
 * Nothing is initialised, so every array and object reference starts null and every int starts at
 * 0; code reading a filled instance has to check each level before stepping into it.
 */
namespace ALLALIX.Core.ICD
{
    public class NCPLFileDetail
    {
        public NCPLFileDetail() { }
        /// <summary>
        /// An absent array stays null rather than empty, so loops over carriers need a null check
        /// first.
        /// </summary>
        public NCPLCarrier[] carriers { get; set; }
        public string[] rot_bins { get; set; }
        /// <summary>
        /// Each entry pairs a change date string with an en/fr description object.
        /// </summary>
        public Change_Log[] change_log { get; set; }
    }

    public class NCPLCarrier
    {
        public NCPLCarrier() { }
        public Name name { get; set; }
        /// <summary>
        /// Dates throughout are plain strings, so sorting or comparing them follows their text, not
        /// a parsed date value.
        /// </summary>
        public string change_date { get; set; }
        public Telephone[] telephone { get; set; }
        public string bin { get; set; }
        public string[] versions { get; set; }
        public string batch { get; set; }
        /// <summary>
        /// As a plain int, an unset value and a real zero both read as 0.
        /// </summary>
        public int age_days { get; set; }
        public Policy_Number policy_number { get; set; }
        public Division_Number division_number { get; set; }
        public Certificate_Number certificate_number { get; set; }
        /// <summary>
        /// This and the following claim, reversal, predetermination, outstanding, reconciliation,
        /// cob, eligibility and attachment strings are each independent and null when not set;
        /// nothing here ties their numeric suffixes to any value.
        /// </summary>
        public string claim_01 { get; set; }
        public string claim_11 { get; set; }
        public string claim_21 { get; set; }
        public string reversal_02 { get; set; }
        public string reversal_12 { get; set; }
        public string predetermination_03 { get; set; }
        public string predetermination_13 { get; set; }
        public string predetermination_23 { get; set; }
        public string predetermination_multi { get; set; }
        public string outstanding_04 { get; set; }
        public string outstanding_14 { get; set; }
        public string summary_reconciliation_05 { get; set; }
        public string summary_reconciliation_15 { get; set; }
        public string payment_reconciliation_06 { get; set; }
        public string payment_reconciliation_16 { get; set; }
        public string cob_07 { get; set; }
        public string eligibility_08 { get; set; }
        public string eligibility_18 { get; set; }
        public string attachment_09 { get; set; }
        public string attachment_19 { get; set; }
        /// <summary>
        /// The en/fr holder types below share the same two members but are distinct classes, so an
        /// instance of one cannot be assigned to a property typed as another.
        /// </summary>
        public Cob_Instructions cob_instructions { get; set; }
        public Notes notes { get; set; }
        /// <summary>
        /// Carries its own change_date, separate from the carrier's.
        /// </summary>
        public Claims_Processor claims_processor { get; set; }
        public Address[] address { get; set; }
        public NCPLNetwork[] network { get; set; }
    }

    /// <summary>
    /// The en/fr classes such as ClaimsProcessorName and AddressNotes all share one shape; each
    /// stays a separate type for the property that uses it.
    /// </summary>
    public class Name
    {
        public string en { get; set; }
        public string fr { get; set; }
    }

    public class Policy_Number
    {
        public string en { get; set; }
        public string fr { get; set; }
    }

    public class Division_Number
    {
        public string en { get; set; }
        public string fr { get; set; }
    }

    public class Certificate_Number
    {
        public string en { get; set; }
        public string fr { get; set; }
    }

    public class Cob_Instructions
    {
        public string en { get; set; }
        public string fr { get; set; }
    }

    public class Notes
    {
        public string en { get; set; }
        public string fr { get; set; }
    }

    public class Claims_Processor
    {
        public string change_date { get; set; }
        public ClaimsProcessorName name { get; set; }
        public Short_Name short_name { get; set; }
    }

    public class ClaimsProcessorName
    {
        public string en { get; set; }
        public string fr { get; set; }
    }

    public class Short_Name
    {
        public string en { get; set; }
        public string fr { get; set; }
    }

    public class Telephone
    {
        public string change_date { get; set; }
        /// <summary>
        /// Telephone keeps its text in value, while NetworkTelephone uses phone; code moving data
        /// between the two has to map one name to the other.
        /// </summary>
        public string value { get; set; }
        public TelephoneName name { get; set; }
    }

    public class TelephoneName
    {
        public string en { get; set; }
        public string fr { get; set; }
    }

    public class Address
    {
        public string street1 { get; set; }
        public string street2 { get; set; }
        public string city { get; set; }
        public string province { get; set; }
        public string postal_code { get; set; }
        public string attention { get; set; }
        public AddressNotes notes { get; set; }
    }

    public class AddressNotes
    {
        public string en { get; set; }
        public string fr { get; set; }
    }

    public class NCPLNetwork
    {
        public NetworkTelephone[] telephone { get; set; }
        public Load load { get; set; }
        public string network_folder { get; set; }
        public NetworkName name { get; set; }
        public string change_date { get; set; }
    }

    public class Load
    {
        public string change_date { get; set; }
        /// <summary>
        /// No range is checked, so any int, including negatives or values over 100, is accepted,
        /// and an unset load reads as 0.
        /// </summary>
        public int percent { get; set; }
    }

    public class NetworkName
    {
        public string en { get; set; }
        public string fr { get; set; }
    }

    public class NetworkTelephone
    {
        public NetworkTelephoneName name { get; set; }
        public string change_date { get; set; }
        public string phone { get; set; }
    }

    public class NetworkTelephoneName
    {
        public string en { get; set; }
        public string fr { get; set; }
    }

    public class Change_Log
    {
        public string change_date { get; set; }
        public Description description { get; set; }
    }

    public class Description
    {
        public string en { get; set; }
        public string fr { get; set; }
    }

}
