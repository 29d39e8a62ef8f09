/*
 * Sums the constants, parsed field values, day differences and nested calculation results of a
 * ResultMath into one float, starting from 0.
 */
using System.Collections.Generic;
using System.Linq;

namespace BusinessRulesLibrary
{
    public class ResultAdd : ResultMath
    {
        #region Properties

        public override string XmlElementName
        {
            get { return "Add"; }
        }

        #endregion

        public override float Value(Dictionary<string, FieldData> fieldList)
        {
            var result = 0f;

            if (Constants != null)
            {
                result += Constants.Sum();
            }

            if (Fields != null)
            {
                foreach (var field in Fields)
                {
                    float outValue;
                    // A field that is missing or does not parse as a float is skipped and adds
                    // nothing. Each parsed value passes through that field's Modifier first.
                    if (fieldList.ContainsKey(field.FieldName) && float.TryParse(fieldList[field.FieldName].Value, out outValue))
                    {
                        result += field.Modifier.Value(outValue);
                    }
                }
            }

            // Each ResultDateDiff has already applied its own Modifier inside its Value.
            if (DateDiffs != null) result = DateDiffs.Aggregate(result, (current, dd) => current + dd.Value(fieldList));

            if (Calcs != null)
            {
                // Each nested result passes through that calculation's Modifier before it is
                // added. For example, constants 2 and 3 plus a nested Multiply giving 4, with a
                // modifier that leaves it unchanged, give 9.
                result += Calcs.Select(c => new { c, value = c.Value(fieldList) }).Select(c => c.c.Modifier.Value(c.value)).Sum();
            }

            return result;
        }
    }
}
