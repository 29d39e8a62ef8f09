/*
 * Rule value that matches when the field's integer value shares at least one set bit with a
 * configured flag. It is written as a "BitFlag" element with a Value attribute.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace BusinessRulesLibrary
{
    public class BitValue : BaseValueType
    {
        public int BitFlagValue { get; set; }

        public override bool Match(object value, Dictionary<string, FieldData> fieldList)
        {
            // Value 6 with flag 2 gives 6 & 2 = 2, a match. With flag 1 it gives 0, no match.
            // Non-integer text throws.
            return (int.Parse(value.ToString()) & BitFlagValue) != 0;
        }

        public override string XmlElementName
        {
            get { return "BitFlag"; }
        }

        public override void ParseXml(XElement xElement, XNamespace ns)
        {
            base.ParseXml(xElement, ns);
            var bitFlag = xElement.Attribute("Value");

            // A missing or empty Value attribute gives flag 0, which can never match.
            BitFlagValue = !string.IsNullOrEmpty(bitFlag?.Value) ? int.Parse(bitFlag.Value) : 0;
        }

        public override XElement GetXml(XNamespace ns)
        {
            var xe = base.GetXml(ns);
            xe.SetAttributeValue("Value", BitFlagValue);
            return xe;
        }
    }
}
