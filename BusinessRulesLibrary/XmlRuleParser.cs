/*
 * Loads XML files relative to the application base directory and turns rule XML into field
 * definitions with typed value rules. LoadBusinessRulesFromXml builds one BusinessFieldDefinition
 * per Rules element and attaches the values that ParseFieldValues produces. It keys each
 * definition by field name in document order. ParseFieldValues creates one value object per
 * recognised child element. The objects are grouped by element kind, so the list order is not the
 * XML's interleaved order.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Collections.Specialized;
using garmeTra;

namespace BusinessRulesLibrary
{
    public class XmlRuleParser
    {
        public static XElement LoadXmlFromPath(string relPath)
        {
            string exePath = AppDomain.CurrentDomain.BaseDirectory;
            // Appends a backslash when the base directory does not already end with one.
            if (exePath.Substring(exePath.Length - 1) != "\\") exePath += "\\";
            // Combining base C:\app\ with "x/Forms.xml" gives an absolute path, which Uri turns
            // into a file URI that XElement.Load accepts. If relPath is rooted, Path.Combine
            // returns relPath unchanged.
            string fileUrl = new Uri(Path.Combine(exePath, relPath)).AbsoluteUri;
            return XElement.Load(fileUrl);
        }

        #region Xml Rule Parser

        public static OrderedDictionary LoadBusinessRulesFromXml(XElement bRules)
        {
            XNamespace ns = BusinessFieldDefinition.DefaultNamespace;
            // OrderedDictionary keeps insertion order. A second Rules element with an already-seen
            // FieldName makes Add throw ArgumentException.
            OrderedDictionary fields = new OrderedDictionary();

            // Only Rules elements in the definition namespace are read, and same-named elements in
            // other namespaces are skipped.
            foreach (XElement brField in bRules.Elements(ns + "Rules"))
            {
                BusinessFieldDefinition value = ParseFieldXml(brField, ns);
                fields.Add(value.FieldName, value);
            }

            return fields;
        }

        private static BusinessFieldDefinition ParseFieldXml(XElement brField, XNamespace ns)
        {
            BusinessFieldDefinition businessFieldDefinition = new BusinessFieldDefinition();
            businessFieldDefinition.ParseXml(brField, ns);
            // Rules is assigned after ParseXml, so it replaces anything ParseXml set there. It
            // becomes null when the element has no recognised value children.
            businessFieldDefinition.Rules = ParseFieldValues(brField, ns);
            return businessFieldDefinition;
        }

        /// <summary>
        /// The dataType argument reaches only Value, Range, Lookup and FieldComparison rules.
        /// DateRange, FreeText, Regex and BitFlag rules always get their own fixed types.
        /// </summary>
        public static List<BaseValueType> ParseFieldValues(XElement xElement, XNamespace ns, DataTypeOption dataType = DataTypeOption.String)
        {
            List<BaseValueType> values = new List<BaseValueType>();
            foreach (XElement eValue in xElement.Elements(ns + "Value"))
            {
                SingleValue sv = new SingleValue();
                sv.ParseXml(eValue, ns);
                // DataType is set after ParseXml, so it overrides any type ParseXml may have read
                // from the element.
                sv.DataType = dataType;
                values.Add(sv);
            }

            foreach (XElement eRange in xElement.Elements(ns + "Range"))
            {
                RangeValue rv = new RangeValue();
                rv.ParseXml(eRange, ns);
                rv.DataType = dataType;
                values.Add(rv);
            }

            foreach (XElement eDateRange in xElement.Elements(ns + "DateRange"))
            {
                DateRangeValue rdv = new DateRangeValue();
                rdv.ParseXml(eDateRange, ns);
                rdv.DataType = DataTypeOption.Date;//Force the Data Type to be DateTime
                values.Add(rdv);
            }

            foreach (XElement eLookup in xElement.Elements(ns + "Lookup"))
            {
                LookupValue lv = new LookupValue();
                lv.ParseXml(eLookup, ns);
                lv.DataType = dataType;
                values.Add(lv);
            }

            foreach (XElement eFieldComparison in xElement.Elements(ns + "FieldComparison"))
            {
                FieldComparison fc = new FieldComparison();
                fc.ParseXml(eFieldComparison, ns);
                fc.DataType = dataType;
                values.Add(fc);
            }

            foreach (XElement eFreeText in xElement.Elements(ns + "FreeText"))
            {
                FreeTextEntry resultElement = new FreeTextEntry();
                resultElement.ParseXml(eFreeText, ns);
                resultElement.DataType = DataTypeOption.String;//Force the Data Type to be String
                values.Add(resultElement);
            }

            foreach (XElement eRegex in xElement.Elements(ns + "Regex"))
            {
                RegexValue resultElement = new RegexValue();
                resultElement.ParseXml(eRegex, ns);
                resultElement.DataType = DataTypeOption.String;//Force the Data Type to be String
                values.Add(resultElement);
            }
            foreach (XElement eBitFlag in xElement.Elements(ns + "BitFlag"))
            {
                BitValue resultElement = new BitValue();
                resultElement.ParseXml(eBitFlag, ns);
                resultElement.DataType = DataTypeOption.Byte;//Force the Data Type to be Byte
                values.Add(resultElement);
            }

            // An empty result becomes null rather than an empty list, so code iterating the
            // returned rules needs a null check.
            if (values.Count == 0) values = null;
            return values;
        }

        #endregion
    }
}
