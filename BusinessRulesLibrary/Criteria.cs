/*
 * Condition over one or more form fields that carries an optional error code and action name.
 * CheckCriteria passes only when every listed field is present in the supplied field list and its
 * CriteriaField.ValueInRange returns true. The caller then records the code as a validation error
 * or applies the action, such as hiding or locking. It reads from and writes to a "Criteria" XML
 * element whose "Field" children hold the field conditions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BusinessRulesLibrary
{
    public class Criteria : BaseObject
    {
        public int Code { get; set; }
        public string Action { get; set; }
        public List<CriteriaField> Fields { get; set; }

        /// <summary>
        /// Checks the criteria
        /// </summary>
        public bool CheckCriteria(Dictionary<string, FieldData> fieldList, out int errorCode)
        {
            // errorCode stays 0 unless the criterion passes.
            errorCode = 0;
            if (fieldList == null)
            {
                return false;
            }

            // Starts as true, so a criterion with no fields passes for any non-null field list and
            // returns its Code.
            var anyFlagged = true;
            foreach (var f in Fields ?? Enumerable.Empty<CriteriaField>())
            {
                FieldData fieldToCompare = null;
                if (fieldList.ContainsKey(f.FieldName))
                {
                    fieldToCompare = fieldList[f.FieldName];
                }

                if (fieldToCompare != null)
                {
                    anyFlagged = anyFlagged && f.ValueInRange(fieldToCompare, fieldList);
                }
                else
                {
                    // A listed field that is missing from the field list fails the whole
                    // criterion.
                    anyFlagged = false;
                }

                // Stops at the first failing field. For example, with fields A and B where A
                // fails, B is never checked.
                if (!anyFlagged)
                {
                    break;
                }
            }
            if (anyFlagged)
            {
                // A passing criterion with Code 0 still reports 0.
                errorCode = Code;
            }

            return anyFlagged;
        }

        public override void ParseXml(XElement xElement, XNamespace ns)
        {
            var ec = xElement.Attribute("Code");
            if (ec != null)
            {
                Code = ParseCode(ec.Value);
            }
            var ea = xElement.Attribute("Action");
            if(ea != null)
            {
                Action = ea.Value;
            }
            Fields = new List<CriteriaField>();
            foreach (var criteria in xElement.Elements(ns + "Field"))
            {
                var c = new CriteriaField();
                c.ParseXml(criteria, ns);
                Fields.Add(c);
            }
            if(Fields.Count == 0)
            {
                // An element with no Field children leaves Fields null, which CheckCriteria and
                // GetXml treat as an empty list.
                Fields = null;
            }
        }

        public override XElement GetXml(XNamespace ns)
        {
            var xe = new XElement(ns + "Criteria");
            if (Code != 0)
            {
                xe.SetAttributeValue("Code", Code);
            }
            if (!string.IsNullOrEmpty(Action))
            {
                xe.SetAttributeValue("Action", Action);
            }
            foreach (var criteria in Fields ?? Enumerable.Empty<CriteriaField>())
            {
                xe.Add(criteria.GetXml(ns));
            }

            return xe;
        }

        public override HashSet<string> GetDependentFields(HashSet<string> fieldset)
        {
            // Adds each listed field name and the fields that its value rules read.
            return Fields != null ? Fields.Aggregate(fieldset, (current, f) => f.GetDependentFields(current)) : fieldset;
        }
    }
}
