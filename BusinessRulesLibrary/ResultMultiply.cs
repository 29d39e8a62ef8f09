/*
 * Multiplies together the constants, parsed field values, day differences and nested calculation
 * results of a ResultMath, starting from 1.
 */
using System.Collections.Generic;
using System.Linq;

namespace BusinessRulesLibrary
{
    public class ResultMultiply : ResultMath
    {
        #region Properties

        public override string XmlElementName
        {
            get { return "Multiply"; }
        }

        #endregion

        public override float Value(Dictionary<string, FieldData> fieldList)
        {
            // Starting at 1 means a calculation with no inputs gives 1, and skipped inputs leave
            // the product unchanged.
            var result = 1f;

            if (Constants != null)
            {
                result = Constants.Aggregate(result, (current, c) => current*c);
            }

            if (Fields != null)
            {
                foreach (var field in Fields)
                {
                    float outValue;
                    // A missing or unparsable field is skipped rather than read as 0, so it does
                    // not zero the product. For example, constants 2 and 3 with one unreadable
                    // field give 6.
                    if (fieldList.ContainsKey(field.FieldName) && float.TryParse(fieldList[field.FieldName].Value, out outValue))
                    {
                        result *= field.Modifier.Value(outValue);
                    }
                }
            }

            // A day difference of 0, as when both date fields are missing, makes the whole product
            // 0.
            if (DateDiffs != null) result = DateDiffs.Aggregate(result, (current, dd) => current * dd.Value(fieldList));

            if (Calcs != null)
            {
                // Each nested result passes through its own Modifier before it is multiplied in.
                result = Calcs.Aggregate(result, (current, c) => current * c.Modifier.Value(c.Value(fieldList)));
            }

            return result;
        }
    }
}
