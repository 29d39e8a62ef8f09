/*
 * One field condition inside a Criteria. It names a field and its data type and adds Hidden, Blank
 * and Locked flags plus value rules. ValueInRange checks these in order: hidden state, locked
 * state, an empty value, conversion to the data type, then the value rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using garmeTra;

namespace BusinessRulesLibrary
{
    public class CriteriaField : BaseField
    {
        public bool Hidden { get; set; }
        public bool Blank { get; set; }
        public bool Locked { get; set; }

        public List<BaseValueType> Values { get; set; }

        public bool ValueInRange(FieldData value, Dictionary<string, FieldData> fieldList)
        {
            // If the field has been hidden we have to ignore here as we want to use the default Validity determination aspects.
            if (value.Hidden && Hidden)
            {
                return true;
            }

            // A locked field passes when Locked is set. If Locked is not set, its value is still
            // tested.
            if (value.Locked && Locked)
            {
                return true;
            }

            if (string.IsNullOrEmpty(value.Value))
            {
                // An empty value passes only when Blank is true, so Blank="true" asks that the
                // field be left empty.
                return Blank;
            }
            
            // if we are dealing with other datatypes the parse will probably throw an exception - we should catch and return false as it can't be valid if we can parse it to that type.
            object parsedValue;
            try
            {
                parsedValue = FieldDefinition.ConvertStringToDataType(value.Value, DataType, CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }

            if (Values != null)
            {
                // One value rule applying is enough, where a rule applies when Match equals its
                // ExpectedMatchResult.
                return Values.Any(v => v.Match(parsedValue, fieldList) == v.ExpectedMatchResult);
            }
            // Without value rules, any value that converts passes unless Blank is set, so Blank
            // alone means "must be empty".
            return !Blank;
        }
        public override void ParseXml(XElement xElement, XNamespace ns)
        {
            base.ParseXml(xElement, ns);
            var xe = xElement.Attribute("Hidden");
            if (xe != null)
            {
                // Boolean.Parse accepts "true" and "false" in any case and throws on any other
                // text.
                Hidden = Boolean.Parse(xe.Value);
            }
            xe = xElement.Attribute("Blank");
            if (xe != null)
            {
                Blank = Boolean.Parse(xe.Value);
            }
            xe = xElement.Attribute("Locked");
            if (xe != null)
            {
                Locked = Boolean.Parse(xe.Value);
            }
            // The value rules are parsed with the DataType read by base.ParseXml above, so that
            // call must come first.
            Values = XmlRuleParser.ParseFieldValues(xElement, ns, DataType);
        }

        public override XElement GetXml(XNamespace ns)
        {
            var xe = base.GetXml(ns);
            if (Hidden)
            {
                xe.SetAttributeValue("Hidden", Hidden);
            }
            if (Blank)
            {
                xe.SetAttributeValue("Blank", Blank);
            }
            if (Locked)
            {
                xe.SetAttributeValue("Locked", Locked);
            }
            if (Values == null)
            {
                return xe;
            }
            foreach (var value in Values)
            {
                xe.Add(value.GetXml(ns));
            }
            return xe;
        }


        public override HashSet<string> GetDependentFields(HashSet<string> fieldset)
        {
            // The name is added even when it is empty, unlike BaseField.GetDependentFields. The
            // fields that the value rules read are added after it.
            if (!fieldset.Contains(FieldName))
            {
                fieldset.Add(FieldName);
            }

            return Values != null ? Values.Aggregate(fieldset, (current, v) => v.GetDependentFields(current)) : fieldset;
        }
    }
}
