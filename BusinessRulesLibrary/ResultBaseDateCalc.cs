/*
 * Base for date calculations. It holds which date part (such as Year or Day) they work on and
 * stores it as the DatePart attribute of an element named by the subclass.
 */
using System;
using System.Xml.Linq;

namespace BusinessRulesLibrary
{
    public abstract class ResultBaseDateCalc : BaseObject
    {
        #region Properties

        public DatePartOption DatePart { get; set; }

        public string DatePartString
        {
            get { return DatePart.ToString(); }
            // Parsing ignores case, and an unknown name makes Enum.Parse throw.
            set { DatePart = (DatePartOption)Enum.Parse(typeof (DatePartOption), value, true); }
        }

        public abstract string XmlElementName { get; }

        #endregion

        public override void ParseXml(XElement xElement, XNamespace ns)
        {
            var xa = xElement.Attribute("DatePart");
            if (xa != null) DatePartString = xa.Value;
        }

        public override XElement GetXml(XNamespace ns)
        {
            var xElement = new XElement(ns + XmlElementName);
            // Always written, even when never set, so the default enum value is saved.
            xElement.SetAttributeValue("DatePart", DatePartString);
            return xElement;
        }
    }
}
