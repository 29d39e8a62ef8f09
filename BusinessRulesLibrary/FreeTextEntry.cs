/*
 * Matches any value whose text is non-empty; null counts as empty, while whitespace-only text
 * still matches.
 */
using System.Collections.Generic;

namespace BusinessRulesLibrary {
    public class FreeTextEntry : BaseValueType {
        public override bool Match(object value, Dictionary<string, FieldData> fieldList) {
            if (value == null) {
                value = "";
            }

            return value.ToString() != "";
        }

        public override string XmlElementName {
            get { return "FreeText"; }
        }
    }
}
