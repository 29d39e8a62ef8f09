/*
 * Base for rule elements that name a form field and its declared data type. Both are read from and
 * written to attributes of a "Field" XML element, and the field name is added to dependency sets.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using garmeTra;

namespace BusinessRulesLibrary
{
    public abstract class BaseField : BaseObject
    {
        public string FieldName { get; set; }

        public DataTypeOption DataType { get; set; }

        public string DataTypeString
        {
            get { return DataType.ToString(); }
            // The parse ignores case, so "integer" and "Integer" give the same option. An unknown
            // name throws ArgumentException and a null value throws ArgumentNullException.
            set { DataType = (DataTypeOption)System.Enum.Parse(typeof(DataTypeOption), value, true); }
        }

        public override HashSet<string> GetDependentFields(HashSet<string> fieldset)
        {
            // Nothing is added when FieldName is empty. The same set instance is returned so that
            // callers can chain calls through Aggregate.
            if (!string.IsNullOrEmpty(FieldName) && !fieldset.Contains(FieldName))
            {
                fieldset.Add(FieldName);
            }
            return fieldset;
        }

        public override void ParseXml(XElement xElement, XNamespace ns)
        {
            var xsa = xElement.Attribute("FieldName");
            if (xsa != null)
            {
                FieldName = xsa.Value;
            }
            var dt = xElement.Attribute("DataType");
            if (dt != null)
            {
                // Assigning through DataTypeString applies the case-insensitive enum parse.
                DataTypeString = dt.Value;
            }
        }

        public override XElement GetXml(XNamespace ns)
        {
            var xe = new XElement(ns + "Field");
            if (!string.IsNullOrEmpty(FieldName))
            {
                xe.SetAttributeValue("FieldName", FieldName);
            }
            // DataTypeString is the enum's text and is never empty, so the DataType attribute is
            // written even when it was absent during parsing.
            if (!string.IsNullOrEmpty(DataTypeString))
            {
                xe.SetAttributeValue("DataType", DataTypeString);
            }

            return xe;
        }
    }
}
