/*
 * Computes the whole-day difference from Field1's date to Field2's and passes it through a
 * ValueModifier. The result feeds ResultMath sums and products. Field names and modifier flags
 * load from and save to a DateDiff element.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace BusinessRulesLibrary
{
    public class ResultDateDiff : ResultBaseDateCalc
    {
        #region Properties

        /// <summary>
        /// Created on first read of Modifier, so that property never returns null.
        /// </summary>
        private ValueModifier _modifier;

        public ValueModifier Modifier
        {
            get { return _modifier ?? (_modifier = new ValueModifier()); }
        }

        public string Field1 { get; set; }
        public string Field2 { get; set; }

        public override string XmlElementName
        {
            get { return "DateDiff"; }
        }

        #endregion

        public int Value(Dictionary<string, FieldData> fieldList)
        {
            // Both dates fall back to the same fixed date. Two missing fields give a difference of
            // 0, and one missing field is measured against that fixed date.
            var dateValue1 = DateTime.Parse("1907-07-07");
            var dateValue2 = DateTime.Parse("1907-07-07");
            DateTime parsed;
            if (fieldList.ContainsKey(Field1) && DateTime.TryParse(fieldList[Field1].Value, out parsed)) dateValue1 = parsed;
            if (fieldList.ContainsKey(Field2) && DateTime.TryParse(fieldList[Field2].Value, out parsed)) dateValue2 = parsed;

            switch (DatePart)
            {
                // Only Day is handled; Year or any other part throws.
                case DatePartOption.Day:
                    // Second date minus first: Field1 on day 1 and Field2 on day 11 of the same
                    // month give 10 before the modifier. .Days drops partial days, and the cast to
                    // int drops any fraction the modifier returns.
                    return (int)Modifier.Value(((dateValue2 - dateValue1).Days));
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public override HashSet<string> GetDependentFields(HashSet<string> fieldset)
        {
            if(Field1 != null && !fieldset.Contains(Field1)) fieldset.Add(Field1);
            if(Field2 != null && !fieldset.Contains(Field2)) fieldset.Add(Field2);
            return fieldset;
        }

        public override void ParseXml(XElement xElement, XNamespace ns)
        {
            base.ParseXml(xElement, ns);

            var xa = xElement.Attribute("Invert");
            // Convert.ToBoolean accepts only true or false, in any case, and throws on other text.
            if (xa != null) Modifier.Invert = Convert.ToBoolean(xa.Value);

            xa = xElement.Attribute("Subtract");
            if (xa != null) Modifier.Subtract = Convert.ToBoolean(xa.Value);

            xa = xElement.Attribute("Field1");
            if (xa != null) Field1 = xa.Value;

            xa = xElement.Attribute("Field2");
            if (xa != null) Field2 = xa.Value;
        }

        public override XElement GetXml(XNamespace ns)
        {
            var xElement = base.GetXml(ns);
            if (Modifier.Invert) xElement.SetAttributeValue("Invert", Modifier.Invert);
            if (Modifier.Subtract) xElement.SetAttributeValue("Subtract", Modifier.Subtract);
            // Field names are always set; SetAttributeValue with a null value removes the
            // attribute, so unset names are left out.
            xElement.SetAttributeValue("Field1", Field1);
            xElement.SetAttributeValue("Field2", Field2);
            return xElement;
        }
    }
}
