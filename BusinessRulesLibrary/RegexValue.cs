/*
 * Matches a value against the stored Value used as a case-insensitive regular expression, with
 * both first turned into strings by FieldDefinition.ConvertDataTypeToString.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using garmeTra;

namespace BusinessRulesLibrary
{
    public class RegexValue : SingleValue
    {
        public override bool Match(object value, Dictionary<string, FieldData> fieldList)
        {
            var outValue = FieldDefinition.ConvertDataTypeToString(value, null);
            var matchValue = FieldDefinition.ConvertDataTypeToString(Value, null);
            // A null input never matches. An unanchored pattern can match anywhere in the string.
            return value != null && Regex.IsMatch(outValue, matchValue, RegexOptions.IgnoreCase);
        }

        public override string XmlElementName
        {
            get { return "Regex"; }
        }
    }
}
