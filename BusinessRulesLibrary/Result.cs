/*
 * Represents one operand of a rule formula: a constant, a field reference, a date part, a date
 * addition, a date difference, or an arithmetic node. It can be read from and written to XML.
 * Value returns the result of the first member set, checking them in that fixed order except that
 * Constant comes last, and returns the possibly null Constant when nothing else is set. ParseXml
 * fills every member whose element is present, GetXml writes every member that is set, and
 * GetDependentFields collects the field names each of them uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace BusinessRulesLibrary
{
    public class Result : BaseObject
    {
        public float? Constant { get; set; }

        public ResultField Field { get; set; }

        public ResultDatePart DatePart { get; set; }

        public ResultDateAdd DateAdd { get; set; }

        public ResultDateDiff DateDiff { get; set; }

        public ResultMath Calc { get; set; }

        /// <summary>
        /// When several members are set, the earlier one wins; for example, with both Field and
        /// Constant set, the field's string value is returned and Constant is ignored. A field name
        /// missing from fieldList throws.
        /// </summary>
        public object Value(Dictionary<string, FieldData> fieldList)
        {
            if (Field != null)
            {
                // Returns the stored string as is, not a number or date; the caller converts it.
                return fieldList[Field.FieldName].Value;
            }
            
            if (DatePart != null)
            {
                return DatePart.Value(fieldList);
            }
            
            if (DateAdd != null)
            {
                return DateAdd.Value(fieldList);
            }

            if (DateDiff != null)
            {
                return DateDiff.Value(fieldList);
            }

            if (Calc != null)
            {
                return Calc.Value(fieldList);
            }
            
            return Constant;
        }

        public override void ParseXml(XElement xElement, XNamespace ns)
        {
            var constAt = xElement.Element(ns + "Constant")?.Attribute("Value");
            if (constAt != null)
            {
                // Parsed with the invariant culture, so "1.5" reads as 1.5 whatever the machine's
                // culture is.
                Constant = Convert.ToSingle(constAt.Value, CultureInfo.InvariantCulture);
            }

            var fieldEl = xElement.Element(ns + "Field");
            if(fieldEl != null)
            {
                Field = new ResultField();
                Field.ParseXml(fieldEl, ns);
            }

            var datePartEl = xElement.Element(ns + "DatePart");
            if (datePartEl != null)
            {
                DatePart = new ResultDatePart();
                DatePart.ParseXml(datePartEl, ns);
            }

          
            var dateAddEl = xElement.Element(ns + "DateAdd");
            if(dateAddEl != null)
            {
                DateAdd = new ResultDateAdd();
                DateAdd.ParseXml(dateAddEl, ns);
            }


            var dateDiffEl = xElement.Element(ns + "DateDiff");
            if (dateDiffEl != null)
            {
                DateDiff = new ResultDateDiff();
                DateDiff.ParseXml(dateDiffEl, ns);
            }


            // An Add element takes priority: the method returns here, so a Multiply element in the
            // same parent is ignored. Only these two element names produce a Calc.
            var calcEl = xElement.Element(ns + "Add");
            if (calcEl != null)
            {
                Calc = new ResultAdd();
                Calc.ParseXml(calcEl, ns);
                return;
            }


            // Backward Compatability with old Add/Multiply field
            calcEl = xElement.Element(ns + "Multiply");
            if (calcEl != null)
            {
                Calc = new ResultMultiply();
                Calc.ParseXml(calcEl, ns);
            }
        }

        public override XElement GetXml(XNamespace ns)
        {
            var result = new XElement(ns + "Result");

            // Written with the invariant culture to match ParseXml. Every member that is set is
            // emitted, so a round trip keeps members that Value would never reach.
            if (Constant != null)
            {
                var consEl = new XElement(ns + "Constant");
                consEl.SetAttributeValue("Value", Constant.Value.ToString(CultureInfo.InvariantCulture));
                result.Add(consEl);
            }

            if (Field != null)
            {
                result.Add(Field.GetXml(ns));
            }

            if(DatePart != null)
            {
                result.Add(DatePart.GetXml(ns));
            }

            if (DateAdd != null)
            {
                result.Add(DateAdd.GetXml(ns));
            }

            if (DateDiff != null)
            {
                result.Add(DateDiff.GetXml(ns));
            }

            if (Calc != null)
            {
                result.Add(Calc.GetXml(ns));
            }

            return result;
        }

        /// <summary>
        /// Each member adds its fields to the same set in turn, and the set returned by the last
        /// call is the result.
        /// </summary>
        public override HashSet<string> GetDependentFields(HashSet<string> fieldset)
        {
            if (Field != null)
            {
                fieldset = Field.GetDependentFields(fieldset);
            }

            if (DatePart != null)
            {
                fieldset = DatePart.GetDependentFields(fieldset);
            }

            if (DateAdd != null)
            {
                fieldset = DateAdd.GetDependentFields(fieldset);
            }

            if (DateDiff != null)
            {
                fieldset = DateDiff.GetDependentFields(fieldset);
            }

            if (Calc != null)
            {
                fieldset = Calc.GetDependentFields(fieldset);
            }

            return fieldset;
        }
    }
}
