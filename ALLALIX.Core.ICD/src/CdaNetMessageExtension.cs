/*
 * Reads a claim field's value from a CDAnet message and checks it against lists of allowed or
 * barred values. GetFirstFieldValue reduces a repeating field to its first occurrence.
 * WhiteListPassed and BlackListPassed both treat a missing, blank or empty value as passing, and
 * for a list they require every element to pass.
 */
using System;
using System.Collections.Generic;
using CDAnetMessage;
using System.Linq;

namespace ALLALIX.Core.ICD
{
    public static class CdaNetMessageExtension
    {
        public static object GetFirstFieldValue(this CDAnetMessage.CDAnetMessage cdaNetMessage, string fieldCode)
        {            
            // A repeating field asked for without an index comes back as a List<object> of all its
            // occurrences; the result is null when the message lacks the field.
            var rawValue = cdaNetMessage.GetProperty(fieldCode);

            if(rawValue == null)
                return null;   

            // some existing fields have multiple values but specified as one of or an array of.
            if(rawValue.GetType().Name == "List`1")
            {
                var valueList = (List<object>) rawValue;
                if(!valueList.Any())
                    return null;

                // For example, a repeating field with three occurrences gives the value of the
                // first one.
                return valueList.First();       
            }
            else
            {
                return rawValue;
            }
        }

        public static bool WhiteListPassed(this object fieldValueFromClaim, List<string> valuesToCompare)
        {
            if(fieldValueFromClaim == null)
                return true;
                
            if(string.IsNullOrWhiteSpace(fieldValueFromClaim.ToString()))
                return true; 

            // some existing fields have multiple values but specified as one of or an array of.
            if(fieldValueFromClaim.GetType().Name == "List`1")
            {
                var valueList = (List<object>) fieldValueFromClaim;
                if(!valueList.Any())
                    return true;
                // Each element is compared by its text, so a list of "A" and "B" passes only if
                // both strings are in valuesToCompare.
                return valueList.All(obj => valuesToCompare.Contains(obj.ToString()));
            }
            else
            {
                // The value itself, not its text, is looked up among the strings.
                return valuesToCompare.Contains<object>(fieldValueFromClaim);
            }           
        }

        public static bool BlackListPassed(this object fieldValueFromClaim, List<string> valuesToCompare)
        {
            if(fieldValueFromClaim == null)
                return true;

            if(string.IsNullOrWhiteSpace(fieldValueFromClaim.ToString()))
                return true;

            // some existing fields have multiple values but specified as one of or an array of.
            if(fieldValueFromClaim.GetType().Name == "List`1")
            {
                var valueList = (List<object>) fieldValueFromClaim;
                if(!valueList.Any())
                    return true;
                // Passes only when no element equals any barred string.
                return valueList.All(obj => !valuesToCompare.Contains<object>(obj)); 
            }
            else
            {
                return !valuesToCompare.Contains<object>(fieldValueFromClaim);
            }            
        }
    }
}
