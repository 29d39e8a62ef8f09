/*
 * Takes the year or the day of the month from a date in a named field, falling back to a fixed
 * date when the field is missing or does not parse. It saves its field name in a DatePart element.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace BusinessRulesLibrary
{
    public class ResultDatePart : ResultBaseDateCalc
    {
        #region Properties

        public string FieldName { get; set; } 

        public override string XmlElementName
        {
            get { return "DatePart"; }
        }

        #endregion

        public int Value(Dictionary<string, FieldData> fieldList)
        {
            var dateValue = DateTime.Parse("1907-07-07");
            DateTime parsed;
            // FieldName must be set, since a null key makes ContainsKey throw.
            if (fieldList.ContainsKey(FieldName) && DateTime.TryParse(fieldList[FieldName].Value, out parsed)) dateValue = parsed;

            // Day gives the day of the month (1 to 31), not the day of the year. Any part other
            // than Year or Day throws.
            switch (DatePart)
            {
                case DatePartOption.Year:
                    return dateValue.Year;
                case DatePartOption.Day:
                    return dateValue.Day;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public override HashSet<string> GetDependentFields(HashSet<string> fieldset)
        {
            // The field is added only when a name is set, and the caller's set is updated in
            // place.
            if(FieldName != null && !fieldset.Contains(FieldName)) fieldset.Add(FieldName);
            return fieldset;
        }

        public override void ParseXml(XElement xElement, XNamespace ns)
        {
            base.ParseXml(xElement, ns);
            var xa = xElement.Attribute("FieldName");
            if (xa != null) FieldName = xa.Value;
        }

        public override XElement GetXml(XNamespace ns)
        {
            var xElement = base.GetXml(ns);
            if (!string.IsNullOrEmpty(FieldName)) xElement.SetAttributeValue("FieldName", FieldName);
            return xElement;
        }
    }
}
