using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using garmeTra;

namespace BusinessRulesLibrary
{
    public abstract class BaseValueType : BaseObject
    {
        /// <summary>
        /// Default true: a missing attribute means the value must match. GetXml writes the
        /// attribute only when it is false.
        /// </summary>
        protected BaseValueType()
        {
            ExpectedMatchResult = true;
        }

        public int Code { get; set; }
        public DataTypeOption DataType { get; set; }

        public string DataTypeString
        {
            get { return DataType.ToString(); }
            set { DataType = (DataTypeOption)System.Enum.Parse(typeof(DataTypeOption), value, true); }
        }
        public bool ExpectedMatchResult { get; set; }

        public List<Criteria> Criteria { get; set; }

        public override void ParseXml(XElement xElement, XNamespace ns)
        {
            var er = xElement.Attribute("ExpectedMatchResult");
            if (er != null)
            {
                // Throws FormatException for any text other than true or false, in any case.
                ExpectedMatchResult = System.Convert.ToBoolean(er.Value);
            }
            var ec = xElement.Attribute("Code");
            if (ec != null)
            {
                Code = ParseCode(ec.Value);
            }
            Criteria = new List<Criteria>();

            foreach (var criteria in xElement.Elements(ns + "Criteria"))
            {
                var c = new Criteria();
                c.ParseXml(criteria, ns);
                Criteria.Add(c);
            }

            // For performance reasons - we need to know if the list contains any Criteria well before this list is traversed every time to check for Criteria.
            // As the code - repeater - for the business fields which is shared - uses null to determine if a collection is empty, we need to ensure the repeater works by setting this collection to null.
            if (Criteria.Count == 0)
            {
                Criteria = null;
            }
        }

        public override XElement GetXml(XNamespace ns)
        {
            var xe = new XElement(ns + XmlElementName);
            // Code 0 is left out because ParseCode reads a missing Code back as 0.
            if (Code != 0)
            {
                xe.SetAttributeValue("Code", Code);
            }
            if (!ExpectedMatchResult)
            {
                xe.SetAttributeValue("ExpectedMatchResult", ExpectedMatchResult);
            }
            // Null means no criteria, as set by ParseXml.
            if (Criteria == null)
            {
                return xe;
            }
            foreach (var criteria in Criteria)
            {
                xe.Add(criteria.GetXml(ns));
            }
            return xe;
        }
        public override HashSet<string> GetDependentFields(HashSet<string> fieldset)
        {
            // Each criterion adds its fields to the same set. With no criteria, the set comes back
            // unchanged.
            return Criteria != null ? Criteria.Aggregate(fieldset, (current, criterion) => criterion.GetDependentFields(current)) : fieldset;
        }

        /// <summary>
        /// Callers compare this result with ExpectedMatchResult, so false can mark a value that
        /// must not match.
        /// </summary>
        public abstract bool Match(object value, Dictionary<string, FieldData> fieldList);

        public abstract string XmlElementName { get; }
    }
}
