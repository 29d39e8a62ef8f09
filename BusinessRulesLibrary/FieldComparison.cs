/*
 * Compares a rule value with the current value of another named field using a configurable
 * relational test, and reads and writes that field name and test as XML attributes. Match tries a
 * numeric comparison first, then a date comparison, then plain text equality, using the first kind
 * that both sides support. GetDependentFields reports the other field as one this rule reads.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace BusinessRulesLibrary {
    public class FieldComparison : BaseValueType {
        public string ComparisonFieldName { get; set; }
        public RelationalTestOption RelationalTest { get; set; }

        /// <summary>
        /// Serialized in lower case. The setter accepts any casing of a RelationalTestOption name,
        /// and Enum.Parse throws on a name that is not one.
        /// </summary>
        public string RelationalTestString {
            get { return RelationalTest.ToString().ToLower(); }
            set { RelationalTest = (RelationalTestOption)Enum.Parse(typeof(RelationalTestOption), value, true); }
        }

        /// <summary>
        /// ComparisonFieldName must be set, since a Dictionary lookup with a null key throws. If
        /// the other field is missing or empty, every test is false.
        /// </summary>
        public override bool Match(object value, Dictionary<string, FieldData> fieldList) {
            if (!fieldList.ContainsKey(ComparisonFieldName)) {
                return false;
            }

            if (string.IsNullOrEmpty(fieldList[ComparisonFieldName].Value)) {
                return false;
            }

            double parsedDouble = -1;
            double parsedSelfDouble = 0;

            bool comparedDouble = false;

            DateTime parsedDateTime = DateTime.MinValue;
            DateTime parsedSelfDateTime = DateTime.MinValue;

            bool comparedDateTime = false;

            if (string.IsNullOrEmpty(fieldList[ComparisonFieldName].Value)) {
                return false;
            }

            if (fieldList.ContainsKey(ComparisonFieldName)) {
                if (fieldList[ComparisonFieldName].Value != "") {
                    comparedDouble = double.TryParse(fieldList[ComparisonFieldName].Value, out parsedDouble);
                }
            }

            // Both sides must parse as numbers for the numeric branch; for example, "2.0" against
            // "2" with EqualTo is true here even though the strings differ.
            bool selfDouble = value != null && double.TryParse(value.ToString(), out parsedSelfDouble);

            if (fieldList.ContainsKey(ComparisonFieldName)) {
                if (fieldList[ComparisonFieldName].Value != "") {
                    comparedDateTime = DateTime.TryParse(fieldList[ComparisonFieldName].Value, out parsedDateTime);
                }
            }

            // Formatting to yyyy-MM-dd and parsing back drops the time of day, so two values on
            // the same day at 08:00 and 10:00 compare as equal.
            if (comparedDateTime) {
                parsedDateTime = DateTime.Parse(parsedDateTime.ToString("yyyy-MM-dd"));
            }

            bool selfDateTime = value != null && DateTime.TryParse(value.ToString(), out parsedSelfDateTime);

            if (selfDateTime) {
                parsedSelfDateTime = DateTime.Parse(parsedSelfDateTime.ToString("yyyy-MM-dd"));
            }

            // Numbers take priority over dates: when both sides are numbers, the date branch is
            // never reached, even if they would also parse as dates.
            if (comparedDouble && selfDouble) {
                switch (this.RelationalTest) {
                    case RelationalTestOption.EqualTo:
                        return parsedSelfDouble == parsedDouble;
                    case RelationalTestOption.LessThan:
                        return parsedSelfDouble < parsedDouble;
                    case RelationalTestOption.GreaterThan:
                        return parsedSelfDouble > parsedDouble;
                    case RelationalTestOption.LessThanEqualTo:
                        return parsedSelfDouble <= parsedDouble;
                    case RelationalTestOption.GreaterThanEqualTo:
                        return parsedSelfDouble >= parsedDouble;
                    case RelationalTestOption.NotEqualTo:
                        return parsedSelfDouble != parsedDouble;
                    default:
                        // Reached only for an enum value outside the six named tests.
                        throw new ArgumentOutOfRangeException();
                }
            }

            if (comparedDateTime && selfDateTime) {
                switch (this.RelationalTest) {
                    case RelationalTestOption.EqualTo:
                        return parsedSelfDateTime == parsedDateTime;
                    case RelationalTestOption.LessThan:
                        return parsedSelfDateTime < parsedDateTime;
                    case RelationalTestOption.GreaterThan:
                        return parsedSelfDateTime > parsedDateTime;
                    case RelationalTestOption.LessThanEqualTo:
                        return parsedSelfDateTime <= parsedDateTime;
                    case RelationalTestOption.GreaterThanEqualTo:
                        return parsedSelfDateTime >= parsedDateTime;
                    case RelationalTestOption.NotEqualTo:
                        return parsedSelfDateTime != parsedDateTime;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // This fallback runs when the two sides are neither both numbers nor both dates. Only
            // EqualTo and NotEqualTo can succeed here, by ordinal string comparison; the ordering
            // tests return false.
            if (value != null) {
                switch (this.RelationalTest) {
                    case RelationalTestOption.EqualTo:
                        if (value.ToString() == fieldList[ComparisonFieldName].Value) {
                            return true;
                        }
                        break;
                    case RelationalTestOption.NotEqualTo:
                        if (value.ToString() != fieldList[ComparisonFieldName].Value) {
                            return true;
                        }
                        break;
                }
            }

            return false;
        }

        public override string XmlElementName {
            get { return "FieldComparison"; }
        }

        /// <summary>
        /// Adds the compared field to whatever the base class collects, so callers see the other
        /// field as a dependency of this rule.
        /// </summary>
        public override HashSet<string> GetDependentFields(HashSet<string> fieldset) {
            fieldset = base.GetDependentFields(fieldset);

            if (!fieldset.Contains(this.ComparisonFieldName)) {
                fieldset.Add(this.ComparisonFieldName);
            }

            return fieldset;
        }

        public override void ParseXml(XElement xElement, XNamespace ns) {
            base.ParseXml(xElement, ns);

            // Reads the other field's name from the FieldName attribute; if the attribute is
            // absent, the current name is left unchanged.
            XAttribute xa = xElement.Attribute("FieldName");

            if (xa != null) {
                ComparisonFieldName = xa.Value;
            }

            xa = xElement.Attribute("RelationalTest");

            if (xa != null) {
                RelationalTestString = xa.Value;
            }
        }

        public override XElement GetXml(XNamespace ns) {
            XElement rv = base.GetXml(ns);

            if (!string.IsNullOrEmpty(ComparisonFieldName)) {
                rv.SetAttributeValue("FieldName", ComparisonFieldName);
            }

            if (!string.IsNullOrEmpty(RelationalTestString)) {
                rv.SetAttributeValue("RelationalTest", RelationalTestString);
            }

            return rv;
        }
    }
}
