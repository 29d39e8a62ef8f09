/*
 * Tests whether a value, read as a float, lies within optional inclusive bounds that are loaded
 * from and written to a Range XML element. A bound left at the sentinel counts as unset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace BusinessRulesLibrary
{
    public class RangeValue : BaseValueType
    {
        /// <summary>
        /// Because this value means unset, a real bound of exactly -9999 cannot be expressed.
        /// </summary>
        private const float UnsetValue = -9999f;

        #region Properties

        public float MinValue { get; set; }

        public float MaxValue { get; set; }

        #endregion

        public RangeValue()
        {
            MinValue = UnsetValue;
            MaxValue = UnsetValue;
        }

        public override bool Match(object value, Dictionary<string, FieldData> fieldList)
        {
            try
            {
                float outValue = 0;
                // A value that does not parse leaves outValue at 0, so null or text is tested as
                // 0. With MinValue -5 and MaxValue 5, "abc" matches.
                float.TryParse(((value ?? "").ToString()), out outValue);
                if (MinValue != UnsetValue && MaxValue != UnsetValue)
                {
                    // With MinValue 1 and MaxValue 10, the value 10 matches and 10.5 does not.
                    return outValue >= MinValue && outValue <= MaxValue;
                }
                if (MinValue != UnsetValue && MaxValue == UnsetValue)
                {
                    return outValue >= MinValue;
                }
                if (MinValue == UnsetValue && MaxValue != UnsetValue)
                {
                    return outValue <= MaxValue;
                }
                // With neither bound set, nothing matches.
                return false;
            }
            catch
            {
                return false;
            }
        }

        public override string XmlElementName
        {
            get { return "Range"; }
        }

        public override void ParseXml(XElement xElement, XNamespace ns)
        {
            base.ParseXml(xElement, ns);
            var xa = xElement.Attribute("MinValue");
            // Invariant culture makes "1.5" parse the same on any machine.
            if (xa != null) MinValue = Convert.ToSingle(xa.Value, CultureInfo.InvariantCulture);

            xa = xElement.Attribute("MaxValue");
            if (xa != null) MaxValue = Convert.ToSingle(xa.Value, CultureInfo.InvariantCulture);

        }

        public override XElement GetXml(XNamespace ns)
        {
            var xElement = base.GetXml(ns);
            // Unset bounds are left out, so on reload the constructor's sentinel stays in place.
            if (MinValue != UnsetValue) xElement.SetAttributeValue("MinValue", MinValue);
            if (MaxValue != UnsetValue) xElement.SetAttributeValue("MaxValue", MaxValue);
            return xElement;
        }
    }
}
