/*
 * Holds one literal rule value and reads and writes it as a Value attribute. A candidate matches
 * when the literal, converted to the element's DataType, renders the same text as the candidate,
 * ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using garmeTra;

namespace BusinessRulesLibrary
{
    public class SingleValue : BaseValueType
    {
        public string Value { get; set; }

        public override bool Match(Object value, Dictionary<string, FieldData> fieldList)
        {
            //Try to convert the string to the DataType that is set on the element.
            object convertedDataType;
            // If the literal cannot be converted to DataType, the rule does not match and no
            // exception leaves the method.
            try
            {
                convertedDataType = FieldDefinition.ConvertStringToDataType(this.Value, DataType, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return false;
            }

            // Both sides are compared as ToString text, so a candidate "ABC" matches a converted
            // literal "abc". A null candidate never matches.
            return (value != null) && String.Equals((convertedDataType?.ToString()), value.ToString(), StringComparison.InvariantCultureIgnoreCase);
        }

        public override string XmlElementName => "Value";

        public override void ParseXml(XElement xElement, XNamespace ns)
        {
            base.ParseXml(xElement, ns);

            XAttribute attValue = xElement.Attribute("Value");
            if (attValue != null) Value = attValue.Value;
        }

        public override XElement GetXml(XNamespace ns)
        {
            XElement element = base.GetXml(ns);
            // When Value is empty, no attribute is written, so parsing that element back leaves
            // Value unset.
            if (!String.IsNullOrEmpty(this.Value))
            {
                element.SetAttributeValue("Value", this.Value);
            }
            return element;
        }
    }
}
