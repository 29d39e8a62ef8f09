/*
 * Common contract for rule objects. Each one parses itself from an XML element, writes itself back
 * to one, and can add the field names it reads to a set that callers pass from object to object.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace BusinessRulesLibrary
{
    public abstract class BaseObject
    {
        public abstract void ParseXml(XElement xElement, XNamespace ns);

        public abstract XElement GetXml(XNamespace ns);
        public virtual HashSet<string> GetDependentFields(HashSet<string> fieldset)
        {
            return fieldset;
        }

        /// <summary>
        /// Null, empty or non-numeric text gives 0. For example "12" gives 12 and "x" gives 0. The
        /// writers here leave out a Code attribute whose value is 0.
        /// </summary>
        protected static int ParseCode(string attributeCode)
        {
            int code = 0;
            if (!string.IsNullOrEmpty(attributeCode))
            {
                int.TryParse(attributeCode, out code);
            }
            return code;
        }
    }
}
