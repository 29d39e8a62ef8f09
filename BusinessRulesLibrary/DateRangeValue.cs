/*
 * Tests whether a value parses as a date-time inside an inclusive range, and reads and writes that
 * range as XML attributes. Each bound is stored as a nullable field. When a bound is unset,
 * reading it gives today's date at midnight if UseCurrentForMissing is true, and otherwise the
 * widest DateTime limit, so an unset side does not narrow the range.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace BusinessRulesLibrary {
    public class DateRangeValue : BaseValueType {
        private System.DateTime? _minValue;
        private System.DateTime? _maxValue;

        public System.DateTime MinValue {
            get { return _minValue ?? (UseCurrentForMissing ? System.DateTime.Now.Date : System.DateTime.MinValue); }
            set { _minValue = value; }
        }

        /// <summary>
        /// With MaxValue unset and UseCurrentForMissing on, the upper bound is today at 00:00, so a
        /// value of today at 15:00 falls outside the range.
        /// </summary>
        public System.DateTime MaxValue {
            get { return _maxValue ?? (UseCurrentForMissing ? System.DateTime.Now.Date : System.DateTime.MaxValue); }
            set { _maxValue = value; }
        }

        public bool UseCurrentForMissing { get; set; }

        public override bool Match(object value, Dictionary<string, FieldData> fieldList) {
            System.DateTime dateTimeParse;

            // A null value, or text that DateTime.TryParse rejects, gives false; a date equal to
            // either bound matches.
            return System.DateTime.TryParse(value?.ToString(), out dateTimeParse) && dateTimeParse >= MinValue && dateTimeParse <= MaxValue;
        }

        public override string XmlElementName {
            get { return "DateRange"; }
        }

        public override void ParseXml(XElement xElement, XNamespace ns) {
            base.ParseXml(xElement, ns);

            XAttribute xa = xElement.Attribute("UseCurrentForMissing");

            if (xa != null) {
                UseCurrentForMissing = bool.Parse(xa.Value);
            }

            xa = xElement.Attribute("MinValue");

            if (xa != null) {
                // bool.Parse and Convert.ToDateTime throw on malformed attribute text, which stops
                // the parse after the earlier attributes have already been applied.
                MinValue = System.Convert.ToDateTime(xa.Value);
            }

            xa = xElement.Attribute("MaxValue");

            if (xa != null) {
                MaxValue = System.Convert.ToDateTime(xa.Value);
            }
        }

        public override XElement GetXml(XNamespace ns) {
            XElement rv = base.GetXml(ns);

            if (UseCurrentForMissing) {
                rv.SetAttributeValue("UseCurrentForMissing", UseCurrentForMissing);
            }
            // Writes the backing fields rather than the properties, so defaulted bounds are not
            // saved and reading the XML back leaves them unset again.
            if (_minValue.HasValue) {
                rv.SetAttributeValue("MinValue", _minValue);
            }
            if (_maxValue.HasValue) {
                rv.SetAttributeValue("MaxValue", _maxValue);
            }
            return rv;
        }
    }
}
