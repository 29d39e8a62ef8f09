/*
 * Adds a number of years or days to a date read from a named field. The count comes from another
 * field when one is named, otherwise from Number. It also reports the fields it reads and
 * round-trips its settings through XML.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace BusinessRulesLibrary
{
    public class ResultDateAdd : ResultBaseDateCalc
    {
        #region Properties

        public int Number { get; set; }

        public string ValueField { get; set; }

        public string FieldName { get; set; }

        public override string XmlElementName
        {
            get { return "DateAdd"; }
        }

        #endregion

        public DateTime Value(Dictionary<string, FieldData> fieldList)
        {
            // Fixed fallback date used when FieldName is absent or its value does not parse, so a
            // bad date yields a shifted fixed date instead of an error. FieldName must be set,
            // since a null key makes ContainsKey throw.
            var dateValue = DateTime.Parse("1907-07-07");
            DateTime parsed;
            if (fieldList.ContainsKey(FieldName) && DateTime.TryParse(fieldList[FieldName].Value, out parsed)) dateValue = parsed;

            var number = Number;
            // ValueField overrides Number when that field is present. An empty value counts as 0,
            // and non-numeric text makes int.Parse throw.
            if (!string.IsNullOrEmpty(ValueField) && fieldList.ContainsKey(ValueField)) number = string.IsNullOrEmpty(fieldList[ValueField].Value) ? 0 : int.Parse(fieldList[ValueField].Value);

            // Only Year and Day are handled, and any other part throws. For example, day 10 of a
            // month with a count of 5 and Day gives day 15.
            switch (DatePart)
            {
                case DatePartOption.Year:
                    return dateValue.AddYears(number);
                case DatePartOption.Day:
                    return dateValue.AddDays(number);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public override HashSet<string> GetDependentFields(HashSet<string> fieldset)
        {
            // Only non-null names are added. The caller's set is changed in place and also
            // returned.
            if(FieldName != null && !fieldset.Contains(FieldName)) fieldset.Add(FieldName);
            if (ValueField != null && !fieldset.Contains(ValueField)) fieldset.Add(ValueField);
            return fieldset;
        }

        public override void ParseXml(XElement xElement, XNamespace ns)
        {
            base.ParseXml(xElement, ns);
            var xa = xElement.Attribute("Number");
            if (xa != null) Number = Convert.ToInt32(xa.Value);

            xa = xElement.Attribute("ValueField");
            if (xa != null) ValueField = xa.Value;

            xa = xElement.Attribute("FieldName");
            if (xa != null) FieldName = xa.Value;
        }

        public override XElement GetXml(XNamespace ns)
        {
            var xElement = base.GetXml(ns);
            // A zero Number is left out, which matches its default on reload.
            if (Number != 0) xElement.SetAttributeValue("Number", Number);
            if(!string.IsNullOrEmpty(ValueField)) xElement.SetAttributeValue("ValueField", ValueField);
            if (!string.IsNullOrEmpty(FieldName)) xElement.SetAttributeValue("FieldName", FieldName);
            return xElement;
        }
    }
}
