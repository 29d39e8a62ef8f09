/*
 * Collection of field definitions, each valid over a range of birth years, loaded through
 * prcGetFieldDefinitions from "Field" XML nodes. Lookups choose the definitions whose
 * StartYear–EndYear range covers a given birth year. LoadDependencies gives every definition the
 * names of the other definitions that read it. Code handling a change to one field can then find
 * which fields to revalidate, hide or lock.
 */
using System;
using System.Linq;
using garmeTra;

namespace BusinessRulesLibrary
{
    public class BusinessFieldDefinitions : GenericLookupList<BusinessFieldDefinition>
    {
        public override string XmlNodeName
        {
            get { return "Field"; }
        }

        public override string RetrieveStoredProcedure
        {
            get { return "prcGetFieldDefinitions"; }
        }

        public BusinessFieldDefinition GetFieldDefinition(string fieldName, int byear = 0)
        {

            // A birth year of 0 means the current year.
            if (byear == 0)
            {
                byear = DateTime.Now.Year;
            }
            // A definition applies when StartYear ≤ byear and EndYear is not below byear, so a
            // 2010–2015 range covers 2015 but not 2016. If ranges overlap, the first match in list
            // order wins, and null is returned when nothing matches.
            return this.FirstOrDefault(fd => fd.FieldName == fieldName && fd.StartYear <= byear && !(fd.EndYear < byear));
        }

        public BusinessFieldDefinitions GetDefinitionsByBirthYear(int byear)
        {
            var newList = new BusinessFieldDefinitions();
            // The new list holds the same definition objects, so changes made through either list
            // are seen in both.
            newList.AddRange(this.Where(field => field.StartYear <= byear && !(field.EndYear < byear)));
            return newList;
        }

        public void LoadDependencies()
        {
            // Every pair is compared, including a field with itself, so the work grows with the
            // square of the list size. Because "BYEAR" is always a business-rule dependency, a
            // definition named BYEAR lists every field. Dependents are stored by name, so
            // definitions that share a name over different years merge into one entry.
            foreach (var fieldDefinition in this)
            {
                fieldDefinition.BusinessFieldsDependentOnMe = new System.Collections.Generic.HashSet<string>();
                fieldDefinition.LockInteractionFieldsDependentOnMe = new System.Collections.Generic.HashSet<string>();
                fieldDefinition.HideInteractionFieldsDependentOnMe = new System.Collections.Generic.HashSet<string>();
                foreach (var otherField in this)
                {
                    // First we check what other fields dependencies are for Business Rules
                    if (otherField.GetBusinessRuleDependentFields.Contains(fieldDefinition.FieldName))
                    {
                        fieldDefinition.BusinessFieldsDependentOnMe.Add(otherField.FieldName);
                    }
                    // Then see if they are listed in dependency structure for calculations
                    if (otherField.GetCalculationDependentFields().Contains(fieldDefinition.FieldName))
                    {
                        fieldDefinition.BusinessFieldsDependentOnMe.Add(otherField.FieldName);
                    }
                    // Then see if they have locking interactions
                    if (otherField.GetLockInteractionDependentFields().Contains(fieldDefinition.FieldName))
                    {
                        fieldDefinition.LockInteractionFieldsDependentOnMe.Add(otherField.FieldName);
                    }
                    // Then see if they have hide interactions
                    if (otherField.GetHideInteractionDependentFields().Contains(fieldDefinition.FieldName))
                    {
                        fieldDefinition.HideInteractionFieldsDependentOnMe.Add(otherField.FieldName);
                    }
                }
            }
        }
    }
}
