/*
 * Base for numeric calculations that combine constants, field values, day differences and nested
 * Add or Multiply calculations; each subclass decides how they combine in Value. ParseXml builds
 * the four lists from child elements and leaves each one null when it has no entries, and Value,
 * GetXml and GetDependentFields all check for that. ResultAdd and ResultMultiply apply each
 * field's and each nested calculation's Modifier themselves. GetDependentFields walks the whole
 * tree to gather every field name it reads.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace BusinessRulesLibrary
{
    public abstract class ResultMath : BaseObject
    {
        #region Properties

        /// <summary>
        /// Created on first read, so Invert and Subtract can be set without a null check. This
        /// object's own modifier is applied by the calculation that contains it, not by its own
        /// Value.
        /// </summary>
        private ValueModifier _modifier;

        public ValueModifier Modifier
        {
            get { return _modifier ?? (_modifier = new ValueModifier()); }
        }

        public List<float> Constants { get; set; }

        public List<ResultField> Fields { get; set; }

        public List<ResultDateDiff> DateDiffs { get; set; } 

        /// <summary>
        /// Holds nested ResultAdd and ResultMultiply instances, so formulas can nest to any depth.
        /// </summary>
        public List<ResultMath> Calcs { get; set; }

        public abstract string XmlElementName { get; }

        #endregion

        public abstract float Value(Dictionary<string, FieldData> fieldList);

        /// <summary>
        /// Each call rebuilds all four lists, replacing whatever was set before.
        /// </summary>
        public override void ParseXml(XElement xElement, XNamespace ns)
        {
            var xa = xElement.Attribute("Invert");
            if (xa != null) Modifier.Invert = System.Convert.ToBoolean(xa.Value);

            xa = xElement.Attribute("Subtract");
            if (xa != null) Modifier.Subtract = System.Convert.ToBoolean(xa.Value);

            Constants = new List<float>();
            foreach (var xConstant in xElement.Elements(ns + "Constant"))
            {
                xa = xConstant.Attribute("Value");
                // Constant elements without a Value attribute are skipped. Values parse in
                // invariant culture, so "2.5" reads the same under any locale.
                if (xa != null)  Constants.Add(System.Convert.ToSingle(xa.Value, CultureInfo.InvariantCulture));
            }

            // Empty lists become null, so callers test only for null and GetXml writes nothing for
            // them.
            if (Constants.Count == 0) Constants = null;

            Fields = new List<ResultField>();
            foreach (var xField in xElement.Elements(ns + "Field"))
            {
                var vr = new ResultField();
                vr.ParseXml(xField, ns);
                Fields.Add(vr);
            }

            if (Fields.Count == 0) Fields = null;

            DateDiffs = new List<ResultDateDiff>();
            foreach (var xdd in xElement.Elements(ns + "DateDiff"))
            {
                var dd = new ResultDateDiff();
                dd.ParseXml(xdd, ns);
                DateDiffs.Add(dd);
            }

            if (DateDiffs.Count == 0) DateDiffs = null;

            Calcs = new List<ResultMath>();

            // All Add children are read before any Multiply children, so their interleaving in the
            // XML is not kept; on save, Adds come first.
            foreach (var xCalc in xElement.Elements(ns + "Add"))
            {
                var math = new ResultAdd();
                math.ParseXml(xCalc, ns);
                Calcs.Add(math);
            }

            foreach (var xCalc in xElement.Elements(ns + "Multiply"))
            {
                var math = new ResultMultiply();
                math.ParseXml(xCalc, ns);
                Calcs.Add(math);
            }

            if (Calcs.Count == 0) Calcs = null;
        }

        public override XElement GetXml(XNamespace ns)
        {
            // Children are written as constants, fields, day differences, then calculations.
            // ParseXml reads them back by element name, not by position.
            var xElement = new XElement(ns + XmlElementName);
            if (Modifier.Invert) xElement.SetAttributeValue("Invert", Modifier.Invert);
            if (Modifier.Subtract) xElement.SetAttributeValue("Subtract", Modifier.Subtract);

            if (Constants != null)
            {
                foreach (var constant in Constants)
                {
                    var xConstant = new XElement(ns + "Constant");
                    // Invariant culture keeps a period as the decimal point, so ParseXml can read
                    // the value back.
                    xConstant.SetAttributeValue("Value", constant.ToString(CultureInfo.InvariantCulture));
                    xElement.Add(xConstant);
                }
            }

            if (Fields != null)
            {
                foreach (var field in Fields)
                {
                    xElement.Add(field.GetXml(ns));
                }
            }

            if (DateDiffs != null)
            {
                foreach (var field in DateDiffs)
                {
                    xElement.Add(field.GetXml(ns));
                }
            }

            if (Calcs != null)
            {
                foreach (var calc in Calcs)
                {
                    xElement.Add(calc.GetXml(ns));
                }
            }

            return xElement;
        }

        public override HashSet<string> GetDependentFields(HashSet<string> fieldset)
        {
            if(Fields != null)
            {
                foreach (var field in Fields)
                {
                    // Top-level field names go in directly. Nested day differences and
                    // calculations add theirs through recursion into the same set.
                    if (!fieldset.Contains(field.FieldName)) fieldset.Add(field.FieldName);
                }
            }

            if (DateDiffs != null)
            fieldset = DateDiffs.Aggregate(fieldset, (current, dd) => dd.GetDependentFields(current));

            if(Calcs != null)
            fieldset = Calcs.Aggregate(fieldset, (current, c) => c.GetDependentFields(current));

            return fieldset;
        }
    }
}
