using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using garmeTra;

namespace BusinessRulesLibrary
{
    public class RegexValue : SingleValue
    {
        public override bool Match(object value, Dictionary<string, FieldData> fieldList)
        {
            var outValue = FieldDefinition.ConvertDataTypeToString(value, (CultureInfo)null);
            var matchValue = FieldDefinition.ConvertDataTypeToString(Value, (CultureInfo)null);
            return value != null && Regex.IsMatch(outValue, matchValue, RegexOptions.IgnoreCase);
        }

        public override string XmlElementName
        {
            get { return "Regex"; }
        }
    }
}
