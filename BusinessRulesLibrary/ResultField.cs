/*
 * A field reference that also carries a ValueModifier. Its Invert and Subtract flags are read from
 * and written to the field's XML element after the base field attributes.
 */
using System;
using System.Xml.Linq;

namespace BusinessRulesLibrary
{
    public class ResultField : BaseField
    {
        #region Properties

        /// <summary>
        /// Created on first read, so Modifier never returns null.
        /// </summary>
        private ValueModifier _modifier;

        public ValueModifier Modifier
        {
            get { return _modifier ?? (_modifier = new ValueModifier()); }
        }

        #endregion

        public override void ParseXml(XElement xElement, XNamespace ns)
        {
            base.ParseXml(xElement, ns);
            var xa = xElement.Attribute("Invert");
            if (xa != null) Modifier.Invert = Convert.ToBoolean(xa.Value);

            xa = xElement.Attribute("Subtract");
            if (xa != null) Modifier.Subtract = Convert.ToBoolean(xa.Value);
        }

        public override XElement GetXml(XNamespace ns)
        {
            var xElement = base.GetXml(ns);
            // Only true flags are written, because false is the default on reload.
            if (Modifier.Invert) xElement.SetAttributeValue("Invert", Modifier.Invert);
            if (Modifier.Subtract) xElement.SetAttributeValue("Subtract", Modifier.Subtract);

            return xElement;
        }
    }
}
