/*
 * Field definition that carries three rule sets, each read from and written to XML. Rules hold
 * validation rules checked by ValueInRange, Formulas hold calculations evaluated by Value, and
 * Criterias hold interaction conditions tested by FieldInteraction for actions such as "Hide" and
 * "Lock". Each set reports the field names it reads. BusinessFieldDefinitions.LoadDependencies
 * turns these into the reverse *DependentOnMe sets, so a change to one field can trigger work on
 * only the fields that depend on it. Validation problems are recorded as integer codes in the
 * FieldData's Errors list, and -10, -1 and 1 mark failures found by ValueInRange itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using garmeTra;

namespace BusinessRulesLibrary
{
    public class BusinessFieldDefinition : FieldDefinition
    {
        public static XNamespace DefaultNamespace = "http://businessrules.example/XMLSchema.xsd";
        /// <summary>
        /// Filled on the first read of GetBusinessRuleDependentFields and not cleared when Rules is
        /// replaced afterwards.
        /// </summary>
        private HashSet<string> _businessRuleDependentFields;
        
        public List<BaseValueType> Rules { get; set; }

        /// <summary>
        /// Validates a value against it's listed Rules.
        /// </summary>
        /// <param name="value">The value to validate.</param>
        /// <param name="fieldList">The list of field data containing field values in the form they are in on the form.</param>
        /// <param name="saveError">Whether to save errors to the field definition's errors list.</param>
        /// <returns>Whether the value is in valid range for the field.</returns>
        public bool ValueInRange(FieldData value, Dictionary<string, FieldData> fieldList, bool saveError = true)
        {
            // Becomes false only when a matching rule's criteria fire against other fields.
            var inValidRange = true;

            if (!string.IsNullOrEmpty(value.Value))
            {
                var validValue = false;
                object realValue;
                try
                {
                    // The text must convert to this field's DataType using the invariant culture.
                    // If it does not, code -10 is recorded and the method returns false without
                    // evaluating any rule.
                    realValue = ConvertStringToDataType(value.Value, DataType, CultureInfo.InvariantCulture);
                }
                catch
                {
                    AddErrorCode(value, -10, saveError);
                    return false;
                }

                // With no rules, any value that converts is valid and no code is recorded.
                if (Rules == null || Rules.Count == 0)
                {
                    return true;
                }

                foreach (var valueType in Rules)
                {
                    // Once an earlier rule has accepted the value, later FreeTextEntry rules are
                    // skipped, so list order decides whether free text is evaluated.
                    if (valueType is FreeTextEntry && validValue)
                    {
                        continue;
                    }
                    var result = valueType.Match(realValue, fieldList);
                    // A rule applies when its Match result equals ExpectedMatchResult. A rule with
                    // ExpectedMatchResult false therefore applies when the value does not match
                    // it.
                    if (result != valueType.ExpectedMatchResult) continue;
                    // When errors are being saved, a FieldComparison rule that applies does not by
                    // itself make the value valid. When saveError is false, it does.
                    if (!(valueType is FieldComparison) || !saveError)
                    {
                        validValue = true;
                    }
                    // Certain rulesets, such as structure comparisons are a check that some dependent fields patterns of data correspond to that of the dependent fields, but themselves cannot throw comparison errors.
                    if (valueType.Code != 0)
                    {
                        // A non-zero rule code is recorded even though the rule applied, so one
                        // rule can both accept the value and flag it.
                        AddErrorCode(value, valueType.Code, saveError);
                    }

                    // Criteria run only when a field list is supplied. Each criterion whose fields
                    // all pass records its code and makes the final result false.
                    if (fieldList == null || valueType.Criteria == null) continue;
                    foreach (var criteria in valueType.Criteria)
                    {
                        int errorCode;
                        if (!criteria.CheckCriteria(fieldList, out errorCode))
                        {
                            continue;
                        }
                        AddErrorCode(value, errorCode, saveError);
                        inValidRange = false;
                    }

                }
                if (validValue)
                {
                    // The above criteria will and should override the normal range checks
                    return inValidRange;
                }
                // Reached when no rule accepted the value, for example when only FieldComparison
                // rules applied while saving errors. Code 1 is recorded and false is returned.
                AddErrorCode(value, 1, saveError);
            }
            else
            {
                // An empty value passes when the field is hidden or has no rules. Otherwise code
                // -1 is recorded.
                if (value.Hidden || Rules == null || Rules.Count == 0)
                {
                    return true;
                }
                AddErrorCode(value, -1, saveError);
            }
            return false;
        }

        // saveError indicates whether the errors will be saved in the field data or just used as a result - Requirement for the calculation function to parse dependent fields to calculate fields. 
        private static void AddErrorCode(FieldData value, int code, bool saveError)
        {
            // A code already present is not added twice, and nothing is written when saveError is
            // false. For example, two calls with code 5 leave a single 5.
            if (!value.Errors.Contains(code) & saveError)
            {
                value.Errors.Add(code);
            }
        }

        public HashSet<string> GetBusinessRuleDependentFields
        {
            get
            {
                if (_businessRuleDependentFields != null)
                {
                    return _businessRuleDependentFields;
                }
                // "BYEAR" is always present, so every field counts as depending on the birth year
                // for business rules.
                _businessRuleDependentFields = new HashSet<string> { "BYEAR" };
                // Each rule's GetDependentFields receives the set built so far and adds the fields
                // that its criteria read.
                return Rules != null ? Rules.Aggregate(_businessRuleDependentFields, (current, bv) => bv.GetDependentFields(current)) : _businessRuleDependentFields;
            }
        }

        public override XElement BusinessRules
        {
            get
            {
                // Rules are written in list order under a "Rules" element in DefaultNamespace.
                // With no rules, the element is empty.
                var xe = new XElement(DefaultNamespace + "Rules");
                if (Rules == null)
                {
                    return xe;
                }
                foreach (var xeRule in Rules)
                {

                    xe.Add(xeRule.GetXml(DefaultNamespace));
                }
                return xe;
            }
            set
            {
                // Parsing uses the field's current DataType, so DataType must be set before
                // BusinessRules is assigned.
                Rules = XmlRuleParser.ParseFieldValues(value, DefaultNamespace, DataType);
            }
        }

        /// <summary>
        /// Grab's the dependent fields per error code. hese can then be passed to the front end on render, encoded into attributes and then whenever a change is detected, passed in via AJAX to the server, to then run only on those fields that need to recalculate. 
        /// This saves on the bulk of processing time to field validation.
        /// </summary>
        public Dictionary<int, HashSet<string>> GetDependentFieldsByErrorCode
        {
            get
            {
                // A rule with a non-zero code maps that code to this field plus the fields its
                // criteria read. Each criterion maps its own code to the fields it reads plus this
                // field. Sets for a repeated code are merged.
                var dictionary = new Dictionary<int, HashSet<string>>();
                if (Rules == null)
                {
                    return dictionary;
                }
                foreach (var rule in Rules)
                {
                    if (rule.Code != 0)
                    {
                        var fieldset = dictionary.ContainsKey(rule.Code) ? dictionary[rule.Code] : new HashSet<string>();
                        if (!fieldset.Contains(FieldName))
                        {
                            fieldset.Add(FieldName);
                        }
                        fieldset = rule.GetDependentFields(fieldset);
                        dictionary[rule.Code] = fieldset;
                    }
                    if (rule.Criteria == null)
                    {
                        continue;
                    }
                    foreach (var criteria in rule.Criteria)
                    {
                        // Criteria with Code 0 are collected as well, under key 0.
                        var fieldset = dictionary.ContainsKey(criteria.Code) ? dictionary[criteria.Code] : new HashSet<string>();
                        fieldset = criteria.GetDependentFields(fieldset);
                        if (!fieldset.Contains(FieldName))
                        {
                            fieldset.Add(FieldName);
                        }

                        dictionary[criteria.Code] = fieldset;
                    }
                }
                return dictionary;
            }
        }
        
        public List<Formula> Formulas { get; set; }
        
        public object Value(Dictionary<string, FieldData> fieldList)
        {
            foreach (var formula in Formulas ?? Enumerable.Empty<Formula>())
            {
                // Formulas are tried in order, and the first non-empty result is returned, so
                // later formulas only act as fallbacks.
                var calculatedValue = formula.Value(fieldList);
                if (string.IsNullOrEmpty(calculatedValue?.ToString()))
                {
                    continue;
                }

                try
                {
                    // Integer types are floored after decimal parsing, so "3.7" gives 3 and "-3.2"
                    // gives -4. Single is rounded to three places, so "1.23456" gives 1.235.
                    // Unparsable text, or a value too large for the target type, returns null at
                    // once instead of trying the next formula.
                    switch (DataType)
                    {
                        case DataTypeOption.Byte:
                            return (byte)Math.Floor(decimal.Parse(calculatedValue.ToString()));

                        case DataTypeOption.Short:
                            return (short)Math.Floor(decimal.Parse(calculatedValue.ToString()));

                        case DataTypeOption.Integer:
                            return (int) Math.Floor(decimal.Parse(calculatedValue.ToString()));

                        case DataTypeOption.Long:
                            return (long)Math.Floor(decimal.Parse(calculatedValue.ToString()));

                        case DataTypeOption.Single:
                            return (float)Math.Round(decimal.Parse(calculatedValue.ToString()), 3);
  
                        default:
                            return calculatedValue;
                    }
                }
                catch
                {
                    return null;
                }
            }
            // Reached when there are no formulas or every formula gave null or empty text.
            return null;
        }

        public HashSet<string> GetCalculationDependentFields()
        {
            var hashset = new HashSet<string>();
            return Formulas != null ? Formulas.Aggregate(hashset, (current, f) => f.GetDependentFields(current)) : hashset;
        }

        public override XElement CalculationRules
        {
            get
            {
                // Formulas are written in list order under a "Calculation" element, which is empty
                // when there are none.
                var xe = new XElement(DefaultNamespace + "Calculation");
                if (Formulas == null)
                {
                    return xe;
                }
                foreach (var xeRule in Formulas)
                {

                    xe.Add(xeRule.GetXml(DefaultNamespace));
                }
                return xe;
            }
            set
            {
                try
                {
                    // Rebuilt from each "Formula" child. When there are none, Formulas ends up
                    // null, which Value and GetCalculationDependentFields treat as no formulas.
                    Formulas = new List<Formula>();
                    foreach (var calculation in value.Elements(DefaultNamespace + "Formula"))
                    {
                        var f = new Formula();
                        f.ParseXml(calculation, DefaultNamespace);
                        Formulas.Add(f);
                    }
                    if(Formulas.Count == 0)
                    {
                        Formulas = null;
                    }
                }
                catch (Exception ex)
                {
                    // Any parse failure is rethrown with the field name in the message, and the
                    // original exception is kept as the inner exception.
                    throw new Exception("Exception in calculation for Field " + FieldName, ex);
                }
            }
        }
        public List<Criteria> Criterias { get; set; }

        /// <summary>
        /// This runs an interaction HIDE/Whatever else we might need it to do ruleset
        /// </summary>
        /// <param name="fieldList">The fields to test</param>
        public bool FieldInteraction(Dictionary<string, FieldData> fieldList, string action)
        {
            if (Criterias == null)
            {
                return false;
            }

            // Returns true as soon as one criterion with the given action passes. The action
            // comparison is case-sensitive, and CheckCriteria returns false for a null field list.
            foreach (var criteria in Criterias.Where(f=>f.Action == action))
            {
                int errorCode;
                if (criteria.CheckCriteria(fieldList, out errorCode))
                {
                    return true;
                }
            }
            return false;
        }

        public HashSet<string> GetLockInteractionDependentFields()
        {
            var hashset = new HashSet<string>();
            // The action names "Lock" and "Hide" must match the XML Action attribute exactly,
            // including case.
            return Criterias != null ? Criterias.Where(f=>f.Action == "Lock").Aggregate(hashset, (current, f) => f.GetDependentFields(current)) : hashset;
        }
        
        public HashSet<string> GetHideInteractionDependentFields()
        {
            var hashset = new HashSet<string>();
            return Criterias != null ? Criterias.Where(f=>f.Action == "Hide").Aggregate(hashset, (current, f) => f.GetDependentFields(current)) : hashset;
        }

        public override XElement InteractionRules
        {
            get
            {
                var xe = new XElement(DefaultNamespace + "Interactions");
                if (Criterias == null)
                {
                    return xe;
                }

                foreach (var xeRule in Criterias)
                {
                    xe.Add(xeRule.GetXml(DefaultNamespace));
                }
                return xe;
            }
            set
            {
                // As with formulas, an element without "Criteria" children leaves Criterias null.
                Criterias = new List<Criteria>();
                foreach (var criteria in value.Elements(DefaultNamespace + "Criteria"))
                {
                    var f = new Criteria();
                    f.ParseXml(criteria, DefaultNamespace);
                    Criterias.Add(f);
                }
                if (Criterias.Count == 0)
                {
                    Criterias = null;
                }
            }
        }
        /// <summary>
        /// Built on the first read of GetDependentFields and not cleared when Formulas or Criterias
        /// change.
        /// </summary>
        private HashSet<string> _dependentFields;

        /// <summary>
        /// Gets the fields that this business field value directly depends upon - note this doesn't traverse down a dependency tree - just one level.
        /// </summary>
        public HashSet<string> GetDependentFields
        {
            get
            {
                if (_dependentFields != null)
                {
                    return _dependentFields;
                }
                // Combines formula inputs with the fields read by "Hide" criteria only. Lock
                // criteria and validation rules are not included.
                _dependentFields = new HashSet<string>();
                if (Formulas != null)
                {
                    _dependentFields = Formulas.Aggregate(_dependentFields, (current, formula) => formula.GetDependentFields(current));
                }
                if(Criterias != null)
                {
                    _dependentFields = Criterias.Where(f=>f.Action == "Hide").Aggregate(_dependentFields, (current, criteria) => criteria.GetDependentFields(current));
                }
                return _dependentFields;
            }
        }
        
        /// <summary>
        /// LoadDependencies fills this with the names of fields whose validation rules or formulas
        /// read this field. It is null until that runs.
        /// </summary>
        public HashSet<string> BusinessFieldsDependentOnMe { get; set; }
        
        public HashSet<string> HideInteractionFieldsDependentOnMe { get; set; }
        
        /// <summary>
        /// LoadDependencies does not assign this property, because calculation dependents go into
        /// BusinessFieldsDependentOnMe.
        /// </summary>
        public HashSet<string> CalculationFieldsDependentOnMe { get; set; }
        
        public HashSet<string> LockInteractionFieldsDependentOnMe { get; set; }
    }
}
