/*
 * Pairs a Result with optional Criteria. Value returns the result's value when there are no
 * criteria or when any criterion passes, and null otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BusinessRulesLibrary {
    public class Formula : BaseObject {
        public Result Result { get; set; }
        public List<Criteria> Criterias { get; set; }

        public object Value(Dictionary<string, FieldData> fieldList) {
            int errorcode;

            // Any stops at the first passing criterion, so later criteria are not checked, and
            // their error codes are discarded.
            if (Criterias == null ||
                Criterias.Any(c => c.CheckCriteria(fieldList, out errorcode))) {
                return this.Result.Value(fieldList);
            }

            return null;
        }

        public override void ParseXml(XElement xElement, XNamespace ns) {
            XElement xe = xElement.Element(ns + "Result");

            if (xe != null) {
                this.Result = new Result();
                this.Result.ParseXml(xe, ns);
            }


            Criterias = new List<Criteria>();

            foreach (XElement xe2 in xElement.Elements(ns + "Criteria")) {
                Criteria c = new Criteria();
                c.ParseXml(xe2, ns);
                Criterias.Add(c);
            }

            // An empty list becomes null so that a formula parsed without Criteria elements always
            // yields its result; an empty list would make Any false and Value return null.
            if (Criterias.Count == 0) {
                Criterias = null;
            }
        }

        /// <summary>
        /// Result must be set, and ParseXml sets it only when a Result element exists;
        /// GetDependentFields needs it as well.
        /// </summary>
        public override XElement GetXml(XNamespace ns) {
            XElement rv = new XElement(ns + "Formula");

            rv.Add(this.Result.GetXml(ns));
            if (this.Criterias != null) {
                foreach (Criteria c in this.Criterias) {
                    rv.Add(c.GetXml(ns));
                }
            }

            return rv;
        }

        public override HashSet<string> GetDependentFields(HashSet<string> fieldset) {
            fieldset = this.Result.GetDependentFields(fieldset);
            if (Criterias != null) {
                fieldset = Criterias.Aggregate(fieldset, (current, c) => c.GetDependentFields(current));
            }

            return fieldset;
        }
    }
}
