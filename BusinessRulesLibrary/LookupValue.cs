/*
 * Decides whether a field value is a key in one of the lookup tables held on RulesController,
 * whether that entry applies to the record's year, and whether it passes an optional
 * description-required filter. ParseXml picks the table from the FieldName attribute and reads
 * RequiredCheck, and GetXml writes both back. Match relies on ParseXml having set LookupList, and
 * on the field list holding a BYEAR entry.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using garmeTra;

namespace BusinessRulesLibrary
{
    public class LookupValue : BaseValueType
    {
        #region Properties

        /// <summary>
        /// Match looks keys up by the upper-cased value, so keys stored in another case are found
        /// only if the dictionary's comparer ignores case.
        /// </summary>
        public Dictionary<string, ILookupValue> LookupList { get; set; }

        public string LookupName { get; set; }

        /// <summary>
        /// 1 keeps only entries whose DescriptionRequired is true and 2 only those where it is
        /// false; 0 or any other number accepts both.
        /// </summary>
        public int DescriptionFilter { get; set; }

        #endregion

        public override bool Match(object value, Dictionary<string, FieldData> fieldList)
        {
            // A null value becomes the empty string, so it matches only if the table has an empty
            // key.
            if (value == null) value = "";
            if (!LookupList.ContainsKey(value.ToString().ToUpper())) return false;
            var lookup = LookupList[value.ToString().ToUpper()];
            var filterYear = Convert.ToInt32(fieldList["BYEAR"].Value);
            // Both year bounds are inclusive: an entry with StartYear 10 and EndYear 15 matches
            // years 10 through 15 and rejects 16. A BYEAR that Convert.ToInt32 cannot read throws
            // here.
            if (lookup.StartYear > filterYear || lookup.EndYear < filterYear) return false;

            switch (DescriptionFilter)
            {
                case 1:
                    return lookup.DescriptionRequired;
                case 2:
                    return !lookup.DescriptionRequired;
                default:
                    return true;
            }
        }

        public override string XmlElementName
        {
            get { return "Lookup"; }
        }

        public override void ParseXml(XElement xElement, XNamespace ns)
        {
            base.ParseXml(xElement, ns);
            var xa = xElement.Attribute("FieldName");
            if (xa != null)
            {
                LookupName = xa.Value;
                // An unrecognised FieldName still sets LookupName but leaves LookupList as it was.
                switch (xa.Value)
                {
                    case "SURGERYCODES": LookupList = RulesController.SurgeryCodes; break;
                    case "TransferCode": LookupList = RulesController.TransferCodes; break;
                    case "DefectList": LookupList = RulesController.BirthDefects; break;
                    case "BacterialPathogens": LookupList = RulesController.BacterialPathogens; break;
                    case "CongenitalInfections": LookupList = RulesController.CongenitalInfections; break;
                }
            }

            xa = xElement.Attribute("RequiredCheck");
            if (xa != null) DescriptionFilter = Convert.ToInt32(xa.Value);
        }

        public override XElement GetXml(XNamespace ns)
        {
            var xElement = base.GetXml(ns);
            if (!string.IsNullOrEmpty(LookupName)) xElement.SetAttributeValue("FieldName", LookupName);
            // Zero is the default, so it is not written.
            if (DescriptionFilter != 0) xElement.SetAttributeValue("RequiredCheck", DescriptionFilter);
            return xElement;
        }

    }
}
